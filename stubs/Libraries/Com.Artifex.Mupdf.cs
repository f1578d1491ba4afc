// Stand-in for MuPDF's Android binding (com.artifex.mupdf.fitz) (not the program): reads a PDF's page tree (page count, media boxes) and draws nothing; a drawn page is a blank bitmap named after its page.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Com.Artifex.Mupdf.Fitz
{
    public class Document : Java.Lang.Object
    {
        readonly List<Rect> pages = new List<Rect>();
        Document(byte[] data)
        {
            var text = Encoding.Latin1.GetString(data ?? Array.Empty<byte>());
            if (!text.StartsWith("%PDF")) throw new Java.Lang.RuntimeException("cannot recognize document format");
            text += ObjectStreams(text);
            // Each dictionary's own keys (nested dictionaries and streams left out): pages, and the page tree's inherited media box.
            Rect inherited = null;
            var open = new Stack<int>();
            for (int i = 0; i + 1 < text.Length; i++)
            {
                if (text[i] == '<' && text[i + 1] == '<') { open.Push(i); i++; continue; }
                if (text[i] != '>' || text[i + 1] != '>' || open.Count == 0) continue;
                int start = open.Pop();
                var own = text.Substring(start + 2, i - start - 2);
                while (Regex.IsMatch(own, "<<(?:(?!<<|>>).)*>>", RegexOptions.Singleline)) own = Regex.Replace(own, "<<(?:(?!<<|>>).)*>>", " ", RegexOptions.Singleline);
                // Only MediaBox is read here; CropBox and Rotate, which MuPDF applies to a page's
                // bounds, are ignored. A page without its own box takes the box of the first Pages
                // dictionary that has one, not necessarily its own parent's.
                var mb = Regex.Match(own, @"/MediaBox\s*\[([^\]]*)\]");
                if (Regex.IsMatch(own, @"/Type\s*/Page(?![a-zA-Z])")) pages.Add(mb.Success ? Box(mb.Groups[1].Value) : null);
                else if (mb.Success && Regex.IsMatch(own, @"/Type\s*/Pages\b") && inherited == null) inherited = Box(mb.Groups[1].Value);
                i++;
                var after = Regex.Match(text.Substring(i + 1, Math.Min(12, text.Length - i - 1)), @"^\s*stream\r?\n");
                if (open.Count == 0 && after.Success) { int end = text.IndexOf("endstream", i, StringComparison.Ordinal); if (end > 0) i = end; }
            }
            for (int p = 0; p < pages.Count; p++) pages[p] ??= inherited ?? new Rect(0, 0, 612, 792);
            if (pages.Count == 0) throw new Java.Lang.RuntimeException("cannot find page tree");
        }

        // Pages kept in compressed object streams (PDF 1.5) are read from the inflated streams.
        static string ObjectStreams(string text)
        {
            var sb = new StringBuilder();
            foreach (Match m in Regex.Matches(text, @"<<([^>]*?/ObjStm[^>]*)>>\s*stream\r?\n", RegexOptions.Singleline))
            {
                int start = m.Index + m.Length, end = text.IndexOf("endstream", start, StringComparison.Ordinal);
                if (end < 0 || !m.Groups[1].Value.Contains("/FlateDecode")) continue;
                try
                {
                    using var z = new System.IO.Compression.ZLibStream(new System.IO.MemoryStream(Encoding.Latin1.GetBytes(text.Substring(start, end - start))), System.IO.Compression.CompressionMode.Decompress);
                    using var r = new System.IO.StreamReader(z, Encoding.Latin1);
                    sb.Append(r.ReadToEnd());
                }
                catch (System.IO.InvalidDataException) { }
            }
            return sb.ToString();
        }

        static Rect Box(string s)
        {
            var n = s.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            float F(int i) => n.Length > i && float.TryParse(n[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
            return new Rect(F(0), F(1), F(2), F(3));
        }

        public static Document OpenDocument(string filename)
        {
            if (!System.IO.File.Exists(filename)) throw new Java.Lang.RuntimeException("cannot open " + filename + ": No such file or directory");
            return new Document(System.IO.File.ReadAllBytes(filename));
        }

        /// <summary>
        /// The magic argument is ignored, and only data that starts with %PDF opens.
        /// </summary>
        public static Document OpenDocument(byte[] buffer, string magic) => new Document(buffer);

        public int CountPages() => pages.Count;

        public Page LoadPage(int number)
        {
            if (number < 0 || number >= pages.Count) throw new Java.Lang.IllegalArgumentException("invalid page number: " + (number + 1));
            return new Page(number, pages[number]);
        }
    }

    public class Page : Java.Lang.Object
    {
        internal Page(int number, Rect bounds) { Number = number; Bounds = bounds; }
        internal int Number { get; }
        public Rect Bounds { get; }
    }

    public class Rect : Java.Lang.Object
    {
        public float X0, Y0, X1, Y1;
        public Rect(float x0, float y0, float x1, float y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }
    }

    public class Matrix : Java.Lang.Object
    {
        public float A, B, C, D, E, F;
        public Matrix(float scale) { A = D = scale; }
    }
}

namespace Com.Artifex.Mupdf.Fitz.Android
{
    public static class AndroidDrawDevice
    {
        // Scales the page to fit the width, or the height when that is the tighter fit, as MuPDF's fitPage does.
        public static Matrix FitPage(Page page, int fitW, int fitH)
        {
            var b = page.Bounds;
            float w = Math.Max(1, b.X1 - b.X0), h = Math.Max(1, b.Y1 - b.Y0);
            float scale = fitW / w;
            if (h * scale > fitH) scale = fitH / h;
            return new Matrix(scale);
        }

        public static global::Android.Graphics.Bitmap DrawPage(Page page, Matrix ctm)
        {
            var b = page.Bounds;
            // Only ctm's A and D set the bitmap size, so the rotation and offset terms are
            // ignored, and no page content is drawn.
            int w = (int)Math.Ceiling((b.X1 - b.X0) * ctm.A), h = (int)Math.Ceiling((b.Y1 - b.Y0) * ctm.D);
            var bitmap = global::Android.Graphics.Bitmap.CreateBitmap(Math.Max(1, w), Math.Max(1, h), global::Android.Graphics.Bitmap.Config.Argb8888);
            bitmap.Origin = "pdf-page-" + (page.Number + 1);
            return bitmap;
        }
    }
}
