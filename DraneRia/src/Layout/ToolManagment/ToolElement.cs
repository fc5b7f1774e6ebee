/*
 * Describes one input tool bound to a mouse button, as shown in the tool list and stored in
 * settings. Only Name, MouseButton and Default are public read-write properties without XmlIgnore,
 * so those three are what XmlSerializer writes and reads back. Selected and Default are shared
 * across every element in the tool manager's list. Making one element selected or default clears
 * that flag on the other elements using the same mouse button. Changing an element's button makes
 * it give up either flag if another element already holds that flag on the new button.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Xml.Serialization;
using DraneRia.Layout.ToolManagment.Tools;

namespace DraneRia.Layout.ToolManagment
{
  [Serializable]
  public class ToolElement : INotifyPropertyChanged
  {
    private MouseButton _mouseButton;
    /// <summary>
    /// Set only while MouseButton raises its change events, so a handler that writes MouseButton
    /// back during notification is ignored.
    /// </summary>
    private bool _lockChange = false;

    private bool _selected;
    private bool _default;

    /// <summary>
    /// XmlSerializer needs a public parameterless constructor. An element built this way has no
    /// Tool, Title or Operation until its Name is set and it is matched up elsewhere.
    /// </summary>
    public ToolElement()
    {
    }

    public ToolElement(ToolElementKind kind, string title, MouseButton mouseButton, InputTool tool, bool autoReset, bool defaultTool, ShortCutOperation operation)
    {
      AutoReset = autoReset;
      Kind = kind;
      Title = title;
      Tool = tool;
      Operation = operation;
      _default = defaultTool;
      _mouseButton = mouseButton;
    }

    [XmlIgnore]
    public bool AutoReset { get; private set; }

    [XmlIgnore]
    public ToolElementKind Kind { get; set; }

    public string Name
    {
      get => Kind.ToString("G");
      // Parses case-insensitively. An unknown or null name gives the enum's default value rather
      // than throwing, so bad settings still load.
      set => Kind = Enum.TryParse(value, true, out ToolElementKind kind) ? kind : default(ToolElementKind);
    }

    [XmlIgnore]
    public string Title { get; private set; }

    [XmlIgnore]
    public InputTool Tool { get; private set; }

    [XmlIgnore]
    public ShortCutOperation Operation { get; private set; }

    [XmlIgnore]
    public string ShortCut => AppManager.Instance.ShortCutConfig.GetShortCut(Operation);

    [XmlIgnore]
    public string Button
    {
      // Short label for the bound button. Any value outside the five handled buttons gives an
      // empty string.
      get
      {
        switch (_mouseButton)
        {
          case MouseButton.Left:
            return "L";
          case MouseButton.Middle:
            return "M";
          case MouseButton.Right:
            return "R";
          case MouseButton.XButton1:
            return "1";
          case MouseButton.XButton2:
            return "2";
          default:
            return "";
        }
      }
    }

    public MouseButton MouseButton
    {
      get => _mouseButton;
      set
      {
        if (_mouseButton != value && !_lockChange)
        {
          _mouseButton = value;
          // The element that moves gives up its flag. The element already holding Default or
          // Selected on the new button keeps it, so the old holder is never displaced.
          if (Default && AppManager.Instance.ToolManager.Elements.FirstOrDefault(t => t != this && t.Default && t.MouseButton == _mouseButton) != null)
            Default = false;
          if (Selected && AppManager.Instance.ToolManager.Elements.FirstOrDefault(t => t != this && t.Selected && t.MouseButton == _mouseButton) != null)
            Selected = false;

          _lockChange = true;
          OnPropertyChanged(nameof(MouseButton));
          OnPropertyChanged(nameof(Button));
          _lockChange = false;
        }
      }
    }

    [XmlIgnore]
    public bool Selected
    {
      get => _selected;
      set
      {
        if (_selected != value)
        {
          // SetState may refuse the selection when the tool fails to activate. That is why
          // _selected is checked again before the active tool is announced to the typing window.
          SetState(value);
          if (_selected)
            AppManager.Instance.TypingWindow.SetActiveTool();
        }
      }
    }

    public void SetState(bool value)
    {
      // Any drawing in progress is cancelled before tools switch, whether this element is being
      // selected or cleared.
      AppManager.Instance.ToolManager.CancelActiveTool();
      if (value)
      {
        if (Tool.Activate())
        {
          // When reached from Selected, this element is still unselected here, so only other
          // selected elements on the same button are cleared.
          foreach (var item in AppManager.Instance.ToolManager.Elements)
          {
            if (item.Selected && item.MouseButton == _mouseButton)
              item.Selected = false;
          }
        }
        else
          value = false;
      }

      _selected = value;
      OnPropertyChanged(nameof(Selected));
    }

    public bool Default
    {
      get => _default;
      set
      {
        if (_default != value)
        {
          if (value)
          {
            foreach (var item in AppManager.Instance.ToolManager.Elements)
            {
              if (item.Default && item.MouseButton == _mouseButton)
                item.Default = false;
            }
          }

          _default = value;
          OnPropertyChanged(nameof(Default));
        }
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
  }
}
