using System.Collections.Generic;

namespace WeatherAlarmApp
{
    /// <summary>
    /// One place found by WeatherService.SearchRegion.
    /// </summary>
    public class GeoResult
    {
        public string Name = "";
        public string Admin1 = "";
        public string Admin2 = "";
        public string Country = "";
        public double Latitude;
        public double Longitude;
        public string Timezone = "";

        /// <summary>
        /// The name, then the smaller and larger admin areas and the country. Empty parts and
        /// parts that repeat an earlier one are left out, so a city that is its own admin2 shows
        /// once.
        /// </summary>
        public string Display
        {
            get
            {
                List<string> parts = new List<string>();
                foreach (string part in new string[] { Name, Admin2, Admin1, Country })
                {
                    if (!string.IsNullOrEmpty(part) && !parts.Contains(part)) parts.Add(part);
                }
                return string.Join(" · ", parts.ToArray());
            }
        }
    }
}
