/*
 * Decodes a compressed picture into a caller-supplied buffer of 3-byte pixels, picking one of four
 * encodings from the first input byte: a small palette with runs, literal colors with runs and
 * back-references, a large palette with runs and back-references, or raw rows. The three coded
 * forms read a bit stream least-significant bit first through one running bit position. Each pixel
 * is written as three bytes, and after every xs pixels the output moves to the next row by adding
 * scanline to a row offset. Runs repeat the last color written, and back-references copy a pixel
 * already decoded into the output. The method returns 1 on success, and 0 for null or zero-sized
 * input, an unknown type byte, an out-of-range palette index or reference, or too many colors.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using System.Net.Sockets;
using System.Runtime.InteropServices; // Needed for importing DLLs

namespace GarmeLor
{
    /// <summary>
    /// Holds only the static Decompress routine and keeps no state between calls.
    /// </summary>
    class PictureCompressor
    {
        /// <summary>
        /// buffer starts with the type byte; xs and ys are the size in pixels; scanline is the byte
        /// distance between output row starts. Output must hold ys rows of scanline bytes, each
        /// with at least xs*3 bytes used. When the method returns 0 partway through, output may
        /// already be partly written.
        /// </summary>
        public unsafe static UInt32 Decompress(byte* buffer, int xs, int ys, int scanline, byte* output)
        {
            // Rejecting a zero width also keeps the back-reference paths from dividing by xs when
            // it is zero.
            if ((buffer == null) || (xs == 0) || (ys == 0) || (output == null))
                return 0;

            // Set up stuff
            UInt32 p = (UInt32)(xs * ys); // total pixels

            // sxs is a palette or output byte offset; cp is the pixel column in the current row,
            // pl the byte offset within that row, and lp the byte offset of the row start in
            // output. shiftamt is the width of a palette code including its flag bit, and shifter
            // masks the index out of it.
            int shiftamt, sxs, cp, pl, lp;
            byte* buf, obuf;
            UInt32 c, shifter, value;
            // Bit position in the code stream; each decoded code advances it by that code's exact
            // length.
            int shift = 0;
            // Last color written; run codes repeat it, so a run before any other code writes
            // black.
            byte r, g, b;

            cp = 0;
            pl = 0;
            lp = 0; // Pixel counter

            // Determine what type of picture we have
            if (*buffer == 0)
            {
                // HUFFCODE
                unchecked
                {

                    // Bytes 1 to 4 hold the color count as a native UInt32, the palette follows at
                    // byte 5 with 3 bytes per color, and the codes start right after it; for
                    // example, 16 colors put the codes at byte 5+48 = 53.
                    c = *(UInt32*)(buffer + 1);
                    UInt32 colors = c;
                    buf = buffer + ((c * 3) + 5);
                    byte* pal = buffer + 5;
                    // Each tier sets shiftamt to the index width plus the leading 0 flag bit and
                    // shifter to a mask of that width; for example, 5 colors fall into the 8-color
                    // tier, giving a 3-bit index, mask 0x07 and 4-bit codes.
                    if (c <= 2) // 2 colors
                    {
                        shiftamt = 2;
                        shifter = 0x01;
                    }
                    else if (c <= 4) // 4 colors
                    {
                        shiftamt = 3;
                        shifter = 0x03;
                    }
                    else if (c <= 8) // 8 colors
                    {
                        shiftamt = 4;
                        shifter = 0x07;
                    }
                    else if (c <= 16) // 16 colors
                    {
                        shiftamt = 5;
                        shifter = 0x0F;
                    }
                    else if (c <= 32) // 32 colors
                    {
                        shiftamt = 6;
                        shifter = 0x1F;
                    }
                    else if (c <= 64) // 64 colors
                    {
                        shiftamt = 7;
                        shifter = 0x3F;
                    }
                    else if (c <= 128) // 128 colors
                    {
                        shiftamt = 8;
                        shifter = 0x7F;
                    }
                    else if (c <= 256) // 256 colors
                    {
                        shiftamt = 9;
                        shifter = 0xFF;
                    }
                    else if (c <= 512) // 512 colors
                    {
                        shiftamt = 10;
                        shifter = 0x1FF;
                    }
                    else
                    {
                        shiftamt = 11; // no checking for max number of colors here for speed. It will mess up at > 1024
                        shifter = 0x3FF;
                    }

                    // obuf always points at the start of the current output row, and pl indexes
                    // bytes within it.
                    value = 0;
                    obuf = output;
                    r = g = b = 0;
                    while (p > 0)
                    {
                        // get next 32 bits
                        value = *(UInt32*)(&buf[shift >> 3]);

                        // The four bytes loaded from the byte that holds the current bit are
                        // shifted so that bit 0 of value is the next code bit. The longest code
                        // here is 11 bits and still fits after a shift of up to 7, but four bytes
                        // must be readable from that byte.
                        value >>= (shift & 0x00000007);
                        // A set low bit starts a run of the last color; a clear one starts a
                        // palette index.
                        if ((value & 0x00000001) == 0x00000001)
                        {
                            // 1
                            // copy color
                            value >>= 1;
                            // Run layout: bit 0 is the flag, bits 1-4 the low count nibble, bit 5
                            // the long marker, and bits 6-9 the high nibble. A short run is 5
                            // bits, so the marker tested here is really the first bit of the next
                            // code, and a run reads as short only when that code starts with 0.
                            // For a long run with low nibble 3 and high nibble 2, c = 0x23 = 35,
                            // which gives 36 pixels.
                            if ((value & 0x00000010) == 0x00000010)
                            {
                                // Long RLE
                                c = (value & 0x0000000F) | ((value >> 1) & 0x000000F0);
                                shift += 10;
                            }
                            else
                            {
                                // Short RLE
                                c = (value & 0x0000000F);
                                shift += 5;
                            }

                            // The stored count is one less than the run, so short runs cover 1 to
                            // 16 pixels and long runs 1 to 256.
                            c++;

                            // Clipping keeps the unsigned p from wrapping below zero in this
                            // unchecked block.
                            if (c > p)
                            {
                                c = p; // clip it
                            }

                            p -= c;

                            while (c > 0)
                            {
                                obuf[pl++] = r;
                                obuf[pl++] = g;
                                obuf[pl++] = b;
                                cp++;
                                // When the column reaches xs, the row start moves by scanline,
                                // which may be wider than xs*3, and the in-row counters reset.
                                // Every pixel write below repeats this step.
                                if (cp == xs)
                                {
                                    lp += scanline;
                                    cp = pl = 0;
                                    obuf = output + lp;
                                }
                                c--;
                            }
                        }
                        else
                        {
                            // 0
                            // index into palette
                            value >>= 1;
                            // The index is the bits after the flag, masked to the tier width. Any
                            // value at or beyond the color count returns 0 before the palette is
                            // read.
                            sxs = (int)(value & shifter);
                            if ((UInt32)sxs >= colors)
                                return 0;
                            // Palette entries are 3 bytes in red, green, blue order; for example,
                            // index 5 reads palette bytes 15 to 17.
                            sxs *= 3;
                            r = pal[sxs++];
                            g = pal[sxs++];
                            b = pal[sxs++];
                            p--;
                            // Advances past the flag bit and the index bits.
                            shift += shiftamt;
                            obuf[pl++] = r;
                            obuf[pl++] = g;
                            obuf[pl++] = b;
                            cp++;
                            if (cp == xs)
                            {
                                lp += scanline;
                                cp = pl = 0;
                                obuf = output + lp;
                            }
                        }
                    }
                }
            }
            else if (*buffer == 1)
            {
                // No palette here: codes start at byte 1. i counts the pixels written so far and
                // is the base from which back-reference distances are measured.
                unchecked
                {

                    // FPC
                    buf = buffer + 1;
                    obuf = output;
                    int rs, xr;
                    UInt32 i;
                    r = g = b = 0;

                    // Set up buffer
                    i = 0;
                    rs = 0;
                    xr = 0;
                    while (p > 0)
                    {
                        // Load next 32 bits
                        value = *(UInt32*)(&buf[shift >> 3]);
                        value >>= (shift & 0x07);
                        // Low bit 0 means a 24-bit literal color, low bits 11 mean a run, and low
                        // bits 01 mean a back-reference.
                        if ((value & 0x00000001) == 0x00000001)
                        {
                            // Bit 2 selects the long form. The count field starts at bit 3 and is
                            // 2 bits for a short run (5 bits in all, 1 to 4 pixels) or 7 bits for
                            // a long run (10 bits in all, 1 to 128 pixels).
                            if ((value & 0x00000003) == 0x00000003)
                            {
                                // RLE
                                // The value is a long or short, and duplicates the previous pixel
                                if ((value & 0x00000004) == 0x00000004)
                                {
                                    // Long
                                    c = (value >> 3) & 127;
                                    shift += 10;
                                }
                                else
                                {
                                    // short
                                    c = (value >> 3) & 3;
                                    shift += 5;
                                }
                                c++;
                                if (c > p)
                                {
                                    c = p;
                                }
                                p -= c;
                                // i advances by the clipped run length so that later distances
                                // still point at the right pixels.
                                i += c;
                                while (c > 0)
                                {
                                    obuf[pl++] = r;
                                    obuf[pl++] = g;
                                    obuf[pl++] = b;
                                    cp++;
                                    if (cp == xs)
                                    {
                                        lp += scanline;
                                        cp = pl = 0;
                                        obuf = output + lp;
                                    }
                                    c--;
                                }
                            }
                            else
                            {
                                // After the two flag bits are dropped, two size bits pick the
                                // offset width: 00 gives 4 bits (8 in all), 01 gives 10 (14), 10
                                // gives 14 (18) and 11 gives 18 (22). The distance is the field
                                // plus one.
                                value >>= 2;
                                p--;
                                if ((value & 0x00000003) == 0x00000001)
                                {
                                    c = (value >> 2) & 0x000003FF;
                                    shift += 14;
                                }
                                else if ((value & 0x00000003) == 0x00000002)
                                {
                                    c = (value >> 2) & 0x00003FFF;
                                    shift += 18;
                                }
                                else if ((value & 0x00000003) == 0x00000003)
                                {
                                    c = (value >> 2) & 0x0003FFFF;
                                    shift += 22;
                                }
                                else
                                {
                                    c = (value >> 2) & 0x0000000F;
                                    shift += 8;
                                }
                                c++;

                                // A distance larger than the number of pixels written would point
                                // before the start of output, so decoding stops with 0.
                                if (c > i)
                                    return 0;
                                sxs = (int)(i - c);
                                // Splits the linear pixel number into row and column so that
                                // scanline padding is respected. With xs=100, i=250 and field 49,
                                // the distance is 50, giving pixel 200, row 2, column 0 and byte
                                // offset 2*scanline.
                                rs = Math.DivRem(sxs, xs, out xr); // get remainder and value

                                xr *= 3;
                                sxs = scanline * rs + xr;
                                // The copied pixel becomes the current color, so a following run
                                // repeats it.
                                r = output[sxs++];
                                g = output[sxs++];
                                b = output[sxs++];
                                obuf[pl++] = r;
                                obuf[pl++] = g;
                                obuf[pl++] = b;
                                cp++;
                                i++;
                                if (cp == xs)
                                {
                                    lp += scanline;
                                    cp = pl = 0;
                                    obuf = output + lp;
                                }

                            }
                        }
                        else
                        {
                            p--;
                            // Color
                            value >>= 1;
                            // After the flag, bits 16-23 are red, 8-15 green and 0-7 blue. At 25
                            // bits this is the longest code and still fits in the 32-bit read
                            // after a shift of 7.
                            r = (byte)((value >> 16) & 0x000000FF);
                            g = (byte)((value >> 8) & 0x000000FF);
                            b = (byte)(value & 0x000000FF);
                            shift += 25;
                            obuf[pl++] = r;
                            obuf[pl++] = g;
                            obuf[pl++] = b;
                            cp++;
                            i++;
                            if (cp == xs)
                            {
                                lp += scanline;
                                cp = pl = 0;
                                obuf = output + lp;
                            }
                        }
                    }
                }
            }
            else if (*buffer == 2)
            {
                // Same header as the small-palette form: color count at bytes 1 to 4, palette at
                // byte 5, codes after it. The tiers give 11 to 17 index bits, so fewer than 2048
                // colors still use 11 bits, and more than 131072 colors returns 0.
                unchecked
                {

                    // BPC
                    obuf = output;
                    int rs, xr;
                    UInt32 i;
                    r = g = b = 0;

                    // Set up buffer
                    i = 0;
                    rs = 0;
                    xr = 0;
                    c = *(UInt32*)(buffer + 1);
                    UInt32 colors = c;
                    buf = buffer + ((c * 3) + 5);
                    byte* pal = buffer + 5;
                    if (c <= 2048) // 2048 colors
                    {
                        shiftamt = 12;
                        shifter = 0x7FF;
                    }
                    else if (c <= 4096) // 4096 colors
                    {
                        shiftamt = 13;
                        shifter = 0xFFF;
                    }
                    else if (c <= 8192) // 8192 colors
                    {
                        shiftamt = 14;
                        shifter = 0x1FFF;
                    }
                    else if (c <= 16384) // 16384 colors
                    {
                        shiftamt = 15;
                        shifter = 0x3FFF;
                    }
                    else if (c <= 32768) // 32768 colors
                    {
                        shiftamt = 16;
                        shifter = 0x7FFF;
                    }
                    else if (c <= 65536) // 65536 colors
                    {
                        shiftamt = 17;
                        shifter = 0xFFFF;
                    }
                    else if (c <= 131072) // 131072 colors
                    {
                        shiftamt = 18;
                        shifter = 0x1FFFF;
                    }
                    else
                    {
                        return 0; // too many colors
                    }


                    while (p > 0)
                    {
                        // Load next 32 bits
                        value = *(UInt32*)(&buf[shift >> 3]);
                        value >>= (shift & 0x07);
                        // Low bit 0 means a palette index, low bits 11 mean a run, and low bits 01
                        // mean a back-reference.
                        if ((value & 0x00000001) == 0x00000000)
                        {
                            // INDEX
                            // 10 or more bits are left for palette
                            value >>= 1;
                            // In the largest tier, 17 index bits plus the flag make an 18-bit
                            // code, matching shiftamt.
                            sxs = (int)(value & shifter);
                            if ((UInt32)sxs >= colors)
                                return 0;
                            sxs *= 3;
                            r = pal[sxs++];
                            g = pal[sxs++];
                            b = pal[sxs++];
                            p--;
                            shift += shiftamt;
                            obuf[pl++] = r;
                            obuf[pl++] = g;
                            obuf[pl++] = b;
                            cp++;
                            i++;
                            if (cp == xs)
                            {
                                lp += scanline;
                                cp = pl = 0;
                                obuf = output + lp;
                            }

                        }
                        else
                        {
                            if ((value & 0x00000003) == 0x00000003)
                            {
                                // Run layout after the two flags: bits 2-5 hold the low nibble,
                                // bits 6-7 the long marker (both set), and bits 8-11 the high
                                // nibble. A short run is 6 bits, so the marker is really the first
                                // two bits of the next code; a run reads as short only when that
                                // code does not begin with 11. Counts run from 1 to 16 or from 1
                                // to 256.
                                value >>= 2;
                                if ((value & 0x00000030) == 0x00000030)
                                {
                                    // Long RLE
                                    c = (value & 0x0000000F) | ((value >> 2) & 0x000000F0);
                                    shift += 12;
                                }
                                else
                                {
                                    // Short RLE
                                    c = (value & 0x0000000F);
                                    shift += 6;
                                }
                                c++;
                                if (c > p)
                                {
                                    c = p; // clip it
                                }
                                p -= c;
                                i += c;
                                while (c > 0)
                                {
                                    obuf[pl++] = r;
                                    obuf[pl++] = g;
                                    obuf[pl++] = b;
                                    cp++;
                                    if (cp == xs)
                                    {
                                        lp += scanline;
                                        cp = pl = 0;
                                        obuf = output + lp;
                                    }
                                    c--;
                                }
                            }
                            else
                            {
                                // Backwards compare
                                value >>= 2;
                                p--;
                                // The bit after the flags selects an 8-bit distance field (11 bits
                                // in all, distances 1 to 256) or a 4-bit field (7 bits in all,
                                // distances 1 to 16).
                                if ((value & 0x00000001) == 0x00000001)
                                {
                                    UInt32 z = (value >> 1) & 0x000000FF;
                                    shift += 11;
                                    z++;
                                    if (z > i)
                                        return 0;
                                    sxs = (int)(i - z);
                                    // With xs=10, i=37 and field 2, z is 3, giving pixel 34, row
                                    // 3, column 4 and byte offset 3*scanline+12.
                                    rs = Math.DivRem(sxs, xs, out xr); // get remainder and value

                                    xr *= 3;
                                    sxs = scanline * rs + xr;
                                    r = output[sxs++];
                                    g = output[sxs++];
                                    b = output[sxs++];
                                    obuf[pl++] = r;
                                    obuf[pl++] = g;
                                    obuf[pl++] = b;
                                    cp++;
                                    i++;
                                    if (cp == xs)
                                    {
                                        lp += scanline;
                                        cp = pl = 0;
                                        obuf = output + lp;
                                    }
                                }
                                else
                                {
                                    // Short form: a 4-bit field, so the distance is 1 to 16 pixels
                                    // back.
                                    UInt32 z = (value >> 1) & 0x0000000F;
                                    shift += 7;
                                    z++;
                                    if (z > i)
                                        return 0;
                                    sxs = (int)(i - z);
                                    rs = Math.DivRem(sxs, xs, out xr); // get remainder and value

                                    xr *= 3;
                                    sxs = scanline * rs + xr;
                                    r = output[sxs++];
                                    g = output[sxs++];
                                    b = output[sxs++];
                                    obuf[pl++] = r;
                                    obuf[pl++] = g;
                                    obuf[pl++] = b;
                                    cp++;
                                    i++;
                                    if (cp == xs)
                                    {
                                        lp += scanline;
                                        cp = pl = 0;
                                        obuf = output + lp;
                                    }

                                }
                            }
                        }
                    }
                }
            }
            else if (*buffer == 255)
            {
                // RAW -- get over it
                int xws;
                // Raw input rows are packed at xs*3 bytes each with no padding, and each is copied
                // to an output row starting every scanline bytes.
                ulong* abuffer, asi;
                byte* c1, c2;
                int aa, aw;
                xws = (xs * 3);
                buf = buffer + 1;
                // Splits each row into whole 8-byte words and leftover bytes; for example, xs=5
                // gives 15 bytes, so aw=1 and aa=7.
                aw = Math.DivRem(xws, 8, out aa); // get quotient and remainder
                cp = 0;
                // The two branches differ only in whether a byte-by-byte tail copy runs after the
                // word copy.
                if (aa > 0)
                {
                    for (int y = 0; y < ys; y++)
                    {
                        abuffer = (ulong*)buf;
                        // cp is reused here as the byte offset of the current output row.
                        asi = (ulong*)(&output[cp]);
                        int x;
                        for (x = 0; x < aw; x++)
                        {
                            asi[x] = abuffer[x];
                        }
                        // x becomes the byte offset of the first leftover byte, which is then
                        // copied through byte views of the same row pointers.
                        x *= 8;
                        c1 = (byte*)abuffer;
                        c2 = (byte*)asi;
                        for (int j = 0; j < aa; j++)
                        {
                            c2[x] = c1[x];
                            x++;
                        }
                        buf += xws;
                        cp += scanline;
                    }
                }
                else
                {
                    for (int y = 0; y < ys; y++)
                    {
                        abuffer = (ulong*)buf;
                        asi = (ulong*)(output + cp);
                        for (int x = 0; x < aw; x++)
                        {
                            asi[x] = abuffer[x];
                        }
                        buf += xws;
                        cp += scanline;
                    }
                }
            }
            else
            {
                // Unknown, return error
                return 0;
            }
            // Reached only after the chosen decoder has written every pixel or the raw rows have
            // all been copied.
            return 1;
        }

    }
}
