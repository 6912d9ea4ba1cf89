// Stand-in for Android.Graphics: colours, paints, paths, matrices and bitmaps keep their state;
// text is measured with the metrics of the font that the stand-in's PDF pages are written in
// (Helvetica). A canvas exists only as a page of a PdfDocument (Pdf.cs), where it writes what is
// drawn on it as PDF page content.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Android.Content.Res;

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;

        public Color(int argb)
        {
            this.argb = argb;
        }

        internal Color(byte red, byte green, byte blue, byte alpha) : this(alpha << 24 | red << 16 | green << 8 | blue)
        {
        }

        public static Color Transparent => new Color(0);

        public static Color Black => new Color(unchecked((int)0xFF000000));

        internal byte A => (byte)(argb >> 24);
        internal byte R => (byte)(argb >> 16);
        internal byte G => (byte)(argb >> 8);
        internal byte B => (byte)argb;

        public static implicit operator int(Color color)
        {
            return color.argb;
        }
    }

    public class Rect : Java.Lang.Object
    {
        internal int Left, Top, Right, Bottom;

        public int Width()
        {
            return Right - Left;
        }
    }

    public class Matrix : Java.Lang.Object
    {
        public Matrix()
        {
        }

        internal Matrix(Matrix source)
        {
            ScaleX = source.ScaleX;
            ScaleY = source.ScaleY;
        }

        internal float ScaleX { get; private set; } = 1;

        internal float ScaleY { get; private set; } = 1;

        public void SetScale(float sx, float sy)
        {
            ScaleX = sx;
            ScaleY = sy;
        }
    }

    [Flags]
    public enum PaintFlags
    {
        FakeBoldText = 0x20,
    }

    public class Paint : Java.Lang.Object
    {
        Style style = Style.Fill;

        public bool AntiAlias { get; set; }

        public float StrokeWidth { get; set; }

        public Color Color { get; set; } = Color.Black;

        public PaintFlags Flags { get; set; }

        /// <summary>
        /// In pixels; Android's default is 12.
        /// </summary>
        public float TextSize { get; set; } = 12;

        public Align TextAlign { get; set; } = Align.Left;

        internal Style PaintStyle => style;

        public void SetStyle(Style style)
        {
            this.style = style;
        }

        /// <summary>
        /// The box that the characters from start to end take when drawn at the origin: from
        /// the baseline up to the capital (or, for lower case alone, x) height and down to the
        /// descender when a character has one.
        /// </summary>
        public void GetTextBounds(string text, int start, int end, Rect bounds)
        {
            string part = text.Substring(start, end - start);
            bounds.Left = 0;
            bounds.Right = (int)Math.Ceiling(Helvetica.Width(part) * TextSize / 1000);
            bounds.Top = part.Length == 0 ? 0 : -(int)Math.Ceiling((part.Any(c => !char.IsLower(c)) ? Helvetica.CapHeight : Helvetica.XHeight) * TextSize / 1000);
            bounds.Bottom = part.Any(c => Helvetica.Descending.Contains(c)) ? (int)Math.Ceiling(Helvetica.Descender * TextSize / 1000) : 0;
        }

        public enum Align
        {
            Left,
            Center,
            Right,
        }

        public enum Style
        {
            Fill,
            Stroke,
        }
    }

    public class Path : Java.Lang.Object
    {
        internal readonly List<(float X, float Y, float Radius)> Circles = new List<(float, float, float)>();

        public void AddCircle(float x, float y, float radius, Direction dir)
        {
            Circles.Add((x, y, radius));
        }

        public enum Direction
        {
            Cw,
            Ccw,
        }
    }

    public class ColorFilter : Java.Lang.Object
    {
    }

    public class PorterDuff : Java.Lang.Object
    {
        public enum Mode
        {
            SrcIn,
        }
    }

    public class PorterDuffColorFilter : ColorFilter
    {
        public PorterDuffColorFilter(Color color, PorterDuff.Mode mode)
        {
            FilterColor = color;
            FilterMode = mode;
        }

        internal Color FilterColor { get; }

        internal PorterDuff.Mode FilterMode { get; }
    }

    /// <summary>
    /// An image as the app handed it (JPEG or PNG data) with its size in pixels.
    /// </summary>
    public class Bitmap : Java.Lang.Object
    {
        internal Bitmap(byte[] data, int width, int height)
        {
            Data = data;
            Width = width;
            Height = height;
        }

        internal byte[] Data { get; }

        public int Width { get; }

        internal int Height { get; }

        internal bool IsPng => Data[0] == 0x89;
    }

    public static class BitmapFactory
    {
        /// <summary>
        /// The image in the bytes (PNG or JPEG); null, as on Android, for data that is neither.
        /// </summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            byte[] image = data.Skip(offset).Take(length).ToArray();
            if (image.Length > 24 && image[0] == 0x89 && image[1] == 'P' && image[2] == 'N' && image[3] == 'G')
                return new Bitmap(image, BigEndian(image, 16, 4), BigEndian(image, 20, 4));
            // JPEG: the size is in the first start-of-frame segment (SOF0-SOF15 but DHT, JPG, DAC).
            if (image.Length > 4 && image[0] == 0xFF && image[1] == 0xD8)
            {
                for (int at = 2; at + 9 < image.Length && image[at] == 0xFF;)
                {
                    int marker = image[at + 1];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                        return new Bitmap(image, BigEndian(image, at + 7, 2), BigEndian(image, at + 5, 2));
                    at += 2 + BigEndian(image, at + 2, 2);
                }
            }
            return null;
        }

        internal static int BigEndian(byte[] bytes, int at, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
                value = value << 8 | bytes[at + i];
            return value;
        }
    }

    /// <summary>
    /// A PDF page's canvas: each draw is written as PDF page content. Canvas coordinates run
    /// from the top left corner down, in points, through the canvas matrix (a scale).
    /// </summary>
    public class Canvas : Java.Lang.Object
    {
        readonly float pageHeight;
        readonly StringBuilder content = new StringBuilder();
        readonly Stack<Matrix> saved = new Stack<Matrix>();
        Matrix matrix = new Matrix();

        internal Canvas(float pageHeight)
        {
            this.pageHeight = pageHeight;
        }

        internal List<Bitmap> Images { get; } = new List<Bitmap>();

        internal string Content => content.ToString();

        public Matrix Matrix
        {
            get => new Matrix(matrix);
            set => matrix = new Matrix(value);
        }

        public int Save()
        {
            saved.Push(matrix);
            content.Append("q\n");
            return saved.Count;
        }

        public void Restore()
        {
            if (saved.Count == 0)
                return;
            matrix = saved.Pop();
            content.Append("Q\n");
        }

        public bool ClipPath(Path path)
        {
            AppendPath(path);
            content.Append("W n\n");
            return path.Circles.Count > 0;
        }

        public void DrawPath(Path path, Paint paint)
        {
            if (paint.Color.A == 0)
                return;
            AppendPaint(paint);
            AppendPath(path);
            content.Append(paint.PaintStyle == Paint.Style.Stroke ? "S\n" : "f\n");
        }

        public void DrawLine(float startX, float startY, float stopX, float stopY, Paint paint)
        {
            AppendPaint(paint);
            content.Append($"{X(startX)} {Y(startY)} m {X(stopX)} {Y(stopY)} l S\n");
        }

        /// <summary>
        /// The text with its baseline at y, starting, centred or ending at x as the paint aligns
        /// it; fake bold is drawn as Android draws it, with the outline stroked as well.
        /// </summary>
        public void DrawText(string text, float x, float y, Paint paint)
        {
            float width = Helvetica.Width(text) * paint.TextSize / 1000;
            float start = paint.TextAlign == Paint.Align.Center ? x - width / 2 : paint.TextAlign == Paint.Align.Right ? x - width : x;
            bool bold = paint.Flags.HasFlag(PaintFlags.FakeBoldText);
            AppendPaint(paint, bold ? paint.TextSize * matrix.ScaleY / 30 : paint.StrokeWidth);
            content.Append($"BT /F1 {Number(paint.TextSize * matrix.ScaleY)} Tf {(bold ? 2 : 0)} Tr 1 0 0 1 {X(start)} {Y(y)} Tm ({Escape(text)}) Tj ET\n");
        }

        /// <summary>
        /// The bitmap at its size in pixels, one pixel a point, with its top left corner at
        /// (left, top).
        /// </summary>
        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint)
        {
            Images.Add(bitmap);
            float width = bitmap.Width * matrix.ScaleX, height = bitmap.Height * matrix.ScaleY;
            content.Append($"q {Number(width)} 0 0 {Number(height)} {X(left)} {Number(pageHeight - top * matrix.ScaleY - height)} cm /Im{Images.Count - 1} Do Q\n");
        }

        void AppendPath(Path path)
        {
            // A circle as four Bezier quarters (control points at 0.5523 of the radius).
            foreach ((float cx, float cy, float r) in path.Circles)
            {
                float k = r * 0.5523f;
                content.Append($"{X(cx + r)} {Y(cy)} m ");
                content.Append($"{X(cx + r)} {Y(cy + k)} {X(cx + k)} {Y(cy + r)} {X(cx)} {Y(cy + r)} c ");
                content.Append($"{X(cx - k)} {Y(cy + r)} {X(cx - r)} {Y(cy + k)} {X(cx - r)} {Y(cy)} c ");
                content.Append($"{X(cx - r)} {Y(cy - k)} {X(cx - k)} {Y(cy - r)} {X(cx)} {Y(cy - r)} c ");
                content.Append($"{X(cx + k)} {Y(cy - r)} {X(cx + r)} {Y(cy - k)} {X(cx + r)} {Y(cy)} c h\n");
            }
        }

        void AppendPaint(Paint paint, float? strokeWidth = null)
        {
            string colour = $"{Number(paint.Color.R / 255f)} {Number(paint.Color.G / 255f)} {Number(paint.Color.B / 255f)}";
            content.Append($"{colour} rg {colour} RG {Number(strokeWidth ?? paint.StrokeWidth)} w ");
        }

        string X(float x)
        {
            return Number(x * matrix.ScaleX);
        }

        string Y(float y)
        {
            return Number(pageHeight - y * matrix.ScaleY);
        }

        static string Number(float value)
        {
            return Math.Round(value, 3).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A PDF string of the text in the font's WinAnsi encoding: Latin-1 characters as they
        /// are, other spaces (the narrow no-break space of a time) as a space, others as '?'.
        /// </summary>
        static string Escape(string text)
        {
            var escaped = new StringBuilder();
            foreach (char c in text)
            {
                if (c == '(' || c == ')' || c == '\\')
                    escaped.Append('\\').Append(c);
                else if (c < ' ' || c > 255 && char.IsWhiteSpace(c))
                    escaped.Append(' ');
                else
                    escaped.Append(c > 126 && c < 160 || c > 255 ? '?' : c);
            }
            return escaped.ToString();
        }
    }

    /// <summary>
    /// The metrics of Helvetica, the standard PDF font the stand-in's pages are written in, in
    /// thousandths of the text size.
    /// </summary>
    internal static class Helvetica
    {
        // Advance widths of ' ' (32) to '~' (126).
        static readonly int[] widths =
        {
            278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
            1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
            667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
            333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
            556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584,
        };

        public const int CapHeight = 718, XHeight = 523, Descender = 207;

        public const string Descending = "gjpqy,;()[]{}|@Q";

        /// <summary>
        /// Characters past '~' take the width of an average letter.
        /// </summary>
        public static int Width(string text)
        {
            return text.Sum(c => c >= ' ' && c <= '~' ? widths[c - ' '] : 556);
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        internal ColorFilter ColorFilter { get; private set; }

        public void SetColorFilter(ColorFilter colorFilter)
        {
            ColorFilter = colorFilter;
        }
    }

    public class GradientDrawable : Drawable
    {
        internal ColorStateList Colors { get; private set; }

        internal (int Width, Color Color) Stroke { get; private set; }

        public void SetColor(ColorStateList colors)
        {
            Colors = colors;
        }

        public void SetColor(Color color)
        {
            Colors = new ColorStateList(new[] { new int[0] }, new int[] { color });
        }

        public void SetStroke(int width, Color color)
        {
            Stroke = (width, color);
        }
    }
}
