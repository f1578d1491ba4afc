// Stand-in for Mono.Android (Android.Graphics, .Drawables): colours, typefaces, bitmaps that keep sizes only; nothing is drawn.
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Android.Content.Res;
using Android.StandIn;

namespace Android.Graphics
{
    public struct Color : IEquatable<Color>
    {
        readonly uint argb;
        public Color(int argb) { this.argb = unchecked((uint)argb); }
        public Color(int r, int g, int b) : this(r, g, b, 255) { }
        public Color(int r, int g, int b, int a) { argb = (uint)((a & 255) << 24 | (r & 255) << 16 | (g & 255) << 8 | (b & 255)); }
        public byte A => (byte)(argb >> 24);
        public byte R => (byte)(argb >> 16);
        public byte G => (byte)(argb >> 8);
        public byte B => (byte)argb;
        public int ToArgb() => unchecked((int)argb);
        public static implicit operator int(Color c) => c.ToArgb();
        public static bool operator ==(Color a, Color b) => a.argb == b.argb;
        public static bool operator !=(Color a, Color b) => a.argb != b.argb;
        public bool Equals(Color other) => argb == other.argb;
        public override bool Equals(object obj) => obj is Color c && c.argb == argb;
        public override int GetHashCode() => (int)argb;
        public override string ToString() => "#" + argb.ToString("X8");

