/*
 * Code-behind for the main window: it binds to the shared MainModel from AppManager and passes
 * toolbar and row button clicks to AppManager or MainModel. When an edit template loads,
 * EditItemLoaded stores its controls in _editBlock. Apply, Cancel and the Enter and Escape keys
 * then work on that stored block, so they rely on a template having loaded first. Closing the
 * window only hides it. A double click on an item or sub-item opens the viewer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WorklistAssistant
{
  /// <summary>
  /// МЕйн вин
  /// </summary>
  public partial class MainWindow
  {
    #region EditBlock

    //блок редактирования
    private class EditBlock
    {
      /// <summary>
      /// Controls and item of the last loaded edit template.
      /// </summary>
      public TextBox NameBox;
      public PasswordBox PasswordBox;
      public WorklistItemModel Model; 
    }

    #endregion

    #region Fields

    private MainModel _mainModel;
    /// <summary>
    /// Null until an edit template loads, and it keeps the old block after editing ends, so the key
    /// handler also checks IsEditing.
    /// </summary>
    private EditBlock _editBlock;

    #endregion
      
      #region Constructors

    public MainWindow()
    {
      InitializeComponent();
      _mainModel = AppManager.Instance.MainModel;
      // Bindings use the same MainModel instance that AppManager holds, so changes made through
      // AppManager show here.
      DataContext = _mainModel;
    }

    #endregion

    #region Common Handlers

    //закрытие окна
    private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      // Cancelling the close keeps the window instance alive for reuse; the real exit goes through
      // the logout button.
      e.Cancel = true;
      Hide();
    }

    //выход из приложения
    private void ButtonLogoutClick(object sender, RoutedEventArgs e)
    {
      AppManager.Instance.Shutdown();
    }
    //показать окно настроек
    private void ButtonSettingsClick(object sender, RoutedEventArgs e)
    {
      AppManager.Instance.ShowSettingsWindow();
    }
    //показать окно профиля
    private void ButtonProfileClick(object sender, RoutedEventArgs e)
    {
      AppManager.Instance.ShowProfileWindow();
    }
    //обновить
    private void ButtonRefreshClick(object sender, RoutedEventArgs e)
    {
      AppManager.Instance.Refresh();
    }

    private void ButtonNewClick(object sender, RoutedEventArgs e)
    {
      _mainModel.NewList();
    }

    private void ButtonEditClick(object sender, RoutedEventArgs e)
    {
      var button = sender as FrameworkElement;

      // The button's DataContext is the row item whose template holds the button.
      _mainModel.EditWorklistUser(button.DataContext as WorklistItemModel);
    }

    private void ButtonDeleteClick(object sender, RoutedEventArgs e)
    {
      var button = sender as FrameworkElement;

      _mainModel.RemoveWorklistUser(button.DataContext as WorklistItemModel);
    }

    private void ButtonApplyClick(object sender, RoutedEventArgs e)
    {
      // Trimming makes a whitespace-only name count as empty; the password is passed as typed.
      var nameText = _editBlock.NameBox.Text.Trim();

      if (string.IsNullOrEmpty(nameText))
      {
        _editBlock.NameBox.Focus();
        return;
      }

      _mainModel.ApplyWorklistUser(_editBlock.Model, nameText, _editBlock.PasswordBox.Password); ;
    }

    private void ButtonCancelClick(object sender, RoutedEventArgs e)
    {
      _mainModel.CancelWorklistUser(_editBlock.Model); 
    }

    private void EditItemLoaded(object sender, RoutedEventArgs e)
    {
      var senderElement = sender as FrameworkElement;
      _editBlock = new EditBlock()
      {
        NameBox = senderElement.FindName("NewItemName") as TextBox,
        PasswordBox = senderElement.FindName("NewItemPassword") as PasswordBox,
        Model = senderElement.DataContext as WorklistItemModel
      };


      // The name is preselected so that typing replaces it.
      _editBlock.NameBox.Text = _editBlock.Model.Name;
      _editBlock.NameBox.Focus();
      _editBlock.NameBox.SelectAll();
    }

    private void WindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
      //если редактируем список
      if (_mainModel.IsEditing && _editBlock != null)
      {
        //если нажат энтер
        if (e.Key == Key.Return)
        {
          // Null arguments are fine here because both handlers read _editBlock, not sender or e.
          ButtonApplyClick(null, null);
        }
        //если нажат эскейп
        else if (e.Key == Key.Escape)
        {
          ButtonCancelClick(null, null); 
        }

      }
    }

    //по двойному клику на итем - открывает просмотр
    private void ItemMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      //если два клика
      if (e.ClickCount == 2)
      {
        var element = sender as FrameworkElement;

        var model = element.DataContext;

        if (model is WorklistItemModel)
        {
          // A whole item opens with id 0; a sub-item opens its parent's data with its own Id, so a
          // sub-item with Id 3 gives RunViewer(parent.Data, 3).
          AppManager.Instance.RunViewer((model as WorklistItemModel).Data, 0);
          return;
        }

        if (model is SubItemModel)
        {
          AppManager.Instance.RunViewer((model as SubItemModel).Parent.Data, (model as SubItemModel).Id);
        }
      }
    }

    //чтобы окно увидели
    private void MainActivated(object sender, EventArgs e)
    {
      AppManager.Instance.NotifyStop();
    }

    #endregion
  }
}
