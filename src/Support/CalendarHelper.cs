/*
 * Keeps the workouts of the user's program mirrored as all-day events in a device calendar through
 * the Plugin.Calendars API, and records each created event in the local database so it can later
 * be matched, synced or removed. Most operations first resolve a target calendar: the last stored
 * DefaultCalendar row gives the preferred external id, and an editable device calendar with that
 * id is used. If that calendar is missing, the user is asked to pick one, or the last editable
 * calendar is used instead. Program data comes from the view model, and the CalendarEvent table
 * links each device event id to a week id, day and program video id. Events created here all carry
 * the same fixed description text, which is how bulk removal recognizes them.
 */
using Android.Content;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using FenveTro.MVVM;
using FenveTro.MVVM.Services;
using FenveTro.MVVM.ViewModels;
using FenveTro.MVVM.Database;
using MvvmCross;
using Android.Provider;
using FenveTro.MVVM.Models;
using Android.App;
using Android.Widget;
using Android.Icu.Text;
using Plugin.Calendars.Abstractions;
using Plugin.Calendars;
using Android.Content.Res;
using CalendarEvent = FenveTro.MVVM.Database.CalendarEvent;

namespace FenveTro.Android.Support
{
	/// <summary>
	/// Handles calendar work for one screen: the Activity hosts dialogs and toasts and supplies a
	/// ContentResolver, and the view model supplies program data.
	/// </summary>
	public class CalendarHelper
	{
        /// <summary>
        /// Its GetUserProgramForCalendarReminder supplies the weeks and workouts that are written
        /// to the calendar.
        /// </summary>
        private readonly FenveTro.MVVM.ViewModels.BaseViewModel viewModel;
        public string[] calendarsString = new string[0];
        /// <summary>
        /// This class only ever sets it to false, when the stored calendar event tag is cleared in
        /// DeleteCalendarEventTagFromDB.
        /// </summary>
        public bool usercalendarprogram = false;
        /// <summary>
        /// External id of the chosen calendar, reloaded from the last DefaultCalendar row by the
        /// methods that need it. It starts empty, and AddWorkoutFromProgramToCalendar treats an
        /// empty value as no choice made yet.
        /// </summary>
        private string defaultCalendarId = "";
        /// <summary>
        /// Owner of the selection dialog and toasts, and the source of the ContentResolver passed
        /// in RemoveCalendarEventsFromCurrentDate.
        /// </summary>
        private Activity context;
        /// <summary>
        /// Assigned and used only inside DeleteCalendarEventTagFromDB, separately from the
        /// DBService property.
        /// </summary>
        private IDatabaseService dbService;
        public WorkoutsWeekPopupViewModel vm;
        private int _calId = 3;


		/// <summary>
		/// Resolves the database service from the MvvmCross container, so the container must be set
		/// up before an instance is created.
		/// </summary>
		public CalendarHelper(FenveTro.MVVM.ViewModels.BaseViewModel viewModel, Activity context)
        {
			this.viewModel = viewModel;
            DBService = Mvx.IoCProvider.Resolve<IDatabaseService>();
            this.context = context;
        }

