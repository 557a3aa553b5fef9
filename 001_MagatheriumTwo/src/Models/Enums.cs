/*
 * The enums of the file and folder models: grouping of a folder's list, the kind, mode and
 * database state of a file item, and the transfer match state.
 */
namespace MagatheriumTwo.Models
{
    /// <summary>
    /// フォルダのグループ表示。FolderPropertyのgroup_modeにintで保存する。
    /// </summary>
    public enum FOLDER_GROUP_MODE
    {
        No = 0,
        Date = 1,
        Size = 2,
        ItemType = 3,
    }

    /// <summary>
    /// アイテムの種類。intで保存し、0(既定値)はフォルダとして読み戻す。
    /// </summary>
    public enum KIND
    {
        FOLDER = 0,
        FILE = 1,
        VIDEO = 2,
    }

    /// <summary>
    /// ファイルの状態(話数の重複、書込中でサイズが変化している)
    /// </summary>
    public enum MODE
    {
        通常,
        重複,
        サイズ変化,
    }

    /// <summary>
    /// ファイル情報の状態。4未満はDBへの書込待ち(FileManagerは4未満があれば更新間隔を短くする)、
    /// 4以上は読込済・書込済。
    /// </summary>
    public enum FILESTATUS
    {
        CREATED = 0,
        CHECK_READY = 1,
        WRITE_READY = 2,
        LOADED = 4,
        COMPLETE = 5,
    }

    /// <summary>
    /// 転送先の照合結果
    /// </summary>
    public enum GROUPING_FILE_MODE
    {
        通常,
        単独マッチ,
        複数マッチ,
        サイズ変化,
    }
}
