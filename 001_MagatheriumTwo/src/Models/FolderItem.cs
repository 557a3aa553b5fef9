/*
 * Represents a folder entry whose title and update time come from a FolderProperty that
 * FolderPropertyManager loads asynchronously. Until that load finishes, folderProperty is null, so
 * FolderTitle falls back to the file name and FolderUpdateDate to DateTime.MinValue.
 * SetFolderProperty then raises FolderTitle so that bindings refresh.
 */
namespace MagatheriumTwo.Models {
	using Microsoft.WindowsAPICodePack.Shell;

	using System;
	using System.Windows.Threading;
	using System.Runtime.CompilerServices;

	internal class FolderItem : FileItemBase {

		#region フィールド

		FolderProperty _folderProperty;
		int _FolderUpdate;
		bool _FolderTitleOverlap;
		#endregion

		#region コンストラクタ

		public FolderItem(ShellObject shell)
			: base(shell) {
			SetFolderProperty(shell);
		}

		public FolderItem() { }

		#endregion

		#region プロパティ

		public override bool CanRename => false;

		/// <summary>
		/// These three dates are looked up by full path on every read rather than stored on the
		/// item.
		/// </summary>
		public DateTime FolderCreationDate => FolderPropertyManager.GetCreateTime(FullName);

		public DateTime FolderLastPlayDate => FolderPropertyManager.GetPlayTime(FullName);

		public DateTime FolderLastTransferDate => FolderPropertyManager.GetTransferTime(FullName);

		public FolderProperty folderProperty => _folderProperty;

		/// <summary>
		/// When true, FolderTitle shows the plain file name even if a property title exists.
		/// </summary>
		public bool FolderTitleOverlap {
			get { return _FolderTitleOverlap; }
			set {
				if (_FolderTitleOverlap != value) {
					_FolderTitleOverlap = value;
					OnPropertyChanged(() => FolderTitle);
				}
			}
		}

		public string FolderTitle {
			get {
				if (folderProperty == null || folderProperty.Title.Length == 0 || FolderTitleOverlap) {
					return Filename;
				} else {
					return folderProperty.Title;
				}
			}
		}

		public int FolderUpdate {
			get { return _FolderUpdate; }
			set {
				if (_FolderUpdate != value) {
					_FolderUpdate = value;
				}
			}
		}

		public DateTime FolderUpdateDate {
			get {
				// An excluded folder reports DateTime.MinValue, the same as a folder whose
				// property has not loaded yet.
				if (folderProperty == null || folderProperty.Exclusion) {
					return DateTime.MinValue;
				} else {
					return folderProperty.UpdateTime;
				}
			}
		}

		public override KIND Kind {
			get {
				return KIND.FOLDER;
			}
		}
		#endregion

		#region メソッド

		/// <summary>
		/// The constructor does not wait for this call, so the property arrives after construction
		/// and FolderTitle is raised at that point.
		/// </summary>
		async void SetFolderProperty(ShellObject so) {
			this._folderProperty = await FolderPropertyManager.Get(so.ParsingName);

			OnPropertyChanged(() => FolderTitle);
		}

		#endregion
	}

}
