/*
 * Edits options in a modal dialog bound to the options view model passed to the constructor, which
 * becomes the main panel's data context once the window loads. The password box is filled from the
 * model at construction and copied back just before saving, because it is not bound. Save and
 * Cancel close the dialog through DialogResult. Closing with unsaved changes asks for confirmation
 * first.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.Mitano.Configuration.View
{
    public partial class OptionsView : Window
    {
        private readonly OptionsViewModel _optionsViewModel;

        public OptionsView()
        {
            InitializeComponent();
        }

        public OptionsView(OptionsViewModel optionsViewModel) : this()
        {
            _optionsViewModel = optionsViewModel ?? throw new ArgumentNullException(nameof(optionsViewModel));
            // A null password from the model shows as an empty box.
            tbServerPassword.Password = _optionsViewModel.ServerPassword ?? "";
        }

        private void BtnSaveClick(object sender, RoutedEventArgs e)
        {
            _optionsViewModel.ServerPassword = tbServerPassword.Password;
            // When Save returns false the dialog stays open.
            if (!_optionsViewModel.Save())
                return;
            DialogResult = true;
        }

        private void BtnCancelClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window, so Cancel also passes through the
            // unsaved-changes prompt in WindowClosing.
            DialogResult = false;
        }

        private void CbSerialPortNameDropDownOpened(object sender, EventArgs e)
        {
            var expression = cbSerialPortName.GetBindingExpression(ItemsControl.ItemsSourceProperty);
            // Re-reads the bound item list each time the drop-down opens, so the list shows its
            // source as it is now rather than as of the last change notification.
            expression?.UpdateTarget();
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            if (!_optionsViewModel.IsDirty)
                return;
            // Answering Yes lets the close go ahead; any other answer cancels it.
            if (MessageBox.Show(this, "Данные были изменены\n\nЗакрыть диалог без сохранения изменений?", "Предупреждение", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
                return;
            e.Cancel = true;
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            pnlMain.DataContext = _optionsViewModel;
        }
    }
}
