/*
 * Shows a find-and-replace window over a DataTable that searches one chosen column row by row and
 * writes replacements back into the table. Assigning Data feeds a private view model, which
 * rebuilds the caption list and resets the cursor row. Changing the search text runs Find, which
 * scans from the cursor row with wrap-around, records the matching cell and builds its
 * replacement. Next and Replace advance one row and search again; Replace first stores the
 * replacement in the current cell.
 */
using MahApps.Metro.Controls;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;

namespace MagatheriumTwo.Views {
    // ViewModelは同じxamlで作り直しても意味ないので割り切って別xaml.csにしてる
    /// <summary>
    /// WikiReplaceWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class WikiReplaceWindow : MetroWindow {
        private ViewModel _model;

        public WikiReplaceWindow() {
            InitializeComponent();
            // The owner is the application's main window, so that window must exist before this
            // one is created.
            this.Owner = Application.Current.MainWindow;
            this.DataContext = _model = new ViewModel();
        }

        public DataTable Data {
            get {return _model.Data;}
            set {_model.Data = value;}
        }
        private void ButtonClose_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }

        private void MyGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if((e.AddedItems.Count > 0)) {
                // Brings the first newly selected row into view, which keeps a row chosen by a
                // search visible.
                MyGrid.ScrollIntoView(e.AddedItems[0]);
            }
        }

        private class ViewModel : BindableBase {
            private int _column_index;
            private List<string> _columns;
            private DataTable _data;
            private string _find_cell;
            private int _grid_index;
            private DelegateCommand _next_command;
            private string _replace_cell;
            private DelegateCommand _replace_command;
            private string _replace_text;
            private string _select_text;

            public ViewModel() {
                Columns = new List<string>();
            }

            public int ColumnIndex {
                get {return _column_index;}
                set {
                    if(_column_index != value) {
                        _column_index = value;
                        OnPropertyChanged(() => ColumnIndex);
                    }
                }
            }
            public List<string> Columns {
                get {return _columns;}
                set {
                    if(_columns != value) {
                        _columns = value;
                        OnPropertyChanged(() => Columns);
                    }
                }
            }
            public DataTable Data {
                get {return _data;}
                set {
                    if(_data != value) {
                        _data = value;
                        OnPropertyChanged(() => Data);
                        OnPropertyChanged(() => View);

                        if(value != null) {
                            // The existing list is refilled in place rather than replaced, so the
                            // Columns setter does not run here.
                            Columns.Clear();
                            foreach(DataColumn c in value.Columns) {
                                Columns.Add(c.Caption);
                            }
                        }

                        // After -1, NextCommand increments to 0, and Find clamps negatives to 0,
                        // so the next search starts at the first row.
                        GridIndex = -1;
                    }
                }
            }
            public string FindCell {
                get {return _find_cell;}
                set {
                    if(_find_cell != value) {
                        _find_cell = value;
                        OnPropertyChanged(() => FindCell);
                        NextCommand.RaiseCanExecuteChanged();
                        ReplaceCommand.RaiseCanExecuteChanged();
                    }
                }
            }
            public int GridIndex {
                get {return _grid_index;}
                set {
                    if((Data != null) && (Data.Rows != null) && (Data.Rows.Count > 0)) {
                        // Wraps into the row range: with 5 rows, 5 becomes 0 and 7 becomes 2. The
                        // C# remainder keeps the sign, so -1 stays -1 and marks no current row.
                        value = value % Data.Rows.Count;
                    }
                    if(_grid_index != value) {
                        _grid_index = value;
                        OnPropertyChanged(() => GridIndex);
                    }
                }
            }
            public DelegateCommand NextCommand {
                get {
                    return _next_command ?? (_next_command = new DelegateCommand(
                                                 () => {
                                                     // Steps past the current match so the same row is
                                                     // not found first again; from row 4 of 5, the index
                                                     // wraps to 0.
                                                     GridIndex++;
                                                     Find();
                                                 },
                        () => {return !string.IsNullOrEmpty(FindCell);}));
                }
            }
            public string ReplaceCell {
                get {return _replace_cell;}
                set {
                    if(_replace_cell != value) {
                        _replace_cell = value;
                        OnPropertyChanged(() => ReplaceCell);
                    }
                }
            }
            public DelegateCommand ReplaceCommand {
                get {
                    return _replace_command ?? (_replace_command = new DelegateCommand(
                                                    () => {
                                                        // Depends on Find having set GridIndex to the
                                                        // matched row and ReplaceCell to its rewritten text.
                                                        Data.Rows[GridIndex][ColumnIndex] = ReplaceCell;
                                                        GridIndex++;
                                                        Find();
                                                    },
                        () => {return !string.IsNullOrEmpty(FindCell);}));
                }
            }
            public string ReplaceText {
                get {return _replace_text;}
                set {
                    if(_replace_text != value) {
                        _replace_text = value;
                        OnPropertyChanged(() => ReplaceText);
                    }
                }
            }
            public string SelectText {
                get {return _select_text;}
                set {
                    if(_select_text != value) {
                        _select_text = value;
                        OnPropertyChanged(() => SelectText);
                        // Every change of search text reruns Find. A change of ReplaceText does
                        // not, so ReplaceCell keeps the old result until the next search.
                        this.Find();
                    }
                }
            }
            public DataView View {
                get {
                    return Data.DefaultView;
                }
            }

            /// <summary>
            /// On a miss or empty search text, clears both cells and resets GridIndex to -1; the
            /// empty FindCell then disables both commands.
            /// </summary>
            private bool Find() {
                if(SelectText.Length > 0) {
                    for(int i = 0;i < Data.Rows.Count;i++) {
                        // Visits each row once, starting at the cursor: with 5 rows and GridIndex
                        // 3, the order is 3, 4, 0, 1, 2.
                        int index = (i + System.Math.Max(GridIndex, 0)) % Data.Rows.Count;
                        if(Data.Rows[index][ColumnIndex].ToString().Contains(SelectText)) {
                            FindCell = Data.Rows[index][ColumnIndex].ToString();
                            GridIndex = index;
                            // Every occurrence in the cell is replaced: "abcab" with search "ab"
                            // and replacement "x" gives "xcx".
                            ReplaceCell = FindCell.Replace(SelectText, ReplaceText);
                            return true;
                        }
                    }
                }

                FindCell = "";
                ReplaceCell = "";
                GridIndex = -1;

                return false;
            }
        }
    }
}
