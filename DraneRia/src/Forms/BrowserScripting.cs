/*
 * Exposes a COM object with a late-bound (AutoDispatch) interface so script can drive the host
 * window. Tool switches the active tool by name and can later restore the tool it displaced. Do
 * sets the parent's typing state and, on "init", loads procedures and reports the AutoFill
 * checkbox. GetDocData returns the parent's restored backup as a COM-visible BackData. Tool and Do
 * run their work on the WPF dispatcher through a blocking Invoke, and GetDocData runs on the
 * calling thread.
 */
using System;
using System.Linq;
using System.Windows;

namespace DraneRia.Forms
{
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDispatch)]
    public class BrowserScripting
    {
        private TypingReport _parent;
        /// <summary>
        /// Holds the tool that was selected on the same mouse button before the first scripted
        /// switch. Later switches keep it unchanged, so an empty name restores the original tool
        /// rather than an intermediate one.
        /// </summary>
        internal Layout.ToolManagment.ToolElement PreviousTool;

        public BrowserScripting(TypingReport parent)
        {
            this._parent = parent;
        }

        public void Tool(string tool)
        {
            // Invoke blocks the script caller until the UI thread has run the change, because tool
            // elements are UI state.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (string.IsNullOrEmpty(tool))
                {
                    if (PreviousTool != null)
                    {
                        PreviousTool.Selected = true;
                        // The tool is cleared after it is restored, so a second empty call does
                        // nothing and the next switch records a fresh tool.
                        PreviousTool = null;
                    }
                    return;
                }
                // Example: "ruler" becomes "rulerTool" and matches an element named "RulerTool",
                // because the comparison ignores case. An unknown name matches nothing and changes
                // no state.
                tool += "Tool";
                foreach (var item in Layout.AppManager.Instance.ToolManager.Elements)
                {
                    if (string.Equals(item.Name, tool, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (PreviousTool == null)
                            PreviousTool = Layout.AppManager.Instance.ToolManager.Elements.FirstOrDefault((t) => t.Selected && t.MouseButton == item.MouseButton);
                        item.SetState(true);
                        return;
                    }
                }
            });
        }

        /// <summary>
        /// VARIANT_BOOL marshalling lets COM and script callers receive a proper boolean.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VariantBool)]
        public bool Do(string operation)
        {
            bool result = false;
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Only "select" sets IsTypingInit to true, and every other operation, including
                // "init", sets it to false.
                _parent.IsTypingInit = operation == "select";
                if (operation == "init")
                {
                    _parent.SetProcedures();
                    // The result is false for any operation except "init", where it reflects
                    // whether AutoFill is checked.
                    result = _parent.AutoFill.IsChecked == true;
                }
            });
            return result;
        }

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IUnknown)]
        public object GetDocData()
        {
            // A missing backup returns null to the caller instead of an empty BackData.
            TypingReport.BackupDocument doc = _parent.GetRestored();
            if (doc == null)
                return null;
            return new BackData()
            {
                TextData = doc.TextData,
                DrawData = doc.DrawData
            };
        }
    }

    [System.Runtime.InteropServices.ComVisible(true)]
    public class BackData
    {
        public string TextData { get; set; }
        public string DrawData { get; set; }
    }
}
