namespace WeatherAlarmApp
{
    /// <summary>
    /// State of one of the program's scheduled tasks, as TaskSchedulerHelper.Query reads it.
    /// </summary>
    public class TaskStatus
    {
        public string Role = "";
        public bool Exists;
        public bool Enabled;
        // The next run time as schtasks prints it; empty when there is none.
        public string NextRunText = "";
    }
}
