using System;

namespace SchedulingDataModel.DataModel
{
    /// <summary>
    /// A booked or planned appointment: its start, its length in minutes and the modality it uses.
    /// </summary>
    public class ScheduleAptItem
    {
        public ScheduleAptItem(DateTime startTime, int duration, string description, decimal modality, decimal spsCodeKey, int sequence)
        {
            StartTime = startTime;
            Duration = duration;
            Modality = modality;
        }

        public DateTime StartTime { get; }
        public int Duration { get; }
        public decimal Modality { get; }
        public DateTime EndTime => StartTime.AddMinutes(Duration);
    }

    /// <summary>
    /// One slot of a day's availability with the availability indicator that applies to it.
    /// </summary>
    public class ScheduleAvailibiltyIndicator
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public int Availibility_Indicator { get; set; }
    }
}
