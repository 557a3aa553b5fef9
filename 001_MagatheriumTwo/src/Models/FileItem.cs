/*
 * Models one file in a folder listing and derives a proposed new name for it. Construction reads
 * the size, splits off the extension and then loads the folder's properties asynchronously. For
 * files over 5,000,000 bytes, it reads media info and parses episode number, part and subtitle
 * through NewFileNameModel. CanRename gates renaming on those results, and Rename stops any
 * playback of the file before handing it to FileOperation. Shared state is the folder properties
 * in _fp, the _HasHundred flag passed by reference to every name model, and SubtitleCommand, which
 * CreateTrimingName stores and UpdateNumber reuses.
 */
using IoLib;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using NLog;
using System;
using System.ComponentModel;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;

namespace MagatheriumTwo.Models
{
    class FileItem : FileReplaceItem
    {
        #region private
        ulong? _FileSize;
        /// <summary>
        /// Passed by reference into each NewFileNameModel, so the name model can change it directly
        /// without going through the HasHundred setter or its change notification.
        /// </summary>
        bool _HasHundred = false;
        bool _IsSizeCheck;
        bool _MediainfoChecked;
        string _NewName;
        bool _NowPlaying;
        double? _Part = null;
        /// <summary>
        /// Set by CreateTrimingName and reused by UpdateNumber; until then it holds the enum's
        /// default value.
        /// </summary>
        NewFileNameModel.SUBTITLE_COMMAND SubtitleCommand;
        #endregion

        #region Constructor
        /// <summary>
        /// _update runs without being awaited, so size, folder properties and names may still be
        /// filling in after the constructor returns; CanRename stays false until _fp arrives.
        /// </summary>
        public FileItem(ShellObject shell)
            : base(shell)
        {
            _update(shell);
        }

        public FileItem() : base()
        {
        }
        #endregion

        #region Property
        /// <summary>
        /// True only for a video file whose folder properties are loaded, while Mode is 通常, with a
        /// non-blank NewName that differs from Filename. In Exclusion folders, media info must also
        /// have found an extension different from the current one.
        /// </summary>
        public override bool CanRename
        {
            get
            {
                if (Kind != KIND.VIDEO)
                    return false;
                if (this._fp == null)
                    return false;
                if (_fp.Exclusion)
                {
                    if (NewExtension.Length == 0 || Extension == NewExtension)
                        return false;
                }
                if (string.IsNullOrWhiteSpace(NewName))
                    return false;
                if (Mode != MODE.通常)
                    return false;
                return Filename != NewName;
            }
        }

        public override string DisplayName
        {
            get
            {
                // Falls back to the file name without its extension when folder properties are
                // missing or excluded, no number was parsed (Number < 0), or the subtitle is
                // empty.
                if (_fp == null || _fp.Exclusion || Number < 0 || this.Subtitle.Length == 0)
                {
                    if (Filename.Length > Extension.Length)
                        return Filename.Substring(0, Filename.Length - Extension.Length);
                    return Filename;
                }
                return this.Subtitle;
            }
        }

        public override string DisplayResolution
        {
            get
            {
                if (DisplayHeight != "" && DisplayWidth != "")
                    return string.Format("{0}X{1}", DisplayWidth, DisplayHeight);
                return "";
            }
        }

        public override string EpisodeNumberString
        {
            get
            {
                string NumString = "";
                // For example, Number 3, SecondNumber 4 and Part 2 on a split file give
                // "第3-4話Part2"; an unparsed number gives "".
                if (Number >= 0)
                {
                    NumString = "第" + NumberString + "話";
                    if (this.Is分割 && Part != null && Part > 0)
                        NumString += "Part" + Part.ToString();
                }
                return NumString;
            }
        }

        public override ulong? FileSize
        {
            get { return _FileSize; }
            set { SetProperty(ref _FileSize, value); }
        }

        public bool HasHundred
        {
            get { return _HasHundred; }
            set { SetProperty(ref _HasHundred, value); }
        }

