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
}
