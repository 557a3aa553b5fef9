/*
 * Drives the find panel beside the browser. A combo box picks a source: the home folder tree, the
 * video library tree, favourites, transfer date, creation date, last play date, or a text search.
 * Each choice refills Folders with FindItem entries. For HOME and LIB, findmode makes selecting an
 * item descend into that folder through LoadFolderToFolders, and FindPopup climbs one level up.
 * The other sources are flat lists where selecting only moves the model's current shell. Two
 * flags, _find_chatta for FindPopup and _find_chatta2 for LoadFolderToFolders, make repeated calls
 * return without work until 500 ms after the current run.
 */
using MagatheriumTwo.Models;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Practices.Prism.Commands;
using Microsoft.WindowsAPICodePack.Shell;

namespace MagatheriumTwo.ViewModels
{
    internal class BrowserFindViewModel:BrowserReplaceViewModel
    {
        /// <summary>
        /// While true, FindPopup returns at once. It is set for the whole run plus a 500 ms tail
        /// and is volatile because it is read and written across awaits.
        /// </summary>
        private volatile bool _find_chatta;
        /// <summary>
        /// While true, LoadFolderToFolders returns without loading. The SelectedItem setter clears
        /// both flags so that a new combo choice is not swallowed by a pending tail.
        /// </summary>
        private bool _find_chatta2;
        private DelegateCommand _Find_command;
        private string _find_CurrentFolder;
        private bool _FolderBreadcrumbVisibility = true;
        private string _FIndCurrentName;
        private bool _FindIsSelected;
        private DelegateCommand _FindPopup_command;
        private string _FindText;
        private FindItem _SelectedFindItem;
        private FindComboBoxItem _SelectedItem;
        private bool _TreeIsSelected;
        /// <summary>
        /// Parsing names of the folders directly under the video library. FindPopup uses them to
        /// decide when going up should land on the library itself instead of a file-system parent.
        /// </summary>
        private volatile string[] LibRoots;




        private string _video_lib = KnownFolders.VideosLibrary.ParsingName;
        /// <summary>
        /// LIB or HOME means the panel is a folder tree that can be browsed down and up. OTHER
        /// means a flat result list.
        /// </summary>
        private FIND_MODE findmode = FIND_MODE.OTHER;
        /// <summary>
        /// Read at construction, then re-read by GotoInFindMode when empty and on every HOME
        /// choice.
        /// </summary>
        private string homefolder = CommonSetting.HomeFolder;




        public ObservableCollection<FindComboBoxItem> FindComboBoxItems { get; set; } = new ObservableCollection<FindComboBoxItem>();
        public ObservableCollection<FindItem> Folders { get; set; } = new ObservableCollection<FindItem>();




        public BrowserFindViewModel(BrowserModel model) : base(model)
        {
            InitFindComboBoxItems();
        }





        public DelegateCommand FindCommand
        {
            get
            {
                // The command is created on first access and cached. Blank text does nothing.
                // Setting SelectedItem to the FIND entry switches mode to OTHER and clears Folders
                // synchronously, before LoadFind starts filling them. If FIND was already
                // selected, the setter does nothing and LoadFind clears the list itself.
                return this._Find_command ?? (this._Find_command = new DelegateCommand(() =>
                        {
                            if (!string.IsNullOrWhiteSpace(this.FindText))
                            {
                                this.SelectedItem = this.FindComboBoxItems.First(x => x.Kind == FIND_COMBOBOX_KIND.FIND);
                                this.LoadFind();
                            }
                        }));
            }
        }

        public string FIndCurrentName
        {
            get
            {
                return this._FIndCurrentName;
            }
            set
            {
                this.SetProperty(ref this._FIndCurrentName, value);
            }
        }

        public bool FindIsSelected
        {
            get
            {
                return this._FindIsSelected;
            }
            set
            {
                this.SetProperty(ref this._FindIsSelected, value);
            }
        }

        public DelegateCommand FindPopupCommand
        {
            get
            {
                return this._FindPopup_command ?? (this._FindPopup_command = new DelegateCommand(this.FindPopup));
            }
        }

        public string FindText
        {
            get
            {
                return this._FindText;
            }
            set
            {
                // Only a real change of text notifies the command, so bound controls re-query it.
                if (this.SetProperty(ref this._FindText, value))
                {
                    this.FindCommand.RaiseCanExecuteChanged();
                }
            }
        }
        public bool FolderBreadcrumbVisibility
        {
            get
            {
                return this._FolderBreadcrumbVisibility;
            }
            set
            {
                this.SetProperty(ref this._FolderBreadcrumbVisibility, value);
            }
        }

