/*
 * A bindable subtitle row for the view: number, text, check state and selection state, each
 * raising PropertyChanged through Prism's SetProperty.
 */
using NLog;
using Microsoft.Practices.Prism.Mvvm;

namespace MagatheriumTwo.Models
{
    //ビュー操作可能の字幕
    internal class SubtitleItem : BindableBase
    {
        /// <summary>
        /// The backing fields are written only through SetProperty, so every change is announced.
        /// </summary>
        private bool _Checked;
        private bool _IsSelected;
        private double _Number;
        private string _Subtitle;

        public SubtitleItem()
        {
        }

        public bool Checked
        {
            get
            {
                return this._Checked;
            }

            set
            {
                // SetProperty assigns and notifies only when the value differs; this call passes
                // its name explicitly, while the others rely on the caller member name.
                this.SetProperty<bool>(ref this._Checked, value, "Checked");
            }
        }

        public bool IsSelected
        {
            get
            {
                return this._IsSelected;
            }

            set
            {
                this.SetProperty<bool>(ref this._IsSelected, value);
            }
        }

        public double Number
        {
            get
            {
                return this._Number;
            }

            set
            {
                this.SetProperty<double>(ref this._Number, value);
            }
        }

        public string Subtitle
        {
            get
            {
                return this._Subtitle;
            }

            set
            {
                this.SetProperty<string>(ref this._Subtitle, value);
            }
        }
    }
}
