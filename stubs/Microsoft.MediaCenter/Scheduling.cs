// Stand-in for Windows Media Center's add-in API (a host program that can't be had here): the
// recording schedule. The recordings come from MCE_RECORDINGS, read at each query: entries
// "start,minutes" split by ';' with the start in ISO 8601 (UTC unless it says otherwise).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.MediaCenter.TV.Scheduling
{
    public enum ScheduleEventStates { IsOccurring, WillOccur }

    public class ScheduleEvent
    {
        public string Id { get; internal set; }
        public DateTime StartTime { get; internal set; }
        internal DateTime EndTime;
    }

    public class EventSchedule
    {
        static List<ScheduleEvent> Events()
        {
            var events = new List<ScheduleEvent>();
            string setting = Environment.GetEnvironmentVariable("MCE_RECORDINGS") ?? "";
            foreach (string entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = entry.Split(',');
                DateTime start = DateTime.Parse(f[0], CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                events.Add(new ScheduleEvent { Id = events.Count.ToString(), StartTime = start,
                    EndTime = start.AddMinutes(double.Parse(f[1], CultureInfo.InvariantCulture)) });
            }
            return events;
        }

        /// <summary>IsOccurring: under way now and inside the window; WillOccur: starting inside the
        /// window and not yet begun.</summary>
        public ICollection<ScheduleEvent> GetScheduleEvents(DateTime start, DateTime end, ScheduleEventStates state)
        {
            DateTime now = DateTime.UtcNow;
            start = start.ToUniversalTime();
            end = end.ToUniversalTime();
            return Events().FindAll(e => state == ScheduleEventStates.IsOccurring
                ? e.StartTime <= now && now < e.EndTime && e.StartTime <= end && e.EndTime >= start
                : e.StartTime > now && e.StartTime >= start && e.StartTime <= end);
        }

        public ScheduleEvent GetScheduleEventWithId(string id)
        {
            return Events().Find(e => e.Id == id);
        }
    }

    public class TVRecordStateChangedEventArgs : EventArgs
    {
        public bool Started { get; }
    }

    public class TVSchedule
    {
        public event EventHandler<TVRecordStateChangedEventArgs> TVRecordStateChanged;
    }
}