        public static Color ParseColor(string colorString)
        {
            // Only #RRGGBB and #AARRGGBB are accepted, with six digits getting alpha FF. Android
            // also accepts colour names such as "red" or "gray", which throw here.
            if (string.IsNullOrEmpty(colorString) || colorString[0] != '#' || (colorString.Length != 7 && colorString.Length != 9)
                || !uint.TryParse(colorString.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
                throw new Java.Lang.IllegalArgumentException("Unknown color");
            return new Color(unchecked((int)(colorString.Length == 7 ? v | 0xFF000000 : v)));
        }
        public static int Argb(int a, int r, int g, int b) => new Color(r, g, b, a).ToArgb();
        public static int Rgb(int r, int g, int b) => new Color(r, g, b).ToArgb();

        public static Color Transparent => new Color(0);
        public static Color Black => new Color(unchecked((int)0xFF000000));
        public static Color White => new Color(unchecked((int)0xFFFFFFFF));
        public static Color DarkRed => new Color(unchecked((int)0xFF8B0000));
        public static Color Blue => new Color(unchecked((int)0xFF0000FF));
        public static Color Red => new Color(unchecked((int)0xFFFF0000));
        public static Color Gray => new Color(unchecked((int)0xFF808080));
    }

    public enum TypefaceStyle { Normal = 0, Bold = 1, Italic = 2, BoldItalic = 3 }

    public class Typeface : Java.Lang.Object
    {
        Typeface(string name) { Name = name; }
        public string Name { get; }
        public static readonly Typeface Default = new Typeface("default");
        public static readonly Typeface DefaultBold = new Typeface("default-bold");
        public static Typeface CreateFromAsset(AssetManager mgr, string path) => new Typeface(path);
        /// <summary>
        /// The style is ignored and the family comes back unchanged; Android returns the bold or
        /// italic variant.
        /// </summary>
        public static Typeface Create(Typeface family, TypefaceStyle style) => family ?? Default;
        public override string ToString() => Name;
    }

    public class Bitmap : Java.Lang.Object
    {
        internal byte[] Source;
        internal string Origin;
        internal Bitmap(int width, int height) { Width = width; Height = height; }
        public int Width { get; }
        public int Height { get; }
        public bool IsRecycled { get; private set; }
        public int ByteCount => Width * Height * 4;
        public void Recycle() => IsRecycled = true;
        public static Bitmap CreateBitmap(int width, int height, Config config) => new Bitmap(width, height);
        public Bitmap Copy(Config config, bool isMutable) => new Bitmap(Width, Height) { Source = Source, Origin = Origin };
        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height) => new Bitmap(width, height) { Origin = source?.Origin };
        /// <summary>
        /// Only the size changes: a rotation that is not a multiple of 180 swaps width and height,
        /// and any other matrix keeps them. Android sizes the result to the transformed bounds, so
        /// 45 degrees would give a larger bitmap.
        /// </summary>
        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter) => m != null && m.Rotation % 180 != 0 ? new Bitmap(height, width) { Source = source?.Source, Origin = source?.Origin } : new Bitmap(width, height) { Source = source?.Source, Origin = source?.Origin };
        public Task<bool> CompressAsync(CompressFormat format, int quality, Stream stream) => Task.FromResult(Compress(format, quality, stream));
        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) => new Bitmap(dstWidth, dstHeight) { Source = src?.Source, Origin = src?.Origin };
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            // Format and quality are ignored, and no pixels are encoded. The decoded source bytes,
            // or else a 24-byte PNG header holding only the size, are written as they are.
            var bytes = Source ?? BitmapFactory.Placeholder(Width, Height);
            stream.Write(bytes, 0, bytes.Length);
            return true;
        }
        public enum CompressFormat { Jpeg = 0, Png = 1, Webp = 2 }
        public enum Config { Alpha8 = 1, Rgb565 = 3, Argb4444 = 4, Argb8888 = 5 }
    }

    public static class BitmapFactory
    {
        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds { get; set; }
            public int InSampleSize { get; set; } = 1;
            public bool InScaled { get; set; } = true;
            public bool InMutable { get; set; }
            public Bitmap.Config InPreferredConfig { get; set; }
            public int OutWidth { get; set; }
            public int OutHeight { get; set; }
        }

        public static Bitmap DecodeResource(Resources res, int id) => DecodeResource(res, id, null);
        public static Bitmap DecodeResource(Resources res, int id, Options opts)
        {
            var name = ResourceTable.Name(id);
            if (name == null) return null;
            // Every resource decodes as 100x100 whatever the image is; Android uses the image's
            // real size, scaled for density unless InScaled is false.
            return Finish(new Bitmap(100, 100) { Origin = name }, opts);
        }
        public static Task<Bitmap> DecodeResourceAsync(Resources res, int id, Options opts) => Task.FromResult(DecodeResource(res, id, opts));
        public static Task<Bitmap> DecodeResourceAsync(Resources res, int id) => DecodeResourceAsync(res, id, null);

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => DecodeByteArray(data, offset, length, null);
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts)
        {
            if (data == null || !Size(data, offset, length, out var w, out var h)) return null;
            var copy = new byte[length];
            Array.Copy(data, offset, copy, 0, length);
            return Finish(new Bitmap(w, h) { Source = copy }, opts);
        }
        public static Task<Bitmap> DecodeByteArrayAsync(byte[] data, int offset, int length, Options opts) => Task.FromResult(DecodeByteArray(data, offset, length, opts));
        public static Task<Bitmap> DecodeByteArrayAsync(byte[] data, int offset, int length) => DecodeByteArrayAsync(data, offset, length, null);
        public static Bitmap DecodeFile(string pathName) => File.Exists(pathName) ? DecodeByteArray(File.ReadAllBytes(pathName), 0, (int)new FileInfo(pathName).Length) : null;
        public static Bitmap DecodeStream(Stream stream)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            return DecodeByteArray(ms.ToArray(), 0, (int)ms.Length);
        }

        static Bitmap Finish(Bitmap b, Options opts)
        {
            if (opts == null) return b;
            // Any sample size divides exactly, so InSampleSize 3 on 100x100 gives 33x33. Android
            // rounds it down to a power of two, giving 50x50. InScaled and InPreferredConfig are
            // not used.
            int s = Math.Max(1, opts.InSampleSize);
            opts.OutWidth = b.Width / s;
            opts.OutHeight = b.Height / s;
            if (opts.InJustDecodeBounds) return null;
            return s == 1 ? b : new Bitmap(b.Width / s, b.Height / s) { Source = b.Source, Origin = b.Origin };
        }

        // Reads the size from a PNG, GIF or JPEG header; anything else is not an image.
        static bool Size(byte[] d, int o, int n, out int w, out int h)
        {
            w = h = 0;
            if (n >= 24 && d[o] == 0x89 && d[o + 1] == 'P' && d[o + 2] == 'N' && d[o + 3] == 'G')
            { w = Be(d, o + 16); h = Be(d, o + 20); return true; }
            if (n >= 10 && d[o] == 'G' && d[o + 1] == 'I' && d[o + 2] == 'F')
            { w = d[o + 6] | d[o + 7] << 8; h = d[o + 8] | d[o + 9] << 8; return true; }
            // WebP, BMP and other formats Android can decode fall through to false, so decoding
            // returns null. A JPEG with no frame header found reads as 1x1.
            if (n >= 4 && d[o] == 0xFF && d[o + 1] == 0xD8)
            {
                int i = o + 2, end = o + n;
                while (i + 9 < end && d[i] == 0xFF)
                {
                    int marker = d[i + 1], len = d[i + 2] << 8 | d[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    { h = d[i + 5] << 8 | d[i + 6]; w = d[i + 7] << 8 | d[i + 8]; return true; }
                    i += 2 + len;
                }
                w = h = 1;
                return true;
            }
            return false;
        }
        static int Be(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];

        internal static byte[] Placeholder(int w, int h)
        {
            var png = new byte[24];
            new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(png, 0);
            png[16] = (byte)(w >> 24); png[17] = (byte)(w >> 16); png[18] = (byte)(w >> 8); png[19] = (byte)w;
            png[20] = (byte)(h >> 24); png[21] = (byte)(h >> 16); png[22] = (byte)(h >> 8); png[23] = (byte)h;
            return png;
        }
    }

    public class SurfaceTexture : Java.Lang.Object { }
}