        public FindItem SelectedFindItem
        {
            get
            {
                return this._SelectedFindItem;
            }
            set
            {
                // Only a changed value navigates. A null selection, such as after Folders is
                // cleared, is passed on and ignored there.
                if (this.SetProperty(ref this._SelectedFindItem, value))
                {
                    this.SelectedFindItemExecute(value);
                }
            }
        }

        public FindComboBoxItem SelectedItem
        {
            get
            {
                return this._SelectedItem;
            }
            set
            {
                // Runs only for a changed, non-null choice. GotoInFindMode writes _SelectedItem
                // directly, which bypasses this and avoids reloading a list it is about to fill
                // itself.
                if (this.SetProperty(ref this._SelectedItem, value) && value != null)
                {
                    this._find_chatta = false;
                    this._find_chatta2 = false;
                    this.SelectFindComboBoxKind(value.Kind);
                }
            }
        }

        public bool TreeIsSelected
        {
            get
            {
                return this._TreeIsSelected;
            }
            set
            {
                // True returns to the normal browser tree and navigates the model to its current
                // folder. False rebuilds the find panel around that same folder. Nothing is loaded
                // while CurrentFolder is empty.
                if (this.SetProperty(ref this._TreeIsSelected, value))
                {
                    this.FolderBreadcrumbVisibility = value;
                    if (this._model.CurrentFolder.Length > 0)
                    {
                        if (value) this._model.GoTo(this._model.CurrentFolder);
                        else this.GotoInFindMode(this._model.CurrentFolder);
                    }
                }
            }
        }




        /// <summary>
        /// Moves the panel one level up. In HOME mode with home C:\Media and current C:\Media\A\B,
        /// it loads C:\Media\A; at C:\Media it loads nothing. In LIB mode, a library root folder
        /// goes up to the library, and the library itself goes nowhere. In OTHER mode nothing
        /// loads, but the flag is still held for 500 ms.
        /// </summary>
        public async void FindPopup()
        {
            if (!this._find_chatta)
            {
                this._find_chatta = true;
                switch (findmode)
                {
                    case FIND_MODE.LIB:
                        {
                            // ライブラリをHOMEとした検索
                            if (this._find_CurrentFolder != this._video_lib)
                            {
                                // ライブラリ検索ルートが空なら取得する。
                                if (this.LibRoots == null || this.LibRoots.Length == 0)
                                {
                                    // Filled lazily from the library's container children when
                                    // LoadFolderToFolders has not already set it.
                                    this.LibRoots = (from x in ((ShellContainer)KnownFolders.VideosLibrary).OfType<ShellContainer>()
                                                     select x.ParsingName).ToArray();
                                }
                                // カレントフォルダがルートならライブラリを最終とする。
                                if (this.LibRoots != null &&
                                    this.LibRoots.Any(x => x.ToLower() == this._find_CurrentFolder.ToLower()))
                                {

                                    await this.LoadFolderToFolders((ShellContainer)KnownFolders.VideosLibrary);
                                    // Rebuilds the root list from the entries now shown.
                                    this.LibRoots = (from x in this.Folders
                                                     select x.Fullname).ToArray();
                                }
                                // カレントフォルダがルート以外なら
                                else
                                {
                                    // A folder below a library root goes up to its file-system
                                    // parent.
                                    var parent = Directory.GetParent(this._find_CurrentFolder).FullName;
                                    await this.LoadFolderToFolders((ShellContainer)ShellObject.FromParsingName(parent));

                                }
                            }
                        }
                        break;
                    case FIND_MODE.HOME:
                        {
                            // ホームをHOMEとした検索
                            if (homefolder != this._find_CurrentFolder)
                            {
                                // カレントフォルダがホーム以外なら
                                var parent = Directory.GetParent(this._find_CurrentFolder).FullName;
                                await this.LoadFolderToFolders((ShellContainer)ShellObject.FromParsingName(parent));
                            }
                        }
                        break;
                }
                // Keeps the flag set for a further 500 ms, so that repeated triggers during that
                // time are ignored.
                await Task.Delay(500);
                this._find_chatta = false;
            }
        }
        /// <summary>
        /// Chooses HOME when fullname begins with the home folder path and LIB otherwise. It sets
        /// the combo selection silently and notifies the view, then lists fullname's subfolders.
        /// For example, with home C:\Media, C:\Media\X selects HOME and C:\Other selects LIB.
        /// </summary>
        public async void GotoInFindMode(string fullname)
        {
            if(homefolder.Length == 0){
                homefolder = CommonSetting.HomeFolder;
            }
            if (fullname.IndexOf(homefolder) == 0)
            {
                this.findmode = FIND_MODE.HOME;
                // ComboboxをBrpwserツリーに巻き戻し
                this._SelectedItem = this.FindComboBoxItems.First(x => x.Kind == FIND_COMBOBOX_KIND.HOME);
                this.OnPropertyChanged(() => this.SelectedItem);
                await this.LoadFolderToFolders((ShellContainer)ShellObject.FromParsingName(fullname));
            }
            else
            {
                this.findmode = FIND_MODE.LIB;
                // ComboboxをBrpwserツリーに巻き戻し
                this._SelectedItem = this.FindComboBoxItems.First(x => x.Kind == FIND_COMBOBOX_KIND.LIB);
                this.OnPropertyChanged(() => this.SelectedItem);
                await this.LoadFolderToFolders((ShellContainer)ShellObject.FromParsingName(fullname));
            }
        }




