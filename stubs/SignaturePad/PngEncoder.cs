// Part of the SignaturePad stand-in: writes RGBA pixels as a PNG file (PNG as the format defines
// it: signature, IHDR/IDAT/IEND chunks with their CRC, zlib data with its Adler-32 sum).
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SignaturePad.Forms
{
    /// <summary>
    /// Each row gets a leading filter byte of 0 and all rows go into one IDAT chunk; the CRC table
    /// is built once and shared by every chunk, and Encode expects rgba to hold at least width ×
    /// height × 4 bytes.
    /// </summary>
    internal static class PngEncoder
    {
        static readonly uint[] crcTable = CrcTable();

        public static byte[] Encode(byte[] rgba, int width, int height)
        {
            // Each row starts with filter type 0 (none).
            int stride = width * 4;
            var rows = new byte[(stride + 1) * height];
            for (int y = 0; y < height; y++)
                Array.Copy(rgba, y * stride, rows, y * (stride + 1) + 1, stride);

            var zlib = new MemoryStream();
            zlib.WriteByte(0x78);
            zlib.WriteByte(0x9C);
            using (var deflater = new DeflateStream(zlib, CompressionLevel.Optimal, true))
                deflater.Write(rows, 0, rows.Length);
            WriteBigEndian(zlib, Adler32(rows));

            var header = new MemoryStream();
            WriteBigEndian(header, (uint)width);
            WriteBigEndian(header, (uint)height);
            header.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);   // 8 bits, RGBA, deflate, filters, not interlaced

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            WriteChunk(png, "IHDR", header.ToArray());
            WriteChunk(png, "IDAT", zlib.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void WriteChunk(Stream png, string type, byte[] data)
        {
            byte[] typeAndData = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type, 0, 4, typeAndData, 0);
            data.CopyTo(typeAndData, 4);
            WriteBigEndian(png, (uint)data.Length);
            png.Write(typeAndData, 0, typeAndData.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in typeAndData)
                crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            WriteBigEndian(png, crc ^ 0xFFFFFFFF);
        }

        static uint[] CrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (byte d in data)
            {
                a = (a + d) % 65521;
                b = (b + a) % 65521;
            }
            return b << 16 | a;
        }

        static void WriteBigEndian(Stream stream, uint value)
        {
            stream.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4);
        }
    }
}
