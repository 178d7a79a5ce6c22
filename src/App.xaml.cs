/*
 * Starts the WPF updater: Main builds the application, points its start page at AutoUpdater.xaml
 * and runs it, and OnStartup first hooks a handler for unhandled exceptions, then keeps the
 * startup arguments in static fields for the window to read. Exceptions that reach that handler
 * are appended to ErrorLog\ErrorLog.txt under the application base directory by ErrorLog.
 */
using System;
using System.IO;

namespace AutoUpdater
{
   
    #region App Class

    public class App : System.Windows.Application
    {
        /// <summary>
        /// Request App Path
        /// </summary>
        public static string RequestAppPath = string.Empty;

        /// <summary>
        /// Request Update Path
        /// </summary>
        public static string RequestUrl = string.Empty;

        /// <summary>
        /// Receives every startup argument joined with no separator when there are not exactly two;
        /// for example the arguments a b c become abc.
        /// </summary>
        public static string errorCheck = string.Empty;

        /// <summary>
        /// Set by OnStartup to the argument count, whatever that count is.
        /// </summary>
        public static int argLength;

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            this.StartupUri = new Uri("AutoUpdater.xaml", UriKind.Relative);
        }
        
        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static void Main()
        {
            AutoUpdater.App app = new AutoUpdater.App();
            app.InitializeComponent();
            app.Run();
        }

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            // Hooked before anything else runs, so exceptions that escape any thread in the domain
            // reach ErrorLog.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(GlobalExceptionHandler);

            // Exactly two arguments are expected: the path of the program to start after updating,
            // then the URL of the update archive. Any other count leaves both fields empty, and
            // the updater window then reports an initialization failure.
            if(e.Args.Length == 2)
            {
                RequestAppPath = e.Args[0];
                RequestUrl = e.Args[1];
            }
            else
            {
                foreach (string s in e.Args)
                {
                    errorCheck += s;
                }
            }
            argLength = e.Args.Length;
            base.OnStartup(e);
        }

        void GlobalExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            ErrorLog(e);
        }

        public static void ErrorLog(Exception e)
        {
            string logDir = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ErrorLog");
            string logPath = Path.Combine(logDir, "ErrorLog.txt");

            Directory.CreateDirectory(logDir);

            FileInfo info = new FileInfo(logPath);

            // Once the log grows past 1 MiB (1,048,576 bytes), it is deleted rather than trimmed,
            // so the next entry starts a fresh file.
            if (info.Exists && info.Length > 1024 * 1024) info.Delete();


            // Opened in append mode so each entry follows the earlier ones; the dashed line and
            // the blank line mark where an entry ends.
            using (StreamWriter sw = new StreamWriter(logPath, true))
            {
                sw.WriteLine(DateTime.Now);
                sw.WriteLine(e.GetType());
                sw.WriteLine(e.Message);
                sw.WriteLine(e.StackTrace);
                sw.WriteLine("//------------------------------   //");
                sw.WriteLine("");

                sw.Flush();
                sw.Close();
            }
        }
        
    }

    #endregion
}