        /// <summary>
        /// Uses the stored default calendar if it is still available; otherwise lets the user
        /// pick an editable calendar, stores it and adds the whole program to it.
        /// </summary>
        public async Task SelectDefaultCalendar()
        {
            // Without calendar access nothing happens, not even a message.
            if (SessionContext.CanAccessCalendar)
            {
                var calendars = await CrossCalendars.Current.GetCalendarsAsync();
                Calendar selectedCalendar = null;
                var usableCalendars = new List<Calendar>();

                // Only calendars that accept event edits are candidates, since events are written
                // to the chosen one.
                foreach (var calendar in calendars)
                {
                    if (calendar.CanEditEvents)
                    {
                        usableCalendars.Add(calendar);
                    }
                }

                var defaultCalendars = DBService.GetItems<DefaultCalendar>();

                // Rows are read in stored order and the last one counts as the current choice;
                // with rows for calendars A then B, B is used. If there are no rows, any id left
                // by an earlier call on this instance stays.
                if (defaultCalendars.Count > 0)
                {
                    defaultCalendarId = defaultCalendars[defaultCalendars.Count - 1].CalendarId;
                }

                // If more than one editable calendar has the stored id, the last match wins.
                foreach (var calendar in usableCalendars)
                {
                    if (calendar.ExternalID == defaultCalendarId)
                    {
                        selectedCalendar = calendar;
                    }
                }

                if (selectedCalendar == null)
                {
                    if (usableCalendars.Count != 0)
                    {
                        // Entries are index-aligned with usableCalendars, so the index passed to
                        // the callback selects the same calendar.
                        var calendarList = new String[usableCalendars.Count];

                        for (int i = 0; i < usableCalendars.Count; i++)
                        {
                            // Names containing this text are shown alone. Other entries show the
                            // name and account on separate lines, or only the account when the two
                            // are equal, padded with newlines.
                            if (usableCalendars[i].Name.Contains("Amazon Cloud"))
                            {
                                calendarList[i] = usableCalendars[i].Name;
                            }
                            else if (!(usableCalendars[i].Name.Equals(usableCalendars[i].AccountName)))
                            {
                                calendarList[i] = "\n" + usableCalendars[i].Name + "\n" + usableCalendars[i].AccountName + "\n";
                            }
                            else
                            {
                                calendarList[i] = "\n" + usableCalendars[i].AccountName + "\n";
                            }
                            // After the loop this holds the last usable calendar, but the dialog
                            // callback below replaces it with the user's pick before anything is
                            // written.
                            selectedCalendar = usableCalendars[i];
                        }

                        // The dialog returns at once and the callback runs later, so this method
                        // can finish before the program has been added.
                        PopupHelper.ShowListDialogCalendar
                              (context, "Select a Calendar Account", calendarList,
                              async delegate (int index)
                              {
                                  selectedCalendar = usableCalendars[index];

                                  // The choice is stored before events are added, so later calls
                                  // find it as the last DefaultCalendar row.
                                  DBService.InsertUpdateItem(new DefaultCalendar
                                  {
                                      CalendarId = selectedCalendar.ExternalID,
                                  });
                                  await AddWholeProgramToCalendar(selectedCalendar);
                              });
                    }
                    else
                    {
                        // Shown when no calendar on the device accepts edits; nothing is stored or
                        // added.
                        Toast.MakeText(context, "No calendar account was found in this device.", ToastLength.Long).Show();
                    }
                }
                else
                {
                    // The stored calendar is still present and editable, so no prompt is shown.
                    await AddWholeProgramToCalendar(selectedCalendar);
                }
            }
        }

        /// <summary>
        /// Writes an all-day event for each workout of every week and records each one locally. It
        /// does not look for existing records first; SyncWorkoutsChangesInDashboard is the path
        /// that adds only missing ones.
        /// </summary>
        public async Task AddWholeProgramToCalendar(Calendar defaultCalendar)
        {
            var programWeeks = new ProgramForReminderModel();
            // The program is fetched on a thread-pool task and the continuation runs when that
            // finishes. Unwrap makes the awaited task also wait for the async continuation, so
            // callers resume only after all events are written.
            await Task.Run(async () =>
            {
                programWeeks = await viewModel.GetUserProgramForCalendarReminder();
            }).ContinueWith(async t =>
            {
                // A null program adds nothing.
                if (programWeeks != null)
                {
                    foreach (var week in programWeeks.UserProgramWeeks)
                    {
                        foreach (var workout in week.ProgramVideos)
                        {
                            var DT = workout.StartedOn;
                            // The time of day is dropped and the value is marked local: a workout
                            // started at 18:30 becomes an event from 00:00 to 23:59 of that day.
                            DT = new DateTime(workout.StartedOn.Year, workout.StartedOn.Month, workout.StartedOn.Day, 0, 0, 0, DateTimeKind.Local);

                            var calendarEvent = new Plugin.Calendars.Abstractions.CalendarEvent
                            {
                                Name = workout.VideoName,
                                Description = "Get on the mat and own it!",
                                Start = DT,
                                End = DT.AddHours(23).AddMinutes(59)
                            };

                            // The event's ExternalID is read after this call and stored as the key
                            // in the local record.
                            await CrossCalendars.Current.AddOrUpdateEventAsync(defaultCalendar, calendarEvent);
                            // Stores the device event id with the week id, day and video id, so
                            // sync and removal can find it again.
                            InsertEventToDB(calendarEvent.ExternalID, DT, workout.WeekId, workout.Day, workout.Id);
                        }
                    }
                }
            }).Unwrap();
        }

