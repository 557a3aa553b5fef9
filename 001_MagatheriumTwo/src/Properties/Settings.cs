/*
 * The program's user-scoped application settings (window-independent choices kept by .NET's
 * settings store): closing the video window with the program, and the theme's accent and shade.
 */
using System.Configuration;

namespace MagatheriumTwo.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// 終了時にビデオウインドウも閉じる
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ClosingWithVideo
        {
            get { return (bool)this["ClosingWithVideo"]; }
            set { this["ClosingWithVideo"] = value; }
        }

        /// <summary>
        /// アクセントカラーの名前
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("Blue")]
        public string ThemeColor
        {
            get { return (string)this["ThemeColor"]; }
            set { this["ThemeColor"] = value; }
        }

        /// <summary>
        /// 暗いテーマ
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ThemeIsDark
        {
            get { return (bool)this["ThemeIsDark"]; }
            set { this["ThemeIsDark"] = value; }
        }
    }
}
