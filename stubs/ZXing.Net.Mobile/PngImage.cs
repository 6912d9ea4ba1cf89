// Part of the ZXing.Net.Mobile stand-in: reads the scanner's PNG image into the grey levels that
// ZXing.Net decodes (PNG as the format defines it: chunks, zlib data, row filters; any colour
// type and bit depth, not interlaced).
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ZXing.Mobile
{
    /// <summary>
    /// PngImage does not stand in for any ZXing.Net.Mobile class; it only turns the scanner's PNG
    /// image into the grey levels ZXing.Net reads.
    /// </summary>
    internal class PngImage
    {
        public int Width { get; private set; }
        public int Height { get; private set; }

        /// <summary>
        /// One byte a pixel, 0 black to 255 white; transparency shows white behind it.
        /// </summary>
        public byte[] Luminance { get; private set; }

        public static PngImage Read(string file)
        {
            byte[] png = File.ReadAllBytes(file);
            // Of the eight-byte PNG signature, only the three letters in bytes 1 to 3 are checked.
            if (png.Length < 8 || png[1] != 'P' || png[2] != 'N' || png[3] != 'G')
                throw new InvalidDataException(file + " is not a PNG image");

            int width = 0, height = 0, depth = 0, colourType = 0;
            byte[] palette = new byte[0];
            var data = new MemoryStream();
            for (int at = 8; at + 8 <= png.Length;)
            {
                int length = BigEndian(png, at);
                string type = Encoding.ASCII.GetString(png, at + 4, 4);
                int start = at + 8;
                if (type == "IHDR")
                {
                    width = BigEndian(png, start);
                    height = BigEndian(png, start + 4);
                    depth = png[start + 8];
                    colourType = png[start + 9];
                    if (png[start + 12] != 0)
                        throw new InvalidDataException(file + " is an interlaced PNG image");
                }
                else if (type == "PLTE")
                    palette = SubArray(png, start, length);
                else if (type == "IDAT")
                    data.Write(png, start, length);
                else if (type == "IEND")
                    break;
                // Each chunk's trailing four-byte CRC is stepped over unchecked, and chunks other
                // than these four are ignored, tRNS among them, so only colour types 4 and 6 carry
                // any transparency into the grey levels.
                at = start + length + 4;
            }

            int channels = colourType == 2 ? 3 : colourType == 4 ? 2 : colourType == 6 ? 4 : 1;
            int bitsPerPixel = channels * depth;
            int stride = (width * bitsPerPixel + 7) / 8;
            byte[] rows = Unfilter(Inflate(data.ToArray(), (stride + 1) * height), stride, height, Math.Max(1, bitsPerPixel / 8));

            var luminance = new byte[width * height];
            var pixel = new int[4];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    for (int c = 0; c < channels; c++)
                        pixel[c] = Sample(rows, y * stride, (x * channels + c) * depth, depth);
                    int red, green, blue, alpha = 255;
                    switch (colourType)
                    {
                        case 3:
                            red = palette[pixel[0] * 3];
                            green = palette[pixel[0] * 3 + 1];
                            blue = palette[pixel[0] * 3 + 2];
                            break;
                        case 2:
                        case 6:
                            red = Scale(pixel[0], depth);
                            green = Scale(pixel[1], depth);
                            blue = Scale(pixel[2], depth);
                            if (colourType == 6)
                                alpha = Scale(pixel[3], depth);
                            break;
                        default:
                            red = green = blue = Scale(pixel[0], depth);
                            if (colourType == 4)
                                alpha = Scale(pixel[1], depth);
                            break;
                    }
                    int grey = (red * 299 + green * 587 + blue * 114) / 1000;
                    luminance[y * width + x] = (byte)((grey * alpha + 255 * (255 - alpha)) / 255);
                }
            }
            return new PngImage { Width = width, Height = height, Luminance = luminance };
        }

        static byte[] Inflate(byte[] zlib, int size)
        {
            // The two bytes of the zlib header come before the deflate data.
            var rows = new byte[size];
            using (var inflater = new DeflateStream(new MemoryStream(zlib, 2, zlib.Length - 2), CompressionMode.Decompress))
            {
                int read = 0, count;
                // Reading stops once the expected row bytes are in, so the zlib Adler-32 trailer
                // is never checked.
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
                    int predicted = filter == 1 ? left : filter == 2 ? up : filter == 3 ? (left + up) / 2 : filter == 4 ? Paeth(left, up, upLeft) : 0;
                    rows[y * stride + i] = (byte)(raw + predicted);
                }
            }
            return rows;
        }

        static int Paeth(int left, int up, int upLeft)
        {
            int estimate = left + up - upLeft;
            int toLeft = Math.Abs(estimate - left), toUp = Math.Abs(estimate - up), toUpLeft = Math.Abs(estimate - upLeft);
            return toLeft <= toUp && toLeft <= toUpLeft ? left : toUp <= toUpLeft ? up : upLeft;
        }

        /// <summary>
        /// The sample that starts at the given bit of a row; of a 16-bit sample, its high byte.
        /// </summary>
        static int Sample(byte[] rows, int rowStart, int bit, int depth)
        {
            if (depth >= 8)
                return rows[rowStart + bit / 8];
            int shift = 8 - depth - bit % 8;
            return (rows[rowStart + bit / 8] >> shift) & ((1 << depth) - 1);
        }

        static int Scale(int sample, int depth)
        {
            return depth >= 8 ? sample : sample * 255 / ((1 << depth) - 1);
        }

        static int BigEndian(byte[] bytes, int at)
        {
            return bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3];
        }

        static byte[] SubArray(byte[] bytes, int start, int length)
        {
            var part = new byte[length];
            Array.Copy(bytes, start, part, 0, length);
            return part;
        }
    }
}
