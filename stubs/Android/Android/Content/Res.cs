// Stand-in for Mono.Android (Android.Content.Res): resources read from the app's Resource class and embedded values/*.xml.
using System;
using System.IO;
using Android.StandIn;
using Android.Util;

namespace Android.Content.Res
{
    [Flags]
    public enum ScreenLayout
    {
        SizeUndefined = 0, SizeSmall = 1, SizeNormal = 2, SizeLarge = 3, SizeXlarge = 4, SizeMask = 15, Normal = 2, Large = 3,
        LongNo = 16, LongYes = 32, LongMask = 48, LayoutdirLtr = 64, LayoutdirRtl = 128, LayoutdirMask = 192
    }

    [Flags]
    public enum UiMode
    {
        TypeUndefined = 0, TypeNormal = 1, TypeDesk = 2, TypeCar = 3, TypeTelevision = 4, TypeAppliance = 5, TypeWatch = 6, TypeMask = 15,
        NightNo = 16, NightYes = 32, NightMask = 48
    }

    public enum Orientation { Undefined = 0, Portrait = 1, Landscape = 2 }

    public class Configuration : Java.Lang.Object
    {
        // A phone's screen; env FENVETRO_SCREEN=Large or Xlarge makes the device a 7- or 10-inch tablet.
        public ScreenLayout ScreenLayout = (Enum.TryParse("Size" + System.Environment.GetEnvironmentVariable("FENVETRO_SCREEN"), true, out ScreenLayout size)
            && size > ScreenLayout.SizeNormal && size < ScreenLayout.SizeMask ? size : ScreenLayout.SizeNormal) | ScreenLayout.LongYes;
        public Orientation Orientation = Orientation.Portrait;
        public UiMode UiMode = UiMode.TypeNormal | UiMode.NightNo;
        public int ScreenWidthDp = 360, ScreenHeightDp = 640, SmallestScreenWidthDp = 360, DensityDpi = 480;
        public float FontScale = 1f;
    }

    public class Resources : Java.Lang.Object
    {
        internal static readonly Resources App = new Resources();
        /// <summary>
        /// System hands back the app's own table, so framework IDs resolve against app resources;
        /// on Android it holds the system's resources only.
        /// </summary>
        public static Resources System => App;

        public Configuration Configuration { get; } = new Configuration();
        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();

        public string GetString(int id) => ResourceTable.GetString(id) ?? throw new NotFoundException("String resource ID #0x" + id.ToString("x"));
        public string GetString(int id, params object[] args) => string.Format(GetString(id), args);
        public string[] GetStringArray(int id) => ResourceTable.GetStringArray(id);
        public int GetIdentifier(string name, string defType, string defPackage) => ResourceTable.GetIdentifier(name, defType, defPackage);
        public string GetResourceEntryName(int id) => ResourceTable.Name(id) ?? throw new NotFoundException("#0x" + id.ToString("x"));
        public int GetColor(int id) => ResourceTable.GetColor(id);
        /// <summary>
        /// The theme is ignored here, whereas Android resolves a colour against the given theme.
        /// </summary>
        public int GetColor(int id, Theme theme) => ResourceTable.GetColor(id);
        public float GetDimension(int id) => ResourceTable.GetDimension(id, DisplayMetrics);
        public int GetDimensionPixelSize(int id) => (int)Math.Round(GetDimension(id));
        /// <summary>
        /// An unknown ID gives 0 here, and in GetBoolean it gives false; Android throws
        /// Resources.NotFoundException for an ID it lacks.
        /// </summary>
        public int GetInteger(int id) => int.TryParse(ResourceTable.GetValue(id), out var i) ? i : 0;
        public bool GetBoolean(int id) => ResourceTable.GetValue(id) == "true";
        public Android.Graphics.Drawables.Drawable GetDrawable(int id) => Android.Graphics.Drawables.Drawable.FromResource(id);
        public Android.Graphics.Drawables.Drawable GetDrawable(int id, Theme theme) => GetDrawable(id);
        public Stream OpenRawResource(int id) => ResourceTable.OpenRaw(id);

        public class Theme : Java.Lang.Object { }

        public class NotFoundException : Java.Lang.RuntimeException
        {
            public NotFoundException() { }
            public NotFoundException(string message) : base(message) { }
        }
    }

    public class AssetManager : Java.Lang.Object
    {
        internal static readonly AssetManager Instance = new AssetManager();
        public Stream Open(string fileName) => ResourceTable.OpenAsset(fileName) ?? throw new Java.IO.IOException(fileName);
        public string[] List(string path) => ResourceTable.ListAssets(path);
    }
}
