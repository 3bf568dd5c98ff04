/*
 * Entry point that calls CoreService.InitResolver, then shows the control form when run by a user
 * or runs the Windows service otherwise.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace ServiceCore {
    static class Program {
        public static string AssemblyPath;
        public static Action<string> log;

        /// <summary>
        /// Polls every 100 ms and blocks until a debugger attaches.
        /// </summary>
        public static void DebuggerWait() {
            while (!System.Diagnostics.Debugger.IsAttached) {
                Thread.Sleep(100);
            }
        }

        static void Main() {
            log = new Action<string>(Console.WriteLine);
            AssemblyPath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            CoreService.InitResolver();
            if (Environment.UserInteractive) {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new RfidServiceControl.frmMain());
            } else {
                // Service processes do not start in the executable's folder, so relative paths are
                // made to resolve next to the assembly.
                Directory.SetCurrentDirectory(AssemblyPath);
                ServiceBase.Run(new ServiceBase[] { new WindowsService.WebService() });
            }
        }

        public static bool IsBoxMode = false;
    }
}
