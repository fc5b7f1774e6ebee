/*
 * Base for input commands; subclasses override Execute, while the base calls its stored delegate.
 */
using System;

namespace DraneRia.Layout.ToolManagment
{
    public class RelayCommand
    {
        protected Action<RelayCommandParam> _execute;

        public virtual void Execute(RelayCommandParam parameter)
        {
            _execute(parameter);
        }
    }
}
