/*
 * Holds a list of folder search items behind a filtered collection view and reloads the list each
 * time IsSearchView turns true. Changing SearchText refreshes the filter. Clicking a list item
 * hands the folder's Fullname to the Goto callback that the owner sets.
 */
using System;

using System.Windows;
using System.Windows.Data;

using System.Collections.ObjectModel;
using System.ComponentModel;

using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.Commands;

using Microsoft.Practices.Prism.Interactivity.InteractionRequest;

using MagatheriumTwo.Models;

namespace MagatheriumTwo.ViewModels
{
	class SearchViewModel : BindableBase
	{
		public DelegateCommand<System.Windows.Controls.ListBoxItem> ClickCommand
		{
			get
			{
				return _Click_command ?? (_Click_command =
					new DelegateCommand<System.Windows.Controls.ListBoxItem>(
						x =>
						{
							// The click is ignored when there is no item, when its content is not
							// a FolderSearchItem, or when no Goto is set.
							if (x != null)
							{
								var wFolderItem = x.Content as FolderSearchItem;
								if (wFolderItem != null)
								{
									if (Goto != null)
										Goto(wFolderItem.Fullname);
								}
							}
						}
						));
			}
		}

		public Action<string> Goto
		{
			get;
			set;
		}

		public bool IsSearchView
		{
			get
			{
				return _IsSearchView;
			}
			set
			{
				if (SetProperty(ref _IsSearchView, value))
				{
					if (value)
						LoadSearchItems();
				}
			}
		}

		public ObservableCollection<FolderSearchItem> SearchItems
		{
			get
			{
				return _SearchItems;
			}
		}

		public string SearchText
		{
			get
			{
				return _SearchText;
			}
			set
			{
				if (SetProperty(ref _SearchText, value))
					FolderView.Refresh();
			}
		}

		DelegateCommand<System.Windows.Controls.ListBoxItem> _Click_command;
		bool _IsSearchView;

		ObservableCollection<FolderSearchItem> _SearchItems = new ObservableCollection<FolderSearchItem>();
		string _SearchText;

		ICollectionView FolderView;

		public SearchViewModel()
		{
			FolderView = CollectionViewSource.GetDefaultView(SearchItems);
			// Case-insensitive substring match on Title: SearchText "Cat" keeps a title "my cats".
			// A blank SearchText keeps every item.
			FolderView.Filter = x =>
				{
					if (string.IsNullOrWhiteSpace(SearchText))
						return true;

					var wData = x as FolderSearchItem;
					if (wData != null && wData.Title.ToLower().IndexOf(SearchText.ToLower()) >= 0)
						return true;

					return false;
				};
		}

		private async void LoadSearchItems()
		{
			// The list is emptied before the await, so it stays empty until the items arrive. The
			// filter applies to each item as it is added.
			SearchItems.Clear();
			var wItems = await FolderPropertyManager.GetSearchItems();
			wItems.ForEach(x => SearchItems.Add(x));
		}
	}
}
