/*
 * Lets the user edit up to five keywords for the current folder and then sync them into
 * GroupingItemCollection. Each change of TransferEntryVisibility clears the five slots and refills
 * them from the keywords already stored for the folder. The title-copy command adds the folder
 * title to the next free slot. TransferItemEntry compares the non-blank slots with the folder's
 * stored items, removes the ones no longer listed and adds the new ones, then shows a progress
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;


using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.Commands;

using Microsoft.Practices.Prism.Interactivity.InteractionRequest;

using MahApps.Metro;
using MahApps.Metro.Controls.Dialogs;

using MagatheriumTwo.Models;

namespace MagatheriumTwo.ViewModels
{
	class MetroTransferViewModel : MetroFileViewModelBase
	{
		public string Keyword1
		{
			get
			{
				return _Keyword1;
			}
			set
			{
				SetProperty(ref _Keyword1, value);
			}
		}

		public string Keyword2
		{
			get
			{
				return _Keyword2;
			}
			set
			{
				SetProperty(ref _Keyword2, value);
			}
		}

		public string Keyword3
		{
			get
			{
				return _Keyword3;
			}
			set
			{
				SetProperty(ref _Keyword3, value);
			}
		}

		public string Keyword4
		{
			get
			{
				return _Keyword4;
			}
			set
			{
				SetProperty(ref _Keyword4, value);
			}
		}

		public string Keyword5
		{
			get
			{
				return _Keyword5;
			}
			set
			{
				SetProperty(ref _Keyword5, value);
			}
		}

		public DelegateCommand MetroTransferTitleCopyCommand
		{
			get
			{
				return _MetroTransferTitleCopy_command ?? (_MetroTransferTitleCopy_command = new DelegateCommand(
					() =>
					{
						SetKeyword(Title);
					}));
			}
		}

		public bool TransferEntryVisibility
		{
			get
			{
				return _TransferEntryVisibility;
			}
			set
			{
				// A real change, to true or to false, reloads the slots so they restart from the
				// stored keywords. Assigning the same value does nothing.
				if (SetProperty(ref _TransferEntryVisibility, value))
					LoadKeyword();
			}
		}

		public DelegateCommand TransferItemEntryCommand
		{
			get
			{
				return _TransferItemEntry_command ?? (_TransferItemEntry_command = new DelegateCommand(TransferItemEntry));
			}
		}

		private string _Keyword1;
		private string _Keyword2;
		private string _Keyword3;
		private string _Keyword4;
		private string _Keyword5;
		private DelegateCommand _MetroTransferTitleCopy_command;

		private bool _TransferEntryVisibility;

		private DelegateCommand _TransferItemEntry_command;

		public MetroTransferViewModel()
		{
		}

		protected override void LoadStart()
		{
			base.LoadStart();
			// This counts as a change only if the panel was open, and then the slots are reloaded
			// from storage.
			TransferEntryVisibility = false;
		}

		private void ClearKeyword()
		{
			Keyword1 = Keyword2 = Keyword3 = Keyword4 = Keyword5 = "";
		}

		/// <summary>
		/// Returns the non-blank slots in slot order, with exact duplicates removed and the first
		/// occurrence kept. For example, "b", "", "a", "b" gives ["b", "a"].
		/// </summary>
		private string[] GetKeyword()
		{
			var wResult = new List<string>();
			if (!string.IsNullOrWhiteSpace(Keyword1))
				wResult.Add(Keyword1);
			if (!string.IsNullOrWhiteSpace(Keyword2))
				wResult.Add(Keyword2);
			if (!string.IsNullOrWhiteSpace(Keyword3))
				wResult.Add(Keyword3);
			if (!string.IsNullOrWhiteSpace(Keyword4))
				wResult.Add(Keyword4);
			if (!string.IsNullOrWhiteSpace(Keyword5))
				wResult.Add(Keyword5);
			return wResult.Distinct().ToArray();
		}

		private void LoadKeyword()
		{
			ClearKeyword();

			// Keywords are loaded only for a non-blank folder that has a folder property.
			// Otherwise the slots stay cleared.
			if (!string.IsNullOrWhiteSpace(CurrentFolder) && CurrentFolderProperty != null)
			{
				var wItems = GroupingItemCollection.Instance.GetKeywords(CurrentFolder);
				foreach (var wKeyword in wItems)
					SetKeyword(wKeyword);
			}
		}

		/// <summary>
		/// Trims the keyword and puts it in the first blank slot. A keyword equal to any slot is
		/// dropped, and so is one that arrives when all five slots are full. After ClearKeyword the
		/// slots hold empty strings, so a keyword that trims to empty matches them and is ignored.
		/// Example: slots "a", "", "b", "", "" with input " c " set Keyword2 to "c".
		/// </summary>
		private void SetKeyword(string keyword)
		{
			keyword = keyword.Trim();
			if (keyword == Keyword1 || keyword == Keyword2 || keyword == Keyword3 || keyword == Keyword4 || keyword == Keyword5)
				return;
			else if (string.IsNullOrWhiteSpace(Keyword1))
				Keyword1 = keyword;
			else if (string.IsNullOrWhiteSpace(Keyword2))
				Keyword2 = keyword;
			else if (string.IsNullOrWhiteSpace(Keyword3))
				Keyword3 = keyword;
			else if (string.IsNullOrWhiteSpace(Keyword4))
				Keyword4 = keyword;
			else if (string.IsNullOrWhiteSpace(Keyword5))
				Keyword5 = keyword;
			else
				return;
		}

		/// <summary>
		/// Applies the slots as a diff against the folder's stored items. With stored "a", "b" and
		/// slots "b", "c", the item for "a" is removed. One new item for "c" is added with the
		/// folder path, title and IsEdit set, and "b" is left as it is.
		/// </summary>
		private async void TransferItemEntry()
		{
			var olditems = GroupingItemCollection.Instance.GetItemsFromFolder(CurrentFolder).ToArray();
			var newitems = GetKeyword();

			foreach (var item in olditems.Where(x => !newitems.Any(y => y == x.SearchText)).ToArray())
				GroupingItemCollection.Instance.Remove(item);

			var wList = new List<GroupingItem>();
			foreach (var wKeyword in newitems.Where(x => !olditems.Any(y => y.SearchText == x)))
			{
				var wItem = new GroupingItem();
				wItem.FullName = this.CurrentFolder;
				wItem.Title = this.Title;
				wItem.SearchText = wKeyword;
				wItem.IsEdit = true;
				wList.Add(wItem);
			}
			// AddRange is awaited only when there is something new. The dialog is shown either
			// way, including when only removals happened.
			if (wList.Count > 0)
				await GroupingItemCollection.Instance.AddRange(wList);
			MyTools.ShowProgressDialog("Transfer Keyword Entry", "登録しました", false);
		}
	}
}
