/*
 * Acts as the single, application-wide view model for the main window. It builds a main and a sub
 * folder browser view model, a thumbnail filer, a search bar, settings, media and Wikipedia editor
 * view models, and wires their events together. Navigation requests pass between the two browsers,
 * and each browser or filer that reports a new current folder updates the window title and
 * re-checks its Wikipedia command. A group of linked bool properties decides which screen is
 * shown; several setters set one another, and those chains stop because SetProperty returns false
 * once a value is already equal. Commands are built lazily and cached, and a one-second timer
 * refreshes file information while the information flyout is open, until the flyout closes or
 * Dispose runs.
 */
namespace MagatheriumTwo.ViewModels
{
    using MagatheriumTwo.Models;
    using Microsoft.Practices.Prism.Commands;
    using Microsoft.Practices.Prism.Mvvm;
    using NLog;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Reflection;
    using System.Timers;

    /// <summary>
    /// MainView の ViewModel
    /// </summary>
    internal class MainViewModel : BindableBase, IDisposable
    {
        /// <summary>
        /// ViewModel のインスタンス
        /// </summary>
        private static MainViewModel _instance;

        /// <summary>
        /// ロガー
        /// </summary>
        private static Logger _logger;

        /// <summary>
        /// 現在選択しているフォルダのプロパティ
        /// </summary>
        private FolderProperty _CurrentFolderProperty;

        /// <summary>
        /// ファイル情報表示のフライアウトが開いているかの状態
        /// </summary>
        private bool _FileInformationFlyoutIsOpen;

        /// <summary>
        /// ファイル情報表示のフライアウトを開くコマンド
        /// </summary>
        private DelegateCommand _FileInformationFlyoutOpenCommand_command;

        /// <summary>
        /// 現在再生中のリストにジャンプするコマンド
        /// </summary>
        private DelegateCommand _GotoNowplaying_command;

        /// <summary>
        /// ファイル情報を更新するタイマー
        /// </summary>
        /// <remarks>別スレッドから再生時間情報を取得して表示するのに使用</remarks>
        private Timer _InformationUpdateTimer;

        /// <summary>
        /// サブ用ブラウザの表示状態
        /// </summary>
        private bool _IsSubWindowVisbility;

        /// <summary>
        /// メウインドウを閉じるコマンド
        /// </summary>
        private DelegateCommand _MetroClose_command;

        /// <summary>
        /// 作成日順で表示するコマンド
        /// </summary>
        private DelegateCommand _MetroCreationDate_command;

        /// <summary>
        /// お気に入り表示コマンド
        /// </summary>
        private DelegateCommand _MetroFavolite_command;

        /// <summary>
        /// メトロフィラーにてフォルダーリストの表示状態
        /// </summary>
        private bool _MetroFolderVisibility;

        /// <summary>
        /// メトロフィラーでのホーム画面表示コマンド
        /// </summary>
        private DelegateCommand _MetroHome_command;

        /// <summary>
        /// サムネイル表示からホームを表示するコマンド
        /// </summary>
        private DelegateCommand _MetroHomeWindowCommand;

        /// <summary>
        /// 最終再生順で表示するコマンド
        /// </summary>
        private DelegateCommand _MetroLastPlay_command;

        /// <summary>
        /// 最終転送順で表示するコマンド
        /// </summary>
        private DelegateCommand _MetroLastTransfer_command;

        /// <summary>
        /// 動画ライブラリから検索して表示するコマンド
        /// </summary>
        private DelegateCommand _MetroVideoLib_command;

        /// <summary>
        /// 現在のフォルダのサムネイル表示を行うコマンド
        /// </summary>
        private DelegateCommand _MetroView_command;

        /// <summary>
        /// サムネイル表示が起動中
        /// </summary>
        private bool _MetroViewIsLive;

        /// <summary>
        /// メウィンドウでウィキペディアを表示するコマンド
        /// </summary>
        private DelegateCommand _MetroWikipedia_command;

        /// <summary>
        /// プログレスリング表示
        /// </summary>
        private bool _ProgressRing;

        /// <summary>
        /// 再生再開コマンド
        /// </summary>
        private DelegateCommand _Resume_command;

        /// <summary>
        /// 再開情報表示ボタンのマウスオーバー状態
        /// </summary>
        private bool _ResumeButtonMouseOver;

        /// <summary>
        /// 設定表示ボタンのコマンド
        /// </summary>
        private DelegateCommand _SettingButton_command;

        /// <summary>
        /// 設定表示のフライアウトの開放閉塞状態
        /// </summary>
        private bool _SettingFlyoutIsOpen;

        /// <summary>
        /// サブのサムネイル表示コマンド
        /// </summary>
        private DelegateCommand _SubMetroView_command;

        /// <summary>
        /// サブブラウザでウィキペディアを表示するコマンド
        /// </summary>
        private DelegateCommand _SubWikipedia_command;

        /// <summary>
        /// メインのフォルダとサブのフォルダを入れ替えるコマンド
        /// </summary>
        private DelegateCommand _SwapWindow_command;

        /// <summary>
        /// サムネイル表示の表示状態
        /// </summary>
        private bool _ThumbnailViewVisipility;

        /// <summary>
        /// ウィキペディアの表示状態
        /// </summary>
        private bool _WebBrowserIsOpen;

        /// <summary>
        /// ウィキペディアの表示コマンド
        /// </summary>
        private DelegateCommand _Wikipedia_command;

        /// <summary>
        /// ウィンドウクローズコマンド
        /// </summary>
        private DelegateCommand _WindowClosing_command;

        /// <summary>
        /// 破棄済みかどうか
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// メインモデル
        /// </summary>
        private MainModel _model = MainModel.Instance;

