/*
 * Adds a bulk-rename view to the browser. Entering find text and a replacement gives each FileItem
 * among the model's files a ReplaceName preview, made by plain substring replacement.
 * ReplaceViewSource shows Files limited to FileItems and ordered by ReplaceSorter.
 * ReplaceItemViewSource shows the saved find/replace pairs from ReplaceItemCollection, optionally
 * only those that match current files. Double-clicking a file applies its rename or loads its name
 * as find text, and double-clicking a pair loads both strings. The pair list is re-checked when
 * the model reports that analysis is complete.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;

using MagatheriumTwo.Models;
using Microsoft.Practices.Prism.Commands;
using System.Collections;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace MagatheriumTwo.ViewModels
{
    internal class BrowserReplaceViewModel:BrowserTransferViewModel
    {
        private DelegateCommand<object> _ReplaceFileItemDoubleClikedCommand;
        private DelegateCommand<object> _ReplaceItemDoubleClick_command;
        private bool _IsReplaceItemMatch = true;
        private string _ReplaceText;
        private string _ReplaceViewFindText;

        private bool _ReplaceViewSelect;
        /// <summary>
        /// Holds the saved find/replace pairs. ReplaceItems exposes its Items collection to the
        /// view.
        /// </summary>
        ReplaceItemCollection replaceItemCollection = new ReplaceItemCollection();

                
        public BrowserReplaceViewModel(BrowserModel model) : base(model)
        {
            this.ReplaceViewSource = new CollectionViewSource();
            this.ReplaceViewSource.Source = this.Files;
            (this.ReplaceViewSource.View as ListCollectionView).CustomSort = new ReplaceSorter();
            this.ReplaceViewSource.Filter += this.ReplaceViewSource_Filter;

            this.ReplaceItemViewSource = new CollectionViewSource();
            this.ReplaceItemViewSource.Source = this.ReplaceItems;
            this.ReplaceItemViewSource.Filter += this.ReplaceItemViewSource_Filter;

            // Subscribed for the view model's lifetime and never removed here.
            _model.AnalizeComplete += _model_AnalizeComplete;

            this.InitReplaqceFileContextMenu();
        }



        public bool IsReplaceItemMatch
        {
            get
            {
                return this._IsReplaceItemMatch;
            }
            set
            {
                // Toggling the match-only filter re-checks every pair against the current files
                // before refreshing, so the filter sees fresh CanReplace values.
                if (this.SetProperty(ref this._IsReplaceItemMatch, value))
                {
                    this.replaceItemCollection.CheckReplace(this._model.GetFiles());
                    ReplaceItemViewSource.View.Refresh() ;
                }
            }
        }

        public DelegateCommand<object> ReplaceFileItemDoubleClikedCommand
        {
            get
            {
                // Only a ListBoxItem holding a FileItem is handled. A file whose status is
                // CAN_REPLACE is renamed, and then the pair is recorded and previews are
                // recomputed. Any other file puts its name without extension into the find box,
                // whose setter recalculates all previews.
                return this._ReplaceFileItemDoubleClikedCommand ?? (this._ReplaceFileItemDoubleClikedCommand = new DelegateCommand<object>(x =>
                       {
                           var listboxitem = x as ListBoxItem;
                           if (listboxitem != null)
                           {
                               var fileitem = listboxitem.Content as FileItem;
                               if(fileitem!=null){
                                   if (fileitem.ReplaceStatus == FileReplaceItem.REPLACE_STATUS.CAN_REPLACE)
                                   {
                                       fileitem.ReplaceUpdate();
                                       this.UpdateReplace();
                                   }
                                   else
                                   {
                                       ReplaceViewFindText = fileitem.FilenameWithoutExtension;
                                   }
                               }
                           }
                       }));
            }
        }
        public DelegateCommand<object> ReplaceItemDoubleClickCommand
        {
            get
            {
                return this._ReplaceItemDoubleClick_command ?? (this._ReplaceItemDoubleClick_command = new DelegateCommand<object>(x =>
                       {
                           var listboxitem = x as ListBoxItem;
                           if (listboxitem != null)
                           {
                               var replaceitem = listboxitem.Content as ReplaceItem;
                               if (replaceitem != null)
                               {
                                   // The backing fields are written first and notified afterwards,
                                   // so SetReplace runs once with both new values instead of once
                                   // per property.
                                   this._ReplaceViewFindText = replaceitem.FindString;
                                   this._ReplaceText = replaceitem.ReplaceString;
                                   base.OnPropertyChanged(() => this.ReplaceViewFindText);
                                   base.OnPropertyChanged(() => this.ReplaceText);
                                   this.SetReplace();
                               }
                           }
                       }));
            }
        }

        public ObservableCollection<ReplaceItem> ReplaceItems
        {
            get
            {
                return replaceItemCollection.Items;
            }
        }
        public CollectionViewSource ReplaceItemViewSource { get; set; }
        public string ReplaceText
        {
            get
            {
                return this._ReplaceText;
            }
            set
            {
                if (this.SetProperty(ref this._ReplaceText, value))
                {
                    this.SetReplace();
                }
            }
        }
        public string ReplaceViewFindText
        {
            get
            {
                return this._ReplaceViewFindText;
            }
            set
            {
                if (this.SetProperty(ref this._ReplaceViewFindText, value))
                {
                    this.SetReplace();
                }
            }
        }

        public bool ReplaceViewSelect
        {
            get
            {
                return this._ReplaceViewSelect;
            }
            set
            {
                if (this.SetProperty(ref this._ReplaceViewSelect, value))
                {
                    base.OnPropertyChanged(() => this.ReplaceViewSelect);
                    replaceItemCollection.CheckReplace(this._model.GetFiles());
                    ReplaceItemViewSource.View.Refresh();
                }
            }
        }
        public CollectionViewSource ReplaceViewSource { get; set; }
        /// <summary>
        /// ファイルリスト用のコンテキストメニュー
        /// </summary>
        public FileContextMenu ReplaqceFileContextMenu { get; set; }




        public async void UpdateReplace()
        {
            if (!string.IsNullOrWhiteSpace(this.ReplaceViewFindText))
            {
                // Records the current pair only when find text is not blank; the third argument is
                // passed as false.
                replaceItemCollection.UpdateItem(ReplaceViewFindText, ReplaceText, false);
            }
            // Waits three seconds before recomputing previews for the renamed files.
            await Task.Delay(3000);
            SetReplace();
        }




        /// <summary>
        /// Does nothing unless the replace view is selected. The pair check runs on the event's
        /// thread, and the view refresh is posted to the UI dispatcher.
        /// </summary>
        void _model_AnalizeComplete(object sender, EventArgs e)
        {
            if (ReplaceViewSelect)
            {
                replaceItemCollection.CheckReplace(this._model.GetFiles());
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ReplaceItemViewSource.View.Refresh();
                    }));
            }
        }
        /// <summary>
        /// The menu receives delegates instead of values, so it reads the files and folders at the
        /// moment it is used.
        /// </summary>
        private void InitReplaqceFileContextMenu()
        {
            this.ReplaqceFileContextMenu = new FileContextMenu();
            this.ReplaqceFileContextMenu.GetFiles = this._model.GetFiles;
            this.ReplaqceFileContextMenu.GetFolder = () => { return this._model.CurrentFolder; };
            this.ReplaqceFileContextMenu.GetAnotherWindowFolder = this._model.GetAnotherWindowFolder;
            this.ReplaqceFileContextMenu.CreateTransferMenu();
        }
        /// <summary>
        /// With match-only off, every pair is shown. Otherwise only pairs whose CanReplace is
        /// Visible pass.
        /// </summary>
        void ReplaceItemViewSource_Filter(object sender, FilterEventArgs e)
        {
            if (!this.IsReplaceItemMatch)
            {
                e.Accepted = true;
            }
            else
            {
                var item = e.Item as ReplaceItem;
                e.Accepted = item.CanReplace == System.Windows.Visibility.Visible;
            }
        }
        /// <summary>
        /// Only FileItem entries of Files appear in the rename view; any other item is hidden.
        /// </summary>
        void ReplaceViewSource_Filter(object sender, FilterEventArgs e)
        {
            if (e.Item is FileItem)
            {
                e.Accepted = true;
                return;
            }
            e.Accepted = false;
        }
        /// <summary>
        /// Snapshots both strings, then computes previews on the thread pool. For example, with
        /// find "_old" and replace "", the file "clip_old" previews as "clip". A file with no
        /// match, or any file when find is empty, gets "". If either property changes during the
        /// loop, the loop stops early, because the newer call will recompute. The view is refreshed
        /// afterwards in either case.
        /// </summary>
        private async void SetReplace()
        {
            var find = ReplaceViewFindText;
            var replace = ReplaceText;
            await Task.Run(() =>
                   {
                       foreach (var fileitem in this._model.GetFiles().OfType<FileItem>().ToArray())
                       {
                           if (find != ReplaceViewFindText || replace != ReplaceText)
                           {
                               return;
                           }
                           if (!string.IsNullOrEmpty(find) && fileitem.FilenameWithoutExtension.Contains(find))
                           {
                               fileitem.ReplaceName = fileitem.FilenameWithoutExtension.Replace(find, replace);

                           }
                           else
                           {
                               fileitem.ReplaceName = "";
                           }
                       }
                   });
            this.ReplaceViewSource.View.Refresh();
        }



        /// <summary>
        /// A folder and a non-folder are ordered by the numeric difference of their KIND values.
        /// Two folders are ordered by filename. Any other pair is ordered by ReplaceStatus value
        /// and then by filename, and this also applies when two different non-folder kinds meet.
        /// </summary>
        class ReplaceSorter : IComparer
        {
            public int Compare(object x, object y)
            {
                var fx = x as FileItemBase;
                var fy = y as FileItemBase;
                if (fx.Kind != fy.Kind)
                {
                    if (fx.Kind == KIND.FOLDER || fy.Kind == KIND.FOLDER)
                    {
                        return (int)fx.Kind - (int)fy.Kind;
                    }
                }
                if (fx.Kind == KIND.FOLDER)
                {
                    return fx.Filename.CompareTo(fy.Filename);
                }

                var fxr = x as FileReplaceItem;
                var fyr = y as FileReplaceItem;
                if (fxr.ReplaceStatus != fyr.ReplaceStatus)
                {
                    return (int)fxr.ReplaceStatus - (int)fyr.ReplaceStatus;
                }

                return fx.Filename.CompareTo(fy.Filename);
            }
        }
    }
}
