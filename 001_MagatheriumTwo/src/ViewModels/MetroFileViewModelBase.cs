/*
 * Exposes the current folder, its folder property, its file list and its title from one
 * MetroFilerModel, taken from MainModel.Instance, as read-only properties for derived view models.
 * LoadStart is an empty virtual hook that they can override. None of these properties raises
 * change notifications of its own.
 */
using System.Windows;

using System.Collections.ObjectModel;

using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.Commands;

using Microsoft.Practices.Prism.Interactivity.InteractionRequest;

using MahApps.Metro;
using MahApps.Metro.Controls.Dialogs;

using MagatheriumTwo.Models;

namespace MagatheriumTwo.ViewModels
{
	class MetroFileViewModelBase : BindableBase
	{
		public string CurrentFolder
		{
			get
			{
				return _model.CurrentFolder;
			}
		}

		public FolderProperty CurrentFolderProperty
		{
			get
			{
				return _model.FolderProperty;
			}
		}

		public ObservableCollection<FileItemBase> Files
		{
			get
			{
				return _model.Files;
			}
		}

		public string Title
		{
			get
			{
				return _model.Title;
			}
		}

		protected MetroFilerModel _model = MainModel.Instance.MetroFilerModel;

		public MetroFileViewModelBase()
		{
		}

		protected virtual void LoadStart()
		{
		}
	}
}
