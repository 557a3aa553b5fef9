/*
 * Keeps numeric settings for each column of a file browser and recomputes them whenever the model
 * reports a loaded folder. Each property raises change notification through SetProperty, so bound
 * elements follow every new value. On a reset, the date, description and size columns get fixed
 * values. The video-detail columns and the numbering, part, rename and subtitle columns are set
 * either to 0 or to a fixed value, based on the folder's properties and the current file list.
 */
using Microsoft.Practices.Prism.Mvvm;
using MagatheriumTwo.Models;
using System.Linq;

namespace MagatheriumTwo.ViewModels {
#pragma warning disable 1591, 403
    internal class BrowserColumnViewModel : BrowserViewModelBase {
        private double _ColumnAspect;
        private double _ColumnBitrate;
        /// <summary>
        /// These initialisers equal what ColumnAdjust assigns, so the values before the first load
        /// match a later reset; fields without one start at 0.
        /// </summary>
        private double _ColumnCreateTime = 110;
        private double _ColumnDescription = 100;
        private double _ColumnDuration;
        private double _ColumnExtension = 50;
        /// <summary>
        /// ColumnAdjust never reassigns filename or extension, so these keep 300 and 50 unless set
        /// from outside.
        /// </summary>
        private double _ColumnFilename = 300;
        private double _ColumnLastWriteTime = 110;
        private double _ColumnNewFilename;
        private double _ColumnNumber;
        private double _ColumnPart;
        private double _ColumnResolution;
        private double _ColumnSize = 80;
        private double _ColumnSubtitle;

        public BrowserColumnViewModel(BrowserModel model)
            : base(model) {
                // Reruns ColumnAdjust after every folder load, so the values always describe the
                // folder just loaded.
                _model.FolderLoaded += (sender, e) => {
                    ColumnAdjust();
                };
        }

        public double ColumnAspect {    // アスペクト比
            get {return _ColumnAspect;}
            set {SetProperty(ref _ColumnAspect, value);}
        }

        public double ColumnBitrate {   // ビットレート
            get {return _ColumnBitrate;}
            set {SetProperty(ref _ColumnBitrate, value);}
        }

        public double ColumnCreateTime {    // 作成（取得）日時
            get {return _ColumnCreateTime;}
            set {SetProperty(ref _ColumnCreateTime, value);}
        }

        public double ColumnDescription {   // ファイル（ディレクトリ）説明文
            get {return _ColumnDescription;}
            set {SetProperty(ref _ColumnDescription, value);}
        }

        public double ColumnDuration {  // 再生時間
            get {return _ColumnDuration;}
            set {SetProperty(ref _ColumnDuration, value);}
        }

        public double ColumnExtension { // 拡張子
            get {return _ColumnExtension;}
            set {SetProperty(ref _ColumnExtension, value);}
        }

        public double ColumnFilename {  // ファイル（ディレクトリ）名
            get {return _ColumnFilename;}
            set {SetProperty(ref _ColumnFilename, value);}
        }

        public double ColumnLastWriteTime { // 更新日時
            get {return _ColumnLastWriteTime;}
            set {SetProperty(ref _ColumnLastWriteTime, value);}
        }

        public double ColumnNewFilename {   // リネーム後名
            get {return _ColumnNewFilename;}
            set {SetProperty(ref _ColumnNewFilename, value);}
        }

        public double ColumnNumber {    // ディレクトリ内通し番号（ファイル，ディレクトリ）
            get {return _ColumnNumber;}
            set {SetProperty(ref _ColumnNumber, value);}
        }

        public double ColumnPart {  // パート（ディレクトリ内通しパート）
            get {return _ColumnPart;}
            set {SetProperty(ref _ColumnPart, value);}
        }

        public double ColumnResolution {    // 解像度（列）
            get {return _ColumnResolution;}
            set {SetProperty(ref _ColumnResolution, value);}
        }

        public double ColumnSize {  // サイズ
            get {return _ColumnSize;}
            set {SetProperty(ref _ColumnSize, value);}
        }

        public double ColumnSubtitle {  // 字幕
            get {return _ColumnSubtitle;}
            set {SetProperty(ref _ColumnSubtitle, value);}
        }

        /// <summary>
        /// SetProperty skips notification when a value is unchanged, so reloading a folder of the
        /// same shape fires no change events.
        /// </summary>
        protected void ColumnAdjust() {
            ColumnCreateTime = 110;
            ColumnLastWriteTime = 110;
            ColumnDescription = 100;
            ColumnSize = 80;

            // The video-detail columns depend only on the folder flag; a missing folder property
            // counts as having no video.
            if((_model.FolderProperty == null) || !_model.FolderProperty.HasVideoFile) {
                ColumnResolution = 0;
                ColumnDuration = 0;
                ColumnAspect = 0;
                ColumnBitrate = 0;
            } else {
                ColumnResolution = 80;
                ColumnDuration = 50;
                ColumnAspect = 40;
                ColumnBitrate = 80;
            }

            // This test is separate from HasVideoFile: the folder must not be marked Exclusion,
            // and the file list must hold at least one VIDEO entry. An empty list falls here and
            // zeroes all four values.
            if((_model.FolderProperty == null) || _model.FolderProperty.Exclusion || !Files.Any(x => x.Kind == KIND.VIDEO)) {
                ColumnNumber = 0;
                ColumnPart = 0;
                ColumnNewFilename = 0;
                ColumnSubtitle = 0;
            } else {
                // For example, if one file has number string "03" and no file has Part above 0,
                // ColumnNumber becomes 50 and ColumnPart becomes 0.
                if(Files.Any(x => x.NumberString.Length > 0)) {
                    ColumnNumber = 50;
                } else {
                    ColumnNumber = 0;
                }

                if(Files.Any(x => x.Part > 0)) {
                    ColumnPart = 40;
                } else {
                    ColumnPart = 0;
                }

                // Only video entries count, and only when their new name is non-empty and differs
                // from the current name; renames equal to the old name leave this at 0.
                if(Files.Any(x => (x.Kind == KIND.VIDEO) && (x.NewName.Length > 0) && (x.Filename != x.NewName))) {
                    ColumnNewFilename = 100;
                } else {
                    ColumnNewFilename = 0;
                }

                // Unlike the three values above, subtitle gets 100 whenever this branch runs, with
                // no per-file test.
                ColumnSubtitle = 100;
            }
        }
    }
#pragma warning restore 1591, 403
}
