// Stand-in for Android.Graphics.Pdf.PdfDocument: pages are drawn on canvases (Graphics.cs) and
// written as a PDF file, as the format defines it: numbered objects, a cross-reference table of
// their byte offsets, the standard Helvetica font, and images as image XObjects (JPEG data as it
// is, PNG data decoded to its colour and alpha samples and compressed again).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Android.Graphics.Pdf
{
    /// <summary>
    /// Keeps each finished page, with its size and canvas, in memory until it is written; PdfFile
    /// then numbers every object, puts the catalog and page tree first, shares one Helvetica font
    /// among the pages, gives each page its drawn content and its images, and ends with the
    /// cross-reference table and trailer. PNG images pass through PngSamples, which inflates and
    /// unfilters their rows into colour samples and, when the image is transparent, an alpha mask;
    /// JPEG data goes in as it is.
    /// </summary>
    public class PdfDocument : Java.Lang.Object
    {
        readonly List<Page> pages = new List<Page>();

        /// <summary>
        /// Android's startPage throws IllegalStateException while the previous page is still
        /// unfinished; this stub allows any number of open pages at once.
        /// </summary>
        public Page StartPage(PageInfo pageInfo)
        {
            return new Page(pageInfo);
        }

        /// <summary>
        /// Android's finishPage throws when the page is not the one currently started; here any
        /// page is appended, even twice, and pages are written in the order they were finished.
        /// </summary>
        public void FinishPage(Page page)
        {
            pages.Add(page);
        }

        public void WriteTo(Stream output)
        {
            PdfFile.Write(pages, output);
        }

        /// <summary>
        /// After Android's close, starting a page or writing throws IllegalStateException; here
        /// close only forgets the finished pages, and the document can still be used.
        /// </summary>
        public void Close()
        {
            pages.Clear();
        }

        public class Page : Java.Lang.Object
        {
            internal Page(PageInfo info)
            {
                Info = info;
                Canvas = new Canvas(info.Height);
            }

            internal PageInfo Info { get; }

            public Canvas Canvas { get; }
        }

        public class PageInfo : Java.Lang.Object
        {
            PageInfo(int width, int height)
            {
                Width = width;
                Height = height;
            }

            internal int Width { get; }

            internal int Height { get; }

            public class Builder : Java.Lang.Object
            {
                readonly int width, height;

                /// <summary>
                /// The page number is ignored and no size is checked, whereas Android's Builder
                /// throws IllegalArgumentException for a width or height of zero or less, or for a
                /// negative page number.
                /// </summary>
                public Builder(int pageWidth, int pageHeight, int pageNumber)
                {
                    width = pageWidth;
                    height = pageHeight;
                }

                public PageInfo Create()
                {
                    return new PageInfo(width, height);
                }
            }
        }
    }

    internal static class PdfFile
    {
        public static void Write(IList<PdfDocument.Page> pages, Stream output)
        {
            var objects = new List<byte[]>();
            int Add(byte[] body)
            {
                objects.Add(body);
                return objects.Count;
            }

            int catalog = Add(null), pageTree = Add(null);
            int font = Add(Latin1("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
            var kids = new List<int>();
            foreach (PdfDocument.Page page in pages)
            {
                var images = new StringBuilder();
                for (int i = 0; i < page.Canvas.Images.Count; i++)
                    images.Append($"/Im{i} {AddImage(page.Canvas.Images[i], Add)} 0 R ");
                int contents = Add(Stream("", Latin1(page.Canvas.Content)));
                kids.Add(Add(Latin1($"<< /Type /Page /Parent {pageTree} 0 R /MediaBox [0 0 {page.Info.Width} {page.Info.Height}] /Resources << /Font << /F1 {font} 0 R >> /XObject << {images}>> >> /Contents {contents} 0 R >>")));
            }
            objects[catalog - 1] = Latin1($"<< /Type /Catalog /Pages {pageTree} 0 R >>");
            objects[pageTree - 1] = Latin1($"<< /Type /Pages /Kids [{string.Join(" ", kids.Select(kid => kid + " 0 R"))}] /Count {kids.Count} >>");

            var file = new MemoryStream();
            file.Write(Latin1("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n"));
            var offsets = new List<long>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(file.Position);
                file.Write(Latin1($"{i + 1} 0 obj\n"));
                file.Write(objects[i]);
                file.Write(Latin1("\nendobj\n"));
            }
            long xref = file.Position;
            file.Write(Latin1($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n" + string.Concat(offsets.Select(offset => $"{offset:D10} 00000 n \n"))));
            file.Write(Latin1($"trailer\n<< /Size {objects.Count + 1} /Root {catalog} 0 R >>\nstartxref\n{xref}\n%%EOF\n"));
            file.Position = 0;
            file.CopyTo(output);
        }

        static int AddImage(Bitmap bitmap, Func<byte[], int> add)
        {
            string size = $"/Type /XObject /Subtype /Image /Width {bitmap.Width} /Height {bitmap.Height} /BitsPerComponent 8";
            if (!bitmap.IsPng)
            {
                int components = JpegComponents(bitmap.Data);
                return add(Stream($"{size} /ColorSpace /{(components == 1 ? "DeviceGray" : components == 4 ? "DeviceCMYK" : "DeviceRGB")} /Filter /DCTDecode", bitmap.Data));
            }
            (byte[] colour, int channels, byte[] alpha) = PngSamples.Read(bitmap.Data);
            string mask = alpha != null ? $" /SMask {add(Stream($"{size} /ColorSpace /DeviceGray /Filter /FlateDecode", Deflate(alpha)))} 0 R" : "";
            return add(Stream($"{size} /ColorSpace /{(channels == 1 ? "DeviceGray" : "DeviceRGB")} /Filter /FlateDecode{mask}", Deflate(colour)));
        }

        static int JpegComponents(byte[] jpeg)
        {
            for (int at = 2; at + 9 < jpeg.Length && jpeg[at] == 0xFF;)
            {
                int marker = jpeg[at + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    return jpeg[at + 9];
                at += 2 + BitmapFactory.BigEndian(jpeg, at + 2, 2);
            }
            return 3;
        }

        static byte[] Stream(string dictionary, byte[] data)
        {
            return Latin1($"<< {dictionary} /Length {data.Length} >>\nstream\n").Concat(data).Concat(Latin1("\nendstream")).ToArray();
        }

        static byte[] Deflate(byte[] data)
        {
            var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
                zlib.Write(data);
            return compressed.ToArray();
        }

        static byte[] Latin1(string text)
        {
            return Encoding.Latin1.GetBytes(text);
        }
    }

    /// <summary>
    /// The samples of a PNG image (PNG as the format defines it: chunks, zlib data, row filters;
    /// any colour type and bit depth, not interlaced): its colour (grey or RGB, 8 bits) and, when
    /// it has transparency, its alpha.
    /// </summary>
    internal static class PngSamples
    {
        public static (byte[] Colour, int Channels, byte[] Alpha) Read(byte[] png)
        {
            int width = 0, height = 0, depth = 0, colourType = 0;
            byte[] palette = new byte[0], transparency = new byte[0];
            var data = new MemoryStream();
            for (int at = 8; at + 8 <= png.Length;)
            {
                int length = BitmapFactory.BigEndian(png, at, 4);
                string type = Encoding.ASCII.GetString(png, at + 4, 4);
                int start = at + 8;
                if (type == "IHDR")
                {
                    width = BitmapFactory.BigEndian(png, start, 4);
                    height = BitmapFactory.BigEndian(png, start + 4, 4);
                    depth = png[start + 8];
                    colourType = png[start + 9];
                }
                else if (type == "PLTE")
                    palette = png.Skip(start).Take(length).ToArray();
                else if (type == "tRNS")
                    transparency = png.Skip(start).Take(length).ToArray();
                else if (type == "IDAT")
                    data.Write(png, start, length);
                at = start + length + 4;
            }

            int samplesPerPixel = colourType == 2 ? 3 : colourType == 4 ? 2 : colourType == 6 ? 4 : 1;
            int bitsPerPixel = samplesPerPixel * depth, stride = (width * bitsPerPixel + 7) / 8;
            byte[] rows = Unfilter(Inflate(data.ToArray(), (stride + 1) * height), stride, height, Math.Max(1, bitsPerPixel / 8));

            int channels = colourType == 0 || colourType == 4 ? 1 : 3;
            var colour = new byte[width * height * channels];
            var alpha = new byte[width * height];
            bool transparent = colourType == 4 || colourType == 6 || transparency.Length > 0;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int pixel = y * width + x;
                    int Sample(int index) => Scale(SampleAt(rows, y * stride, (x * samplesPerPixel + index) * depth, depth), depth);
                    alpha[pixel] = 255;
                    if (colourType == 3)
                    {
                        int entry = SampleAt(rows, y * stride, x * depth, depth);
                        Array.Copy(palette, entry * 3, colour, pixel * 3, 3);
                        if (entry < transparency.Length)
                            alpha[pixel] = transparency[entry];
                        continue;
                    }
                    for (int c = 0; c < channels; c++)
                        colour[pixel * channels + c] = (byte)Sample(c);
                    if (colourType == 4 || colourType == 6)
                        alpha[pixel] = (byte)Sample(channels);
                }
            }
            return (colour, channels, transparent ? alpha : null);
        }

        static byte[] Inflate(byte[] zlib, int size)
        {
            var rows = new byte[size];
            using (var inflater = new ZLibStream(new MemoryStream(zlib), CompressionMode.Decompress))
            {
                int read = 0, count;
                while (read < size && (count = inflater.Read(rows, read, size - read)) > 0)
                    read += count;
            }
            return rows;
        }

        /// <summary>
        /// Undoes each row's filter (none, sub, up, average, Paeth) and drops the filter bytes.
        /// </summary>
        static byte[] Unfilter(byte[] filtered, int stride, int height, int bytesPerPixel)
        {
            var rows = new byte[stride * height];
            for (int y = 0; y < height; y++)
            {
                int filter = filtered[y * (stride + 1)];
                for (int i = 0; i < stride; i++)
                {
                    int raw = filtered[y * (stride + 1) + 1 + i];
                    int left = i >= bytesPerPixel ? rows[y * stride + i - bytesPerPixel] : 0;
                    int up = y > 0 ? rows[(y - 1) * stride + i] : 0;
                    int upLeft = y > 0 && i >= bytesPerPixel ? rows[(y - 1) * stride + i - bytesPerPixel] : 0;
                    int estimate = left + up - upLeft;
                    int paeth = Math.Abs(estimate - left) <= Math.Abs(estimate - up) && Math.Abs(estimate - left) <= Math.Abs(estimate - upLeft) ? left : Math.Abs(estimate - up) <= Math.Abs(estimate - upLeft) ? up : upLeft;
                    int predicted = filter == 1 ? left : filter == 2 ? up : filter == 3 ? (left + up) / 2 : filter == 4 ? paeth : 0;
                    rows[y * stride + i] = (byte)(raw + predicted);
                }
            }
            return rows;
        }

        /// <summary>
        /// The sample that starts at that bit of a row; of a 16-bit sample, its high byte.
        /// </summary>
        static int SampleAt(byte[] rows, int rowStart, int bit, int depth)
        {
            if (depth >= 8)
                return rows[rowStart + bit / 8];
            return (rows[rowStart + bit / 8] >> (8 - depth - bit % 8)) & ((1 << depth) - 1);
        }

        static int Scale(int sample, int depth)
        {
            return depth >= 8 ? sample : sample * 255 / ((1 << depth) - 1);
        }
    }
}
