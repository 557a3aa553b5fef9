/*
 * A WPF view model that exposes the shared media control model (taken from MainModel.Instance) to
 * bindings. Most properties pass reads and writes straight through to the model. The model's
 * PropertyChanged events come back through _model_PropertyChanged, which raises this object's own
 * notifications by property name. The folder name, list visibility flags and taskbar progress are
 * stored here instead. Commands are built on first access and cached. Taskbar progress is
 * recomputed from position, maximum and playing state, and the image list opens whenever the
 * model's image collection is non-empty.
 */
using MagatheriumTwo.Models;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Controls;

namespace MagatheriumTwo.ViewModels {
  /// <summary>
  /// メディアのビューモデル
  /// </summary>
  internal class MediaViewModel : BindableBase {
    // 進む
    private DelegateCommand _FirstForward_command;
    // フォルダ名
    private String _FolderName;
    // 画像リストEXIT
    private DelegateCommand _ImageClose_command;
    // 画像リスト
    private DelegateCommand<Object> _ImageDoubleClick_command;
    // 画像リストの表示状態
    private Boolean _ImageListVisibility;
    // 一時停止
    private DelegateCommand _Pause_command;
    // 再生
    private DelegateCommand _Play_command;
    // プレイリスト
    private DelegateCommand<Object> _PlaylistDoubleClick_command;
    // プレイリストの表示状態
    private Boolean _PlaylistIsOpen;
    // プレイリスト開く
    private DelegateCommand _PlaylistOpen_command;
    // プログレスバー共有
    private Double _PositionTaskBar;
    // 戻る
    private DelegateCommand _Rewind_command;
    // スクショ
    private DelegateCommand _ScreenShot_command;
    // 停止
    private DelegateCommand _Stop_command;

    /// <summary>
    /// MediaControlを参照している
    /// </summary>
    private MediaControlModel _model = MainModel.Instance.MediaControlModel;

    /// <summary>
    /// 生成
    /// </summary>
    public MediaViewModel() {
      // モデルからメッセージを受け取る
      _model.PropertyChanged += _model_PropertyChanged;
      // From here on, image list visibility follows the model's image collection; see
      // ImageItems_CollectionChanged.
      _model.ImageItems.CollectionChanged += ImageItems_CollectionChanged;
    }

    /// <summary>
    /// 動画の長さ
    /// </summary>
    public TimeSpan Duration {
      get {
        return _model.Duration;
      }
      set {
        // Equal values are not written back. The view sees a change only when the model raises
        // "Duration", which _model_PropertyChanged relays.
        if (_model.Duration != value) {
          _model.Duration = value;
        }
      }
    }

    /// <summary>
    /// 進む
    /// </summary>
    public DelegateCommand FirstForwardCommand {
      get {
        // The first get creates the command; every later get returns that same cached instance.
        if (_FirstForward_command != null) {
          return _FirstForward_command;
        }
        _FirstForward_command = new DelegateCommand(() => {
          if (_model != null) {
            _model.Next();
          }
        });
        return _FirstForward_command;
      }
    }

    /// <summary>
    /// フォルダ名
    /// </summary>
    public String FolderName {
      get {
        return _FolderName;
      }
      set {
        SetProperty(ref _FolderName, value);
      }
    }

    /// <summary>
    /// 画像リストEXIT
    /// </summary>
    public DelegateCommand ImageCloseCommand {
      get {
        if (_ImageClose_command != null) {
          return _ImageClose_command;
        }
        _ImageClose_command = new DelegateCommand(() => {
          // Only the list is hidden; ImageItems is left as it is, so the next change to the
          // collection can show it again.
          ImageListVisibility = false;
        });
        return _ImageClose_command;
      }
    }

    /// <summary>
    /// 画像リスト
    /// </summary>
    public DelegateCommand<Object> ImageDoubleClickCommand {
      get {
        if (_ImageDoubleClick_command != null) {
          return _ImageDoubleClick_command;
        }
        // Hands off to an async void method, so the command returns before the file lookup
        // finishes.
        _ImageDoubleClick_command = new DelegateCommand<Object>((x) => {
          ImageDoubleClickCommandExecute(x);
        });
        return _ImageDoubleClick_command;
      }
    }

    /// <summary>
    /// 画像
    /// </summary>
    public ObservableCollection<ImageItem> ImageItems {
      get {
        return _model.ImageItems;
      }
    }

    /// <summary>
    /// 画像リストの表示状態
    /// </summary>
    public Boolean ImageListVisibility {
      get {
        return _ImageListVisibility;
      }
      set {
        SetProperty(ref _ImageListVisibility, value);
      }
    }

