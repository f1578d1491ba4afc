namespace FenveTro.Android.Support
{
    public static class Constants
    {
        // The stats charts' heart-rate zone when the member has none set (the core's defaults).
        public static class Defaults
        {
            public const int TargetZoneLB = FenveTro.MVVM.Constants.Defaults.TargetZoneLB;
            public const int TargetZoneUB = FenveTro.MVVM.Constants.Defaults.TargetZoneUB;
        }
    }
}
