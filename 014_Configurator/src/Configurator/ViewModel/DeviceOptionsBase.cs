/*
 * Provides key and value leaf rows for the device tree, such as a caption with its text. Each
 * Value assignment is announced, and the rows refuse to stay selected.
 */
namespace Telmevio.Mitano.Configuration.ViewModel
{
    public class DeviceOptionsBase<TKey, TValue> : TreeViewItemViewModel
    {
        private TValue _value;

        public DeviceOptionsBase(TreeViewItemViewModel parent, TKey key, TValue value) : base(parent)
        {
            Key = key;
            Value = value;
        }

        public new bool IsSelected
        {
            // Reads always give false. Setting only raises a change, so the bound item reads false
            // back and drops the selection.
            get => false;
            set => OnPropertyChanged(nameof(IsSelected));
        }

        public TKey Key { get; set; }

        public TValue Value
        {
            get => _value;
            set
            {
                // A change is raised on every assignment, even when the value is the same.
                _value = value;
                OnPropertyChanged(nameof(Value));
            }
        }
    }

    public class DeviceOptions : DeviceOptionsBase<string,string>
    {
        public DeviceOptions(TreeViewItemViewModel parent, string key, string value) : base(parent,key,value)
        {
        }
    }
}
