/*
 * Remuxes a video file into a same-named .mp4 by running FFmpeg with stream copy, and reports
 * progress through bindable properties. The constructor starts a background task that runs FFmpeg
 * with only -i. It scans stderr for a video stream naming h264 or mpeg4 and for the duration, then
 * continues into Convert. Convert checks the codec flag, picks a free output name and checks that
 * the source is not locked. It then runs the copy, tracks progress, judges the output by size, and
 * signals OperationEnded through IsEnded. A static semaphore limits how many instances do this
 * FFmpeg work at once.
 */
namespace MagatheriumTwo.Models {

	using Microsoft.Practices.Prism.Mvvm;

	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Text.RegularExpressions;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows;

	internal class FlvItem : BindableBase {

		#region フィールド

		static Semaphore _pool;   //並列処理の最大数を制限するためのオブジェクト


		string _fullname;
		string _current_folder;

		string _Description;
		double _Duration;
		string _FileName;
		bool? _FlvMode;
		bool _IsEnded;
		bool _IsH264;
		string _Mp4Name;
		double _Time;

		/// <summary>
		/// Set only after a conversion passes the size check, and DeleteOriginalFile does nothing
		/// until then.
		/// </summary>
		bool IsComplete {
			get;
			set;
		}

		#endregion

		#region コンストラクタ

		static FlvItem() {
			_reg_duration = new Regex(@"(\d\d:\d\d:\d\d)");

			var proc = Environment.ProcessorCount;
			// With 8 processors this gives 7 slots, and a single processor still gets 1.
			proc = proc == 1 ? 1 : proc - 1;
			_pool = new Semaphore(proc, proc);
		}

		public FlvItem(string fullname) {
			IsEnded = false;
			IsH264 = false;
			IsComplete = false;
			_fullname = fullname;
			_current_folder = Path.GetDirectoryName(fullname);
			FileName = Path.GetFileName(fullname);
			// A placeholder of 100 seconds until the duration line is parsed, matching the
			// fallback of stringToSecond.
			Duration = 100;
			Time = 0.0;
			Task.Factory.StartNew(() => {
				_pool.WaitOne();
				try {
					// This runs on a pool thread, so Description is set through the UI dispatcher.
					Application.Current.Dispatcher.Invoke(() => Description = "コーデック調査中");

					// 実行するファイルのパスを取得
					using (var p = new Process()) {
						var psi = new ProcessStartInfo();
						psi.FileName = CommonSetting.FFMpeg;
						psi.Arguments = string.Format(" -i \"{0}\" ", fullname);
						psi.CreateNoWindow = true;    // コンソール・ウィンドウを開かない
						psi.RedirectStandardOutput = false; // 標準出力をリダイレクトしない
						psi.RedirectStandardError = true;
						psi.UseShellExecute = false; // シェル機能を使用しない
						p.StartInfo = psi;
						p.Start();

						string str;
						// FFmpeg writes its stream information to stderr, so stderr is read line
						// by line until it closes.
						while ((str = p.StandardError.ReadLine()) != null) {
							str = str.ToLower().Trim();
							// After lower-casing and trimming, this matches lines such as "stream
							// #0:0: video: h264 ...".
							if (str.IndexOf("stream") == 0 && str.Contains("video:")) {
								if (str.Contains("h264") || str.Contains("mpeg4")) {
									// Draining the rest of stderr ends the loop, so only a
									// duration line that comes before the matching stream line is
									// read.
									p.StandardError.ReadToEnd();
									IsH264 = true;
								}
							}
							if (str.Contains("duration:")) {
								Duration = stringToSecond(str);
							}
						}
					}
				} finally {
					_pool.Release();
				}
			})
			.ContinueWith(x => Convert());
		}

		#endregion

		#region イベント

		public event EventHandler OperationEnded;

		#endregion

		#region プロパティ

		public string Description {
			get { return _Description; }
			set { SetProperty(ref _Description, value); }
		}

		public double Duration {
			get { return _Duration; }
			set { SetProperty(ref _Duration, value); }
		}

		public string FileName {
			get { return _FileName; }
			set { SetProperty(ref _FileName, value); }
		}

		public bool? FlvMode {
			get { return _FlvMode; }
			set { SetProperty(ref _FlvMode, value); }
		}

		public bool IsEnded {
			get { return _IsEnded; }
			set {
				// OperationEnded fires only when the value actually changes to true, so setting
				// true twice raises it once.
				if(SetProperty(ref _IsEnded, value)) {
					if(value && OperationEnded != null) {
						OperationEnded(this, new EventArgs());
					}
				}
			}
		}

		public bool IsH264 {
			get { return _IsH264; }
			set { SetProperty(ref _IsH264, value); }
		}

		public string Mp4Name {
			// Returns an empty string rather than null before Convert assigns a name.
			get { return _Mp4Name ?? (_Mp4Name = ""); }
			set { SetProperty(ref _Mp4Name, value); }
		}

		public double Time {
			get { return _Time; }
			set { SetProperty(ref _Time, value); }
		}

		#endregion

