using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace WeatherAlarmApp
{
    /// <summary>
    /// The numbers are set explicitly, so casts between int and AlarmMode stay fixed.
    /// </summary>
    public enum AlarmMode
    {
        Smart = 0,
        Fixed = 1
    }

    public static class Program
    {
        /// <summary>
        /// No arguments opens the settings window. The scheduled tasks call "--run ROLE", and the
        /// elevated copy started by MainForm calls one task operation and reports it through
        /// AppConfig.ResultPath.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
                return 0;
            }

            switch (args[0])
            {
                case "--run":
                    return AlarmRunner.Run(args.Length > 1 ? args[1] : null);
                case "--install-tasks":
                case "--uninstall-tasks":
                case "--enable-tasks":
                case "--disable-tasks":
                case "--disable-legacy":
                    string message;
                    bool ok;
                    // A failed task query throws; it is reported like any other failure.
                    try { ok = MainForm.RunTaskOperation(args[0], out message); }
                    catch (Exception ex) { ok = false; message = ex.Message; }
                    // "status|operation|message", as RunElevatedAndReadResult reads it.
                    File.WriteAllText(AppConfig.ResultPath, (ok ? "OK" : "FAIL") + "|" + args[0] + "|" + message, new UTF8Encoding(false));
                    return ok ? 0 : 1;
                case "--selftest":
                    string report;
                    int fails = AlarmRunner.SelfTest(out report);
                    Console.Write(report);
                    return fails;
                case "--diag":
                    Console.Write(Diagnostics.Collect(args));
                    return 0;
                default:
                    Console.Error.WriteLine("用法：WeatherAlarmApp.exe [--run rain|clear|fixed | --install-tasks | --uninstall-tasks | --enable-tasks | --disable-tasks | --disable-legacy | --selftest | --diag]");
                    return 2;
            }
        }
    }
}
