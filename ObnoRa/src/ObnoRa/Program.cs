/*
 * Hosts the provider either as a Windows service or, when run interactively, as a console app.
 * Both paths call ProviderManager.Open at start and ProviderManager.Close at stop. The service
 * path also calls ProviderManager.Continue when the service is continued and when the machine
 * resumes from suspend.
 */
using ObnoRa.Source;
using System;
using System.Linq.Expressions;
using System.ServiceModel;
using System.ServiceProcess;

namespace ObnoRa
{
    class Program
    {
        #region Constants
        public const string ServiceName = "ZalvovelImaging Viewer Provider";
        #endregion

        static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += delegate
            {
            };
            // When the service control manager starts the process, UserInteractive is false and
            // ServiceBase.Run blocks until the service stops.
            if (!Environment.UserInteractive)
                using (var service = new Service())
                    ServiceBase.Run(service);
            else
            {
                // The console path passes Console.Out, while OnStart passes null.
                ProviderManager.Open(Console.Out);

                // Running as console app
                Console.WriteLine(ServiceName + " is started");
                Console.WriteLine();
                Console.WriteLine("Press any key to stop...");
                Console.ReadKey(true);
                ProviderManager.Close();
            }
        }

        public class Service : ServiceBase
        {
            #region Construction
            public Service()
            {
                ServiceName = Program.ServiceName;
                CanHandlePowerEvent = true;		// this enables OnPowerEvent
            }
            #endregion

            #region Overrides
            protected override void OnStart(string[] args)
            {
                ProviderManager.Open(null);
            }

            protected override void OnContinue()
            {
                ProviderManager.Continue("Continue");
            }

            protected override void OnStop()
            {
                ProviderManager.Close();
            }

            protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
            {
                // Only a resume from suspend calls Continue, and the status name is passed as its
                // argument.
                if (powerStatus == PowerBroadcastStatus.ResumeSuspend)
                    ProviderManager.Continue(powerStatus.ToString());
                return base.OnPowerEvent(powerStatus);
            }
            #endregion
        }
    }
}