        /// <summary>
        /// Brings the calendar in line with the current program in two passes. The first pass
        /// removes events whose records match no program workout, and the second adds events for
        /// workouts that have no record.
        /// </summary>
        public async Task SyncWorkoutsChangesInDashboard()
        {
            if (SessionContext.CanAccessCalendar)
            {
                // Records are read before the program is fetched, so the removal pass only sees
                // records that existed at the start.
                var allEvetns = DBService.GetItems<CalendarEvent>();
                CalendarEvent localEvent = null;
                ProgramForReminderModel programWeeks = new ProgramForReminderModel();
                await Task.Run(async () =>
                {
                    programWeeks = await viewModel.GetUserProgramForCalendarReminder();
                }).ContinueWith(async t =>
                {
                    if (programWeeks != null)
                    {
                        var availableCalendars = await CrossCalendars.Current.GetCalendarsAsync();
                        Calendar defaultCalendar = null;
                        foreach (var calendar in availableCalendars)
                        {
                            // The last editable calendar in the list is used here unless the
                            // stored DefaultCalendar is found below.
                            if (calendar.CanEditEvents)
                            {
                                defaultCalendar = calendar;
                            }
                        }
                        // A stored choice that is still present and editable overrides the
                        // fallback chosen above.
                        var defaultCalendarDB = DBService.GetItems<DefaultCalendar>();
                        if (defaultCalendarDB.Count != 0)
                        {
                            defaultCalendarId = defaultCalendarDB[defaultCalendarDB.Count - 1].CalendarId;
                        }
                        foreach (var calendar in availableCalendars)
                        {
                            if (calendar.CanEditEvents && calendar.ExternalID == defaultCalendarId)
                            {
                                defaultCalendar = calendar;
                            }
                        }

                        foreach (var localWorkout in allEvetns)
                        {
                            foreach (var week in programWeeks.UserProgramWeeks)
                            {
                                foreach (var workout in week.ProgramVideos)
                                {
                                    // The query matches only when the record and the program
                                    // workout share week id, video id and day, so a hit means this
                                    // record still belongs to the program.
                                    localEvent = DBService.GetItem<CalendarEvent>(x => x.WeekId == localWorkout.WeekId && x.WeekId == workout.WeekId
                                    && x.UserProgramVideoId == localWorkout.UserProgramVideoId && x.UserProgramVideoId == workout.Id && x.Day == localWorkout.Day && x.Day == workout.Day);

                                    // Both breaks stop the search as soon as one match is found.
                                    if (localEvent != null)
                                    {
                                        break;
                                    }
                                }
                                if (localEvent != null)
                                {
                                    break;
                                }
                            }
                            // No workout matched: the device event is deleted if it still exists,
                            // and the record is removed either way.
                            if (localEvent == null)
                            {
                                var myEvent = await CrossCalendars.Current.GetEventByIdAsync(localWorkout.EventId);

                                if (myEvent != null)
                                {
                                    await CrossCalendars.Current.DeleteEventAsync(defaultCalendar, myEvent);
                                }

                                DBService.DeleteItem(localWorkout);
                            }
                        }

                        foreach (var week in programWeeks.UserProgramWeeks)
                        {
                            foreach (var workout in week.ProgramVideos)
                            {
                                // Records are matched on week id, video id and day, and any
                                // workout without one gets a new event.
                                var localWorkout = DBService.GetItem<CalendarEvent>(x => x.WeekId == workout.WeekId && x.UserProgramVideoId == workout.Id && x.Day == workout.Day);

                                if (localWorkout == null)
                                {
                                    var DT = workout.StartedOn;
                                    DT = new DateTime(workout.StartedOn.Year, workout.StartedOn.Month, workout.StartedOn.Day, 0, 0, 0, DateTimeKind.Local);

                                    var calendarEvent = new Plugin.Calendars.Abstractions.CalendarEvent
                                    {
                                        Name = workout.VideoName,
                                        Description = "Get on the mat and own it!",
                                        Start = DT
                                    };
                                    calendarEvent.End = DT.AddHours(23).AddMinutes(59);

                                    await CrossCalendars.Current.AddOrUpdateEventAsync(defaultCalendar, calendarEvent);
                                    InsertEventToDB(calendarEvent.ExternalID, DT, workout.WeekId, workout.Day, workout.Id);
                                }
                            }
                        }

                    }
                }).Unwrap();
            }
        }

