/*
 * Keeps the application's settings in one SettingData instance and persists it as XML with
 * XmlSerializer. Load replaces that instance with the deserialized file, or with a fresh default
 * instance when the file is absent or unreadable. Save writes the current instance back. Each
 * static property reads or writes a field of the current instance. Values set before Load are
 * therefore discarded when Load runs, and changes reach disk only when Save is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

using MagatheriumTwo.Constant;
using NLog;

namespace MagatheriumTwo
{
    /// <summary>
    /// 設定。値はSettingDataに持ち、Load()で読み込み、Save()で書き込む。
    /// </summary>
    public static class CommonSetting
    {
        static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Starts as a default instance, so properties return the SettingData field defaults even
        /// if Load is never called.
        /// </summary>
        static SettingData _data = new SettingData();

        /// <summary>
        /// 設定ファイルのパス。既定は %APPDATA%\MagatheriumTwo\setting.xml
        /// </summary>
        public static string SettingFile { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MagatheriumTwo", "setting.xml");

        /// <summary>
        /// SettingFileから読み込む。ファイルが無いか読めないときは既定値になる。
        /// </summary>
        public static void Load()
        {
            SettingData data = null;
            try
            {
                if (File.Exists(SettingFile))
                {
                    using (var stream = File.OpenRead(SettingFile))
                    {
                        data = (SettingData)new XmlSerializer(typeof(SettingData)).Deserialize(stream);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so a corrupt file leads to defaults without an error
                // reaching the caller; the next Save then overwrites the file with those defaults.
                _logger.Warn(ex, "設定ファイルを読めないので既定値を使います: " + SettingFile);
            }
            // The whole object is swapped, not merged, so every property reflects the newly loaded
            // data at once.
            _data = data ?? new SettingData();
        }

        /// <summary>
        /// SettingFileに書き込む。
        /// </summary>
        public static void Save()
        {
            // GetDirectoryName returns null or empty for a bare file name, and that case skips
            // directory creation.
            var folder = Path.GetDirectoryName(SettingFile);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            // File.Create truncates an existing file. Exceptions from here or from serialization
            // are not caught and reach the caller.
            using (var stream = File.Create(SettingFile))
            {
                new XmlSerializer(typeof(SettingData)).Serialize(stream, _data);
            }
        }

        public static string AudioRenderer { get => _data.AudioRenderer; set => _data.AudioRenderer = value; }
        public static bool Crawler { get => _data.Crawler; set => _data.Crawler = value; }
        public static bool DB最適化 { get => _data.DB最適化; set => _data.DB最適化 = value; }
        public static string FFMpeg { get => _data.ffmpeg; set => _data.ffmpeg = value; }
        public static bool FilenameEditable { get => _data.FilenameEditable; set => _data.FilenameEditable = value; }
        public static bool Flagビデオウインドウをセカンダリに表示 { get => _data.Flagビデオウインドウをセカンダリに表示; set => _data.Flagビデオウインドウをセカンダリに表示 = value; }
        public static bool FlvDelete { get => _data.FlvDelete; set => _data.FlvDelete = value; }
        public static string HomeFolder { get => _data.HomeFolder; set => _data.HomeFolder = value; }
        public static bool IsTagWrite { get => _data.IsTagWrite; set => _data.IsTagWrite = value; }
        public static bool ShowMyComputer { get => _data.ShowMyComputer; set => _data.ShowMyComputer = value; }
        public static int SubtitleDecoration { get => _data.SubtitleDecoration; set => _data.SubtitleDecoration = value; }
        public static string ThrowWords { get => _data.ThrowWords; set => _data.ThrowWords = value; }
        /// <summary>
        /// The stored int is cast straight to the enum, so a number with no named member is
        /// returned unchanged as an unnamed enum value.
        /// </summary>
        public static VIDEO_MODULE VideoModule { get => (VIDEO_MODULE)_data.VideoModule; set => _data.VideoModule = (int)value; }

        /// <summary>
        /// 音量(0～100)。整数で保存する。
        /// </summary>
        public static double Volume { get => _data.Volume; set => _data.Volume = (int)Math.Round(value); }
        public static bool ドライブが異なってもムーブする { get => _data.ドライブが異なってもムーブする; set => _data.ドライブが異なってもムーブする = value; }
        public static string ビデオを表示するディスプレイ { get => _data.ビデオを表示するディスプレイ; set => _data.ビデオを表示するディスプレイ = value; }

        /// <summary>
        /// 実行可能ファイルの拡張子(空白区切り)。nullにはならない。
        /// </summary>
        public static string 実行可能ファイル { get => _data.実行可能ファイル ?? ""; set => _data.実行可能ファイル = value ?? ""; }
        public static bool 道連れ転送 { get => _data.道連れ転送; set => _data.道連れ転送 = value; }
        public static bool 二重起動禁止 { get => _data.二重起動禁止; set => _data.二重起動禁止 = value; }
    }

    /// <summary>
    /// XmlSerializer creates this with its parameterless constructor and sets only the elements
    /// present in the file, so the field initializers act as defaults for settings missing from
    /// older files. Several fields, such as Color, Width and WindowPlacement, have no CommonSetting
    /// property, but they are still saved and loaded with the rest.
    /// </summary>
    public class SettingData
    {
        public bool DB最適化;
        public bool FilenameEditable;
        public bool Flagビデオウインドウをセカンダリに表示;
        public bool FlvDelete;
        #region 属性
        public MagatheriumTwo.Models.FOLDER_GROUP_MODE group_mode;
        #endregion
        public bool IsTagWrite;
        public bool Mediainfo;
        public bool ShowMyComputer;
        public bool SideBarVisibility;
        public IoLib.WINDOWPLACEMENT WindowPlacement;
        public double 検索Box高さ;
        /// <summary>
        /// No initializer, so this is null until set; the CommonSetting property maps null to an
        /// empty string in both directions.
        /// </summary>
        public string 実行可能ファイル;
        public bool 道連れ転送;
        public bool 二重起動禁止;

        #region メンバ
        public string AudioRenderer = "";
        public string Color = "Blue";
        public bool Crawler = true;
        public string ffmpeg = "";
        public double Hight = 600.0;
        public string HomeFolder = "";
        public bool LeftPanelPin = true;
        public int SubtitleDecoration = 2;
        public bool ThemeIsLight = true;
        public string ThrowWords = "予備";
        public int VideoModule = 1;
        public bool VIdeoWindowShowInTaskbar = true;
        public int Volume = 100;
        public double Width = 800.0;
        public bool ドライブが異なってもムーブする = true;
        public string ビデオを表示するディスプレイ = "";

        /// <summary>
        /// Starts empty; on load the serializer adds the file's entries to this list.
        /// </summary>
        public List<転送履歴Item> 転送履歴List = new List<転送履歴Item>();
        #endregion
    }

    public class 転送履歴Item
    {
        /// <summary>
        /// Initialized to the construction time, and overwritten by the file's value when one is
        /// present.
        /// </summary>
        public System.DateTime Date = System.DateTime.Now;
        public string path = "";
    }
}
