/*
 * Hosts the channel tree and gives a host access to it. Bind sets a view model as the data
 * context, SelectedItem reads the tree's current selection, and two private mouse handlers
 * re-raise item double-clicks and right-button releases as public events.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.Mitano.Configuration.View
{
    /// <summary>
    /// Логика взаимодействия для ChannelTreeControl.xaml
    /// </summary>
    public partial class ChannelTreeControl : UserControl
    {
        public ChannelTreeControl()
        {
            InitializeComponent();
        }

        public void Bind(ChannelTreeViewModel viewModel)
        {
            // A null view model throws before DataContext changes, so the previous binding stays
            // in place.
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        }

        /// <summary>
        /// Null when nothing is selected or the selected item is not a TreeViewItemViewModel.
        /// </summary>
        public TreeViewItemViewModel SelectedItem => Tree.SelectedItem as TreeViewItemViewModel;

        public event MouseButtonEventHandler MouseDoubleClickOnItem;

        public event MouseButtonEventHandler MouseRightButtonUpOnItem;

        private void EventSetter_OnHandler(object sender, MouseButtonEventArgs e)
        {
            MouseDoubleClickOnItem?.Invoke(sender, e);
        }

        private void UIElement_OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            MouseRightButtonUpOnItem?.Invoke(sender, e);
        }
    }
}
