/*
 * Backs the transfer column of the file browser. It keeps a sorted, filterable list of registered
 * destination folders (grouping items, each with a title and keyword), lets the user register new
 * ones, and moves video files from the current folder into a matching destination. The constructor
 * builds both collection views and subscribes to the model's AnalizeComplete event. While the
 * transfer view is selected, each analysis reruns CheckMatch: grouping-item matches are reset,
 * every file re-checks itself, and both views refresh. Selecting a grouping item or transferring a
 * file raises GotoAnotherFolderRequest with the target path as the sender.
 */
using Microsoft.Practices.Prism.Commands;
using MagatheriumTwo.Models;
using MagatheriumTwo.Views;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MagatheriumTwo.ViewModels
{
    class BrowserTransferViewModel : BrowserColumnViewModel
    {
        DelegateCommand _DeleteGroupingItem_command;

        DelegateCommand<object> _GroupingItemDoubleCliced_command;

        DelegateCommand _RegistEntry_command;

        /// <summary>
        /// Current list selection; its setter also drives navigation and the delete command's
        /// enabled state.
        /// </summary>
        GroupingItem _SelectedGroupingItem;

        DelegateCommand<ListBoxItem> _TransferFileItemDoubleClicked_command;

        DelegateCommand _TransferFolderBrows_command;

        bool _TransferMenuIsOpen;

        DelegateCommand _TransferPasteAddress_command;

        /// <summary>
        /// The registration strings start as "" rather than null, so the Length checks in
        /// RegistEntryCommand, SetRegistAddress and TransferFile never see null.
        /// </summary>
        bool _TransferViewSelect;
        string _grouping_item_filter = "";
        /// <summary>
        /// Starts true, so the grouping list first shows only items that match the current folder's
        /// files.
        /// </summary>
        bool _isMatch = true;
        string _RegistAddress = "";
        string _RegistKeyword = "";
        string _RegistName = "";

        public BrowserTransferViewModel(BrowserModel model) : base(model)
        {
            // Design mode skips everything that touches the shared collection, the model and the
            // view sources.
            if (!MyTools.IsInDesignMode())
            {
                this.InitGroupingItems();
                this.InitViewSource();
                // Matching is recomputed after each analysis only while the transfer view is
                // shown.
                _model.AnalizeComplete += (sender, e) =>
                {
                    if (this.TransferViewSelect)
                    {
                        this.CheckMatch();
                    }
                };
                this.InitTransferFileContextMenu();
            }
        }

        public event EventHandler GotoAnotherFolderRequest;

        public DelegateCommand DeleteGroupingItemCommand
        {
            get
            {
                // CanExecute is re-queried from the SelectedGroupingItem setter, so the delete
                // button follows the selection.
                return _DeleteGroupingItem_command ?? (_DeleteGroupingItem_command = new DelegateCommand(() =>
                {
                    if (this.SelectedGroupingItem != null)
                    {
                        this.GroupItems.Remove(this.SelectedGroupingItem);
                    }
                }, () =>
                {
                    return this.SelectedGroupingItem != null;
                }));
            }
        }

        public DelegateCommand<object> GroupingItemDoubleClicedCommand
        {
            get
            {
                return _GroupingItemDoubleCliced_command ?? (_GroupingItemDoubleCliced_command = new DelegateCommand<object>(folder =>
                {
                }, folder => true));
            }
        }

        public string GroupingItemFilter
        {
            get
            {
                return _grouping_item_filter;
            }
            set
            {
                if (this._grouping_item_filter != value)
                {
                    this._grouping_item_filter = value;
                    this.OnPropertyChanged(() => this.GroupingItemFilter);
                    // The null check covers design mode, where InitGroupingItems never ran.
                    // Refresh re-runs the filter predicate with the new text.
                    if (this.GroupingItemViewSource != null)
                    {
                        this.GroupingItemViewSource.View.Refresh();
                    }
                }
            }
        }

        public CollectionViewSource GroupingItemViewSource { get; set; }

        public GroupingItemCollection GroupItems { get; set; }

        public bool IsMatch
        {
            get
            {
                return _isMatch;
            }
            set
            {
                // Switches the grouping filter between matched-only mode and text-search mode; the
                // search text is ignored while this is true.
                if (value != this._isMatch)
                {
                    this._isMatch = value;
                    this.OnPropertyChanged(() => this.IsMatch);
                    if (this.GroupingItemViewSource != null)
                    {
                        this.GroupingItemViewSource.View.Refresh();
                    }
                }
            }
        }

        public string RegistAddress
        {
            get
            {
                return _RegistAddress;
            }
            set
            {
                if (this._RegistAddress != value)
                {
                    this._RegistAddress = value;
                    this.OnPropertyChanged(() => this.RegistAddress);
                    // Looks up a title for the new folder and fills RegistName, and RegistKeyword
                    // if it is empty.
                    this.SetRegistAddress(value);
                }
            }
        }

        public DelegateCommand RegistEntryCommand
        {
            get
            {
                return _RegistEntry_command ?? (_RegistEntry_command = new DelegateCommand(() =>
                            {
                                // Trace after adding: RegistAddress = "" runs
                                // SetRegistAddress(""), which has no await on that path.
                                // Directory.Exists("") is false, so RegistName becomes "" at once.
                                // The keyword is still non-empty then, so it is not overwritten
                                // until the next line clears it. CheckMatch then recomputes so the
                                // new entry's matches show.
                                var gi = new GroupingItem { FullName = this.RegistAddress, Title = this.RegistName, SearchText = this.RegistKeyword, IsEdit = true };
                                this.GroupItems.Items.Add(gi);
                                RegistAddress = "";
                                RegistKeyword = "";
                                this.CheckMatch();
                            }, () =>
                            {
                                // All three fields must be non-empty. The RegistName and
                                // RegistKeyword setters raise CanExecuteChanged; an address change
                                // reaches it indirectly through SetRegistAddress setting
                                // RegistName.
                                return this.RegistName.Length > 0 && this.RegistAddress.Length > 0 && _RegistKeyword.Length > 0;
                            }));
            }
        }

        public string RegistKeyword
        {
            get
            {
                return _RegistKeyword;
            }
            set
            {
                // CanExecuteChanged is raised even when the value did not change.
                this.SetProperty(ref _RegistKeyword, value);
                this.RegistEntryCommand.RaiseCanExecuteChanged();
            }
        }

        public string RegistName
        {
            get
            {
                return _RegistName;
            }
            set
            {
                if (this._RegistName != value)
                {
                    this._RegistName = value;
                    this.OnPropertyChanged(() => this.RegistName);
                    this.RegistEntryCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public GroupingItem SelectedGroupingItem
        {
            get
            {
                return this._SelectedGroupingItem;
            }
            set
            {
                // Navigation fires only on an actual change to a non-null item. Re-selecting the
                // same item does not navigate again, and clearing the selection does not navigate.
                if (this.SetProperty(ref _SelectedGroupingItem, value) && value != null)
                {
                    if (this.GotoAnotherFolderRequest != null)
                    {
                        this.GotoAnotherFolderRequest(value.FullName, EventArgs.Empty);
                    }
                }
                // Raised on every set, including a null selection, so the delete command disables.
                this.DeleteGroupingItemCommand.RaiseCanExecuteChanged();
            }
        }

        public FileContextMenu TransferFileContextMenu { get; set; }

        public DelegateCommand<ListBoxItem> TransferFileItemDoubleClickedCommand
        {
            get
            {
                return _TransferFileItemDoubleClicked_command ?? (_TransferFileItemDoubleClicked_command = new DelegateCommand<ListBoxItem>(x =>
                {
                    if (x != null)
                    {
                        // A file starts a transfer. A folder expands the current tree node and
                        // selects the child whose ParsingName equals the folder's FullName.
                        if (x.Content is FileItem)
                        {
                            this.TransferFile(x.Content as FileItem);
                        }
                        else if (x.Content is FolderItem && this.SelectedFolderNode != null)
                        {
                            // Children are loaded synchronously so the loop below sees them.
                            this.SelectedFolderNode.LoadChildrenSync();
                            this.SelectedFolderNode.IsExpanded = true;
                            foreach (var s in this.SelectedFolderNode.Children)
                            {
                                if (s.Shell.ParsingName == (x.Content as FolderItem).FullName)
                                {
                                    s.IsSelected = true;
                                }
                            }
                        }
                    }
                }));
            }
        }

        public DelegateCommand TransferFolderBrowsCommand
        {
            get
            {
                return _TransferFolderBrows_command ?? (_TransferFolderBrows_command = new DelegateCommand(() =>
                {
                    // A folder picker that opens at the current address; the address changes only
                    // when the user confirms a different folder, so the title lookup is not
                    // repeated for the same path.
                    var dlg = new CommonOpenFileDialog();
                    dlg.Title = "フォルダを設定します";
                    dlg.EnsureReadOnly = true;
                    dlg.IsFolderPicker = true;
                    dlg.AllowNonFileSystemItems = true;
                    dlg.InitialDirectory = this.RegistAddress;
                    dlg.DefaultDirectory = this.RegistAddress;
                    var previous = this.RegistAddress;
                    if (dlg.ShowDialog() == CommonFileDialogResult.Ok && previous != dlg.FileName)
                    {
                        this.RegistAddress = dlg.FileName;
                    }
                }));
            }
        }

        public bool TransferMenuIsOpen
        {
            get
            {
                return _TransferMenuIsOpen;
            }
            set
            {
                if (this.SetProperty(ref _TransferMenuIsOpen, value))
                {
                    // Opening the menu recomputes matches; closing it does nothing.
                    if (value)
                    {
                        this.CheckMatch();
                    }
                }
            }
        }

        public DelegateCommand TransferPasteAddressCommand
        {
            get
            {
                return _TransferPasteAddress_command ?? (_TransferPasteAddress_command = new DelegateCommand(() =>
                {
                    var clipText = System.Windows.Clipboard.GetText()??"";
                    // Only drive-letter paths that exist are taken. "C:\Videos" passes; "C:\"
                    // fails the length check, and "\\server\share" fails the ':' check at index 1.
                    // An empty clipboard becomes "" and is rejected by length.
                    if(clipText.Length > 3 && clipText[1] == ':' && clipText[2] == '\\' && System.IO.Directory.Exists(clipText))
                    {
                        this.RegistAddress = clipText;
                    }
                }, () => true));
            }
        }

        public bool TransferViewSelect
        {
            get
            {
                return _TransferViewSelect;
            }
            set
            {
                if (this.SetProperty(ref _TransferViewSelect, value))
                {
                    if (value)
                    {
                        // Matching runs only if the base view model already has a file list.
                        if (this.Files != null)
                        {
                            this.CheckMatch();
                        }
                    }
                }
            }
        }

        public CollectionViewSource TransferViewSource { get; private set; }

        /// <summary>
        /// Empty here; subclasses may override to act on another browser.
        /// </summary>
        protected virtual void CallAnotherBrowser(String fullname)
        {
        }

        protected void CheckMatch()
        {
            // Every grouping item is reset first so no match from an earlier folder survives; each
            // FileItem then recomputes its own match.
            this.GroupItems.Items.ForEach(x => x.IsMatch = false);
            this._model.GetFiles().OfType<FileItem>().ForEach(x => x.CheckMatch());
            // The refresh is queued on the application dispatcher, so it runs on the UI thread
            // after the current work, whatever thread called CheckMatch.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.GroupingItemViewSource.View.Refresh();
                this.TransferViewSource.View.Refresh();
            }));
        }

        void InitGroupingItems()
        {
            // The collection's static Instance is used, so any other code using Instance sees the
            // same entries.
            this.GroupItems = GroupingItemCollection.Instance;
            this.GroupingItemViewSource = new CollectionViewSource();
            this.GroupingItemViewSource.Source = this.GroupItems.Items;
            // Entries are listed by Title, ascending.
            this.GroupingItemViewSource.SortDescriptions.Add(new System.ComponentModel.SortDescription("Title", System.ComponentModel.ListSortDirection.Ascending));
            // In matched mode only items with IsMatch pass. Otherwise a non-empty filter is a
            // case-insensitive substring test on Title or SearchText: "CAT" keeps a title "my
            // cats". With an empty filter every item passes.
            this.GroupingItemViewSource.View.Filter = new Predicate<object>(x =>
            {
                var item = x as GroupingItem;
                if (this.IsMatch)
                {
                    if (!item.IsMatch)
                    {
                        return false;
                    }
                }
                if (!this.IsMatch && this.GroupingItemFilter.Length > 0)
                {
                    var filter = this.GroupingItemFilter.ToLower();
                    if (item.Title.ToLower().Contains(filter) || item.SearchText.ToLower().Contains(filter))
                    {
                        return true;
                    }
                    return false;
                }
                return true;
            });
        }

        void InitTransferFileContextMenu()
        {
            this.TransferFileContextMenu = new FileContextMenu();
            // Delegates, not values, are passed, so the menu reads the model's files and folder
            // when it is used.
            this.TransferFileContextMenu.GetFiles = this._model.GetFiles;
            this.TransferFileContextMenu.GetFolder = () => this._model.CurrentFolder;
            this.TransferFileContextMenu.GetAnotherWindowFolder = this._model.GetAnotherWindowFolder;
            this.TransferFileContextMenu.CreateTransferMenu();
        }

        void InitViewSource()
        {
            this.TransferViewSource = new CollectionViewSource();
            // TransferSorter replaces any sort descriptions; the cast assumes the default view
            // over Files is a ListCollectionView.
            this.TransferViewSource.Source = this.Files;
            (this.TransferViewSource.View as ListCollectionView).CustomSort = new TransferSorter();
            // Only video files reach the transfer list.
            this.TransferViewSource.Filter += TransferViewSource_Filter;
        }

        /// <summary>
        /// async void: callers do not wait, so RegistName updates once the folder's properties
        /// load. A missing folder or property gives an empty name. An existing keyword is kept.
        /// </summary>
        async void SetRegistAddress(string folder)
        {
            var title = "";
            if (System.IO.Directory.Exists(folder))
            {
                var fp = await FolderPropertyManager.Get(folder);
                if (fp != null)
                {
                    title = fp.Title;
                }
            }
            this.RegistName = title;
            if (this.RegistKeyword.Length == 0)
            {
                this.RegistKeyword = title;
            }
        }

        async void TransferFile(FileItem item)
        {
            // In 通常 mode no move happens; the filename seeds the keyword when either the keyword
            // or the address is still empty.
            if (item.GroupMode == GROUPING_FILE_MODE.通常)
            {
                if (this.RegistKeyword.Length == 0 || this.RegistAddress.Length == 0)
                {
                    this.RegistKeyword = item.Filename;
                }
            }
            else
            {
                this.Parent.IsSubWindowVisbility = true;
                var sourceList = new List<String>();
                var destination = "";
                // 複数マッチ asks the user to pick one of the file's matches; closing without a choice
                // ends the transfer. 単独マッチ uses the only match. Any other mode does nothing.
                if (item.GroupMode == GROUPING_FILE_MODE.複数マッチ)
                {
                    var dw = new TransferConflictWindow();
                    foreach (var mi in item.MatchList)
                    {
                        dw.Items.Add(mi);
                    }
                    dw.ShowDialog();
                    if (dw.SelectedItem != null)
                    {
                        destination = dw.SelectedItem.FullName;
                    }
                    else
                    {
                        return;
                    }
                }
                else if (item.GroupMode == GROUPING_FILE_MODE.単独マッチ)
                {
                    destination = item.MatchList[0].FullName;
                }
                else
                {
                    return;
                }
                // With 道連れ転送 on, every listed file whose matches include the chosen destination is
                // moved, except files in MODE.サイズ変化. For example, three files matching D, one of
                // them in サイズ変化, moves two.
                if (CommonSetting.道連れ転送)
                {
                    sourceList = this._model.GetFiles().OfType<FileItem>().Where(x => x.Mode != MODE.サイズ変化)
                                     .Where(x => x.MatchList.Any(y => y.FullName == destination)).Select(x => x.FullName).ToList();
                }
                else
                {
                    sourceList.Add(item.FullName);
                }

                if (this.GotoAnotherFolderRequest != null)
                {
                    // Invoke is synchronous, so the other browser is sent to the destination
                    // before the move starts.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        this.GotoAnotherFolderRequest(destination, EventArgs.Empty);
                    });
                }
                // The move runs on the thread pool so the UI stays responsive; awaiting it means
                // LastTransferTime is stamped only after the move returns.
                await Task.Run(() =>
                {
                    IoLib.FileOperation.Move(sourceList, destination);
                });
                var fp = await FolderPropertyManager.Get(destination);
                if (fp != null)
                {
                    fp.LastTransferTime = DateTime.Now;
                }
            }
        }

        void TransferViewSource_Filter(object sender, FilterEventArgs e)
        {
            var item = e.Item as FileItem;
            // Anything that is not a FileItem of kind VIDEO, including folders, is hidden.
            if (item == null || item.Kind != KIND.VIDEO)
            {
                e.Accepted = false;
            }
            else
            {
                e.Accepted = true;
            }
        }
    }
}