        /// <summary>
        /// 静的コンストラクタ
        /// </summary>
        static MainViewModel()
        {
            // ロガーの取得
            _logger = NLog.LogManager.GetCurrentClassLogger();

            // インスタンス生成
            _instance = new MainViewModel();
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        private MainViewModel()
        {
            // Every wiring step runs inside one try block. If any step throws, the exception is
            // logged and the remaining subscriptions and startup screen settings are skipped, but
            // the half-wired instance is still returned through Instance. Field initializers run
            // before this body, so MetroFilerViewModel, SearchViewModel, MediaViewModel and _model
            // already exist when they are subscribed to or read below.
            try
            {
                // 設定画面ViewModelの作成
                SettingViewModel = new SettingViewModel();

                // ブラウザーViewModelの作成
                this.MainBrowserViewModel = new BrowserViewModel(_model.MainBrowserModel);
                this.MainBrowserViewModel.Parent = this;
                // When the main browser's folder changes, the Wikipedia command is re-evaluated,
                // the folder property is mirrored into CurrentFolderProperty, and the title
                // follows it. A null folder property is still copied, but the title then keeps its
                // previous text.
                this.MainBrowserViewModel.PropertyChanged += (sender, e) =>
                {
                    // 現在フォルダが更新されたときの処理
                    if (e.PropertyName == "CurrentFolderProperty")
                    {
                        // ウィキペディアを開くコマンドの検査実行を依頼
                        this.WikipediaCommand.RaiseCanExecuteChanged();

                        // 現在のフォルダのプロパティを転写
                        this.CurrentFolderProperty = this.MainBrowserViewModel.CurrentFolderProperty;

                        if (this.MainBrowserViewModel.CurrentFolderProperty != null)
                        {
                            // A null Title is turned into an empty string, so the window shows a
                            // blank title rather than keeping the old one.
                            this.WindowTitle = this.MainBrowserViewModel.CurrentFolderProperty.Title != null ? this.MainBrowserViewModel.CurrentFolderProperty.Title : "";
                        }
                    }
                };

                // The requested folder path arrives as the event sender, not in the event args.
                this.MainBrowserViewModel.GotoAnotherFolderRequest += (sender, e) =>
                {
                    // A sender that is not a string becomes null here and the request is ignored.
                    var folder = sender as string;

                    if (folder != null)
                    {
                        // A request from the main browser makes the sub browser visible before
                        // navigating it, so the target folder appears beside the main one.
                        this.IsSubWindowVisbility = true;

                        // SubBrowserViewModel is read only when this handler runs, so the handler
                        // relies on the sub browser being created below before the main browser
                        // raises this event.
                        this.SubBrowserViewModel.Goto(folder);
                    }
                };

                // ブラウザーViewModelの作成
                this.SubBrowserViewModel = new BrowserViewModel(_model.SubBrowserModel);
                this.SubBrowserViewModel.Parent = this;
                // Folder changes in the sub browser re-check only the sub Wikipedia command and
                // update the title. CurrentFolderProperty on this object is not written here, so
                // it keeps following the main browser and the thumbnail filer.
                this.SubBrowserViewModel.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == "CurrentFolderProperty")
                    {
                        this.SubWikipediaCommand.RaiseCanExecuteChanged();

                        // As in the main browser handler, a null folder property leaves the title
                        // unchanged and a null Title becomes an empty title.
                        if (this.SubBrowserViewModel.CurrentFolderProperty != null)
                        {
                            this.WindowTitle = this.SubBrowserViewModel.CurrentFolderProperty.Title != null ? this.SubBrowserViewModel.CurrentFolderProperty.Title : "";
                        }
                    }
                };

                // Requests from the sub browser navigate the main browser without changing
                // IsSubWindowVisbility; a sender that is not a string is ignored.
                this.SubBrowserViewModel.GotoAnotherFolderRequest += (sender, e) =>
                {
                    var folder = sender as string;

                    if (folder != null)
                    {
                        this.MainBrowserViewModel.Goto(folder);
                    }
                };

                // ウィキペディアのViewModel作成
                this.WikipediaViewModel = new WikipediaViewModel();

                // ウィキペディア情報を更新したときの処理
                this.WikipediaViewModel.Updated += (s, e) =>
                {
                    // アクセントを通常に戻す
                    this.SettingViewModel.ChangeAccent();

                    // ウィキペディアウィンドウを閉じる
                    this.WebBrowserIsOpen = false;

                    // 分析実行
                    this.MainBrowserViewModel.Analize();

                    // 分析実行
                    this.SubBrowserViewModel.Analize();

                    // 分析実行
                    this.MetroFilerViewModel.Analize();

                    // メウインドウが見えているかで表示を戻す
                    if (this.MetroViewIsLive)
                    {
                        // サムネイル表示に
                        this.ThumbnailViewVisipility = true;
                    }
                    else
                    {
                        // メイン画面
                        this.MainViewIsVisibility = true;
                    }
                };

                // ウィキペディア編集をキャンセルしたときの処理
                this.WikipediaViewModel.Canceled += (s, e) =>
                {
                    // アクセントを通常に戻す
                    this.SettingViewModel.ChangeAccent();

                    // ウィキペディアウィンドウを閉じる
                    this.WebBrowserIsOpen = false;

                    // メウインドウが見えているかで表示を戻す
                    if (this.MetroViewIsLive)
                    {
                        // Cancelling restores the screen as Updated does but runs no Analize call.
                        // None of the three Wikipedia commands changes MetroViewIsLive, so the
                        // flag still records whether the thumbnail screen or the browser screen
                        // was showing when the editor opened.
                        this.ThumbnailViewVisipility = true;
                    }
                    else
                    {
                        // Back to the browser screen; the MainViewIsVisibility setter also keeps
                        // MetroViewIsLive false.
                        this.MainViewIsVisibility = true;
                    }
                };

                // メトロフィラービューモデルのプロパティ変更通知
                this.MetroFilerViewModel.PropertyChanged += (sender, e) =>
                {
                    // 現在フォルダが更新されたときの処理
                    if (e.PropertyName == "CurrentFolderProperty")
                    {
                        // プロパティを転写
                        this.CurrentFolderProperty = this.MetroFilerViewModel.CurrentFolderProperty;

                        // ウィキペディアを開くコマンドの検査実行を依頼
                        this.MetroWikipediaCommand.RaiseCanExecuteChanged();

                        // プロパティがNULLでないなら
                        if (this.MetroFilerViewModel.CurrentFolderProperty != null)
                        {
                            // ウィンドウタイトルの転写
                            this.WindowTitle = this.MetroFilerViewModel.CurrentFolderProperty.Title != null ? this.MetroFilerViewModel.CurrentFolderProperty.Title : "";
                        }
                    }
                };

                // ホーム処理のメッセージ

                // フォルダビューにホームの指令が来たとき
                this.MetroFilerViewModel.GotoHomeRequest += (sender, e) =>
                {
                    // メイン表示非表示
                    this.MainViewIsVisibility = false;

                    // サムネイル表示表示
                    this.ThumbnailViewVisipility = true;

                    // サムネイルウィザード表示
                    this.MetroViewIsLive = true;

                    // フォルダー表示をホーム表示
                    this.MetroHomeVisibility = true;
                };

                // SearchViewModel calls this delegate with a full folder name. The filer loads it,
                // and setting MetroFolderVisibility replaces the home view with the folder list
                // through the paired setters.
                this.SearchViewModel.Goto = x =>
                    {
                        // 指定フォルダに移動
                        this.MetroFilerViewModel.LoadFromFullName(x);

                        // フォルダ表示
                        this.MetroFolderVisibility = true;
                    };

                // メインブラウザーモデルのPropertyChanged通知イベントを登録
                MainModel.Instance.MainBrowserModel.PropertyChanged += this.MainBrowserModel_PropertyChanged;

                // メトロフィラーモデルのPropertyChanged通知イベントを登録
                MainModel.Instance.MetroFilerModel.PropertyChanged += this.MetroFilerModel_PropertyChanged;

                // テーマ変更の通知受取設定
                this.SettingViewModel.ThemeChanged += (sender, e) =>
                {
                    // Theme changes are passed on only to the main browser view model here; the
                    // sub browser and filer get no call from this handler.
                    this.MainBrowserViewModel.ThemeChangedRecieve();
                };

                // ビデオ表示画面変更の通知受取設定
                this.SettingViewModel.VideoScreenChanged += (sender, e) => _model.MediaControlModel.SetScreen();

                // 起動時の初期画面はサムネイル表示
                this.MainViewIsVisibility = false;

                // サムネイル表示を表示
                this.ThumbnailViewVisipility = true;

                // サムネイルウィザードを表示
                this.MetroViewIsLive = true;
            }
            catch (Exception exception)
            {
                // 例外ログ
                _logger.Error(exception);
            }
        }

