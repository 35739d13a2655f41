using System.Collections.Generic;
using Xunit;

namespace GarmeLor.Tests
{
    public class PictureCompressorTests
    {
        static readonly byte[] A = { 10, 20, 30 }, B = { 40, 50, 60 };

        /// <summary>
        /// Builds a picture: its type byte, the head that follows it, then codes given as pairs of
        /// a value and its bit count, packed from the lowest bit up, and 4 spare bytes.
        /// </summary>
        static byte[] Picture(byte type, byte[] head, params int[] codes)
        {
            List<byte> bytes = new List<byte> { type };
            bytes.AddRange(head);
            int start = bytes.Count, used = 0;
            for (int k = 0; k < codes.Length; k += 2)
                for (int i = 0; i < codes[k + 1]; i++, used++)
                {
                    if (used % 8 == 0)
                        bytes.Add(0);
                    if ((codes[k] >> i & 1) != 0)
                        bytes[start + used / 8] |= (byte)(1 << used % 8);
                }
            bytes.AddRange(new byte[4]);
            return bytes.ToArray();
        }

        static byte[] Palette(int count, params byte[][] colours)
        {
            List<byte> head = new List<byte>(System.BitConverter.GetBytes(count));
            foreach (byte[] c in colours)
                head.AddRange(c);
            return head.ToArray();
        }

        /// <summary>
        /// Decodes into rows padded to 4 bytes and gives the pixels in order, or null when refused.
        /// </summary>
        static unsafe byte[][] Decode(byte[] picture, int xs, int ys)
        {
            int stride = (xs * 3 + 3) & ~3;
            byte[] output = new byte[stride * ys];
            fixed (byte* p = picture, o = output)
            {
                if (PictureCompressor.Decompress(p, xs, ys, stride, o) == 0)
                    return null;
            }
            byte[][] pixels = new byte[xs * ys][];
            for (int i = 0; i < pixels.Length; i++)
            {
                int o = i / xs * stride + i % xs * 3;
                pixels[i] = new byte[] { output[o], output[o + 1], output[o + 2] };
            }
            return pixels;
        }

        static void AssertPixels(string expected, byte[][] pixels)
        {
            Assert.Equal(expected.Length, pixels.Length);
            for (int i = 0; i < pixels.Length; i++)
                Assert.Equal(expected[i] == 'A' ? A : B, pixels[i]);
        }

        [Fact]
        public void PaletteIndexesAndRuns()
        {
            // Three colours take 2 index bits: index 1, a short run of 2, index 2, a long run of 20.
            byte[] picture = Picture(0, Palette(3, new byte[3], A, B), 1 << 1, 3, 1 | 1 << 1, 5, 2 << 1, 3, 1 | 3 << 1 | 1 << 5 | 1 << 6, 10);
            AssertPixels("AAAB" + new string('B', 20), Decode(picture, 3, 8));
        }

        [Fact]
        public void FpcColoursRunsAndBackReferences()
        {
            // A, a short run of 2, B, a long run of 6, then references 10, 8, 2 and 2 pixels back
            // in each of the four widths, across the row.
            byte[] picture = Picture(1, new byte[0],
                10 << 17 | 20 << 9 | 30 << 1, 25, 3 | 1 << 3, 5, 40 << 17 | 50 << 9 | 60 << 1, 25, 3 | 4 | 5 << 3, 10,
                1 | 9 << 4, 8, 1 | 1 << 2 | 7 << 4, 14, 1 | 2 << 2 | 1 << 4, 18, 1 | 3 << 2 | 1 << 4, 22);
            AssertPixels("AAABBBBBBBABAB", Decode(picture, 7, 2));
        }

        [Fact]
        public void BpcIndexesRunsAndBackReferences()
        {
            // Index B, a short run of 3, index A, a long run of 18, then references 23 and 5 back.
            byte[] picture = Picture(2, Palette(2, A, B), 1 << 1, 12, 3 | 2 << 2, 6, 0, 12, 3 | 1 << 2 | 3 << 6 | 1 << 8, 12,
                1 | 1 << 2 | 22 << 3, 11, 1 | 4 << 3, 7);
            AssertPixels("BBBB" + new string('A', 19) + "BA", Decode(picture, 5, 5));
        }

        static byte[] Raw(string pixels)
        {
            List<byte> bytes = new List<byte> { 255 };
            foreach (char c in pixels)
                bytes.AddRange(c == 'A' ? A : B);
            return bytes.ToArray();
        }

        [Fact]
        public void RawRowsWithAndWithoutARemainder()
        {
            // A row of 3 pixels is 9 bytes, one past a whole 64-bit word; a row of 8 is 3 words.
            AssertPixels("ABBABA", Decode(Raw("ABBABA"), 3, 2));
            AssertPixels("ABBBBBBAABAAAAAB", Decode(Raw("ABBBBBBAABAAAAAB"), 8, 2));
        }

        [Fact]
        public void RefusesWhatItCannotDecode()
        {
            Assert.Null(Decode(Picture(0, Palette(3, A, B, A), 3 << 1, 3), 1, 1));
            Assert.Null(Decode(Picture(2, Palette(2, A, B), 2 << 1, 12), 1, 1));
            Assert.Null(Decode(Picture(1, new byte[0], 1, 8), 1, 1));
            Assert.Null(Decode(Picture(2, Palette(2, A, B), 1, 7), 1, 1));
            Assert.Null(Decode(Picture(2, Palette(131073)), 1, 1));
            Assert.Null(Decode(Picture(7, new byte[0]), 1, 1));
            Assert.Null(Decode(Raw("A"), 0, 1));
        }
    }
}
