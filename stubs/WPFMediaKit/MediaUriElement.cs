/*
 * Stand-in for WPFMediaKit's DirectShow MediaUriElement (not served by any registry). A player
 * device is not rebuilt here: this control hands the work on to WPF's own MediaElement inside it,
 * keeping WPFMediaKit's units (MediaDuration and MediaPosition in 100 ns ticks). The inner element
 * always plays on the system's default audio output, whatever AudioRenderer is set to.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace WPFMediaKit.DirectShow.Controls
{
    public class MediaUriElement : Decorator
    {
        private readonly MediaElement _media = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual };
        private Uri _source;

        public MediaUriElement()
        {
            Child = _media;
            _media.MediaOpened += (s, e) => MediaOpened?.Invoke(this, e);
            _media.MediaEnded += (s, e) => { IsPlaying = false; MediaEnded?.Invoke(this, e); };
            _media.MediaFailed += (s, e) => { IsPlaying = false; MediaClosed?.Invoke(this, e); };
        }

        public event RoutedEventHandler MediaOpened;

        public event RoutedEventHandler MediaClosed;

        public event RoutedEventHandler MediaEnded;

        public string AudioRenderer { get; set; }

        public bool IsPlaying { get; private set; }

        public long MediaDuration => _media.NaturalDuration.HasTimeSpan ? _media.NaturalDuration.TimeSpan.Ticks : 0;

        public long MediaPosition
        {
            get { return _media.Position.Ticks; }
            set { _media.Position = TimeSpan.FromTicks(value); }
        }

        public Uri Source
        {
            get { return _source; }
            set
            {
                var wasOpen = _source != null;
                _source = value;
                _media.Source = value;
                IsPlaying = false;
                if (wasOpen) MediaClosed?.Invoke(this, new RoutedEventArgs());
            }
        }

        public double Volume
        {
            get { return _media.Volume; }
            set { _media.Volume = value; }
        }

        public void Play()
        {
            _media.Play();
            IsPlaying = _source != null;
        }

        public void Pause()
        {
            _media.Pause();
            IsPlaying = false;
        }

        public void Stop()
        {
            _media.Stop();
            IsPlaying = false;
        }
    }

    public static class MultimediaUtil
    {
        /// <summary>The inner MediaElement has one output, the system's default device.</summary>
        public static IEnumerable<string> AudioRendererNames => new[] { "Default DirectSound Device" };
    }
}