        /// <summary>
        /// Applies one week edit by removing events for deleted videos and adding events for added
        /// ones in the stored calendar. If no calendar is stored, or the stored one is gone, it
        /// runs SelectDefaultCalendar instead, which adds the whole program to the chosen calendar;
        /// in that case the edit lists are not applied.
        /// </summary>
        public async Task AddWorkoutFromProgramToCalendar(ProgramWeekEditModel result)
        {
            // A null edit does nothing, even when calendar access is available.
            if (result == null)
                return;
            if (SessionContext.CanAccessCalendar)
            {

                var availableCalendars = await CrossCalendars.Current.GetCalendarsAsync();
                Calendar defaultCalendar = null;
                var defaultCalendarDB = DBService.GetItems<DefaultCalendar>();
                if (defaultCalendarDB.Count != 0)
                {
                    defaultCalendarId = defaultCalendarDB[defaultCalendarDB.Count - 1].CalendarId;
                }
                if (string.IsNullOrEmpty(defaultCalendarId))
                {
                    await SelectDefaultCalendar();
                }
                else
                {
                    foreach (var calendar in availableCalendars)
                    {
                        if (calendar.CanEditEvents)
                        {
                            if (calendar.ExternalID == defaultCalendarId)
                            {
                                defaultCalendar = calendar;
                            }
                        }
                    }
                    if (defaultCalendar == null)
                    {
                        // The stored calendar is missing or no longer editable, so the user is
                        // told and asked to pick again.
                        Toast.MakeText(context, "The previous selected calendar account was not found in the device.", ToastLength.Long).Show();
                        await SelectDefaultCalendar();
                    }
                    else
                    {

                        // Each deleted video's record is removed first, and the event id it
                        // returns is used to delete the device event; videos without a record are
                        // skipped.
                        foreach (var deletedWorkout in result.DeletedVideoList)
                        {
                            var myEventId = DeleteEventFromDb(result.Id, deletedWorkout);
                            if (myEventId != null)
                            {
                                var myEvent = await CrossCalendars.Current.GetEventByIdAsync(myEventId);
                                if (myEvent != null)
                                {
                                    await CrossCalendars.Current.DeleteEventAsync(defaultCalendar, myEvent);
                                }

                            }
                        }
                        foreach (var addedWorkout in result.AddedVideoList)
                        {
                            var DT = addedWorkout.StartedOn;
                            // Same midnight-to-23:59 all-day span as the other creation paths.
                            DT = new DateTime(DT.Year, DT.Month, DT.Day, 0, 0, 0, DateTimeKind.Local);

                            var calendarEvent = new Plugin.Calendars.Abstractions.CalendarEvent
                            {
                                Name = addedWorkout.VideoName,
                                Description = "Get on the mat and own it!",
                                Start = DT
                            };
                            calendarEvent.End = DT.AddHours(23).AddMinutes(59);

                            await CrossCalendars.Current.AddOrUpdateEventAsync(defaultCalendar, calendarEvent);
                            // The edit's Id is stored as the week id, which is the key
                            // DeleteEventFromDb later looks up with result.Id.
                            InsertEventToDB(calendarEvent.ExternalID, DT, result.Id, addedWorkout.Day, addedWorkout.Id);
                        }
                    }
                }

            }

        }

        /// <summary>
        /// Deletes one device event by id from the stored calendar, or from the last editable
        /// calendar when the stored one is missing. The local record for that event is left in
        /// place.
        /// </summary>
        public async Task RemoveEventByEventId(ContentResolver contentResolver, string selectedEventId)
        {
            // This checks CalendarPermissionGranted, not the CanAccessCalendar flag used by the
            // add and sync methods.
            if (SessionContext.CalendarPermissionGranted)
            {
                var availableCalendars = await CrossCalendars.Current.GetCalendarsAsync();
                var defaultCalendarDB = DBService.GetItems<DefaultCalendar>();
                if (defaultCalendarDB.Count != 0)
                {
                    defaultCalendarId = defaultCalendarDB[defaultCalendarDB.Count - 1].CalendarId;
                }
                Calendar defaultCalendar = null;
                foreach (var calendar in availableCalendars)
                {
                    if (calendar.CanEditEvents)
                    {
                        if (calendar.ExternalID == defaultCalendarId)
                        {
                            defaultCalendar = calendar;
                        }
                    }
                }
                if (defaultCalendar == null)
                {
                    foreach (var calendar in availableCalendars)
                    {
                        if (calendar.CanEditEvents)
                        {
                            defaultCalendar = calendar;
                        }
                    }
                }
                var selectedEvent = await CrossCalendars.Current.GetEventByIdAsync(selectedEventId);
                if (selectedEvent != null)
                {
                    await CrossCalendars.Current.DeleteEventAsync(defaultCalendar, selectedEvent);
                }
            }
        }

