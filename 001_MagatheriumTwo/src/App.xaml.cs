/*
 * Starts the application: reads the settings, keeps a second copy from running, shows the main
 * window and binds it to MainViewModel.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;

using MagatheriumTwo.Models;
using MagatheriumTwo.ViewModels;
using MagatheriumTwo.Views;

namespace MagatheriumTwo
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// 二重起動防止用のミューテックス(終了まで持ち続ける)
        /// </summary>
        static Mutex _mutex;

        /// <summary>
        /// 起動
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // 設定の読み込み
            CommonSetting.Load();

            // 二重起動禁止
            if (CommonSetting.二重起動禁止)
            {
                bool createdNew;
                _mutex = new Mutex(true, "MagatheriumTwo", out createdNew);
                if (!createdNew)
                {
                    this.Shutdown();
                    return;
                }
            }

            // FolderPropertyManagerのタイマーはUIスレッドで作る
            RuntimeHelpers.RunClassConstructor(typeof(FolderPropertyManager).TypeHandle);

            // メインウィンドウ(ビューモデルはMainWindowを参照して作られるので表示の後に結び付ける)
            var window = new MainWindow();
            this.MainWindow = window;
            window.Show();
            window.DataContext = MainViewModel.Instance;
        }
    }
}
