/*
 * Console entry point for the monitor. Main subscribes to session-ending events and, only when
 * running interactively, handles the -q, -i and -u arguments, hides the window if configured, and
 * calls RunConsole. RunConsole registers a console control handler, reads the target paths from
 * settings, creates net shares and subst drives, starts one Locky per path, and then waits.
 * Stopping goes through OnStop, which can be reached from the session-ending event or from the
 * control handler: it removes the shares and drives, stops and disposes every Locky, and closes
 * the log.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace LockyMonitor
{
    static class Program
    {
        #region variables
        /// <summary>
        /// Position i here matches lockys[i]. OnStop sets this field to null to mark that cleanup
        /// has already run.
        /// </summary>
        static StringCollection monitorTargetPathes = new StringCollection();
        static StringCollection netShares = new StringCollection();
        static bool isClosing = false;
        static bool isInstall = false;
        static bool doRunHidden = false;
        static CommonFunctions commonFunction = new CommonFunctions();
        /// <summary>
        /// Kept in a static field so the garbage collector does not collect the delegate while
        /// native code still holds it as the console handler.
        /// </summary>
        static NativeMethods.HandlerRoutine ctrlHandler = new NativeMethods.HandlerRoutine(ConsoleCtrlHandler);

        internal static class NativeMethods
        {
            // kernel32.dll
            [DllImport("kernel32.dll")]
            public static extern IntPtr GetConsoleWindow();
            [DllImport("user32.dll")]
            public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

            public const int SW_HIDE = 0;
            public const int SW_SHOW = 5;

            /// <summary>
            /// Values match the Win32 console control event codes: 0, 1 and 2, then 5 and 6.
            /// </summary>
            public enum CtrlTypes
            {
                CTRL_C_EVENT = 0,
                CTRL_BREAK_EVENT,
                CTRL_CLOSE_EVENT,
                CTRL_LOGOFF_EVENT = 5,
                CTRL_SHUTDOWN_EVENT
            }
            public delegate bool HandlerRoutine(CtrlTypes CtrlType);

            [DllImport("Kernel32")]
            public static extern bool SetConsoleCtrlHandler(HandlerRoutine Handler, bool Add);

            /// <summary>
            /// Logs the reason when it is logoff or shutdown, then runs the same cleanup as the
            /// console handler.
            /// </summary>
            internal static void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
            {
                // The OS will show a dialog, but we need to cleanup anyway
                switch (e.Reason)
                {
                    case SessionEndReasons.Logoff:
                        // Log Off
                        Logger.Log("User logging off");
                        break;

                    case SessionEndReasons.SystemShutdown:
                        // System is being Shutdown
                        Logger.Log("System is shutting down");
                        break;
                }

                Logger.Log("stopping ");
                OnStop();
            }
        }

        #endregion

        [STAThread]
        static void Main(string[] args)
        {
            // if closing down eg because of logoff or shutdown
            Microsoft.Win32.SystemEvents.SessionEnding += new SessionEndingEventHandler(NativeMethods.SystemEvents_SessionEnding);

            // In a non-interactive session nothing else runs and Main returns.
            if (Environment.UserInteractive)
            {
                // CommandLineArgs reads Environment.GetCommandLineArgs itself; element 0 is the
                // program path and falls into the default case.
                if (args.Length != 0)
                    CommandLineArgs();

                // Read after the arguments, so the window is hidden when -q is given or when this
                // setting is on.
                doRunHidden = Properties.Settings.Default.DoRunHidden;
                if (doRunHidden)
                {
                    NativeMethods.ShowWindow(NativeMethods.GetConsoleWindow(), NativeMethods.SW_HIDE);
                }

                RunConsole();

            }
        }

        /// <summary>
        /// Arguments are trimmed and upper-cased, so "-i" and "-I" mean the same. -I calls
        /// RunConsole itself; because isInstall is set, that run ends in the control handler's
        /// Environment.Exit, and control never comes back to the loop or to Main. -U exits with
        /// code 0.
        /// </summary>
        static void CommandLineArgs()
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Count(); i++)
            {
                switch (args[i].Trim().ToUpper())
                {
                    case "-Q":
                        Logger.Log("argument = -q");
                        Logger.Log("hiding the console window");
                        NativeMethods.ShowWindow(NativeMethods.GetConsoleWindow(), NativeMethods.SW_HIDE);
                        break;
                    case "-I":
                        Logger.Log(" ");
                        Logger.Log("argument = -i");
                        isInstall = true;
                        commonFunction.SetToWindowsAutoStart(true /*doStart*/);
                        RunConsole();
                        break;
                    case "-U":
                        Logger.Log(" ");
                        Logger.Log("argument = -u");
                        commonFunction.SetToWindowsAutoStart(false/*doStart*/);
                        Environment.Exit(0);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Created empty in init and filled by PollProcess, one entry per target path.
        /// </summary>
        static List<Locky> lockys;

        static void OnStop()
        {
            Logger.Log("LockyMonitor is stopping.");
            // log-off and shutdown can call this twice, from SessionEnding and from the console handler
            if (monitorTargetPathes == null)
                return;
            commonFunction.DeleteNetShares();
            commonFunction.DeleteSubstDrives();
            for (int i = 0; i < monitorTargetPathes.Count; i++)
            {
                // PollProcess adds each Locky before calling RunLocky, so a path whose RunLocky
                // threw still has an entry here to stop.
                lockys[i].StopLocky();
                lockys[i].Dispose(); //also removes the filweatcherevents
            }
            if (lockys != null)
                lockys = null;
            if (monitorTargetPathes != null)
                monitorTargetPathes = null;
            Logger.Close();
        }


        /// <summary>
        /// Adds the configured paths to the existing collection instead of replacing it.
        /// </summary>
        static void init()
        {
            var enumerator = Properties.Settings.Default.MonitorTargetPathes.GetEnumerator();
            while (enumerator.MoveNext())
            {
                monitorTargetPathes.Add(enumerator.Current);
            }
            doRunHidden = Properties.Settings.Default.DoRunHidden;
            lockys = new List<Locky>();
        }

        /// <summary>
        /// Shares and subst drives are created before the monitors start. An exception for one path
        /// is logged and the remaining paths are still started.
        /// </summary>
        static void PollProcess()
        {
            commonFunction.CreateNetShares();
            commonFunction.CreateSubstDrives();
            for (int i = 0; i < monitorTargetPathes.Count; i++)
            {
                try
                {
                    Logger.Log("LockyMonitor service is starting the locky file monitor[" + i + "]!");
                    Locky locky = new Locky();
                    lockys.Add(locky);
                    lockys[i].RunLocky(monitorTargetPathes[i]);
                }
                catch (Exception e)
                {
                    Logger.Log("LockyMonitor PollProcess exception  at runlocky : " + e.Message + "\r\n" + e.StackTrace);
                }

            }
        }

        static void RunConsole()
        {
            commonFunction.ShowHelp();
            // Registered before any monitor starts, so a Ctrl+C or close from then on goes through
            // OnStop.
            NativeMethods.SetConsoleCtrlHandler(ctrlHandler, true);

            Console.WriteLine("starting ");

            init();
            PollProcess();
            // if the program is run with commandLine argument -i, then de shell will close after the initialisation and after the setup in windows, so exit when done
            if (isInstall)
                ConsoleCtrlHandler(NativeMethods.CtrlTypes.CTRL_CLOSE_EVENT);
            // Windows will only send the above CTRL_CLOSE_EVENT if your application has been set to hide=false

            while (!isClosing) System.Threading.Thread.Sleep(1000);
            // Windows will display a warning message to the user that your app is ignoring the above closing event, if your application doesn’t exit within 5 seconds.
            if (Debugger.IsAttached)
            {
                Console.WriteLine("press a key to quit!");
                Console.ReadKey();
            }
        }

        /// <summary>
        /// All five event types are handled the same way. Environment.Exit(-1) ends the process
        /// with code -1 after OnStop. If OnStop throws, the exception is logged and rethrown.
        /// </summary>
        private static bool ConsoleCtrlHandler(NativeMethods.CtrlTypes ctrlType)
        {
            switch (ctrlType)
            {
                case NativeMethods.CtrlTypes.CTRL_CLOSE_EVENT:
                case NativeMethods.CtrlTypes.CTRL_SHUTDOWN_EVENT:
                case NativeMethods.CtrlTypes.CTRL_LOGOFF_EVENT:
                case NativeMethods.CtrlTypes.CTRL_C_EVENT:
                case NativeMethods.CtrlTypes.CTRL_BREAK_EVENT:
                    {
                        Logger.Log("program being closed!");
                        try
                        {
                            Logger.Log("stopping ");
                            OnStop();
                            Logger.Log("cleanup complete");
                            isClosing = true;
                            // after closing exit process, /
                            // let program punt dispose the class
                            Environment.Exit(-1);
                            return true; //we should never get here?
                        }
                        catch (Exception e)
                        {
                            Logger.Log(e.ToString());
                            throw;
                        }
                    }
            }
            return true;
        }

    }
}
