/*
 * Converts lengths and points between device pixels and WPF device-independent units, using the
 * transforms of the composition target that presents the root visual. Every public method fetches
 * that target anew. The root must therefore be shown in a presentation source at the time of the
 * call, or an exception is thrown. Thickness conversions map a square through the transform and
 * keep the smaller axis, so a line never grows beyond its thinner direction.
 */
using System;
using System.Windows.Media;
using System.Windows;

namespace EvdetecVideoHost
{
	/// <summary>
	/// デバイス座標系とWPF座標系を変換する
	/// </summary>
	internal class PixelScaleTransformer
	{
		/// <summary>
		/// 座標変換の基準にする描画ツリー
		/// </summary>
		private Visual m_Root;
		
		/// <summary>
		/// インスタンスを初期化する
		/// </summary>
		/// <param name="root">座標変換の基準にする描画ツリー</param>
		public PixelScaleTransformer(Visual root)
		{ this.m_Root = root; }

		/// <summary>
		/// デバイス単位の太さをWPF単位に変換する
		/// </summary>
		/// <param name="deviceThickness">デバイス単位の太さ</param>
		/// <returns>WPF単位の太さ</returns>
		public double DeviceThicknessToWpfThickness(double deviceThickness)
		{
			// デバイス単位の長さ×１
			Point devicePt = new Point(deviceThickness, deviceThickness);

			// デバイス単位をWPF単位に変換する
			Point wpfPt = this.GetCompositionTarget().TransformFromDevice.Transform(devicePt);
			// X,Y方向の最小変更率から太さを求める
			return wpfPt.X > wpfPt.Y ? wpfPt.Y : wpfPt.X;
		}

		/// <summary>
		/// デバイス単位の座標をWPF単位に変換する
		/// </summary>
		/// <param name="devicePt">デバイス単位の座標</param>
		/// <returns>WPF単位の座標</returns>
		public Point DeviceToWpf(Point devicePt)
		{
			// デバイス単位をWPF単位に変換する
			return this.GetCompositionTarget().TransformFromDevice.Transform(devicePt);
		}
		/// <summary>
		/// Gives the ratio of the WPF width to the WPF height of one device pixel. With equal DPI
		/// on both axes it is 1; for example, at 144 DPI both sides become 0.667.
		/// </summary>
		public double GetXYratio()
		{	
			var p=DeviceToWpf(new Point(1,1));
			return p.X / p.Y;

		}
		/// <summary>
		/// WPF単位の太さをデバイス単位に変換する
		/// </summary>
		/// <param name="wpfThickness">WPF単位の太さ</param>
		/// <returns>デバイス単位の太さ</returns>
		public double WpfThicknessToDeviceThickness(double wpfThickness)
		{
			// WPF単位の長さ×１
			Point wpfPt = new Point(wpfThickness, wpfThickness);
			
			// WPF単位をデバイス単位に変換する
			Point dvcPt = this.GetCompositionTarget().TransformToDevice.Transform(wpfPt);
			// X,Y方向の最小変更率から太さを求める
			return dvcPt.X > dvcPt.Y ? dvcPt.Y : dvcPt.X;
		}

		/// <summary>
		/// WPF単位の座標をデバイス単位に変換する
		/// </summary>
		/// <param name="wpfPt">WPF単位の座標</param>
		/// <returns>デバイス単位の座標</returns>
		public Point WpfToDevice(Point wpfPt)
		{
			// WPF単位をデバイス単位に変換する
			return this.GetCompositionTarget().TransformToDevice.Transform(wpfPt);
		}
		
		/// <summary>
		/// 描画対象装置と描画ツリー座標の変換行列と取得する
		/// </summary>
		/// <returns>描画対象装置と描画ツリー座標の変換行列</returns>
		private CompositionTarget GetCompositionTarget()
		{
			PresentationSource presentationSource = PresentationSource.FromVisual(this.m_Root);
			// FromVisual yields null when the root is not currently connected to a presentation
			// source, for example before the window is loaded or after it closes.
			if (presentationSource == null)
			{
				throw new System.Exception("PixelScaleTransformer.GetCompositionTarget : PresentationSourceの取得失敗");
			}

			CompositionTarget compositionTarget = presentationSource.CompositionTarget;
			if (compositionTarget == null)
			{
				throw new System.Exception("PixelScaleTransformer.GetCompositionTarget : CompositionTargetの取得失敗");
			}

			return compositionTarget;
		}
	}
}
