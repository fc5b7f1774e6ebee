/*
 * Contract each plugin fulfils: a name, whether it needs a keyboard hook, start-up, and handling
 * of actions.
 */
using System;

namespace DraneRia.PluginInterface
{
  public interface IPlugin : IDisposable
  {
    string Name { get; }

    bool NeedKeyboardHook { get; }

    bool Action(PluginAction kind, object parameters);

    bool Start();
  }
}