		#region メソッド

		/// <summary>
		/// Does nothing unless the conversion succeeded, and an IOException such as a locked file
		/// is swallowed.
		/// </summary>
		public void DeleteOriginalFile() {
			if(IsComplete) {
				try {
					if(File.Exists(_fullname)) {
						File.Delete(_fullname);
						Description = "元ファイル削除完了";
					}
				} catch(IOException) {
				}
			}
		}

		/// <summary>
		/// 変換を行います
		/// </summary>
		void Convert() {
			//H264で無ければここで脱出
			if(IsH264 == false) {
				// FlvMode false together with IsEnded marks the item as finished with failure,
				// without running the copy.
				Description = "codecがH264でないから変換できません";
				FlvMode = false;
				IsEnded = true;
				return;
			}

			// .mp4の出力ファイル名を取得
			Mp4Name = GetOutputFilename();

			if(IsFileUsing()) {
				return;
			}

			// 文字列の表示
			Description = "待機中";
			// null marks the item as in progress, between the failure (false) and success (true)
			// states.
			FlvMode = null;
			Task.Factory.StartNew(() => {
				// The slot taken here is released only at the end of the continuation below, after
				// the size check.
				_pool.WaitOne();
				// 実行するファイルのパスを取得
				using (Process p = new Process()) {
					Application.Current.Dispatcher.Invoke(() => Description = "変換中");
					Thread.Sleep(100);
					var psi = new ProcessStartInfo();
					psi.FileName = CommonSetting.FFMpeg;
					// Both streams are copied without re-encoding, so the output size should stay
					// close to the source size.
					psi.Arguments = $" -i \"{_fullname}\" -vcodec copy -acodec copy \"{Mp4Name}\"";
					//H.264形式の場合
					psi.CreateNoWindow = true;    //コンソール・ウィンドウを開かない
					psi.RedirectStandardError = true;
					psi.UseShellExecute = false;      // シェル機能を使用しない
					p.StartInfo = psi;
					p.Start();

					string str;
					while ((str = p.StandardError.ReadLine()) != null) {
						str = str.ToLower().Trim();
						// stringToSecond takes the first hh:mm:ss in the line, so a line
						// containing "time=00:01:05.20" gives 65 seconds.
						if (str.Contains("frame")) {
							double seconds = stringToSecond(str);
							Application.Current.Dispatcher.Invoke(() => Time = seconds);
						}
					}
				}

			})
			.ContinueWith(x => {
				//終わった模様
				Time = Duration;
				var sourceLength = new FileInfo(_fullname).Length;
				var outputLength = File.Exists(Mp4Name) ? new FileInfo(Mp4Name).Length : 0;
				// The output is accepted only if its size is within 5% of the source. For a 100 MB
				// source, sizes from 95 to 105 MB pass, and a missing output (length 0) fails.
				if (Math.Abs(sourceLength - outputLength) * 20 > sourceLength) {
					FlvMode = false;
					Description = "変換失敗";
					try {
						File.Delete(Mp4Name);
					}
					catch (IOException) {
					}
				}
				else {
					IsComplete = true;
					FlvMode = true;
					if (CommonSetting.FlvDelete) {
						DeleteOriginalFile();
					}
					Description = "変換完了";
				}
				IsEnded = true;
				Thread.Sleep(100);
				_pool.Release();
			});
		}

		/// <summary>
		/// とりあえず同フォルダのファイルと衝突しない名前の.mp4を生成して返す
		/// </summary>
		string GetOutputFilename() {
			string name = Path.GetFileNameWithoutExtension(_fullname);
			string full = name + ".mp4";
			int i = 1;
			// Tries name.mp4, then name(1).mp4, name(2).mp4 and so on until no file with that name
			// exists in the source folder.
			while(File.Exists(Path.Combine(_current_folder, full))) {
				full = name + $"({i++})" + ".mp4";
			}

			return Path.Combine(_current_folder, full);
		}

		static Regex _reg_duration;

		/// <summary>
		/// ファイルが使用中か判断し、使用中であればtrueを返す
		/// </summary>
		bool IsFileUsing() {
			//ファイルが使用中だったり存在しなければすぐ脱出
			try {
				// Opening with FileShare.None throws IOException if another process holds the
				// file, and a missing file also throws an IOException subclass.
				using (File.Open(_fullname, FileMode.Open, FileAccess.Read, FileShare.None))
				{}
			} catch (IOException) {
				Description = "ファイルは使用中です";
				FlvMode = false;
				IsEnded = true;
				return true;
			}
			return false;
		}

		/// <summary>
		/// ffmpegが出力する変な文字列を秒数に変換する
		/// </summary>
		double stringToSecond(string s) {
			TimeSpan ts;
			// "duration: 00:02:30.50, ..." yields 150 seconds, and a line with no hh:mm:ss match
			// returns 100.
			var result = TimeSpan.TryParse(_reg_duration.Match(s).Value, out ts);
			if (result) {
				return ts.TotalSeconds;
			} else {
				return 100;
			}
		}
		#endregion
	}
}
