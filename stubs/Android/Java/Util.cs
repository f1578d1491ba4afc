// Stand-in for Mono.Android (Java.Util.Calendar, Java.Util.Concurrent.IFuture, Org.Json): a calendar over DateTime, and org.json over System.Text.Json.
using System;
using System.Text.Json.Nodes;

namespace Java.Util
{
    public enum CalendarField { Era = 0, Year = 1, Month = 2, WeekOfYear = 3, Date = 5, DayOfMonth = 5, DayOfYear = 6, DayOfWeek = 7, HourOfDay = 11, Minute = 12, Second = 13, Millisecond = 14 }

    public class Calendar : Java.Lang.Object
    {
        DateTime value = DateTime.Now;
        public static Calendar Instance => new Calendar();
        public int Get(CalendarField field)
        {
            switch (field)
            {
                case CalendarField.Year: return value.Year;
                case CalendarField.Month: return value.Month - 1;
                case CalendarField.DayOfMonth: return value.Day;
                case CalendarField.DayOfYear: return value.DayOfYear;
                case CalendarField.DayOfWeek: return (int)value.DayOfWeek + 1;
                case CalendarField.HourOfDay: return value.Hour;
                case CalendarField.Minute: return value.Minute;
                case CalendarField.Second: return value.Second;
                case CalendarField.Millisecond: return value.Millisecond;
                // Era and WeekOfYear land here and throw, though Java's Calendar returns a value
                // for both.
                default: throw new Java.Lang.IllegalArgumentException("field " + field);
            }
        }
    }
}

namespace Java.Util.Concurrent
{
    public interface IFuture { Java.Lang.Object Get(); }
}

namespace Org.Json
{
    public class JSONException : Java.Lang.Exception
    {
        public JSONException(string message) : base(message) { }
    }

    public class JSONObject : Java.Lang.Object
    {
        readonly JsonObject node;
        public JSONObject(string json)
        {
            try { node = JsonNode.Parse(json) as JsonObject; } catch (System.Text.Json.JsonException e) { throw new JSONException(e.Message); }
            if (node == null) throw new JSONException("Value " + json + " cannot be converted to JSONObject");
        }
        internal JSONObject(JsonObject node) { this.node = node; }
        /// <summary>
        /// A property whose JSON value is null throws here. Android's org.json keeps it as
        /// JSONObject.NULL, so get returns it and getString gives "null".
        /// </summary>
        JsonNode Get(string name) => node.TryGetPropertyValue(name, out var v) && v != null ? v : throw new JSONException("No value for " + name);
        public JSONObject GetJSONObject(string name) => Get(name) is JsonObject o ? new JSONObject(o) : throw new JSONException("Value at " + name + " is not a JSONObject");
        public JSONArray GetJSONArray(string name) => Get(name) is JsonArray a ? new JSONArray(a) : throw new JSONException("Value at " + name + " is not a JSONArray");
        public string GetString(string name) { var v = Get(name); return v is JsonValue ? (v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString()) : v.ToJsonString(); }
        public override string ToString() => node.ToJsonString();
    }

    public class JSONArray : Java.Lang.Object
    {
        readonly JsonArray node;
        internal JSONArray(JsonArray node) { this.node = node; }
        public int Length() => node.Count;
        public override string ToString() => node.ToJsonString();
    }
}
