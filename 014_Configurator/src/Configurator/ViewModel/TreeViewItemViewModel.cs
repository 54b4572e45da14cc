using System.Collections.ObjectModel;
using System.ComponentModel;
namespace Telmevio.Mitano.Configuration.ViewModel
{
    #region TreeViewItemViewModel

    public class TreeViewItemViewModel : INotifyPropertyChanged
    {
        // This is some simplistic view-model type that provides the minimal properties necessary to bind to a TreeViewItem.
        #region Data

        readonly TreeViewItemViewModel _parent;
        readonly ObservableCollection<TreeViewItemViewModel> _children;

        bool _isExpanded;
        bool _isSelected;

        #endregion // Data

        #region Constructors

        /// <summary>
        /// The parent is fixed at construction; null marks a root.
        /// </summary>
        public TreeViewItemViewModel(TreeViewItemViewModel parent)
        {
            _parent = parent;
            _children = new ObservableCollection<TreeViewItemViewModel>();
        }

        #endregion // Constructors

        #region Presentation Members

        #region Parent

        public TreeViewItemViewModel Parent => _parent;

        #endregion // Parent

        #region Children

        public ObservableCollection<TreeViewItemViewModel> Children => _children;

        #endregion // Children

        #region IsExpanded

        /// <summary>
        /// Gets/sets whether the TreeViewItem 
        /// associated with this object is expanded.
        /// </summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // An unchanged value raises nothing. This also ends the climb to the root at the
                // first ancestor already expanded.
                if (value == _isExpanded)
                    return;
                _isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));

                // Expand all the way up to the root.
                if (_isExpanded && _parent != null)
                    _parent.IsExpanded = true;
            }
        }

        #endregion // IsExpanded

        #region IsSelected

        /// <summary>
        /// Gets/sets whether the TreeViewItem 
        /// associated with this object is selected.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // An unchanged value raises no event.
                if (value == _isSelected)
                    return;
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        #endregion // IsSelected
        #endregion // Presentation Members

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // Copied to a local so a handler removed after the null check cannot cause a null
            // call.
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion // INotifyPropertyChanged Members

    }
    #endregion
}