    /// <summary>
    /// 使用可能か否か
    /// </summary>
    public Boolean IsEnabled {
      get {
        return _model.IsEnabled;
      }
    }

    /// <summary>
    /// 再生中か否か
    /// </summary>
    public Boolean IsPlaying {
      get {
        return _model.IsPlaying;
      }
    }

    /// <summary>
    /// 一時停止
    /// </summary>
    public DelegateCommand PauseCommand {
      get {
        if (_Pause_command != null) {
          return _Pause_command;
        }
        _Pause_command = new DelegateCommand(() => {
          _model.Pause();
        });
        return _Pause_command;
      }
    }

    /// <summary>
    /// 再生
    /// </summary>
    public DelegateCommand PlayCommand {
      get {
        if (_Play_command != null) {
          return _Play_command;
        }
        _Play_command = new DelegateCommand(() => {
          if (_model != null) {
            _model.Play();
          }
        });
        return _Play_command;
      }
    }

    /// <summary>
    /// プレイリスト
    /// </summary>
    public ObservableCollection<FileItem> Playlist {
      get {
        return _model.MyPlaylist.Files;
      }
    }

    /// <summary>
    /// プレイリスト
    /// </summary>
    public DelegateCommand<Object> PlaylistDoubleClickCommand {
      get {
        if (_PlaylistDoubleClick_command != null) {
          return _PlaylistDoubleClick_command;
        }
        _PlaylistDoubleClick_command = new DelegateCommand<Object>((x) => {
          // The parameter is expected to be the double-clicked ListBoxItem. Content that is not a
          // FileItem is ignored and nothing is played.
          var data = (x as ListBoxItem).Content as FileItem;
          if (data != null) {
            _model.PlayFile(data);
          }
        });
        return _PlaylistDoubleClick_command;
      }
    }

    /// <summary>
    /// プレイリストの表示状態
    /// </summary>
    public Boolean PlaylistIsOpen {
      get {
        return _PlaylistIsOpen;
      }
      set {
        SetProperty(ref _PlaylistIsOpen, value);
      }
    }

    /// <summary>
    /// プレイリスト開く
    /// </summary>
    public DelegateCommand PlaylistOpenCommand {
      get {
        if (_PlaylistOpen_command != null) {
          return _PlaylistOpen_command;
        }
        _PlaylistOpen_command = new DelegateCommand(() => {
          // Each execution flips the flag, so the same command both opens and closes the playlist.
          PlaylistIsOpen = !PlaylistIsOpen;
        });
        return _PlaylistOpen_command;
      }
    }

    /// <summary>
    /// シーク
    /// </summary>
    public Double Position {
      get {
        return _model.Position;
      }
      set {
        if (_model.Position != value) {
          _model.Position = value;
        }
      }
    }

    /// <summary>
    /// シーク最大値
    /// </summary>
    public Double PositionMaximum {
      get {
        return _model.PositionMaximum;
      }
      set {
        if (_model.PositionMaximum != value) {
          _model.PositionMaximum = value;
        }
      }
    }

    /// <summary>
    /// プログレスバー共有
    /// </summary>
    public Double PositionTaskBar {
      // Progress is held only here and never sent to the model. It is the fraction Position /
      // PositionMaximum, e.g. 30 of 120 gives 0.25.
      get {
        return _PositionTaskBar;
      }
      set {
        SetProperty(ref _PositionTaskBar, value);
      }
    }

    /// <summary>
    /// 戻る
    /// </summary>
    public DelegateCommand RewindCommand {
      get {
        if (_Rewind_command != null) {
          return _Rewind_command;
        }
        _Rewind_command = new DelegateCommand(() => {
          if (_model != null) {
            _model.Prev();
          }
        });
        return _Rewind_command;
      }
    }

    /// <summary>
    /// スクショ
    /// </summary>
    public DelegateCommand ScreenShotCommand {
      get {
        if (_ScreenShot_command != null) {
          return _ScreenShot_command;
        }
        _ScreenShot_command = new DelegateCommand(() => {
          _model.ScreenShot();
        });
        return _ScreenShot_command;
      }
    }

    /// <summary>
    /// 停止
    /// </summary>
    public DelegateCommand StopCommand {
      get {
        if (_Stop_command != null) {
          return _Stop_command;
        }
        _Stop_command = new DelegateCommand(() => {
          _model.Stop();
        });
        return _Stop_command;
      }
    }

