using System;
using System.Windows;
using System.Windows.Controls;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.SKZ.Configuration.ViewModel;

namespace Telmevio.SKZ.Configuration.View
{
  /// <summary>
  /// Окно общих настроек СКЗ
  /// </summary>
  public partial class SKZView : UserControl, IConfigSKZView
  {
    public SKZView()
    {
      InitializeComponent();
    }

    public void Bind(SKZPresenter presenter, DeviceSKZViewModel model)
    {
      DataContext = model;
    }

    public void Close()
    {
      DataContext = null;
    }

    public void ShowErrorForTab(string tabName, string error)
    {
      foreach (TabItem tab in tabs.Items)
      {
        if (tab.Name == tabName)
          tabs.SelectedItem = tab;
      }
      ShowError(error);
    }

    public void ShowError(string message)
    {
      MessageBox.Show(Window.GetWindow(this), message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    public bool QueryCloseAndLooseChanges()
    {
      return MessageBox.Show(Window.GetWindow(this), "Изменения не записаны в устройство. Закрыть без записи?", "Закрытие",
               MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    public bool ShowProgressDialog(Action<WorkerInfo> workerMethod, string title)
    {
      return ProgressDialogWindow.Execute(Window.GetWindow(this), title, workerMethod);
    }
  }
}
