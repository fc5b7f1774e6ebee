/*
 * Wraps a browser control so callers can invoke named functions with optional arguments, move
 * focus, paste, and read its handle and state.
 */
using System;

namespace PluginInterface
{
  public interface IBrowserWrapper
  {
    bool IsIE { get; }

    void InvokeVoid(string name, object[] args = null);

    T InvokeFunction<T>(string name, object[] args = null);
    
    bool Focus(bool focusEditor);

    bool FocusDocument();

    void Paste();

    object GetActiveElement();

    IntPtr Handle { get; }

    bool Focused { get; }

    bool IsInitialized { get; }
  }
}
