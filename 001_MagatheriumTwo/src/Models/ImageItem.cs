/*
 * A bindable image entry whose display width follows the loaded image, so setting Image also
 * raises a change notice for Width.
 */
using Microsoft.Practices.Prism.Mvvm;
using System.Windows.Media.Imaging;

namespace MagatheriumTwo.Models
{
	public class ImageItem : BindableBase
	{
		private BitmapSource _Image;

		public string FullName { get; set; }

		public BitmapSource Image
		{
			get
			{
				return _Image;
			}
			set
			{
				SetProperty(ref _Image, value);
				OnPropertyChanged(() => Width);
			}
		}

		public string ImageFullName { get; set; }

		public double Width
		{
			get
			{
				// For example, no image gives 10, a 120-wide image gives 80 and a 200-wide image
				// gives 107.
				if (Image == null)
				{
					return 10.0;
				}
				else if (Image.Width < 170)
				{
					return 80;
				}
				else
				{
					return 107.0;
				}
			}
		}
	}
}
