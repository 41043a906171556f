// Stand-in for the Eto.Forms platform that Rhino supplies: the little image work a headless
// Bitmap does — read an image's size from its header (PNG, JPEG, GIF, BMP) and save a PNG of
// the bitmap's size (drawing is a no-op here, so its pixels are transparent).
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Eto.Drawing;

namespace EtoHeadless
{
    internal static class HeadlessImaging
    {
        /// <summary>
        /// Only PNG, GIF, BMP and JPEG are recognised, and only from the first 64 KB; any other
        /// format, or a JPEG whose frame header lies past that point, throws ArgumentException,
        /// whereas an Eto platform loads the image through its native decoder.
        /// </summary>
        internal static Size ReadSize(Stream stream)
        {
            var header = new byte[64 * 1024];
            int length = 0, read;
            while (length < header.Length && (read = stream.Read(header, length, header.Length - length)) > 0)
                length += read;

            if (length >= 24 && header[0] == 0x89 && header[1] == 'P' && header[2] == 'N' && header[3] == 'G')
                return new Size(BigEndian(header, 16, 4), BigEndian(header, 20, 4));
            if (length >= 10 && header[0] == 'G' && header[1] == 'I' && header[2] == 'F')
                return new Size(header[6] | header[7] << 8, header[8] | header[9] << 8);
            if (length >= 26 && header[0] == 'B' && header[1] == 'M')
                return new Size(BitConverter.ToInt32(header, 18), Math.Abs(BitConverter.ToInt32(header, 22)));
            if (length >= 4 && header[0] == 0xFF && header[1] == 0xD8)
            {
                // JPEG: walk the segments to the frame header (SOF0..SOF15 but DHT, JPG, DAC).
                int i = 2;
                while (i + 9 < length && header[i] == 0xFF)
                {
                    int marker = header[i + 1];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                        return new Size(BigEndian(header, i + 7, 2), BigEndian(header, i + 5, 2));
                    i += 2 + BigEndian(header, i + 2, 2);
                }
            }
            throw new ArgumentException("The image format is not recognised.");
        }

        static int BigEndian(byte[] data, int offset, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
                value = value << 8 | data[offset + i];
            return value;
        }

        /// <summary>Writes a valid RGBA PNG of <paramref name="size"/>, every pixel transparent.</summary>
        internal static void WritePng(Stream stream, Size size)
        {
            int width = Math.Max(1, size.Width), height = Math.Max(1, size.Height);
            stream.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, 0, 8);

            var ihdr = new byte[13];
            PutBigEndian(ihdr, 0, width);
            PutBigEndian(ihdr, 4, height);
            ihdr[8] = 8; // bit depth
            ihdr[9] = 6; // RGBA
            WriteChunk(stream, "IHDR", ihdr);

            var raw = new byte[height * (1 + width * 4)]; // each row: filter 0, then zero pixels
            using (var zlib = new MemoryStream())
            {
                zlib.WriteByte(0x78);
                zlib.WriteByte(0x9C);
                using (var deflate = new DeflateStream(zlib, CompressionLevel.Optimal, true))
                    deflate.Write(raw, 0, raw.Length);
                uint a = 1, b = 0;
                foreach (var x in raw)
                {
                    a = (a + x) % 65521;
                    b = (b + a) % 65521;
                }
                var adler = new byte[4];
                PutBigEndian(adler, 0, (int)(b << 16 | a));
                zlib.Write(adler, 0, 4);
                WriteChunk(stream, "IDAT", zlib.ToArray());
            }
            WriteChunk(stream, "IEND", new byte[0]);
        }

        static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var header = new byte[8];
            PutBigEndian(header, 0, data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, header, 4);
            stream.Write(header, 0, 8);
            stream.Write(data, 0, data.Length);

            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8; i++)
                crc = Crc(crc, header[i]);
            foreach (var x in data)
                crc = Crc(crc, x);
            var tail = new byte[4];
            PutBigEndian(tail, 0, (int)~crc);
            stream.Write(tail, 0, 4);
        }

        static uint Crc(uint crc, byte value)
        {
            crc ^= value;
            for (int k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            return crc;
        }

        static void PutBigEndian(byte[] data, int offset, int value)
        {
            data[offset] = (byte)(value >> 24);
            data[offset + 1] = (byte)(value >> 16);
            data[offset + 2] = (byte)(value >> 8);
            data[offset + 3] = (byte)value;
        }
    }
}