        /// <summary>
        /// Removes the device event for every record whose start is today or later; the records
        /// themselves stay in the database.
        /// </summary>
        public async Task RemoveCalendarEventsFromCurrentDate()
        {
            if (SessionContext.CalendarPermissionGranted)
            {
                var eventsDb = GetDBEventsFromCurrentDay();
                if (eventsDb != null)
                {
                    foreach (var localEvent in eventsDb)
                    {
                        await RemoveEventByEventId(context.ContentResolver, localEvent.EventId);
                    }
                }
            }
        }

        /// <summary>
        /// Formats milliseconds since the Unix epoch in the device's default time zone as
        /// day/month/year, then hour:minute:second on a 12-hour clock followed by an AM or PM
        /// marker.
        /// </summary>
        public string getDate(long milliSeconds)
        {
            SimpleDateFormat formatter = new SimpleDateFormat("dd/MM/yyyy hh:mm:ss a");

            global::Android.Icu.Util.Calendar calendar = global::Android.Icu.Util.Calendar.Instance;
            calendar.TimeInMillis = milliSeconds;
            return formatter.Format(calendar.Time);
        }

        /// <summary>
        /// Removes this class's events for the coming year from the resolved calendar, then clears
        /// the local records, the stored calendar choice and the stored event tag. Nothing is
        /// cleared when no editable calendar exists.
        /// </summary>
        public async Task RemoveAllCalendarEventsFromStartingToday()
        {
            if (SessionContext.CalendarPermissionGranted)
            {
                var availableCalendars = await CrossCalendars.Current.GetCalendarsAsync();
                var defaultCalendarDB = DBService.GetItems<DefaultCalendar>();
                if (defaultCalendarDB.Count != 0)
                {
                    defaultCalendarId = defaultCalendarDB[defaultCalendarDB.Count - 1].CalendarId;
                }
                Calendar defaultCalendar = null;
                foreach (var calendar in availableCalendars)
                {
                    if (calendar.CanEditEvents)
                    {
                        if (calendar.ExternalID == defaultCalendarId)
                        {
                            defaultCalendar = calendar;
                        }
                    }
                }
                if (defaultCalendar == null)
                {
                    foreach (var calendar in availableCalendars)
                    {
                        if (calendar.CanEditEvents)
                        {
                            defaultCalendar = calendar;
                        }
                    }
                }

                if (defaultCalendar != null)
                {
                    // Only events starting within one year from this moment are fetched, so events
                    // from earlier today fall outside the range.
                    var events = await CrossCalendars.Current.GetEventsAsync(defaultCalendar, DateTime.Now, DateTime.Now.AddYears(1));
                    // Local records and the stored calendar choice are cleared before the device
                    // deletions, so a later SelectDefaultCalendar asks the user again.
                    DBService.DeleteItems<CalendarEvent>();
                    DBService.DeleteItems<DefaultCalendar>();
                    foreach (Plugin.Calendars.Abstractions.CalendarEvent calendarEvent in events)
                    {
                        // Events are recognized only by the fixed description that every event
                        // from this class carries; other events in the calendar are left alone.
                        if (calendarEvent.Description == "Get on the mat and own it!")
                        {
                            await CrossCalendars.Current.DeleteEventAsync(defaultCalendar, calendarEvent);
                        }
                    }

                    DeleteCalendarEventTagFromDB();
                }

            }
        }

