// Stand-in for SignaturePad.Forms SignaturePadView: a Xamarin.Forms view that keeps the strokes
// drawn on it (each a line through its points, in the view's units) and renders them as a PNG
// image cropped to the signature, in the stroke colour on a transparent ground. On the text
// screen the pad is a field: what the user writes on it becomes its strokes, one per letter.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace SignaturePad.Forms
{
    public enum SignatureImageFormat
    {
        Png
    }

    public class SignaturePadView : ContentView
    {
        const double StrokeWidth = 2;
        const int ImageMargin = 5;

        List<Point[]> strokes = new List<Point[]>();

        public SignaturePadView()
        {
            var surface = new Entry { Placeholder = "Sign here" };
            surface.TextChanged += (sender, e) => Strokes = Write(e.NewTextValue ?? "");
            Content = surface;
        }

        public Color StrokeColor { get; set; } = Color.Black;

        public IEnumerable<IEnumerable<Point>> Strokes
        {
            get => strokes;
            set => strokes = value.Select(stroke => stroke.ToArray()).Where(stroke => stroke.Length > 0).ToList();
        }

        public bool IsBlank => strokes.Count == 0;

        /// <summary>
        /// The signature as an image; null while the pad is blank.
        /// </summary>
        public Task<Stream> GetImageStreamAsync(SignatureImageFormat format)
        {
            if (IsBlank)
                return Task.FromResult<Stream>(null);

            var points = strokes.SelectMany(stroke => stroke).ToList();
            double left = points.Min(p => p.X) - ImageMargin, top = points.Min(p => p.Y) - ImageMargin;
            int width = (int)Math.Ceiling(points.Max(p => p.X) - left) + ImageMargin;
            int height = (int)Math.Ceiling(points.Max(p => p.Y) - top) + ImageMargin;
            var pixels = new byte[width * height * 4];
            byte[] colour = { ToByte(StrokeColor.R), ToByte(StrokeColor.G), ToByte(StrokeColor.B), ToByte(StrokeColor.A) };

            foreach (Point[] stroke in strokes)
            {
                // A line is drawn as round dots half a unit apart; a one-point stroke is a dot.
                for (int i = 0; i < stroke.Length; i++)
                {
                    Point from = stroke[Math.Max(0, i - 1)], to = stroke[i];
                    int steps = (int)Math.Ceiling(from.Distance(to) * 2) + 1;
                    for (int step = 0; step < steps; step++)
                    {
                        double t = step / (double)steps;
                        Dot(pixels, width, height, from.X + (to.X - from.X) * t - left, from.Y + (to.Y - from.Y) * t - top, colour);
                    }
                }
            }
            return Task.FromResult<Stream>(new MemoryStream(PngEncoder.Encode(pixels, width, height)));
        }

        /// <summary>
        /// The strokes of written text: each letter a zigzag in a cell of its own, its turns set by
        /// the letter's code; a space leaves its cell empty.
        /// </summary>
        static IEnumerable<IEnumerable<Point>> Write(string text)
        {
            const double Cell = 12, Height = 20;
            return text.Select((letter, i) => char.IsWhiteSpace(letter) ? new Point[0] : Enumerable.Range(0, 4)
                .Select(turn => new Point(i * Cell + turn * Cell / 4, Height - ((letter >> turn) & 3) * Height / 4)).ToArray());
        }

        static void Dot(byte[] pixels, int width, int height, double x, double y, byte[] colour)
        {
            double radius = StrokeWidth / 2;
            for (int py = (int)Math.Floor(y - radius); py <= (int)Math.Ceiling(y + radius); py++)
            {
                for (int px = (int)Math.Floor(x - radius); px <= (int)Math.Ceiling(x + radius); px++)
                {
                    if (px < 0 || py < 0 || px >= width || py >= height)
                        continue;
                    double dx = px + 0.5 - x, dy = py + 0.5 - y;
                    if (dx * dx + dy * dy <= radius * radius)
                        Array.Copy(colour, 0, pixels, (py * width + px) * 4, 4);
                }
            }
        }

        static byte ToByte(double component)
        {
            return (byte)Math.Round(Math.Max(0, Math.Min(1, component)) * 255);
        }
    }
}
