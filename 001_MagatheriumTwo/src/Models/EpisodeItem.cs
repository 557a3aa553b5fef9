/*
 * Represents one episode as a bindable row holding its number, current Title and a pending
 * NewTitle. Status is Exsisting, New or Edit, and ForeColor depends on it. Setting NewTitle is
 * what moves Status between these values.
 */
using System.Windows.Media;
using Microsoft.Practices.Prism.Mvvm;

namespace MagatheriumTwo.Models
{
    internal class EpisodeItem : BindableBase
    {
        private double _episode_number;
        private bool _is_selected;
        private string _new_title = "";
        private STATUS _status;
        private string _title = "";

        /// <summary>
        /// NewTitle is already "" here, so that assignment changes nothing.
        /// </summary>
        public EpisodeItem(double episode_number, string title, bool isExist = false)
        {
            if (isExist)
            {
                Status = STATUS.Exsisting;
            }
            else
            {
                Status = STATUS.New;
            }
            EpisodeNumber = episode_number;
            Title = title;
            NewTitle = "";
        }

        public enum STATUS
        {
            Exsisting,
            New,
            Edit
        }

        public double EpisodeNumber
        {
            get { return _episode_number; }
            private set
            {
                if (_episode_number != value)
                {
                    _episode_number = value;
                    OnPropertyChanged(() => EpisodeNumber);
                }
            }
        }

        /// <summary>
        /// Derived on each read: New is blue, Edit is green, and anything else is black. The Status
        /// setter raises the change for it.
        /// </summary>
        public Brush ForeColor
        {
            get
            {
                switch (Status)
                {
                    case STATUS.New:
                        return MyTools.Brush(Colors.Blue);

                    case STATUS.Edit:
                        return MyTools.Brush(Colors.Green);

                    default:
                        break;
                }
                return MyTools.Brush(Colors.Black);
            }
        }

        public bool IsSelected
        {
            get { return _is_selected; }
            set
            {
                if (_is_selected != value)
                {
                    _is_selected = value;
                    OnPropertyChanged(() => IsSelected);
                }
            }
        }

        /// <summary>
        /// The equality check uses the raw value, so null is compared before it becomes "". For an
        /// Exsisting item with Title "A", "B" gives Edit, "A" gives Exsisting again, and "" turns
        /// Edit back into Exsisting.
        /// </summary>
        public string NewTitle
        {
            get { return _new_title; }
            set
            {
                if (_new_title != value)
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        value = "";
                    }
                    if (value.Length == 0)
                    {
                        if (Status == STATUS.Edit)
                        {
                            Status = STATUS.Exsisting;
                        }
                    }
                    else
                    {
                        // A New item keeps no separate pending title. The value replaces Title,
                        // and NewTitle stays "" because of the early return.
                        if (Status == STATUS.New)
                        {
                            Title = value;
                            return;
                        }

                        // 変更
                        if (value != Title)
                        {
                            if (Status == STATUS.Exsisting)
                            {
                                Status = STATUS.Edit;
                            }
                        }
                        else if (value == Title)
                        {
                            if (Status == STATUS.Edit)
                            {
                                Status = STATUS.Exsisting;
                            }
                        }
                    }

                    _new_title = value;
                    OnPropertyChanged(() => NewTitle);
                }
            }
        }

        public STATUS Status
        {
            get { return _status; }
            set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged(() => Status);
                    OnPropertyChanged(() => ForeColor);
                }
            }
        }

        public string Title
        {
            get { return _title; }
            private set
            {
                if (_title != value)
                {
                    _title = value;
                    OnPropertyChanged(() => Title);
                }
            }
        }
    }
}