        /// <summary>
        /// ViewModelのインスタンスを取得
        /// </summary>
        public static MainViewModel Instance
        {
            // Created once by the static constructor, which assigns the logger first so that the
            // instance constructor's catch block can already log.
            get { return _instance; }
        }

        /// <summary>
        /// 現在表示中のフォルダのプロパティを取得
        /// </summary>
        public FolderProperty CurrentFolderProperty
        {
            get
            {
                return this._CurrentFolderProperty;
            }

            set
            {
                // Written by both the main browser handler and the filer handler, so it holds
                // whichever of the two reported a folder last.
                this.SetProperty(ref this._CurrentFolderProperty, value);
            }
        }

        /// <summary>
        /// ファイル情報表示フライアウトの開放閉塞状態を取得または設定
        /// </summary>
        public bool FileInformationFlyoutIsOpen
        {
            get
            {
                return this._FileInformationFlyoutIsOpen;
            }

            // Work is done only when the value really changes, so setting the same value again
            // does not restart the timer. Opening refreshes the information at once, closes the
            // settings flyout and starts the one-second refresh; closing only stops the timer and
            // keeps it for the next opening.
            set
            {
                // 状態変更をしたとき
                if (this.SetProperty(ref this._FileInformationFlyoutIsOpen, value))
                {
                    // フライアウトを開いたときは
                    if (value)
                    {
                        // ファイル情報更新
                        this.MetroFilerViewModel.InformationUpdate();

                        // 設定フライアウトを閉じる
                        this.SettingFlyoutIsOpen = false;

                        // 再生時間更新タイマーの起動
                        this.InformationUpdateTimerStart();
                    }
                    else
                    {
                        // The timer is still null if the flyout has never been opened, or again
                        // after Dispose has released it.
                        if (this._InformationUpdateTimer != null)
                        {
                            // 再生時間更新タイマーの停止
                            this._InformationUpdateTimer.Stop();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ファイル情報表示フライアウトの開放を行うコマンドを取得
        /// </summary>
        public DelegateCommand FileInformationFlyoutOpenCommandCommand
        {
            get
            {
                // Each command in this class is created on first read and cached in its field, so
                // bindings and RaiseCanExecuteChanged calls reach the same instance.
                return this._FileInformationFlyoutOpenCommand_command ?? (this._FileInformationFlyoutOpenCommand_command = new DelegateCommand(() =>
                    {
                        // フライアウト開放
                        this.FileInformationFlyoutIsOpen = true;
                    }));
            }
        }

        /// <summary>
        /// 現在再生中のファイルを含むリストにジャンプするコマンドを取得
        /// </summary>
        public DelegateCommand GotoNowplayingCommand
        {
            get
            {
                // Setting MetroHomeVisibility to false also turns MetroFolderVisibility on through
                // the paired setters; after that the filer's own GotoNowplayingCommand runs.
                return this._GotoNowplaying_command ?? (this._GotoNowplaying_command = new DelegateCommand(() =>
                {
                    // ホーム画面非表示
                    this.MetroHomeVisibility = false;

                    // 再生中フォルダ表示の実行
                    this.MetroFilerViewModel.GotoNowplayingCommand.Execute();
                }));
            }
        }

        /// <summary>
        /// サブ用ブラウザの表示状態
        /// </summary>
        public bool IsSubWindowVisbility
        {
            get
            {
                return this._IsSubWindowVisbility;
            }

            set
            {
                this.SetProperty(ref this._IsSubWindowVisbility, value);
            }
        }

        /// <summary>
        /// メイン用のブラウザ画面モデルを取得
        /// </summary>
        public BrowserViewModel MainBrowserViewModel
        {
            // Assigned once in the constructor; the private setter keeps outside code from
            // replacing it.
            get;
            private set;
        }

        /// <summary>
        /// メイン画面(ブラウザ)の表示状態を取得または設定
        /// </summary>
        public bool MainViewIsVisibility
        {
            get
            {
                return this._MainViewIsVisibility;
            }

            // Showing the browser screen ends the thumbnail session by clearing MetroViewIsLive;
            // hiding the browser screen changes no other flag.
            set
            {
                // 変化があったとき表示状態変更通知を出す
                if (this.SetProperty(ref this._MainViewIsVisibility, value))
                {
                    // メウィンドウ停止
                    if (value)
                    {
                        this.MetroViewIsLive = false;
                    }
                }
            }
        }

        /// <summary>
        /// Starts true, so the startup code's set to false counts as a change and notifies the
        /// view.
        /// </summary>
        private bool _MainViewIsVisibility = true;

        /// <summary>
        /// メディア操作モデルを取得
        /// </summary>
        public MediaViewModel MediaViewModel
        {
            get
            {
                return this._MediaViewModel;
            }

            set
            {
                this.SetProperty(ref this._MediaViewModel, value);
            }
        }

        private MediaViewModel _MediaViewModel = new MediaViewModel();

        /// <summary>
        /// メウィンドウを閉じるコマンドを取得
        /// </summary>
        public DelegateCommand MetroCloseCommand
        {
            get
            {
                // Moves the main browser to the folder the thumbnail view was showing, then closes
                // the thumbnail screen. A blank or null filer folder skips the Goto, and the
                // browser stays where it was.
                return this._MetroClose_command ?? (this._MetroClose_command = new DelegateCommand(() =>
                {
                    // 現在選択されているフォルダを検査
                    var folder = this.MetroFilerViewModel.CurrentFolder;

                    // Clearing MetroViewIsLive before hiding the thumbnail screen does not undo
                    // itself, because the ThumbnailViewVisipility setter acts only when set to
                    // true.
                    if (!string.IsNullOrWhiteSpace(folder))
                    {
                        // 移動実行
                        this.MainBrowserViewModel.Goto(folder);
                    }

                    // サムネイル表示を消す
                    this.MetroViewIsLive = false;

                    // サムネイルウィザードを閉じる
                    this.ThumbnailViewVisipility = false;

                    // メイン表示
                    this.MainViewIsVisibility = true;
                }));
            }
        }

        /// <summary>
        /// 作成日順で表示するコマンドを取得
        /// </summary>
        /// <remarks>
        /// メトロフィラーにて検索された作成日順リストを表示する。
        /// </remarks>
        public DelegateCommand MetroCreationDateCommand
        {
            get
            {
                // This and the other list commands below share two steps: reload the filer list in
                // the chosen order, then set MetroFolderVisibility, which also turns the home view
                // off.
                return this._MetroCreationDate_command ?? (this._MetroCreationDate_command = new DelegateCommand(() =>
                    {
                        // リストをアップデート
                        this.MetroFilerViewModel.LoadAsCreationDate();

                        // フォルダ表示
                        this.MetroFolderVisibility = true;
                    }));
            }
        }

        /// <summary>
        /// お気に入り表示コマンドを取得
        /// </summary>
        public DelegateCommand MetroFavoliteCommand
        {
            get
            {
                return this._MetroFavolite_command ?? (this._MetroFavolite_command = new DelegateCommand(() =>
                    {
                        // リストをアップデート
                        this.MetroFilerViewModel.LoadFavolites();

                        // フォルダ表示
                        this.MetroFolderVisibility = true;
                    }));
            }
        }

        /// <summary>
        /// メトロフィラー用のビューモデルを取得または設定
        /// </summary>
        public MetroFilerViewModel MetroFilerViewModel
        {
            get
            {
                return this._MetroFilerViewModel;
            }

            set
            {
                this.SetProperty(ref this._MetroFilerViewModel, value);
            }
        }

        /// <summary>
        /// Created with the object so the constructor can subscribe to its events before any setter
        /// has run.
        /// </summary>
        private MetroFilerViewModel _MetroFilerViewModel = new MetroFilerViewModel();

        /// <summary>
        /// フォルダーリストの表示状態を取得または設定
        /// </summary>
        public bool MetroFolderVisibility
        {
            get
            {
                return this._MetroFolderVisibility;
            }

            set
            {
                // Folder list and home view are kept as opposites. Example: from home true and
                // folder false, setting folder to true sets home to false, whose setter sets
                // folder to !false, which is true; SetProperty then sees no change and the chain
                // stops.
                if (this.SetProperty(ref this._MetroFolderVisibility, value))
                {
                    this.MetroHomeVisibility = !value;
                }
            }
        }

        /// <summary>
        /// ホーム表示に戻すコマンドを取得
        /// </summary>
        public DelegateCommand MetroHomeCommand
        {
            get
            {
                return this._MetroHome_command ?? (this._MetroHome_command = new DelegateCommand(() =>
                    {
                        // リストをアップデート
                        this.MetroFilerViewModel.LoadHome();

                        // フォルダ表示
                        this.MetroFolderVisibility = true;
                    }));
            }
        }

        /// <summary>
        /// ホームの表示状態を取得または設定
        /// </summary>
        public bool MetroHomeVisibility
        {
            get
            {
                return this._MetroHomeVisibility;
            }

            set
            {
                if (this.SetProperty(ref this._MetroHomeVisibility, value))
                {
                    // Mirror of the MetroFolderVisibility setter; the back-and-forth stops on the
                    // second step because the value is already equal.
                    this.MetroFolderVisibility = !value;
                }
            }
        }

        /// <summary>
        /// 新しいホームを表示するコマンドを取得
        /// </summary>
        public DelegateCommand MetroHomeWindowCommand
        {
            get
            {
                // Same steps as the filer's GotoHomeRequest handler: hide the browser screen, show
                // the thumbnail screen, and switch it to the home view. Setting
                // ThumbnailViewVisipility already starts the session, so the explicit
                // MetroViewIsLive set only repeats it.
                return this._MetroHomeWindowCommand ?? (this._MetroHomeWindowCommand = new DelegateCommand(() =>
                        {
                            // メイン表示非表示
                            this.MainViewIsVisibility = false;

                            // サムネイル表示表示
                            this.ThumbnailViewVisipility = true;

                            // サムネイルウィザード表示
                            this.MetroViewIsLive = true;

                            // フォルダー表示をホーム表示
                            this.MetroHomeVisibility = true;
                        }));
            }
        }

        /// <summary>
        /// Starts true while _MetroFolderVisibility starts false, matching the opposite pairing
        /// that the two setters keep.
        /// </summary>
        private bool _MetroHomeVisibility = true;

        /// <summary>
        /// 最終再生日順で表示するコマンドを取得
        /// </summary>
        /// <remarks>
        /// メトロフィラーにて検索された最終再生日順リストを表示する。
        /// </remarks>
        public DelegateCommand MetroLastPlayCommand
        {
            get
            {
                return this._MetroLastPlay_command ?? (this._MetroLastPlay_command = new DelegateCommand(() =>
                    {
                        // リストをアップデート
                        this.MetroFilerViewModel.LoadFromLastPlay();

                        // フォルダ表示
                        this.MetroFolderVisibility = true;
                    }));
            }
        }

        /// <summary>
        /// 最終転送日順で表示するコマンドを取得
        /// </summary>
        /// <remarks>
        /// メトロフィラーにて検索された最終転送日順リストを表示する。
        /// </remarks>
        public DelegateCommand MetroLastTransferCommand
        {
            get
            {
                return this._MetroLastTransfer_command ?? (this._MetroLastTransfer_command = new DelegateCommand(() =>
                    {
                        // リストをアップデート
                        this.MetroFilerViewModel.LoadFromLastTransfer();

                        // フォルダ表示
                        this.MetroFolderVisibility = true;
                    }));
            }
        }

        /// <summary>
        /// 動画ライブラリから検索して表示するコマンドを取得
        /// </summary>
        public DelegateCommand MetroVideoLibCommand
        {
            get
            {
                return this._MetroVideoLib_command ?? (this._MetroVideoLib_command = new DelegateCommand(() =>
                    {
                        // ビデオライブラリからリストをアップデート
                        this.MetroFilerViewModel.LoadVideoLib();

                        // フォルダ表示
                        this.MetroFolderVisibility = true;
                    }));
            }
        }

        /// <summary>
        /// 開いているフォルダのサムネイルを表示するコマンドを取得
        /// </summary>
        public DelegateCommand MetroViewCommand
        {
            get
            {
                // If a folder node is selected in the main browser tree, the filer loads by that
                // node's FolderStyle. Otherwise a non-empty CurrentFolder is loaded by full name,
                // and with no folder the filer keeps its current list. In every branch the
                // thumbnail screen is shown afterwards.
                return this._MetroView_command ?? (this._MetroView_command = new DelegateCommand(() =>
                    {
                        // ツリーが選択状態であるか
                        if (this.MainBrowserViewModel.TreeIsSelected && this.MainBrowserViewModel.SelectedFolderNode != null)
                        {
                            // The bool returned by LoadFromFolderStyle picks the folder list
                            // (true) or the home view (false). If it returns false while the
                            // folder list is already hidden, nothing changes and the home view
                            // keeps its state.
                            this.MetroFolderVisibility = this.MetroFilerViewModel.LoadFromFolderStyle(this.MainBrowserViewModel.CurrentFolder, this.MainBrowserViewModel.SelectedFolderNode.FolderStyle);
                        }
                        else
                        {
                            // Null and empty paths are skipped here; a path made only of spaces
                            // still reaches LoadFromFullName.
                            if (this.MainBrowserViewModel.CurrentFolder != null && this.MainBrowserViewModel.CurrentFolder.Length > 0)
                            {
                                this.MetroFilerViewModel.LoadFromFullName(this.MainBrowserViewModel.CurrentFolder);

                                // フォルダ表示
                                this.MetroFolderVisibility = true;
                            }
                        }

                        // メイン表示を消す
                        this.MainViewIsVisibility = false;

                        // サムネイル表示を出す
                        this.ThumbnailViewVisipility = true;

                        // サムネイルウィザードを開く
                        this.MetroViewIsLive = true;
                    }));
            }
        }

        /// <summary>
        /// サムネイルウィザードの表示状態を取得または設定
        /// </summary>
        public bool MetroViewIsLive
        {
            get
            {
                return this._MetroViewIsLive;
            }

            set
            {
                // A plain flag with no side effects; the setters of ThumbnailViewVisipility and
                // MainViewIsVisibility are what turn it on and off.
                this.SetProperty(ref this._MetroViewIsLive, value);
            }
        }

        /// <summary>
        /// ウィキペディア生成のコマンドを取得
        /// </summary>
        public DelegateCommand MetroWikipediaCommand
        {
            get
            {
                // Copies the filer's folder property into the editor and opens it. Unlike the
                // browser Wikipedia commands, this one also hides the thumbnail screen.
                // MetroViewIsLive is left true, so Updated or Canceled returns to the thumbnail
                // screen. CanExecute also requires the folder not to be marked Exclusion. The null
                // test inside Execute repeats the CanExecute check because Execute can be called
                // without it.
                return this._MetroWikipedia_command ?? (this._MetroWikipedia_command = new DelegateCommand(() =>
                    {
                        // 現在のフォルダを編集
                        if (this.MetroFilerViewModel.CurrentFolderProperty != null)
                        {
                            // プロパティの転送
                            this.WikipediaViewModel.CurrentFolderProperty = this.MetroFilerViewModel.CurrentFolderProperty;

                            // 表示
                            this.WebBrowserIsOpen = true;

                            // サムネイル表示を消す
                            this.ThumbnailViewVisipility = false;

                            // メイン表示を消す
                            this.MainViewIsVisibility = false;

                            // ウィキペディア編集のアクセントカラーに変更
                            this.SettingViewModel.ChangeAccentLight();

                        }
                    }, () => { return this.MetroFilerViewModel.CurrentFolderProperty != null && !this.MetroFilerViewModel.CurrentFolderProperty.Exclusion; }));
            }
        }

        /// <summary>
        /// プログレスリングの表示状態を取得または設定
        /// </summary>
        public bool ProgressRing
        {
            get
            {
                return this._ProgressRing;
            }

            set
            {
                this.SetProperty(ref this._ProgressRing, value);
            }
        }

        /// <summary>
        /// 再開情報表示ボタンのマウスオーバー状態を取得または設定
        /// </summary>
        public bool ResumeButtonMouseOver
        {
            get
            {
                return this._ResumeButtonMouseOver;
            }

            set
            {
                this.SetProperty(ref this._ResumeButtonMouseOver, value);
            }
        }

        /// <summary>
        /// 再生再開コマンドを取得
        /// </summary>
        public DelegateCommand ResumeCommand
        {
            get
            {
                // Chooses the source by screen: while the thumbnail screen is visible it resumes
                // the folder selected in the filer model, otherwise the one selected in the main
                // browser model. A null selection does nothing. CanExecute needs non-blank
                // ResumeInformation, which the two model handlers at the end of the class refresh
                // together with RaiseCanExecuteChanged.
                return this._Resume_command ?? (this._Resume_command = new DelegateCommand(() =>
                    {
                        // メイン表示検査
                        if (ThumbnailViewVisipility)
                        {
                            // 選択中フォルダのプロパティ
                            var sel = _model.MetroFilerModel.FolderProperty;

                            if (sel != null)
                            {
                                // 動画再生開始
                                _model.MediaControlModel.ResumeStart(sel.Folder);
                            }
                        }
                        else
                        {
                            // 選択中フォルダのプロパティ
                            var sel = _model.MainBrowserModel.FolderProperty;

                            if (sel != null)
                            {
                                // 動画再生開始
                                _model.MediaControlModel.ResumeStart(sel.Folder);
                            }
                        }
                    }, () => { return !string.IsNullOrWhiteSpace(ResumeInformation); }));
            }
        }

        /// <summary>
        /// 再生再開情報を取得かまたは設定
        /// </summary>
        public string ResumeInformation
        {
            get
            {
                return this._ResumeInformation;
            }

            set
            {
                this.SetProperty(ref this._ResumeInformation, value);
            }
        }

        /// <summary>
        /// Starts empty, so ResumeCommand stays disabled until a model reports resume information.
        /// </summary>
        private string _ResumeInformation = "";

        /// <summary>
        /// 検索バーモデルを取得
        /// </summary>
        public SearchViewModel SearchViewModel
        {
            get
            {
                return this._SearchViewModel;
            }

            set
            {
                this.SetProperty(ref this._SearchViewModel, value);
            }
        }

        /// <summary>
        /// Created with the object because the constructor assigns its Goto delegate.
        /// </summary>
        private SearchViewModel _SearchViewModel = new SearchViewModel();

        /// <summary>
        /// 設定表示ボタンのコマンドを取得
        /// </summary>
        public DelegateCommand SettingButtonCommand
        {
            get
            {
                // Toggles the settings flyout; opening it this way also closes the file
                // information flyout through the SettingFlyoutIsOpen setter.
                return this._SettingButton_command ?? (this._SettingButton_command = new DelegateCommand(() =>
                    {
                        // 設定フライアウトの状態切り替え
                        this.SettingFlyoutIsOpen = !this.SettingFlyoutIsOpen;
                    }));
            }
        }

        /// <summary>
        /// 設定表示のフライアウトの開放閉塞状態を取得または設定
        /// </summary>
        public bool SettingFlyoutIsOpen
        {
            get
            {
                return this._SettingFlyoutIsOpen;
            }

            set
            {
                // 状態が変わろうとしているとき
                if (this.SetProperty(ref this._SettingFlyoutIsOpen, value))
                {
                    // The two flyouts exclude each other: opening either one sets the other to
                    // false. A flyout that is being closed does not set its partner, so the chain
                    // stops after one step; closing the information flyout this way also stops its
                    // timer.
                    if (value)
                    {
                        // フライアウトを開いたときはファイル情報表示のフライアウトを閉じる
                        this.FileInformationFlyoutIsOpen = false;
                    }
                }
            }
        }

        /// <summary>
        /// 設定画面のビューモデルを取得
        /// </summary>
        public SettingViewModel SettingViewModel
        {
            // Assigned first in the constructor; later handlers and the Wikipedia commands call
            // its ChangeAccent and ChangeAccentLight methods.
            get;
            private set;
        }

        /// <summary>
        /// サブ用のブラウザ画面ビューモデルを取得
        /// </summary>
        public BrowserViewModel SubBrowserViewModel
        {
            get;
            private set;
        }

        /// <summary>
        /// サブ用ウィンドウのフォルダ内の画像をサムネイル表示するコマンドを取得
        /// </summary>
        public DelegateCommand SubMetroViewCommand
        {
            get
            {
                // Same flow as MetroViewCommand, but it reads the tree selection and current
                // folder of the sub browser instead of the main one.
                return this._SubMetroView_command ?? (this._SubMetroView_command = new DelegateCommand(() =>
                    {
                        // ツリーが選択状態であるか
                        if (this.SubBrowserViewModel.TreeIsSelected && this.SubBrowserViewModel.SelectedFolderNode != null)
                        {
                            this.MetroFolderVisibility = this.MetroFilerViewModel.LoadFromFolderStyle(this.SubBrowserViewModel.CurrentFolder, this.SubBrowserViewModel.SelectedFolderNode.FolderStyle);
                        }
                        else
                        {
                            // As in MetroViewCommand, only null and empty paths are skipped.
                            if (this.SubBrowserViewModel.CurrentFolder != null && this.SubBrowserViewModel.CurrentFolder.Length > 0)
                            {
                                this.MetroFilerViewModel.LoadFromFullName(this.SubBrowserViewModel.CurrentFolder);

                                // フォルダ表示
                                this.MetroFolderVisibility = true;
                            }
                        }

                        // メイン表示を消す
                        this.MainViewIsVisibility = false;

                        // サムネイル表示を出す
                        this.ThumbnailViewVisipility = true;

                        // サムネイルウィザードを開く
                        this.MetroViewIsLive = true;
                    }));
            }
        }

        /// <summary>
        /// サブブラウザにてウィキペディア生成のコマンドを取得
        /// </summary>
        public DelegateCommand SubWikipediaCommand
        {
            get
            {
                // Copies the sub browser's folder property into the editor and opens it. Only
                // WebBrowserIsOpen changes, and its setter hides the browser screen.
                // MetroViewIsLive is left as it was, so the editor's Updated or Canceled handler
                // uses it to pick the return screen.
                return this._SubWikipedia_command ?? (this._SubWikipedia_command = new DelegateCommand(() =>
                    {
                        // プロパティが有効か
                        if (this.SubBrowserViewModel.CurrentFolderProperty != null)
                        {
                            // プロパティの転送
                            this.WikipediaViewModel.CurrentFolderProperty = this.SubBrowserViewModel.CurrentFolderProperty;

                            // 開く
                            this.WebBrowserIsOpen = true;

                            // ウィキペディア編集のアクセントカラーに変更
                            this.SettingViewModel.ChangeAccentLight();
                        }
                    }, () => { return this.SubBrowserViewModel.CurrentFolderProperty != null && !this.SubBrowserViewModel.CurrentFolderProperty.Exclusion; }));
            }
        }

        /// <summary>
        /// メインのフォルダとサブのフォルダを入れ替えるコマンドを取得
        /// </summary>
        public DelegateCommand SwapWindowCommand
        {
            get
            {
                // Both paths are read before either Goto, so the second Goto still uses the
                // original main folder even after the main browser has moved. Each side moves only
                // if the other side's path is non-blank and exists on disk. Example: main on A and
                // sub blank leaves the main browser unchanged and moves the sub browser to A.
                return this._SwapWindow_command ?? (this._SwapWindow_command = new DelegateCommand(() =>
                    {
                        // メインフォルダ
                        var memMain = this.MainBrowserViewModel.CurrentFolder;

                        // サブフォルダ
                        var memSub = this.SubBrowserViewModel.CurrentFolder;

                        if (!string.IsNullOrWhiteSpace(memSub) && System.IO.Directory.Exists(memSub))
                        {
                            // メイン用のブラウザーにフォルダーを表示
                            this.MainBrowserViewModel.Goto(memSub);
                        }

                        if (!string.IsNullOrWhiteSpace(memMain) && System.IO.Directory.Exists(memMain))
                        {
                            // サブ用のブラウザーにフォルダーを表示
                            this.SubBrowserViewModel.Goto(memMain);
                        }
                    }));
            }
        }

        /// <summary>
        /// サムネイル表示の表示状態を取得または設定
        /// </summary>
        public bool ThumbnailViewVisipility
        {
            get
            {
                return this._ThumbnailViewVisipility;
            }

            set
            {
                // サムネイル表示表示がに変わろうとしているとき
                if (this.SetProperty(ref this._ThumbnailViewVisipility, value))
                {
                    // Showing the thumbnail screen starts the session if it is not running. Hiding
                    // the screen leaves MetroViewIsLive alone, so code that leaves this screen
                    // clears the flag itself or through MainViewIsVisibility.
                    if (value && !this.MetroViewIsLive)
                    {
                        // サムネイル表示を出す
                        this.MetroViewIsLive = true;
                    }
                }
            }
        }

        /// <summary>
        /// バージョン情報を取得
        /// </summary>
        public string Version
        {
            get
            {
                // Reads the file version resource of the running assembly on every get; the text
                // is not cached.
                var fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

                // A null FileVersion is joined as an empty string, leaving only the prefix and the
                // suffix.
                return "Version " + fvi.FileVersion + " β";
            }
        }

        /// <summary>
        /// ウィキペディアの表示状態を取得または設定
        /// </summary>
        public bool WebBrowserIsOpen
        {
            get
            {
                return this._WebBrowserIsOpen;
            }

            set
            {
                // ウィキペディアの表示状態が変わろうとしているとき
                if (this.SetProperty(ref this._WebBrowserIsOpen, value))
                {
                    // Opening the editor hides the browser screen. Closing it restores nothing
                    // here; the Updated and Canceled handlers choose the screen to return to.
                    if (value)
                    {
                        // ブラウザーを非表示
                        this.MainViewIsVisibility = false;
                    }
                }
            }
        }

        /// <summary>
        /// ウィキペディアを表示するコマンドを取得
        /// </summary>
        public DelegateCommand WikipediaCommand
        {
            get
            {
                // Copies the main browser's folder property into the editor and opens it.
                // CanExecute requires a non-null property that is not marked Exclusion, and the
                // constructor's main browser handler re-checks it each time the folder changes.
                return this._Wikipedia_command ?? (this._Wikipedia_command = new DelegateCommand(() =>
                    {
                        // プロパティが有効であるかをチェック
                        if (this.MainBrowserViewModel.CurrentFolderProperty != null)
                        {
                            // プロパティの転送
                            this.WikipediaViewModel.CurrentFolderProperty = this.MainBrowserViewModel.CurrentFolderProperty;

                            // 表示切替
                            this.WebBrowserIsOpen = true;

                            // ウィキペディア編集のアクセントカラーに変更
                            this.SettingViewModel.ChangeAccentLight();
                        }
                    }, () => { return this.MainBrowserViewModel.CurrentFolderProperty != null && !this.MainBrowserViewModel.CurrentFolderProperty.Exclusion; }));
            }
        }

        /// <summary>
        /// ウィキペディア用のビューモデルにアクセスするプロパティを取得
        /// </summary>
        public WikipediaViewModel WikipediaViewModel
        {
            get;
            private set;
        }

        /// <summary>
        /// ウィンドウが閉じる時のコマンドを取得
        /// </summary>
        public DelegateCommand WindowClosingCommand
        {
            get
            {
                // The closing work is done in MainModel; this view model's own Dispose is separate
                // and is not called here.
                return this._WindowClosing_command ?? (this._WindowClosing_command = new DelegateCommand(() =>
                    {
                        // ウィンドウが閉じる時の処理をモデルに移行
                        MainModel.Instance.Closing();
                    }));
            }
        }

        /// <summary>
        /// ウィンドウタイトルを取得または設定
        /// </summary>
        public string WindowTitle
        {
            get
            {
                return this._WindowTitle;
            }

            set
            {
                this.SetProperty(ref this._WindowTitle, value);
            }
        }

        /// <summary>
        /// Title shown until a browser or the filer reports a folder with a non-null property.
        /// </summary>
        private string _WindowTitle = "Evdetec";

        /// <summary>
        /// XAMLにバインド不要なインスタンスの破棄処理
        /// </summary>
        public void Dispose()
        {
            // Only the managed path exists; this class has no finalizer, so the timer is released
            // only through this call.
            this.Dispose(true);
        }

        /// <summary>
        /// 破棄処理の実処理
        /// </summary>
        /// <param name="disposing">マネージ化しているか否か</param>
        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes any second Dispose call a no-op.
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    // タイマー終了
                    if (this._InformationUpdateTimer != null)
                    {
                        // The timer is stopped before it is disposed, so no new Elapsed refresh is
                        // scheduled.
                        this._InformationUpdateTimer.Stop();

                        this._InformationUpdateTimer.Dispose();

                        // Nulling the field makes the flyout setter skip the Stop call. A later
                        // InformationUpdateTimerStart would then build a fresh timer.
                        this._InformationUpdateTimer = null;
                    }
                }

                this.disposedValue = true;
            }
        }

        /// <summary>
        /// ファイル情報を更新するタイマーを起動
        /// </summary>
        private void InformationUpdateTimerStart()
        {
            // The timer is created on the first opening and reused after that, so later openings
            // only call Start. Interval is in milliseconds, so the filer refresh repeats once a
            // second until Stop. No SynchronizingObject is set, so Elapsed is raised on a
            // thread-pool thread and InformationUpdate runs off the UI thread.
            if (this._InformationUpdateTimer == null)
            {
                // タイマーのインスタンス化
                this._InformationUpdateTimer = new Timer();

                // タイマーの設定
                this._InformationUpdateTimer.Interval = 1000;

                // タイマーの設定
                this._InformationUpdateTimer.Elapsed += (sender, e) =>
                    {
                        // ファイル情報更新
                        this.MetroFilerViewModel.InformationUpdate();
                    };
            }

            // タイマー起動
            this._InformationUpdateTimer.Start();
        }

        /// <summary>
        /// メインブラウザーモデルのPropertyChanged通知イベントのハンドラ
        /// </summary>
        private void MainBrowserModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only ResumeInformation changes are handled. The text is copied and ResumeCommand is
            // re-checked so its enabled state follows the text. The filer model handler below
            // writes the same property, so the latest report from either model wins.
            if (e.PropertyName == "ResumeInformation")
            {
                // 再生再開情報の取得
                this.ResumeInformation = MainModel.Instance.MainBrowserModel.ResumeInformation;

                // UI更新の指示
                this.ResumeCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// メトロフィラーモデルのPropertyChanged通知イベントのイベントハンドラ
        /// </summary>
        private void MetroFilerModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Same steps as the main browser handler, fed from the thumbnail filer model, whose
            // selected folder ResumeCommand uses while the thumbnail screen is visible.
            if (e.PropertyName == "ResumeInformation")
            {
                // 再生再開情報の取得
                this.ResumeInformation = MainModel.Instance.MetroFilerModel.ResumeInformation;

                // UI更新の指示
                this.ResumeCommand.RaiseCanExecuteChanged();
            }
        }
    }
}
