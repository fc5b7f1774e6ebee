/*
 * Plain data holder pairing an input description with a command type and a string parameter, with
 * no behavior of its own.
 */
using System;
using DraneRia.ImageSource;

namespace DraneRia.Layout.ToolManagment.Tools
{
    public class InputCombination
    {
        #region Public properties

        public InputInformation InputInformation { get; set; }
        public Type CommandType { get; set; }
        public string Parametr { get; set; }

        #endregion
    }
}