        /// <summary>
        /// Matches on week id and video id only, not day; with several matches, the record deleted
        /// is whichever one GetItem returns. Returns the removed record's event id, or null when
        /// access is off or nothing matches.
        /// </summary>
        public string DeleteEventFromDb(int weekId, ProgramAlterWeekVideoModel deletedWorkout)
        {
            if (SessionContext.CanAccessCalendar)
            {
                var allLocalEvents = DBService.GetItems<CalendarEvent>();

                var localEvent = DBService.GetItem<CalendarEvent>(x => x.WeekId == weekId && x.UserProgramVideoId == deletedWorkout.Id);
                if (localEvent != null)
                {
                    var eventId = localEvent.EventId;
                    DBService.DeleteItem(localEvent);
                    return eventId;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds a record linking a device event id to a week id, day and program video id, with its
        /// start date and insertion time. Nothing is written without calendar access.
        /// </summary>
        public void InsertEventToDB(string eventId, DateTime startDate, int WeekId, int Day, int Id)
        {
            if (SessionContext.CanAccessCalendar)
            {
                DBService.InsertUpdateItem(new CalendarEvent
                {
                    EventId = eventId,
                    StartDate = startDate,
                    TimeStamp = DateTime.Now,
                    UserProgramVideoId = Id,
                    WeekId = WeekId,
                    Day = Day
                });
            }
        }

        /// <summary>
        /// Copies every record to a model holding event id, start date and timestamp; week, day and
        /// video id are not carried over.
        /// </summary>
        public List<CalendarEventModel> GetProgramEventsFromDB()
        {
            List<CalendarEventModel> eventsList = new List<CalendarEventModel>();

            var devices = DBService.GetItems<CalendarEvent>();
            foreach (var device in devices)
            {

                eventsList.Add(new CalendarEventModel
                {
                    EventId = device.EventId,
                    StartDate = device.StartDate,
                    TimeStamp = device.TimeStamp
                });

            }
            return eventsList;
        }

        public void DeleteEventsFromDB()
        {
            if (SessionContext.CanAccessCalendar)
            {
                DBService.DeleteItems<CalendarEvent>();
            }
        }

        /// <summary>
        /// Blanks CalendarEventTag on the stored ETag row and resets usercalendarprogram. If there
        /// is no ETag row, nothing changes.
        /// </summary>
        public void DeleteCalendarEventTagFromDB()
        {
            if (SessionContext.CalendarPermissionGranted)
            {
                dbService = Mvx.IoCProvider.Resolve<IDatabaseService>();
                var item = dbService.GetItem<ETag>();

                if (item != null)
                {
                    item.CalendarEventTag = string.Empty;
                    dbService.InsertUpdateItem(item);
                    usercalendarprogram = false;
                }
            }
        }

        /// <summary>
        /// Returns null when the table is empty but an empty list when every record is before
        /// today, so callers must handle both.
        /// </summary>
        private List<CalendarEventModel> GetDBEventsFromCurrentDay()
        {
            List<CalendarEventModel> eventsList = new List<CalendarEventModel>();

            // Sorted by start date, so the returned events are in date order.
            var devices = DBService.GetItems<CalendarEvent>().OrderBy(r => r.StartDate).ToList();
            if (devices.Count == 0)
            {
                return null;
            }
            foreach (var device in devices)
            {
                // Compares dates only, so a record for today counts even if its time has already
                // passed.
                if (device.StartDate.Date >= DateTime.Now.Date)
                {
                    eventsList.Add(new CalendarEventModel
                    {
                        EventId = device.EventId,
                        StartDate = device.StartDate,
                        TimeStamp = device.TimeStamp
                    });
                }

            }
            return eventsList;
        }

        /// <summary>
        /// Same mapping as GetProgramEventsFromDB, but sorted by start date.
        /// </summary>
        private List<CalendarEventModel> GetAllDBEvents()
        {
            List<CalendarEventModel> eventsList = new List<CalendarEventModel>();

            var devices = DBService.GetItems<CalendarEvent>().OrderBy(r => r.StartDate).ToList();
            if (devices == null)
            {
                return null;
            }
            foreach (var device in devices)
            {
                eventsList.Add(new CalendarEventModel
                {
                    EventId = device.EventId,
                    StartDate = device.StartDate,
                    TimeStamp = device.TimeStamp
                });
            }
            return eventsList;
        }

        /// <summary>
        /// Set in the constructor; the public setter lets callers swap the database service used by
        /// every method except DeleteCalendarEventTagFromDB.
        /// </summary>
        public IDatabaseService DBService { get; set; }
    }
}