        public bool IsSizeCheck
        {
            get { return _IsSizeCheck; }
            set
            {
                // Unlike the other setters here, this raises no PropertyChanged.
                if (_IsSizeCheck != value)
                {
                    _IsSizeCheck = value;
                }
            }
        }

        public override KIND Kind
        {
            get
            {
                // Counts as video if either the name's extension or the one detected by media info
                // is a video type, so Kind can change after GetMediaInfo.
                if (MyTools.IsVideoFile(Extension ?? "") || MyTools.IsVideoFile(NewExtension ?? ""))
                    return KIND.VIDEO;
                else
                    return KIND.FILE;
            }
        }

        public override bool MediainfoChecked
        {
            get { return _MediainfoChecked; }
            set { SetProperty(ref _MediainfoChecked, value); }
        }

        public override string NewName
        {
            get { return _NewName; }
            set
            {
                // CanRename depends on NewName, so its bindings are refreshed only when the name
                // actually changes.
                if (SetProperty(ref _NewName, value))
                {
                    OnPropertyChanged(() => CanRename);
                }
            }
        }

        public bool NowPlaying
        {
            get { return _NowPlaying; }
            set
            {
                if (SetProperty(ref _NowPlaying, value))
                {
                    // Starting playback selects the item in the playlist; stopping leaves the
                    // selection unchanged.
                    if (value)
                    {
                        IsSelectedInPlaylist = true;
                    }
                }
            }
        }

        public override string NumberString
        {
            get
            {
                if (Number < 0)
                    return "";
                // A second number not above the first is ignored: 5 and 5 give "5", while 5 and 7
                // give "5-7".
                if (SecondNumber <= Number)
                    return Number.ToString();
                return string.Format("{0}-{1}", Number, SecondNumber);
            }
        }

        public override double? Part
        {
            get { return _Part; }
            set { SetProperty(ref _Part, value); }
        }
        #endregion

#region Public Function
        /// <summary>
        /// Reparses number, part, subtitle and new name in TRIMING mode and remembers that mode, so
        /// later UpdateNumber calls keep using it.
        /// </summary>
        public void CreateTrimingName()
        {
            SubtitleCommand = NewFileNameModel.SUBTITLE_COMMAND.TRIMING;
            NewFileNameModel nameModel = new NewFileNameModel(Filename, Extension ?? "", Folder, Is分割, NewFileNameModel.SUBTITLE_COMMAND.TRIMING, _fp, ref this._HasHundred);
            Number = nameModel.EpisodeNumber;
            SecondNumber = nameModel.SecondNumber;
            if (Is分割)
                Part = nameModel.Part;
            else
                Part = null;
            Subtitle = nameModel.SubTitle;
            if (!string.IsNullOrWhiteSpace(nameModel.NewName))
            {
                // The extension from media info takes precedence over the name's own. For example,
                // a parsed name "Show 03" with NewExtension ".mp4" becomes "Show 03.mp4".
                string ext = string.IsNullOrEmpty(NewExtension) ? Extension : NewExtension;
                NewName = nameModel.NewName.Trim() + ext.Trim();
            }
            else
                NewName = "";
            // NumberString has no setter, so it has to be announced here after Number and
            // SecondNumber change.
            OnPropertyChanged(() => this.NumberString);
            OnPropertyChanged(() => NewName);
            OnPropertyChanged(() => CanRename);
        }