    /// <summary>
    /// 現在位置
    /// </summary>
    public TimeSpan Time {
      get {
        return _model.Time;
      }
      set {
        if (_model.Time != value) {
          _model.Time = value;
        }
      }
    }

    /// <summary>
    /// タイトル
    /// </summary>
    public String Title {
      get {
        return _model.Title;
      }
      set {
        if (_model.Title != value) {
          _model.Title = value;
        }
      }
    }

    /// <summary>
    /// 音量
    /// </summary>
    public Double Volume {
      get {
        return _model.Volume;
      }
      set {
        if (_model.Volume != value) {
          _model.Volume = value;
        }
      }
    }

    /// <summary>
    /// 動画ウインドウをセカンダリに表示
    /// </summary>
    public Boolean ビデオウインドウをセカンダリに表示 {
      get {
        return _model.ビデオウインドウをセカンダリに表示;
      }
      set {
        if (_model.ビデオウインドウをセカンダリに表示 != value) {
          _model.ビデオウインドウをセカンダリに表示 = value;
        }
      }
    }

    /// <summary>
    /// モデルのプロパティが変更された
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void _model_PropertyChanged(Object sender, PropertyChangedEventArgs e) {
      // Case labels must match the model's property names exactly. Any name not listed is ignored.
      switch (e.PropertyName) {
      case "Duration":
        base.OnPropertyChanged(() => Duration);
        break;
      case "FolderName":
        // The folder name is copied into the local field rather than read through, so SetProperty
        // raises the notification on this object.
        FolderName = _model.FolderName;
        break;
      case "IsPlaying":
        base.OnPropertyChanged(() => IsPlaying);
        // When playback stops, the taskbar progress goes back to 0.
        if (!IsPlaying) {
          PositionTaskBar = 0.0;
        }
        break;
      case "IsEnabled":
        base.OnPropertyChanged(() => IsEnabled);
        break;
      case "Position":
        base.OnPropertyChanged(() => Position);
        // While not playing, progress stays at 0 even if the position moves, for example after a
        // seek while stopped.
        if (!IsPlaying) {
          PositionTaskBar = 0.0;
          break;
        }
        // This guards the division below; a zero maximum would give NaN or infinity rather than an
        // exception.
        if (PositionMaximum == 0.0) {
          PositionTaskBar = 0.0;
          break;
        }
        PositionTaskBar = Position / PositionMaximum;
        break;
      case "PositionMaximum":
        base.OnPropertyChanged(() => PositionMaximum);
        // Unlike the Position case, IsPlaying is not checked here. A new maximum while stopped
        // still gives a fraction: Position 50 with maximum 200 gives 0.25.
        if (PositionMaximum == 0.0) {
          PositionTaskBar = 0.0;
          break;
        }
        PositionTaskBar = Position / PositionMaximum;
        break;
      case "Time":
        base.OnPropertyChanged(() => Time);
        break;
      case "Title":
        base.OnPropertyChanged(() => Title);
        break;
      case "Volume":
        base.OnPropertyChanged(() => Volume);
        break;
      // The string must match the model's Japanese property name character for character.
      case "ビデオウインドウをセカンダリに表示":
        base.OnPropertyChanged(() => ビデオウインドウをセカンダリに表示);
        break;
      }
    }

    /// <summary>
    /// 画像ダブルクリック実装
    /// </summary>
    /// <param name="x"></param>
    private async void ImageDoubleClickCommandExecute(Object x) {
      // Null, or anything other than a ListBoxItem holding an ImageItem, skips straight to hiding
      // the list.
      var listBoxItem = x as ListBoxItem;
      if (listBoxItem != null) {
        var imageItem = listBoxItem.Content as ImageItem;
        if (imageItem != null) {
          // Looks the file up by the image item's FullName. The result is cast to FileItem, which
          // gives null if nothing is found or the item has another type. On success, the thumbnail
          // is loaded from ImageFullName and the status is set to WRITE_READY.
          var fileItemOriginal = await FileManager.GetItem(imageItem.FullName) as FileItem;
          if (fileItemOriginal != null) {
            fileItemOriginal.LoadThumbnail(imageItem.ImageFullName);
            fileItemOriginal.Status = FILESTATUS.WRITE_READY;
          }
        }
      }
      // Runs in every case, including a failed lookup. When a lookup happens, the list is hidden
      // only after the await completes.
      ImageListVisibility = false;
    }

    private void ImageItems_CollectionChanged(Object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
      // Every change (add, remove, reset) re-evaluates the count. At least one item shows the list
      // and an empty collection hides it, so clearing the images closes it.
      ImageListVisibility = _model.ImageItems.Count > 0;
    }
  }
}
