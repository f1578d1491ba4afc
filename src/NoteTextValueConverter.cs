/*
 * Builds two kinds of display text from an integer measurement type id passed as the binding
 * parameter. One is the dated note text for a pain measurement type, with a fixed hint standing in
 * for empty text. The other is an upper-cased graph caption for body or pain types.
 */
using System;
using MvvmCross.Converters;
using System.Globalization;
using FenveTro.MVVM.Models;
using Android.Widget;
using FenveTro.MVVM.ViewModels;
using System.Collections.Generic;
using System.Linq;

namespace FenveTro.Android
{
    public class NoteTextValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int typeId;
            string s = "";

            var pain = value as PainMeasurementModel;

            // A non-pain value returns "" before parameter is read, and with a pain value the
            // parameter must be non-null.
            if (pain != null && int.TryParse(parameter.ToString(), out typeId))
            {
                var vm = pain.Measurements.FirstOrDefault(x => x.Measurement.MeasurementTypeId == typeId);
                var allNotes = pain.Measurements.SelectMany(x => x.NoteList).Where(y => y.MeasurementTypeId == typeId).ToList();
                // The matching measurement's own notes come first. Without one, the notes of that
                // type are gathered from every measurement, and an empty gathering ends up as the
                // hint below.
                if (vm != null)
                {
                    s = GetUserNote(vm.NoteList);
                }
                else if (allNotes != null)
                {
                    s = GetUserNote(allNotes);
                }
            }
            else
            {
                return "";
            }

            if (string.IsNullOrWhiteSpace(s))
            {
                s = "Use the Add Note feature to describe more about your injury or pain. For example, if your physician diagnosed you with ruptured discs in your back. Please be specific.";
            }

            return s;
        }

        /// <summary>
        /// Each note becomes its local creation date as MM/dd/yyyy, a colon, a newline and its
        /// text, with notes in list order joined by single newlines. CreatedOn is read as UTC, and
        /// a null or empty list gives "".
        /// </summary>
        public string GetUserNote(List<MeasurementUserNoteModel> NoteList)
        {
            var userNote = new System.Text.StringBuilder();
            if (NoteList != null && NoteList.Count > 0)
            {
                foreach (var note in NoteList)
                {
                    var date = TimeZoneInfo.ConvertTimeFromUtc(note.CreatedOn, TimeZoneInfo.Local);
                    var noteTemp = string.Format("{0}:\n{1}", date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), note.Note);
                    if (userNote.Length > 0)
                        userNote.Append("\n" + noteTemp);
                    else
                        userNote = new System.Text.StringBuilder(noteTemp);
                }
            }

            return userNote.ToString();
        }
    }

    public class GraphTextValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string s = "";
            int a;
            // A null parameter is tolerated here and yields "", as does any id outside 6–30.
            if (int.TryParse(parameter?.ToString(), out a))
            {
                if (a > 21 && a < 31)
                {
                    var body = value as BodyMeasurementsModel;

                    if (body != null)
                    {
                        // The parsed integer is cast to MeasurementType, so a string or an int
                        // parameter both work here.
                        s = ((FenveTro.MVVM.Enums.MeasurementType)a).GetDisplayNameOfMeasurementType().ToUpperInvariant();
                        // Body captions are the upper-cased display name followed by this suffix.
                        s += " HISTORICAL GRAPH";
                    }
                }
                else if (a > 5 && a < 22)
                {
                    var painful = value as PainMeasurementModel;
                    if (painful != null)
                    {
                        s = ((FenveTro.MVVM.Enums.MeasurementType)a).GetDisplayNameOfMeasurementType().ToUpperInvariant();
                        // Pain captions drop the last seven characters of the upper-cased display
                        // name, and a name shorter than seven characters makes Substring throw.
                        s = s.Substring(0, s.Length - 7);
                    }
                }
            }
            
            return s;
        }
    }
}
