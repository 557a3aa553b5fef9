/*
 * An animation of a GridLength (a row's or column's size) from From, or the current value when
 * From is unset, to To, in To's unit. WPF has no built-in animation for GridLength.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace WpfLib
{
    public class GridLengthAnimation : AnimationTimeline
    {
        public static readonly DependencyProperty FromProperty =
            DependencyProperty.Register("From", typeof(GridLength?), typeof(GridLengthAnimation));

        public static readonly DependencyProperty ToProperty =
            DependencyProperty.Register("To", typeof(GridLength?), typeof(GridLengthAnimation));

        /// <summary>
        /// 開始値。未設定なら現在の値から始める。
        /// </summary>
        public GridLength? From
        {
            get { return (GridLength?)GetValue(FromProperty); }
            set { SetValue(FromProperty, value); }
        }

        /// <summary>
        /// 終了値。未設定なら元の値へ戻る。
        /// </summary>
        public GridLength? To
        {
            get { return (GridLength?)GetValue(ToProperty); }
            set { SetValue(ToProperty, value); }
        }

        public override Type TargetPropertyType
        {
            get { return typeof(GridLength); }
        }

        protected override Freezable CreateInstanceCore()
        {
            return new GridLengthAnimation();
        }

        public override object GetCurrentValue(object defaultOriginValue, object defaultDestinationValue, AnimationClock animationClock)
        {
            var from = From ?? (GridLength)defaultOriginValue;
            var to = To ?? (GridLength)defaultDestinationValue;
            var progress = animationClock.CurrentProgress ?? 0.0;
            var value = from.Value + (to.Value - from.Value) * progress;
            return new GridLength(Math.Max(0.0, value), to.GridUnitType);
        }
    }
}
