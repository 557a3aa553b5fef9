/*
 * Decides whether a transfer item can be renamed to a pending replacement name, and performs that
 * rename. ReplaceStatus and ReplaceColor run the same three-way test in the same order: a Mode of
 * MODE.サイズ変化 wins first, then a non-empty ReplaceName, otherwise neither applies.
 */
namespace MagatheriumTwo.Models {

	using System;
	using System.IO;
	using System.Windows.Media;

	using Microsoft.WindowsAPICodePack.Shell;

	using MahApps.Metro.Controls.Dialogs;

	internal abstract class FileReplaceItem : TransferItem {

		public FileReplaceItem(ShellObject shell)
			: base(shell) {
		}

		public FileReplaceItem() { }

		public Brush ReplaceColor {
			get {
				if(Mode == MODE.サイズ変化) {
					return MyTools.Brush(Colors.Orange);
				} else if(ReplaceName.Length > 0) {
					return MyTools.Brush(Colors.Blue);
				} else {
					return new SolidColorBrush(Colors.LightSlateGray);
				}
			}
		}

		string _ReplaceName = "";

		public string ReplaceName {
			get { return _ReplaceName; }
			set {
				// ReplaceColor is derived from ReplaceName, so it is raised as well to keep bound
				// colours in step.
				if(_ReplaceName != value) {
					_ReplaceName = value;
					OnPropertyChanged(() => ReplaceName);
					OnPropertyChanged(() => ReplaceColor);
				}
			}
		}

		public enum REPLACE_STATUS {
			CAN_REPLACE,
			CHANGING,
			IMPOSSIBLE,
		}

		public REPLACE_STATUS ReplaceStatus {
			get {
				if(Mode == MODE.サイズ変化) {
					return REPLACE_STATUS.CHANGING;
				} else if(ReplaceName.Length > 0) {
					return REPLACE_STATUS.CAN_REPLACE;
				} else {
					return REPLACE_STATUS.IMPOSSIBLE;
				}
			}
		}

		public void ReplaceUpdate() {
			try {
				if (Mode != MODE.サイズ変化) {
					if (ReplaceName.Length > 0) {
						// The move happens only outside MODE.サイズ変化, with a non-empty name, and
						// when 使用中Check(false) returns false.
						if (!使用中Check(false)) {
							var new_name = Path.Combine(Folder, ReplaceName + NewExtension);
							// An existing target is left untouched, so the rename is skipped
							// rather than overwriting.
							if (!File.Exists(new_name)) {
								File.Move(FullName, new_name);
							}
						}
					}
				}
			}
			catch (Exception e) {
				// Any failure, such as one from File.Move, is shown as a dialog instead of
				// propagating.
				MyTools.ShowMessageAsyncAtMainWindow("error", e.Message, MessageDialogStyle.Affirmative);
			}
		}
	}
}
