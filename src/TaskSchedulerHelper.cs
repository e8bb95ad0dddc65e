using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace WeatherAlarmApp
{
    /// <summary>
    /// Registers and controls the program's scheduled tasks through schtasks.exe. The tasks live
    /// in the \WeatherAlarmApp folder, one per role.
    /// </summary>
    public static class TaskSchedulerHelper
    {
        private const string TaskFolder = "\\WeatherAlarmApp\\";
        private static readonly string[] Roles = { "rain", "clear", "fixed" };
        private static readonly string[] DayNames = { "MON", "TUE", "WED", "THU", "FRI", "SAT", "SUN" };

        public static bool IsAdmin()
        {
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        private static string TaskName(string role)
        {
            return TaskFolder + role;
        }

        /// <summary>
        /// Runs schtasks.exe without a shell and returns its exit code. The output is its
        /// standard output, or its error text when that is empty.
        /// </summary>
        private static int RunSchtasks(string arguments, out string output)
        {
            ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", arguments);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process process = Process.Start(psi))
            {
                // Error text is read on its own thread so neither pipe can fill up and block.
                StringBuilder error = new StringBuilder();
                process.ErrorDataReceived += (sender, e) => { if (e.Data != null) error.AppendLine(e.Data); };
                process.BeginErrorReadLine();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (output.Trim().Length == 0) output = error.ToString();
                output = output.Trim();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Registers the tasks of cfg.Mode, replacing old ones, and deletes those of the other
        /// mode, so that a mode change never leaves a second alarm behind.
        /// </summary>
        public static bool Install(AppConfig cfg, out string message)
        {
            string[] roles = cfg.Mode == AlarmMode.Smart ? new string[] { "rain", "clear" } : new string[] { "fixed" };
            List<string> days = new List<string>();
            for (int i = 0; i < 7; i++)
            {
                if (cfg.Weekdays[i]) days.Add(DayNames[i]);
            }

            string output;
            foreach (string role in roles)
            {
                string time = role == "rain" ? cfg.RainTime : role == "clear" ? cfg.ClearTime : cfg.FixedTime;
                string command = "\\\"" + Application.ExecutablePath + "\\\" --run " + role;
                string arguments = string.Format("/Create /TN \"{0}\" /TR \"{1}\" /SC WEEKLY /D \"{2}\" /ST {3} /F",
                    TaskName(role), command, string.Join(",", days.ToArray()), time);
                if (RunSchtasks(arguments, out output) != 0)
                {
                    message = "注册计划任务失败：" + output;
                    return false;
                }
            }

            foreach (TaskStatus task in Query())
            {
                if (task.Exists && Array.IndexOf(roles, task.Role) < 0 && RunSchtasks("/Delete /TN \"" + TaskName(task.Role) + "\" /F", out output) != 0)
                {
                    message = "删除旧模式的计划任务失败：" + output;
                    return false;
                }
            }
            message = "已注册" + cfg.ModeText + "的计划任务。";
            return true;
        }

        public static bool Uninstall(out string message)
        {
            int count = 0;
            string output;
            foreach (TaskStatus task in Query())
            {
                if (!task.Exists) continue;
                if (RunSchtasks("/Delete /TN \"" + TaskName(task.Role) + "\" /F", out output) != 0)
                {
                    message = "删除计划任务失败：" + output;
                    return false;
                }
                count++;
            }
            message = "已删除 " + count + " 个计划任务。";
            return true;
        }

        public static bool SetEnabled(bool enable, out string message)
        {
            int count = 0;
            string output;
            foreach (TaskStatus task in Query())
            {
                if (!task.Exists) continue;
                if (RunSchtasks("/Change /TN \"" + TaskName(task.Role) + "\" " + (enable ? "/ENABLE" : "/DISABLE"), out output) != 0)
                {
                    message = (enable ? "恢复" : "暂停") + "计划任务失败：" + output;
                    return false;
                }
                count++;
            }
            if (count == 0)
            {
                message = "还没有注册计划任务，请先点“保存并应用”。";
                return false;
            }
            message = "已" + (enable ? "恢复 " : "暂停 ") + count + " 个计划任务。";
            return true;
        }

        /// <summary>
        /// Reads every task as "name","next run","status" rows. Throws with schtasks' own text
        /// when the query fails.
        /// </summary>
        private static List<string[]> ListAllTasks()
        {
            string output;
            if (RunSchtasks("/Query /FO CSV /NH", out output) != 0)
            {
                throw new Exception("查询计划任务失败：" + output);
            }
            List<string[]> rows = new List<string[]>();
            foreach (string line in output.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Rows look like "\WeatherAlarmApp\rain","12/16/2026 7:30:00 AM","Ready"; other
                // lines, such as the INFO line printed when there are no tasks, are skipped.
                string trimmed = line.Trim();
                if (!trimmed.StartsWith("\"") || !trimmed.EndsWith("\"")) continue;
                string[] fields = trimmed.Substring(1, trimmed.Length - 2).Split(new string[] { "\",\"" }, StringSplitOptions.None);
                if (fields.Length >= 3) rows.Add(fields);
            }
            return rows;
        }

        private static bool IsDisabledStatus(string status)
        {
            // English and Chinese Windows print the status in their own language.
            return status == "Disabled" || status == "已禁用";
        }

        public static List<TaskStatus> Query()
        {
            List<string[]> rows = ListAllTasks();
            List<TaskStatus> result = new List<TaskStatus>();
            foreach (string role in Roles)
            {
                TaskStatus status = new TaskStatus();
                status.Role = role;
                foreach (string[] row in rows)
                {
                    if (!string.Equals(row[0], TaskName(role), StringComparison.OrdinalIgnoreCase)) continue;
                    status.Exists = true;
                    status.Enabled = !IsDisabledStatus(row[2]);
                    status.NextRunText = row[1] == "N/A" ? "" : row[1];
                }
                result.Add(status);
            }
            return result;
        }

        /// <summary>
        /// The enabled tasks of older versions: any task other than the program's own whose name
        /// contains WeatherAlarm, in any case.
        /// </summary>
        public static List<string> FindLegacyTasks()
        {
            List<string> names = new List<string>();
            foreach (string[] row in ListAllTasks())
            {
                string name = row[0];
                if (name.IndexOf("WeatherAlarm", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (Array.Exists(Roles, role => string.Equals(name, TaskName(role), StringComparison.OrdinalIgnoreCase))) continue;
                if (IsDisabledStatus(row[2]) || names.Contains(name)) continue;
                names.Add(name);
            }
            return names;
        }

        public static bool DisableLegacyTasks(out string message)
        {
            List<string> names = FindLegacyTasks();
            string output;
            foreach (string name in names)
            {
                if (RunSchtasks("/Change /TN \"" + name + "\" /DISABLE", out output) != 0)
                {
                    message = "停用旧版任务失败：" + name + "：" + output;
                    return false;
                }
            }
            message = names.Count == 0 ? "没有需要停用的旧版任务。" : "已停用旧版任务：" + string.Join("、", names.ToArray());
            return true;
        }
    }
}
