/*
 * Saves a snapshot of a WPF element as a PNG file in the temp folder. A VisualBrush bound to the
 * element paints it into a rectangle of a reusable DrawingVisual, which is rendered into a
 * RenderTargetBitmap and then encoded. The bitmap and the rectangle are built only in the
 * SizeChanged handler, so the element must have been laid out at a nonzero size before Capture is
 * called.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;

namespace EvdetecVideoHost
{
    public class FrameworkElementCapturer
    {
        private readonly VisualBrush _brush;
        private readonly FrameworkElement _renderSource;
        private readonly PixelScaleTransformer _trans;
        private int _index;

        private readonly DrawingVisual _renderTmpVisual = new DrawingVisual();
        private Rect _rect;
        private RenderTargetBitmap _renderTarget;

        public FrameworkElementCapturer(FrameworkElement renderSource)
        {
            _renderSource = renderSource;
            _brush = new VisualBrush(renderSource);
            _trans = new PixelScaleTransformer(renderSource);
            _renderSource.SizeChanged += SizeChangedHandler;
        }

        /// <summary>
        /// Clears the previous frame, repaints the element's current look through the brush and
        /// returns the path of the new file. That path is a random file name in the temp folder with
        /// .png appended.
        /// </summary>
        public string Capture()
        {
            _renderTarget.Clear();
            using (DrawingContext drawingContext = _renderTmpVisual.RenderOpen())
            {
                drawingContext.DrawRectangle(_brush, null, _rect);
            }

            _renderTarget.Render(_renderTmpVisual);
            _index++;
            string fileName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
            using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                var encoder = new PngBitmapEncoder { Frames = { BitmapFrame.Create(_renderTarget) } };
                encoder.Save(stream);
            }
            return fileName;
        }

        private void SizeChangedHandler(object sender, SizeChangedEventArgs e)
        {
            var width = (int)_renderSource.ActualWidth;
            var height = (int)_renderSource.ActualHeight;
            // A zero width or height keeps the existing target, so no zero-sized bitmap is ever
            // created.
            if (width == 0 || height == 0)
            {
                return;
            }
            // The bitmap is rebuilt only when the pixel size changes. For example, a resize from
            // 1280x720 to 1920x1080 gives a new 1920x1080 bitmap at the window's DPI, and the
            // rectangle is sized from that pixel size through _trans.
            if (_renderTarget == null || _renderTarget.PixelWidth != width || _renderTarget.PixelHeight != height)
            {
                var hwndSource = (HwndSource)PresentationSource.FromVisual(_renderSource);
                using System.Drawing.Graphics grp = System.Drawing.Graphics.FromHwnd(hwndSource.Handle);
                _renderTarget = new RenderTargetBitmap(width, height, grp.DpiX, grp.DpiY, PixelFormats.Pbgra32);
                var wpfSize = _trans.DeviceToWpf(new Point(width, height));
                _rect.Width = wpfSize.X;
                _rect.Height = wpfSize.Y;
            }
        }
    }
}
