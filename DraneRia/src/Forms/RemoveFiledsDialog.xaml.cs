/*
 * A view model holds the chosen bracket-removal action and a remember flag and raises change
 * notifications. The dialog uses it as its DataContext and closes with a true result when Save is
 * clicked.
 */
using System.ComponentModel;
using System.Windows;
using Zalvovel.Theme.Controls;
using DraneRia.ViewModels;

namespace DraneRia.Forms
{
  public class RemoveFiledsViewModel : INotifyPropertyChanged
  {
    private RemoveReportBrackets _action;
    private bool _remember;
    public RemoveReportBrackets Action
    {
      get { return _action; }
      set
      {
        // CanRemember is derived from Action, so it is notified here too.
        if (_action != value)
        {
          _action = value;
          OnPropertyChanged("Action");
          OnPropertyChanged("CanRemember");
        }
      }
    }
    public bool Remember
    {
      get { return _remember; }
      set
      {
        if (_remember != value)
        {
          _remember = value;
          OnPropertyChanged("Remember");
        }
      }
    }
    public bool CanRemember
    {
      // Remember is offered only when the action is not the enum's zero value.
      get { return _action != 0; }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged(string propertyName)
    {
      // The handler is copied first, so an unsubscribe between the null check and the call cannot
      // leave it null.
      PropertyChangedEventHandler handler = PropertyChanged;
      if (handler != null)
        handler(this, new PropertyChangedEventArgs(propertyName));
    }
  }

  public partial class RemoveFiledsDialog : ZalvovelWindow
  {
    public RemoveFiledsDialog()
    {
      InitializeComponent();
      DataContext = new RemoveFiledsViewModel();
      
    }

    private void ButtonSaveClick(object sender, RoutedEventArgs e)
    {
      // Setting DialogResult closes a modally shown window. Callers then read the choices from the
      // DataContext.
      DialogResult = true;
    }

  }
}
