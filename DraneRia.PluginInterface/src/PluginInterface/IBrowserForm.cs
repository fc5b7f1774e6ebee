/*
 * Lets a form report that loading has finished and expose its window handle.
 */
using System;

namespace PluginInterface
{
  public interface IBrowserForm
  {
    void LoadComplete();
    IntPtr GetHandle();
  }
}