        /// <summary>
        /// Runs the read on the UI thread through Dispatcher.Invoke and blocks the caller until it
        /// finishes. It tries up to three times, 100 ms apart. The first read with a detected
        /// extension and a non-zero frame height fills the media fields and ends the loop before
        /// the pause.
        /// </summary>
        public void GetMediaInfo()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                for (int i = 0; i < 3; i++)
                {
                    // Each attempt opens a fresh MediaInfoData and disposes it before the next.
                    using (var md = new MediaInfoData(FullName))
                    {
                        if (md.NewExtension.Length > 0 && !string.IsNullOrWhiteSpace(md.FrameHeight) && md.FrameHeight != "0")
                        {
                            AspectRate = md.AspectRateString;
                            DisplayHeight = md.FrameHeight;
                            DisplayWidth = md.FrameWidth;
                            Duration = md.Duration;
                            Bitrate = md.BitRate;
                            NewExtension = md.NewExtension;
                            break;
                        }
                    }
                    Thread.Sleep(100);

                }
            }));
            // The status becomes CHECK_READY whether or not any attempt succeeded.
            this.Status = FILESTATUS.CHECK_READY;
        }

        /// <summary>
        /// Does nothing unless the item is flagged by IsRename and passes CanRename; playback of
        /// this file is stopped before the rename is issued.
        /// </summary>
        public async void Rename()
        {
            if (!IsRename)
                return;
            if (!CanRename || Filename == NewName)
                return;

            await MainModel.Instance.MediaControlModel.StopIfPlaying(this.FullName);

            // A change of letter case alone is applied only when the new name is longer than five
            // characters; any other change is always renamed.
            if (Filename.ToLower() != NewName.ToLower())
                FileOperation.Rename(FullName, NewName);
            else
            {
                if (NewName.Length > 5)
                    FileOperation.Rename(FullName, NewName);
            }
        }

        /// <summary>
        /// Refreshes the base shell data first, then repeats the constructor's size, extension and
        /// media-info pass.
        /// </summary>
        public override void Update(ShellObject so)
        {
            base.Update(so);
            _update(so);
        }

        /// <summary>
        /// In Exclusion folders no episode parsing happens and only the extension changes; for
        /// example, "clip.avi" whose media info found ".mkv" gets "clip.mkv". Otherwise the name
        /// model runs with the stored SubtitleCommand.
        /// </summary>
        public override void UpdateNumber()
        {
            if (this._fp != null && this._fp.Exclusion)
            {
                if (this.NewExtension.Length > 0 && Extension != NewExtension)
                {
                    NewName = FilenameWithoutExtension + this.NewExtension;
                }
                else
                    NewName = "";
            }
            else
            {
                NewFileNameModel nameModel = new NewFileNameModel(Filename, Extension ?? "", Folder, Is分割, SubtitleCommand, _fp, ref this._HasHundred);
                Number = nameModel.EpisodeNumber;
                SecondNumber = nameModel.SecondNumber;
                if (Is分割)
                    Part = nameModel.Part;
                else
                    Part = null;
                Subtitle = nameModel.SubTitle;
                if (!string.IsNullOrWhiteSpace(nameModel.NewName))
                {
                    string ext = string.IsNullOrEmpty(NewExtension) ? Extension : NewExtension;
                    NewName = nameModel.NewName.Trim() + ext.Trim();
                }
                else
                    NewName = "";
            }
            OnPropertyChanged(() => this.NumberString);
            OnPropertyChanged(() => NewName);
            OnPropertyChanged(() => CanRename);
        }
#endregion

 #region Private Function
        /// <summary>
        /// Errors reading the size are swallowed, leaving FileSize unchanged.
        /// </summary>
        private async void _update(ShellObject so)
        {
            try
            {
                FileInfo fl = new FileInfo(so.ParsingName);
                FileSize = (ulong)fl.Length;
            }
            catch
            {
            }
            SetExtension();

            _fp = await FolderPropertyManager.Get(so.Parent.ParsingName);
            // Media info and numbering run only for names not starting with "::", with folder
            // properties found, and with a size over 5,000,000 bytes; a null size fails the
            // comparison. MediainfoChecked is set either way.
            if (so.ParsingName.IndexOf("::") != 0 && _fp != null && FileSize > 5000000)
            {
                GetMediaInfo();
                // Checked after GetMediaInfo because a detected extension can turn the file into a
                // video.
                if (Kind == KIND.VIDEO)
                    UpdateNumber();
            }
            MediainfoChecked = true;
        }

        private void SetExtension()
        {
            // Names ending in one to three digits, a dot and at most one more digit get no
            // extension, so "Show 12.5" keeps ".5" as part of its name.
            if (Regex.IsMatch(Filename, @"\d{1,3}(\.\d?)$"))
                Extension = "";
            else
                Extension = System.IO.Path.GetExtension(FullName) ?? "";
        }
#endregion
    }
}
