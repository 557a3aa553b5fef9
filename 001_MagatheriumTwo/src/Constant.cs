/*
 * The program's enums outside Models: the browser's folder kinds, states, sort orders and modes,
 * the video window choice (namespace MagatheriumTwo.Constant), and the size and date groups of the
 * file list (namespace MagatheriumTwo).
 */
namespace MagatheriumTwo.Constant
{
    /// <summary>
    /// フォルダの起点(ホームフォルダかビデオライブラリか)
    /// </summary>
    public enum FOLDER_STYLE
    {
        Home,
        Video,
    }

    /// <summary>
    /// フォルダの話数の状態
    /// </summary>
    public enum FOLDER_STATUS
    {
        通常,
        不足,
        欠番,
    }

    /// <summary>
    /// ファイル一覧の並び順
    /// </summary>
    public enum SORT_MODE
    {
        通常,
        作成日付,
        更新日付,
        再生日付,
        転送日付,
    }

    /// <summary>
    /// Metro画面の表示中の一覧
    /// </summary>
    public enum BROWSER_MODE
    {
        HOME,
        VIDEO_LIB,
        CREATE,
        PLAY,
        TRANSFER,
        FAVOLITE,
    }

    /// <summary>
    /// ビデオウインドウの種類。DirectShowはEvdetecVideoHostの既定のウインドウ、
    /// MediaElementは引数MEDIA_ELEMENTSで開くウインドウ。SettingData.VideoModuleにintで保存する。
    /// </summary>
    public enum VIDEO_MODULE
    {
        DirectShow = 0,
        MediaElement = 1,
    }
}

namespace MagatheriumTwo
{
    /// <summary>
    /// ファイルサイズのグループ。MnnはnnMBクラスで値がnn(FileGroupConverterが表示する)。
    /// FileItemBaseは値の大きい順に並べるので、SMALLとM0はM40より小さく、LARGEはM700より大きい。
    /// FOLDERはフォルダで、一覧の先頭に来るので最大の値。
    /// </summary>
    public enum FILE_SIZE_GROUP
    {
        M0 = 0,
        SMALL = 1,
        M40 = 40,
        M50 = 50,
        M60 = 60,
        M70 = 70,
        M80 = 80,
        M90 = 90,
        M100 = 100,
        M120 = 120,
        M140 = 140,
        M160 = 160,
        M180 = 180,
        M200 = 200,
        M220 = 220,
        M240 = 240,
        M260 = 260,
        M280 = 280,
        M300 = 300,
        M400 = 400,
        M500 = 500,
        M600 = 600,
        M700 = 700,
        LARGE = 800,
        FOLDER = 10000,
    }

    /// <summary>
    /// 作成日付のグループ。FileItemBaseは値の小さい順(新しい順)に並べる。
    /// </summary>
    public enum FILE_DATE_GROUP
    {
        FOLDER,
        TODAY,
        YESTADAY,
        THREE_DAYS,
        THIS_WEEK,
        LAST_WEEEK,
        THIS_MONTH,
        TWO_MONTHS,
        THIS_YEAR,
        OLD,
    }
}
