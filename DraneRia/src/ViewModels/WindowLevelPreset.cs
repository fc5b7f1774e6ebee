/*
 * A preset that carries only a settable name string.
 */
using DraneRia.DataAccess;

namespace DraneRia.ViewModels
{
    public class WindowLevelPreset
    {
        public string Name { get; set; }
    }
}
