/*
 * COM-visible objects that page script in the embedded browser calls into. BrowserScriptingTyping
 * passes tool and state requests to a TypingReport form and returns that form's restored document.
 * BrowserScriptingFollowUp passes a result string to a FollowUpRequest form. Tool and Do run the
 * form call on the WPF dispatcher and block until it has finished.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;
using System.Windows.Threading;
using PluginInterface;

namespace DraneRia.Utils
{
	[System.Runtime.InteropServices.ComVisible(true)]
	public class BackData
	{
		public string TextData { get; set; }
		public string DrawData { get; set; }
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDispatch)]
	public class BrowserScriptingTyping
	{
		private Forms.TypingReport _parent;

		public BrowserScriptingTyping(Forms.TypingReport parent)
		{
			_parent = parent;
		}

		public void Tool(string tool)
		{
			Application.Current.Dispatcher.Invoke(() =>
			{
				_parent.SetTool(tool);
			});
		}

		/// <summary>
		/// VariantBool marshals the result as a COM boolean, so script receives a real true or
		/// false.
		/// </summary>
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VariantBool)]
		public bool Do(string operation)
		{
			bool isDone = false;
			// Invoke blocks until the lambda has run on the UI thread, so isDone already holds the
			// form's answer when it is returned.
			Application.Current.Dispatcher.Invoke(() =>
			{
				isDone = _parent.SetState(operation);
			});
			return isDone;
		}

		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IUnknown)]
		public object GetDocData()
		{
			var data = _parent.GetRestored();
			if (data == null) return null;
			// The two fields are copied into a ComVisible BackData so that script can read them; a
			// null from the form reaches script as null.
			return new BackData { TextData = data.TextData, DrawData = data.DrawData };
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDispatch)]
	public class BrowserScriptingFollowUp
	{
		private Forms.FollowUpRequest _parent;

		public BrowserScriptingFollowUp(Forms.FollowUpRequest parent)
		{
			_parent = parent;
		}

		public void GetResult(string result)
		{
			_parent.GetResult(result);
		}
	}
}
