using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeatherAlarmApp.Tests
{
    /// <summary>
    /// Puts stubs/ on PATH and starts the weather stand-in on a free port of 127.0.0.1, with
    /// WEATHERALARMAPP_API pointing at it. Each test then takes folders of its own through Reset.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        public readonly string StubsDir;
        public readonly string ApiBase;
        private readonly Process weatherServer;

        public ProgramFixture()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "weather_api.py")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            StubsDir = Path.Combine(dir, "stubs");
            Environment.SetEnvironmentVariable("PATH", StubsDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            int port = FreePort();
            ProcessStartInfo psi = new ProcessStartInfo("python3", "weather_api.py " + port + " places.json");
            psi.WorkingDirectory = StubsDir;
            psi.UseShellExecute = false;
            weatherServer = Process.Start(psi);
            ApiBase = "http://127.0.0.1:" + port;
            for (int i = 0; i < 100 && !Answers(port); i++)
            {
                Thread.Sleep(100);
            }
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool Answers(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", port)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// New data, speech and task folders, the weather stand-in as the API, and a config that
        /// rings every day at the given place with no sound or pause between rounds.
        /// </summary>
        public AppConfig Reset(double latitude, double longitude)
        {
            string root = Path.Combine(Path.GetTempPath(), "weatheralarm-tests", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("WEATHERALARMAPP_DATA", Path.Combine(root, "data"));
            Environment.SetEnvironmentVariable("SPEECH_STUB_DIR", Path.Combine(root, "speech"));
            Environment.SetEnvironmentVariable("SCHTASKS_STUB_DIR", Path.Combine(root, "tasks"));
            Environment.SetEnvironmentVariable("WEATHERALARMAPP_API", ApiBase);
            AppConfig cfg = new AppConfig();
            cfg.Latitude = latitude;
            cfg.Longitude = longitude;
            cfg.Weekdays = new bool[] { true, true, true, true, true, true, true };
            cfg.Repeat = 1;
            cfg.IntervalSeconds = 0;
            cfg.AlarmSound = false;
            cfg.Save();
            return cfg;
        }

        /// <summary>
        /// Runs the program's own Main as a scheduled task or the elevated copy would, returning
        /// its exit code and what it wrote to standard output.
        /// </summary>
        public int RunMain(out string output, params string[] args)
        {
            TextWriter previous = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                return (int)typeof(AppConfig).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(previous);
                output = writer.ToString();
            }
        }

        public int RunMain(params string[] args)
        {
            string output;
            return RunMain(out output, args);
        }

        public string[] Spoken()
        {
            string dir = Environment.GetEnvironmentVariable("SPEECH_STUB_DIR");
            if (!Directory.Exists(dir)) return new string[0];
            string[] files = Directory.GetFiles(dir, "*.txt");
            Array.Sort(files);
            return Array.ConvertAll(files, File.ReadAllText);
        }

        public string LastLogLine()
        {
            string[] lines = File.ReadAllLines(AppConfig.LogPath);
            return lines[lines.Length - 1];
        }

        public void Dispose()
        {
            try { weatherServer.Kill(); }
            catch (InvalidOperationException) { }
        }
    }

    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }
}
