using System.Collections.Generic;

namespace MagatheriumTwo
{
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

        public List<転送履歴Item> 転送履歴List = new List<転送履歴Item>();
        #endregion
    }

    public class 転送履歴Item
    {
        public System.DateTime Date = System.DateTime.Now;
        public string path = "";
    }
}
