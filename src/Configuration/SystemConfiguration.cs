/*
 * Holds the settings a search reads as plain settable properties that the caller fills in; nothing
 * here validates them.
 */
using System.Collections.Generic;

namespace Velneto.RISr2.Configuration
{
    /// <summary>
    /// The system settings that the search reads.
    /// </summary>
    public class SystemConfiguration
    {
        public int SearchMaxResults { get; set; }
        public int CalendarSearchInterval { get; set; }
        public int MinimumStudyDuration { get; set; }
        /// <summary>
        /// Starts empty, not null, so it can be enumerated unless a caller assigns null.
        /// </summary>
        public List<string> CancelledStatusKeys { get; set; } = new List<string>();
        public int DefAvailIndKey { get; set; }
        public int DefUnAvailIndKey { get; set; }
        public int DefHolidayIndKey { get; set; }
        public decimal scheduleTemplateDefaultScheme { get; set; }
    }
}
