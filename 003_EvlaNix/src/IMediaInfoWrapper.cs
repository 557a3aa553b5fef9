/*
 * The MediaInfo library's session as the program uses it (the 32-bit and 64-bit wrappers in
 * MagatheriumTwo implement it), with the library's stream and info kinds. The enum values are the
 * native library's own, since they are passed to it as they are.
 */
using System;

namespace EvlaNix
{
    public enum StreamKind
    {
        General = 0,
        Video = 1,
        Audio = 2,
        Text = 3,
        Other = 4,
        Image = 5,
        Menu = 6,
    }

    public enum InfoKind
    {
        Name = 0,
        Text = 1,
        Measure = 2,
        Options = 3,
        NameText = 4,
        MeasureText = 5,
        Info = 6,
        HowTo = 7,
    }

    public interface IMediaInfoWrapper : IDisposable
    {
        /// <summary>
        /// ファイルを開いて解析する。ライブラリの結果(0は失敗)を返す。
        /// </summary>
        int Open(string FileName);

        void Close();

        /// <summary>
        /// StreamKindのStreamNumber番目のストリームのParameter番目の値(KindOfInfoの種類)を返す。
        /// </summary>
        string Get(StreamKind StreamKind, int StreamNumber, int Parameter, InfoKind KindOfInfo);
    }
}