namespace Java.Lang
{
    public class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException() { }
        public IllegalArgumentException(string message) : base(message) { }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        internal string Name;
        internal virtual string Describe() => Name;
        internal static Drawable FromResource(int id)
        {
            var name = ResourceTable.Name(id);
            if (ResourceTable.Kind(id) == "Color") return new ColorDrawable(new Color(ResourceTable.GetColor(id))) { Name = name };
            var root = ResourceTable.DrawableRoot(id);
            if (root == "animation-list") return new AnimationDrawable { Name = name };
            if (root != null) return new Drawable { Name = name };
            return new BitmapDrawable(name);
        }
        /// <summary>
        /// Every drawable reports 100x100; on Android a ColorDrawable reports -1 and a
        /// BitmapDrawable its bitmap's size.
        /// </summary>
        public int IntrinsicWidth => 100;
        public int IntrinsicHeight => 100;
        public int Alpha { get; set; } = 255;
        public void SetColorFilter(Color color, PorterDuff.Mode mode) { }
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) { Color = color; }
        public Color Color { get; set; }
        internal override string Describe() => Name ?? Color.ToString();
    }

    public class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Resources res, Bitmap bitmap) { Bitmap = bitmap; Name = bitmap?.Origin; }
        internal BitmapDrawable(string name) { Name = name; }
        public Bitmap Bitmap { get; }
        internal override string Describe() => Name ?? (Bitmap == null ? null : "bitmap" + Bitmap.Width + "x" + Bitmap.Height);
    }

    public class AnimationDrawable : Drawable
    {
        public bool IsRunning { get; private set; }
        public void Start() => IsRunning = true;
        public void Stop() => IsRunning = false;
    }
}

namespace Android.Graphics
{
    public static class PorterDuff { public enum Mode { Clear = 0, Src = 1, Dst = 2, SrcOver = 3, DstOver = 4, SrcIn = 5, DstIn = 6, SrcOut = 7, DstOut = 8, SrcAtop = 9, DstAtop = 10, Xor = 11, Darken = 16, Lighten = 17, Multiply = 13, Screen = 14, Add = 12, Overlay = 15 } }
}

namespace Android.Graphics
{
    public class Point : Java.Lang.Object
    {
        public Point() { }
        public Point(int x, int y) { X = x; Y = y; }
        public int X { get; set; }
        public int Y { get; set; }
    }

    public class Matrix : Java.Lang.Object
    {
        internal float Rotation;
        public void SetRotate(float degrees) => Rotation = degrees;
    }

    [Flags] public enum PaintFlags { AntiAlias = 1, UnderlineText = 8 }

    public class PointF : Java.Lang.Object
    {
        public PointF(float x, float y) { X = x; Y = y; }
        public float X, Y;
    }

    public class Rect : Java.Lang.Object
    {
        public Rect() { }
        public Rect(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Left, Top, Right, Bottom;
        public int Width() => Right - Left;
        public int Height() => Bottom - Top;
    }

    public class Paint : Java.Lang.Object
    {
        public Paint() { }
        public bool AntiAlias { get; set; }
        public bool FilterBitmap { get; set; }
        public bool Dither { get; set; }
        public Color Color { get; set; }
        public Xfermode SetXfermode(Xfermode xfermode) => xfermode;
    }

    public class Xfermode : Java.Lang.Object { }
    public class PorterDuffXfermode : Xfermode { public PorterDuffXfermode(PorterDuff.Mode mode) { } }

    // Draws nothing; it keeps the bitmap it draws on.
    public class Canvas : Java.Lang.Object
    {
        public Canvas() { }
        public Canvas(Bitmap bitmap) { Bitmap = bitmap; }
        public Bitmap Bitmap { get; }
        public void DrawARGB(int a, int r, int g, int b) { }
        public void DrawCircle(float cx, float cy, float radius, Paint paint) { }
        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint) { }
        public void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint) { }
    }
}
