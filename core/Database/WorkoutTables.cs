using SQLite;

namespace FenveTro.MVVM.Database
{
    /// <summary>The heart rate monitor the user paired last; the details screens reconnect to it.</summary>
    public class HeartrateMonitor
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        [Indexed] public int UserId { get; set; }
        public string DeviceAddress { get; set; }
        public string DeviceName { get; set; }
    }

    /// <summary>A custom workout type (server id; 0 for the "add new type" entry).</summary>
    public class WorkoutTypesCache
    {
        [PrimaryKey, AutoIncrement] public int LocalId { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public override string ToString() => Name;
    }
}
