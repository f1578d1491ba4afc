// Stand-in for Mono.Android (Android.Hardware sensors): no sensor reports anything unless a test calls Host.RaiseSensor.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Runtime;
using Android.StandIn;

namespace Android.Hardware
{
    public enum SensorType { LinearAcceleration = 10 }
    public enum SensorDelay { Normal = 3 }
    public enum SensorStatus { Unreliable = 0 }

    public sealed class Sensor : Java.Lang.Object
    {
        internal Sensor(SensorType type) { Type = type; }
        public SensorType Type { get; }
    }

    public class SensorEvent : Java.Lang.Object
    {
        internal SensorEvent(Sensor sensor, float[] values) { Sensor = sensor; Values = values; }
        public Sensor Sensor { get; }
        public IList<float> Values { get; }
    }

    public interface ISensorEventListener : IJavaObject, IDisposable
    {
        void OnAccuracyChanged(Sensor sensor, [GeneratedEnum] SensorStatus accuracy);
        void OnSensorChanged(SensorEvent e);
    }

    public class SensorManager : Java.Lang.Object
    {
        internal static readonly SensorManager Instance = new SensorManager();
        static readonly Dictionary<SensorType, Sensor> sensors = new Dictionary<SensorType, Sensor>();
        readonly List<(ISensorEventListener Listener, Sensor Sensor)> listeners = new List<(ISensorEventListener, Sensor)>();
        public static SensorManager FromContext(Context context) => Instance;
        /// <summary>
        /// A sensor is made on first request and returned for any type; Android returns null when
        /// the device lacks that sensor.
        /// </summary>
        public Sensor GetDefaultSensor(SensorType type) { lock (sensors) return sensors.TryGetValue(type, out var s) ? s : sensors[type] = new Sensor(type); }
        public bool RegisterListener(ISensorEventListener listener, Sensor sensor, SensorDelay delay) { if (sensor == null) return false; lock (listeners) listeners.Add((listener, sensor)); return true; }
        public void UnregisterListener(ISensorEventListener listener) { lock (listeners) listeners.RemoveAll(l => l.Listener == listener); }
        internal void Raise(SensorType type, float[] values)
        {
            List<(ISensorEventListener Listener, Sensor Sensor)> list;
            lock (listeners) list = listeners.Where(l => l.Sensor.Type == type).ToList();
            foreach (var l in list) l.Listener.OnSensorChanged(new SensorEvent(l.Sensor, values));
        }
    }
}
