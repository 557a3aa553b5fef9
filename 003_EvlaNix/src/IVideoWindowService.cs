/*
 * Declares the duplex WCF contract a client uses to drive a video window: playback commands, the
 * playlist and settings go in, and events come back through IVideoCallback. One-way operations
 * return as soon as the message is sent. GetAudioDeviceList, GetStatus, SetAudioRenderer,
 * SetScreen and ShutDown instead block until the service replies, so callers know those have
 * completed.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Windows;

namespace EvlaNix
{
    [ServiceContract(CallbackContract = typeof(IVideoCallback))]
    public interface IVideoWindowService
    {
        [OperationContract(IsOneWay = true)] void Capture();

        [OperationContract(IsOneWay = false)] string[] GetAudioDeviceList();

        [OperationContract(IsOneWay = false)] VideoStatus GetStatus();

        [OperationContract(IsOneWay = true)] void Pause();

        [OperationContract(IsOneWay = true)] void Play();

        [OperationContract(IsOneWay = true)] void PlayFile(string file);

        [OperationContract(IsOneWay = true)] void ResumeStart(string file, TimeSpan resume);

        [OperationContract(IsOneWay = false)] void SetAudioRenderer(string renderer);

        [OperationContract(IsOneWay = true)] void SetPlaylist(List<VhPlaylistItem> item);

        [OperationContract(IsOneWay = true)] void SetPosition(double milliseconds);

        [OperationContract(IsOneWay = false)] void SetScreen(Point location);

        [OperationContract(IsOneWay = true)] void SetTheme(string theme);

        [OperationContract(IsOneWay = true)] void SetVolume(double volume);

        [OperationContract(IsOneWay = false)] void ShutDown();

        [OperationContract(IsOneWay = true)] void Stop();
    }
}
