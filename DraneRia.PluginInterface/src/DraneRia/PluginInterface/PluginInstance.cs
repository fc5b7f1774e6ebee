/*
 * Keeps the started plugins in one static list and carries messages both ways. Init builds and
 * starts the plugins, Action broadcasts a command to all of them, and Event raises a plugin
 * message to the host through EventHandler. While the handler runs, Event marks its kind as active
 * and holds the lock, so Action calls of that kind and nested Event calls are skipped. Clear
 * disposes every plugin and lets Init run again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneRia.PluginInterface
{
  public enum PluginAction
  {
    None,
    Init,
    Login,
    SetEncounter,
    OpenReport,
    GetCurrentEncounter,
    CloseEncounter,
    SaveReport,
    KeyPress,
    SpeechMikeButtonPressed,
    EXIT_MESSAGE,
    FinishProcedures,
    ChangeProcedureStatus
  }

  public delegate void PluginEventHandler(PluginAction action, KeyValuePair<string, object>[] parameters, ref bool handled);

  public static class PluginInstance
  {
    public const string KeyName = "ActivePlugins";

    private static PluginAction _activeAction = PluginAction.None;
    private static ICollection<IPlugin> _plugins = new List<IPlugin>();
    private static bool _pluginsWasInit = false;
    private static volatile int _lock = 0;

    public static bool NeedKeyboardHook => _plugins.Any(t => t.NeedKeyboardHook);

    public static event PluginEventHandler EventHandler;

    /// <summary>
    /// Returns false at once while locked. Otherwise result starts true, and the handler can set it
    /// false through the ref parameter.
    /// </summary>
    public static bool Event(PluginAction kind, KeyValuePair<string, object>[] parameters)
    {
      if (_lock > 0)
      {
        return false;
      }

      var result = true;
      _activeAction = kind;
      var handler = EventHandler;

      if (handler != null)
      {
        Lock();
        try
        {
          handler(kind, parameters, ref result);
        }
        finally
        {
          Unlock();
        }
      }

      _activeAction = PluginAction.None;
      return result;
    }

    public static bool Action(PluginAction kind, object parameters = null)
    {
      var result = false;
      // Skips the broadcast when its kind matches the one Event is currently raising.
      if (kind != _activeAction)
      {
        foreach (var plugin in _plugins)
        {
          try
          {
            // |= does not short-circuit, so every plugin is called. A plugin that throws is
            // ignored and adds nothing to the result.
            result |= plugin.Action(kind, parameters);
          }
          catch { }
        }
      }

      return result;
    }

    public static void Lock()
    {
      _lock++;
    }

    public static void Unlock()
    {
      // Clamps at zero, so an extra Unlock call leaves the count at zero.
      _lock = _lock > 0 ? _lock - 1 : 0;
    }

    public static void Clear()
    {
      foreach (var plugin in _plugins)
      {
        try
        {
          plugin.Dispose();
        }
        catch { }
      }
      _plugins.Clear();
      _pluginsWasInit = false;
    }

    public static string Init(Dictionary<string, Type> plugins, string configPath)
    {
      if (_pluginsWasInit)
      {
        return null;
      }
      _pluginsWasInit = true;

      var result = string.Empty;
      foreach (var plugin in plugins)
      {
        try
        {
          // Создаем объект
          var plugObj = Activator.CreateInstance(plugin.Value, configPath) as IPlugin;

          // Each type needs a constructor that takes the config path string. A plugin whose Start
          // returns false is not kept.
          if (plugObj != null && plugObj.Start())
          {
            _plugins.Add(plugObj);
          }
        }
        catch (Exception e)
        {
          result = result + plugin.Key + System.Environment.NewLine + e + System.Environment.NewLine + e.StackTrace;
        }
      }

      return result;
    }
  }
}
