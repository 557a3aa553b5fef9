/*
 * Playlist overlay whose items raise PlaylistSelected, with the chosen playlist item as sender;
 * the hosting window forwards it to the view model. Clicking the gray square hides the overlay.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EvdetecVideoHost
{
	/// <summary>
	/// PlaylistView.xaml の相互作用ロジック
	/// </summary>
	public partial class PlaylistView : UserControl
	{
		public event EventHandler PlaylistSelected;
		public PlaylistView()
		{
			InitializeComponent();
		}

		public void ItemSelected(object sender,RoutedEventArgs e)
		{
			var listBoxItem = sender as ListBoxItem;
			if (listBoxItem != null)
			{
				// This is a direct cast: content of another type throws, and only null content
				// reaches the null check.
				var playlistItem = (EvlaNix.VhPlaylistItem)listBoxItem.Content;
				if (playlistItem != null)
				{
					if (PlaylistSelected != null)
					{
						PlaylistSelected(playlistItem,new EventArgs());
					}
				}
				Dispatcher.BeginInvoke(new Action(() => 
								{
									listBoxItem.BringIntoView();
								}));
			}



		}


		private void ButtonClose_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			this.Visibility = Visibility.Hidden;
		}
	}
}
