// Stand-in for Plugin.Calendars (not the program): one writable device calendar; events live in memory for the run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Calendars.Abstractions;

namespace Plugin.Calendars
{
    public static class CrossCalendars
    {
        static readonly ICalendars current = new CalendarsImplementation();
        public static ICalendars Current => current;
    }

    class CalendarsImplementation : ICalendars
    {
        readonly List<Calendar> calendars = new List<Calendar> { new Calendar { ExternalID = "1", Name = "Phone", AccountName = "Phone", CanEditEvents = true } };
        readonly List<(string CalendarId, CalendarEvent Event)> events = new List<(string, CalendarEvent)>();
        int nextId = 1;

        public Task<IList<Calendar>> GetCalendarsAsync() => Task.FromResult<IList<Calendar>>(calendars.ToList());

        public Task<IList<CalendarEvent>> GetEventsAsync(Calendar calendar, DateTime start, DateTime end)
        {
            lock (events)
                return Task.FromResult<IList<CalendarEvent>>(events
                    .Where(e => e.CalendarId == calendar?.ExternalID && e.Event.End >= start && e.Event.Start <= end)
                    .Select(e => e.Event).ToList());
        }

        public Task<CalendarEvent> GetEventByIdAsync(string externalId)
        {
            lock (events) return Task.FromResult(events.Select(e => e.Event).FirstOrDefault(e => e.ExternalID == externalId));
        }

        public Task AddOrUpdateEventAsync(Calendar calendar, CalendarEvent calendarEvent)
        {
            if (calendar == null || !calendar.CanEditEvents) throw new ArgumentException("Calendar cannot be edited");
            lock (events)
            {
                events.RemoveAll(e => calendarEvent.ExternalID != null && e.Event.ExternalID == calendarEvent.ExternalID);
                calendarEvent.ExternalID ??= (nextId++).ToString();
                // The caller's own object is stored and later handed back by the getters, so
                // editing it changes the stored event without a save. The plugin instead writes
                // the event to the device calendar.
                events.Add((calendar.ExternalID, calendarEvent));
            }
            return Task.CompletedTask;
        }

        public Task<bool> DeleteEventAsync(Calendar calendar, CalendarEvent calendarEvent)
        {
            lock (events) return Task.FromResult(calendarEvent != null && events.RemoveAll(e => e.CalendarId == calendar?.ExternalID && e.Event.ExternalID == calendarEvent.ExternalID) > 0);
        }
    }
}

namespace Plugin.Calendars.Abstractions
{
    public interface ICalendars
    {
        Task<IList<Calendar>> GetCalendarsAsync();
        Task<IList<CalendarEvent>> GetEventsAsync(Calendar calendar, DateTime start, DateTime end);
        Task<CalendarEvent> GetEventByIdAsync(string externalId);
        Task AddOrUpdateEventAsync(Calendar calendar, CalendarEvent calendarEvent);
        Task<bool> DeleteEventAsync(Calendar calendar, CalendarEvent calendarEvent);
    }

    // The app only names this type in a using alias.
    public interface ICalendar { }

    public class Calendar
    {
        public string Name { get; set; }
        public string AccountName { get; set; }
        public string ExternalID { get; set; }
        public bool CanEditEvents { get; set; }
    }

    public class CalendarEvent
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string ExternalID { get; set; }
    }
}
