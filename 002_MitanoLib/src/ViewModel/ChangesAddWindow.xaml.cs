/*
 * Shows a modal window listing FwChange entries. Show copies the given entries into a new window's
 * Changes collection and blocks in ShowDialog until the window closes. The window is its own data
 * context, so bindings read Changes and CurrentChangeItem, and the CurrentChangeItem setter raises
 * PropertyChanged.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Configuration;
using System.ComponentModel;
using Telmevio.Mitano.Configuration.Updates;

namespace Telmevio.Mitano.Configuration.ViewModel
{
    /// <summary>
    /// Логика взаимодействия для ChangesViewWindow.xaml
    /// </summary>
    public partial class ChangesAddWindow : INotifyPropertyChanged
    {
        FwChange _currentChangedItem;

        public event PropertyChangedEventHandler PropertyChanged;

        public static void Show(List<FwChange> changes)
        {
            ChangesAddWindow win = new ChangesAddWindow();
            // A null list opens the window with an empty collection.
            if (changes != null)
            {
                foreach (var c in changes)
                {
                    win.Changes.Add(c);
                }
            }
            win.ShowDialog();
        }

        public ObservableCollection<FwChange> Changes { get; set; }

        public FwChange CurrentChangeItem
        {
            get { return _currentChangedItem; }
            set
            {
                _currentChangedItem = value;
                PropertyChanged(this, new PropertyChangedEventArgs("CurrentChangeItem"));
            }
        }
 
        public ChangesAddWindow()
        {
            InitializeComponent();
            // Created before any caller can reach Changes, so Show can add entries right after
            // construction.
            Changes = new ObservableCollection<FwChange>();
            DataContext = this;
        }


        private void btnOk_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }
    }
}
