/*
 * Produces a plain-text environment report covering the OS, runtime, user, arguments, relevant
 * environment variables and this program's data and log paths, followed by write tests on four
 * directories. Every lookup goes through SafeValue, so one failing call appears as an inline
 * exception marker instead of aborting the report.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace WeatherAlarmApp
{
    public static class Diagnostics
    {
        public static string Collect(string[] args)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("===== 天气条件闹钟 环境诊断 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " =====");
            sb.AppendLine("OS=" + Environment.OSVersion.ToString());
            sb.AppendLine("CLR=" + Environment.Version.ToString());
            sb.AppendLine("64BitProcess=" + Environment.Is64BitProcess);
            sb.AppendLine("UserName=" + SafeValue(() => Environment.UserName));
            sb.AppendLine("UserDomain=" + SafeValue(() => Environment.UserDomainName));
            sb.AppendLine("ARGS=" + string.Join("|", args));
            sb.AppendLine("LOCALAPPDATA_ENV=" + SafeValue(() => Environment.GetEnvironmentVariable("LOCALAPPDATA")));
            sb.AppendLine("USERPROFILE_ENV=" + SafeValue(() => Environment.GetEnvironmentVariable("USERPROFILE")));
            sb.AppendLine("GetFolderPath(LocalApplicationData)=" + SafeValue(() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
            sb.AppendLine("CWD=" + SafeValue(() => Directory.GetCurrentDirectory()));
            sb.AppendLine("TEMP=" + SafeValue(() => Path.GetTempPath()));
            sb.AppendLine("EXE=" + SafeValue(() => Process.GetCurrentProcess().MainModule.FileName));
            sb.AppendLine("DataDir=" + SafeValue(() => AppConfig.DataDir));
            sb.AppendLine("LogPath=" + SafeValue(() => AppConfig.LogPath));
            sb.AppendLine("");

            TestWrite(sb, "DataDir", SafeValue(() => AppConfig.DataDir));
            TestWrite(sb, "ExeDir", SafeValue(() => Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName)));
            TestWrite(sb, "Temp", SafeValue(() => Path.GetTempPath()));
            TestWrite(sb, "CWD", SafeValue(() => Directory.GetCurrentDirectory()));
            return sb.ToString();
        }

        /// <summary>
        /// Turns an exception into a marker string holding the exception type name and message.
        /// </summary>
        private static string SafeValue(Func<string> action)
        {
            try
            {
                return action();
            }
            catch (Exception ex)
            {
                return "<异常 " + ex.GetType().Name + ": " + ex.Message + ">";
            }
        }

        /// <summary>
        /// Creates the directory if needed, then writes and deletes a file with a unique GUID name,
        /// so repeated runs leave nothing behind; a failure records the exception's full type,
        /// HResult and message.
        /// </summary>
        private static void TestWrite(StringBuilder sb, string label, string dir)
        {
            if (string.IsNullOrEmpty(dir))
            {
                sb.AppendLine(label + "_WRITE=FAIL 目录为空");
                return;
            }
            try
            {
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "write-test-" + Guid.NewGuid().ToString("N") + ".txt");
                File.WriteAllText(file, "ok", new UTF8Encoding(false));
                File.Delete(file);
                sb.AppendLine(label + "_WRITE=OK (" + dir + ")");
            }
            catch (Exception ex)
            {
                sb.AppendLine(label + "_WRITE=FAIL (" + dir + ") " + ex.GetType().FullName + " HResult=" + ex.HResult + " : " + ex.Message);
            }
        }
    }
}
