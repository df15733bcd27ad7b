/*
 * Runs the shadow copier either as a Windows service or as a console program, depending on whether
 * the -cl argument is given. Main builds one service object. With the flag, it calls OnStart
 * directly; otherwise it hands the object to the service control manager. OnStart creates and
 * starts a ShadowCopier and logs before and after, and OnStop stops the copier and releases it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;

namespace Jalvimex.Subversion.ShadowCopy
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            ServiceBase[] ServicesToRun;
            SVNShadowCopyService service = new SVNShadowCopyService();

            // Any argument equal to -cl, in any position, selects command-line mode; all other
            // arguments are ignored.
            foreach(string arg in args)
            {
                if (arg == "-cl")
                    service.CommandLine = true;
            }

            if(service.CommandLine)
            {
                service.StartCommandLineProgram();
            }
            else
            {
                ServicesToRun = new ServiceBase[] { service };
                ServiceBase.Run(ServicesToRun);
            }
        }
    }

    public class SVNShadowCopyService : ServiceBase
    {
        private IContainer components = null;

        public bool CommandLine = false;

        private ShadowCopier _shadowCopier = null;

        public SVNShadowCopyService()
        {
            InitializeComponent();

            CanStop = true;
            CanPauseAndContinue = false;
        }

        protected override void Dispose(bool disposing)
        {
            if ((disposing) && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "Service1";
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                ShadowCopier.Logger.LogEvent("SVNShadowCopyService.OnStart", "Starting the SVN Shadow Copy service...", EventLogEntryType.Information);

                _shadowCopier = new ShadowCopier();

                // The mode is set before Start is called, so it is already in place when the
                // copier starts.
                if (CommandLine)
                    _shadowCopier.RunMode = RunMode.CommandLine;

                _shadowCopier.Start();

                base.OnStart(args);

                ShadowCopier.Logger.LogEvent("SVNShadowCopyService.OnStart", "The SVN Shadow Copy service started.", EventLogEntryType.Information);

                if (CommandLine)
                {
                    // In command-line mode this runs on Main's thread, so the thread blocks
                    // forever and Main never returns; the process runs until it is killed.
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            catch (Exception ex)
            {
                ShadowCopier.Logger.LogEvent("SVNShadowCopyService.OnStart", "The SVN Shadow Copy service failed to start:" + Environment.NewLine + ex.ToString(), EventLogEntryType.Error);
                // Rethrowing after logging lets the failure reach the caller: the service host
                // reports a failed start, and in command-line mode the exception leaves Main.
                throw;
            }
        }

        protected override void OnStop()
        {
            ShadowCopier.Logger.LogEvent("SVNShadowCopyService.OnStop", "Stopping the SVN Shadow Copy service...", EventLogEntryType.Information);

            // The copier is null if OnStart threw before creating it.
            if (_shadowCopier != null)
                _shadowCopier.Stop();

            base.OnStop();

            ExitCode = 0;

            ShadowCopier.Logger.LogEvent("SVNShadowCopyService.OnStop", "The SVN Shadow Copy service stopped.", EventLogEntryType.Information);

            _shadowCopier = null;
        }

        public void StartCommandLineProgram()
        {
            this.OnStart(new string[0]);
        }
    }
}
