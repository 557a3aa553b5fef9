/*
 * Builds video thumbnails in the background by running FFmpeg on queued files. Callers hand work
 * to Add, and the static constructor starts a task that wakes every 500 ms and calls Update, which
 * drains the queue one item at a time. For each item, CreateThumbnail grabs one frame from the
 * middle third of the video into a temporary JPEG; on success the FileItem loads it and is marked
 * WRITE_READY.
 */
using Microsoft.WindowsAPICodePack.Shell;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace MagatheriumTwo.Models
{
    internal static class ThumbnailImages
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private static CancellationTokenSource _token_source = new CancellationTokenSource();

        static ThumbnailImages()
        {
            // Registers the queue with WPF so bindings may read it from other threads; the worker
            // below loops forever and starts when the class is first used.
            BindingOperations.EnableCollectionSynchronization(ReserveItems, new object());
            _task = Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    Update();
                    Thread.Sleep(500);
                }
            }, _token_source.Token);
        }

        private static volatile Task _task = null;
        private static object lcThumb = new object();
        private static Queue<ThumbnailUpdateItem> ReserveItems = new Queue<ThumbnailUpdateItem>();

        public static void Add(ThumbnailUpdateItem item)
        {
            lock (lcThumb)
            {
                ReserveItems.Enqueue(item);
            }
        }

        private static BitmapImage BytesToBitmapImage(byte[] blob)
        {
            //ここら辺のstreamの解除がわからんのでgcにやらせる

            //byte配列をbitmapImageへ変換
            try
            {
                var stream = new MemoryStream();
                stream.Write(blob, 0, blob.Length);
                stream.Position = 0;
                var image = System.Drawing.Image.FromStream(stream);
                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                var bmpStream = new MemoryStream();
                image.Save(bmpStream, System.Drawing.Imaging.ImageFormat.Bmp);
                bmpStream.Seek(0, SeekOrigin.Begin);
                bitmapImage.StreamSource = bmpStream;
                bitmapImage.EndInit();

                return bitmapImage;
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return null;
            }
        }

        private static int CreatePosition(ThumbnailUpdateItem item)
        {
            // The result lies between one and two thirds of the duration: for the default 180
            // seconds, third is 60 and the position falls between 60 and 119 seconds.
            var third = item.Duration.TotalSeconds / 3;
            var random = new Random(DateTime.Now.Millisecond);
            return (int)(third * (random.NextDouble() + 1));
        }

        private static string CreateThumbnail(ThumbnailUpdateItem item)
        {
            // Up to three attempts; an exception or a run that outlives its wait moves on to the
            // next attempt, and "" is returned when all three fail.
            for (int i = 0; i < 3; i++)
            {
                string temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".evdetec.jpg");
                try
                {
                    // Opening with FileShare.None throws while another process holds the file, so
                    // a file still in use fails this attempt.
                    System.IO.File.Open(item.FileItem.FullName, FileMode.Open, FileAccess.Read, FileShare.None).Close();
                    var height = 180;
                    // Thumbnails are 180 pixels high; at the default 16:9 aspect the width is 320.
                    var width = (int)(height * item.Aspect);
                    string size = $"{width}x{height}";
                    int position = CreatePosition(item);
                    using (var p = new Process())
                    {
                        ProcessStartInfo info = new ProcessStartInfo();
                        info.FileName = CommonSetting.FFMpeg;
                        info.Arguments = $@" -ss {position}  -i ""{item.FileItem.FullName}""  -f  image2  -vframes 1 -s {size}  -y  ""{temp}""";
                        info.CreateNoWindow = true;
                        info.RedirectStandardError = false;
                        info.UseShellExecute = false;

                        p.StartInfo = info;
                        p.Start();
                        // FFmpeg gets five seconds to write one frame; otherwise it is killed and
                        // the loop pauses before trying again.
                        p.WaitForExit(5000);
                        if (p.HasExited)
                        {
                            return temp;
                        }
                        p.Kill();
                        Thread.Sleep(500);
                    }
                }
                catch
                {
                }
            }

            return "";
        }

        private static void Update()
        {
            while (ReserveItems.Count > 0)
            {
                Thread.Sleep(100);
                ThumbnailUpdateItem item = null;
                lock (lcThumb)
                {
                    item = ReserveItems.Dequeue();
                }
                var temp = CreateThumbnail(item);
                // FFmpeg can exit without producing output, so the file must exist before it is
                // loaded.
                if (!string.IsNullOrWhiteSpace(temp) && File.Exists(temp))
                {
                    item.FileItem.LoadThumbnail(temp);
                    item.FileItem.Status = FILESTATUS.WRITE_READY;
                }
            }
        }
    }
}