        /// <summary>
        /// Each kind is added once, which the First lookups by Kind in this class rely on. The
        /// order here is the order shown in the combo box.
        /// </summary>
        private void InitFindComboBoxItems()
        {
            this.FindComboBoxItems.Add(new FindComboBoxItem { Title = "ホーム", Kind = FIND_COMBOBOX_KIND.HOME });
            this.FindComboBoxItems.Add(new FindComboBoxItem { Title = "ライブラリ", Kind = FIND_COMBOBOX_KIND.LIB });
            this.FindComboBoxItems.Add(new FindComboBoxItem { Title = "お気に入り", Kind = FIND_COMBOBOX_KIND.FAVOLITE });
            this.FindComboBoxItems.Add(new FindComboBoxItem { Title = "転送したフォルダ", Kind = FIND_COMBOBOX_KIND.TRANSFER });
            this.FindComboBoxItems.Add(new FindComboBoxItem { Title = "作成日順", Kind = FIND_COMBOBOX_KIND.CREATE });
            this.FindComboBoxItems.Add(new FindComboBoxItem { Title = "視聴順", Kind = FIND_COMBOBOX_KIND.PLAY });
            this.FindComboBoxItems.Add(new FindComboBoxItem { Title = "検索", Kind = FIND_COMBOBOX_KIND.FIND });
        }
        private async void LoadCreationDate()
        {
            this.FIndCurrentName = "Creation Date";
            // The old list stays visible until the query result arrives. Only then is it cleared
            // and refilled with the file name as title and the full path. The other flat-list
            // loaders below follow the same steps.
            var collection = await FolderPropertyManager.GetAsCreationDate();
            this.Folders.Clear();
            collection.ForEach(x => this.Folders.Add(new FindItem { Title = Path.GetFileName(x), Fullname = x }));
        }
        private async void LoadFavolite()
        {
            this.FIndCurrentName = "Favolite";
            var collection = await FolderPropertyManager.GetFavolites();
            this.Folders.Clear();
            collection.ForEach(x => this.Folders.Add(new FindItem { Title = Path.GetFileName(x), Fullname = x }));
        }
        private async void LoadFind()
        {
            this.FIndCurrentName = "Find";
            // The search text is trimmed before the query. FindCommand only calls this for
            // non-blank text.
            var collection = await FolderPropertyManager.Find(this.FindText.Trim());
            this.Folders.Clear();
            collection.ForEach(x => this.Folders.Add(new FindItem { Title = Path.GetFileName(x), Fullname = x }));
        }
        /// <summary>
        /// Records sc as the panel's current folder and title, and points both
        /// CurrentShellContainer and the model's CurrentShell at it. It then lists sc's ShellFolder
        /// children, sorted by display name.
        /// </summary>
        private async Task LoadFolderToFolders(ShellContainer sc)
        {
            if (!this._find_chatta2)
            {
                this._find_chatta2 = true;

                this._find_CurrentFolder = sc.ParsingName;
                this.FIndCurrentName = MyTools.GetFileName(sc);
                this.CurrentShellContainer = _model.CurrentShell = sc;
                this.Folders.Clear();
                foreach (var folder in from x in sc.OfType<ShellFolder>()
                                       orderby MyTools.GetFileName(x)
                                       select x)
                {
                    // Children whose parsing name counts as an archive are left out of the tree.
                    if (!folder.ParsingName.IsArchive())
                      this.Folders.Add(new FindItem { Title = MyTools.GetFileName(folder), Fullname = folder.ParsingName });
                }
                // Whenever the library itself is listed, its children become the roots that
                // FindPopup checks against.
                if (_find_CurrentFolder == _video_lib)
                {
                    this.LibRoots = (from x in this.Folders
                                     select x.Fullname).ToArray();
                }
                // Holds _find_chatta2 for 500 ms after the listing, so that calls made in that
                // time load nothing.
                await Task.Delay(500);
                this._find_chatta2 = false;
            }
        }
        private async void LoadLastPlayDate()
        {
            this.FIndCurrentName = "Last Play";
            var collection = await FolderPropertyManager.GetAsLastPlayDate();
            this.Folders.Clear();
            collection.ForEach(x => this.Folders.Add(new FindItem { Title = Path.GetFileName(x), Fullname = x }));
        }
        private async void LoadTransfer()
        {
            this.FIndCurrentName = "Transfer Date";
            var collection = await FolderPropertyManager.GetAsLastTransferDate();
            this.Folders.Clear();
            collection.ForEach(x => this.Folders.Add(new FindItem { Title = Path.GetFileName(x), Fullname = x }));
        }
        private async void SelectedFindItemExecute(FindItem item)
        {
            if (item != null)
            {
                this.FIndCurrentName = item.Title;
                // In the tree modes, choosing an item descends into it and replaces the list with
                // its subfolders.
                if (this.findmode == FIND_MODE.LIB || this.findmode == FIND_MODE.HOME)
                {
                    await this.LoadFolderToFolders((ShellContainer)ShellObject.FromParsingName(item.Fullname));
                }
                else
                {
                    // In the flat-list modes, only the browser moves to the folder and the result
                    // list stays as it is.
                    _model.CurrentShell = (ShellContainer)ShellObject.FromParsingName(item.Fullname);
                }
            }
        }
        /// <summary>
        /// Sets findmode and starts the matching load. List kinds call async void loaders without
        /// awaiting them, so findmode is already set when their results land. HOME loads only when
        /// a home folder is configured. FIND just clears the list and waits for FindCommand.
        /// </summary>
        private async void SelectFindComboBoxKind(FIND_COMBOBOX_KIND kind)
        {
            switch (kind)
            {
                case FIND_COMBOBOX_KIND.TRANSFER:
                    this.LoadTransfer();
                    this.findmode = FIND_MODE.OTHER;
                    break;
                case FIND_COMBOBOX_KIND.CREATE:
                    this.findmode = FIND_MODE.OTHER;
                    this.LoadCreationDate();
                    break;
                case FIND_COMBOBOX_KIND.PLAY:
                    this.findmode = FIND_MODE.OTHER;
                    this.LoadLastPlayDate();
                    break;
                case FIND_COMBOBOX_KIND.FAVOLITE:
                    this.findmode = FIND_MODE.OTHER;
                    this.LoadFavolite();
                    break;
                case FIND_COMBOBOX_KIND.LIB:
                    this.findmode = FIND_MODE.LIB;
                    await this.LoadFolderToFolders((ShellContainer)KnownFolders.VideosLibrary);
                    break;
                case FIND_COMBOBOX_KIND.HOME:
                    this.findmode = FIND_MODE.HOME;
                    this.homefolder = CommonSetting.HomeFolder;
                    if (homefolder.Length > 0)
                    {
                        await this.LoadFolderToFolders((ShellContainer)ShellObject.FromParsingName(this.homefolder));
                    }
                    break;
                case FIND_COMBOBOX_KIND.FIND:
                    this.findmode = FIND_MODE.OTHER;
                    this.Folders.Clear();
                    break;
            }
        }




        /// <summary>
        /// One combo entry. Title is displayed and Kind selects the branch in
        /// SelectFindComboBoxKind.
        /// </summary>
        public class FindComboBoxItem
        {
            public FIND_COMBOBOX_KIND Kind { get; set; }
            public string Title { get; set; }
        }




        /// <summary>
        /// One panel entry. Fullname is the parsing name used to reopen the folder, and Title is
        /// the displayed name.
        /// </summary>
        public class FindItem
        {
            public string Fullname { get; set; }
            public string Title { get; set; }
        }
        public enum FIND_COMBOBOX_KIND
        {
            HOME,
            LIB,
            FAVOLITE,
            TRANSFER,
            CREATE,
            PLAY,
            FIND,
        }
        /// <summary>
        /// LIB and HOME are the tree modes; OTHER covers every flat list.
        /// </summary>
        private enum FIND_MODE
        {
            LIB,
            HOME,OTHER
        }




    }
}
