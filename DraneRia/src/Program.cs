/*
 * Starts the program: a launch with an argument beginning "--type" goes first to the Chromium
 * wrapper, and normal startup runs only if that returns a negative code. A named mutex marks the
 * primary instance. A later instance signals the running one, forwards its arguments and exits.
 * The primary instance sets up the message window and browser, logs in, runs the app, then
 * releases the mutex.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using DraneRia.Layout;
using DraneRia.Utils;

namespace DraneRia
{
    internal static class Program
    {
        private static Mutex _singleMutex;
        private static CustomMessageWindow _serviceWindow;


        [STAThread]
        public static int Main(string[] args)
        {
            if (args != null && args.Any(a=>a.StartsWith("--type")))
            {
                var retCode = BrowserWrapperChromium.RunWeb(args);
                // A non-negative code from the wrapper becomes the process exit code, and the app
                // is not started.
                if (retCode >= 0) return retCode;
            }

            RunApp(args);

            return 0;
        }
       


        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static void RunApp(string[] args)
        {
            _serviceWindow = new CustomMessageWindow();
            var result = false;
            // Creating the mutex as initially owned sets result to false when another process
            // already holds the name, so this one does not own it.
            _singleMutex = new Mutex(true, "DraneRiaApplication", out result);
            if (!result)
            {
                _serviceWindow.SendMessage(1124u, new IntPtr(0));
                if (args.Length > 0)
                {
                    //need to send args to process
                    var data = new ZalvovelSendData();
                    // For example, the arguments "a" and "b c" become "a\tb c", which the running
                    // instance receives as one string.
                    data.Message = String.Join("\t", args);
                    var cds = new COPYDATASTRUCT();
                    cds.cbData = Marshal.SizeOf(data);
                    // The unmanaged buffer is freed in the finally block, even if marshalling or
                    // sending throws.
                    cds.lpData = Marshal.AllocHGlobal(cds.cbData);

                    try
                    {
                        Marshal.StructureToPtr(data, cds.lpData, true);

                        _serviceWindow.SendData(cds);
                    }
                    finally
                    {
                        //Free the allocated memory after the control has been returned  
                        Marshal.FreeHGlobal(cds.lpData);
                    }
                }

                //not need anymore
                _singleMutex = null;
                return;
            }

            // Create and load the application
            _serviceWindow.InitWindow();
            BrowserWrapperChromium.Initialize();
            var app = new App();
            
            app.InitializeComponent();
            var arguments = CustomMessageWindow.ParseArguments(args);

            if (app.Login(arguments))
            {
                AppDomain.CurrentDomain.UnhandledException += (s, e) => { AppManager.LogError(e.ExceptionObject.ToString());};

                SystemEvents.SessionSwitch += (s, e) =>
                {
                    AppManager.LogInfo("REASON is " + e.Reason.ToString("G"));
                    // Lock and unlock are only logged; any other session switch reason shuts the
                    // app down.
                    if(e.Reason != SessionSwitchReason.SessionLock && e.Reason != SessionSwitchReason.SessionUnlock)
                        app.Shutdown();
                };

                app.Run();   //this waits for the whole app to finish
            }

            // Only the instance that created and owns the mutex reaches this point, after Run
            // returns or after a failed login.
            if (_singleMutex != null)
            {
                _singleMutex.ReleaseMutex();
                _singleMutex.Dispose();
            }                
        }
    }
}
