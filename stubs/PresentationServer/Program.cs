// A stand-in for the presentation server, which this machine lacks. It connects to GarmeLor,
// sends it the picture files it is given, encoded in one of PictureCompressor's formats with only
// their plainest codes, and prints every input event that GarmeLor sends back.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PresentationServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            string host = "127.0.0.1", format = "raw";
            int port = 52789, notify_port = 52788;
            List<string> files = new List<string>();
            foreach (string arg in args)
            {
                string[] a = arg.Split(new char[] { '=' }, 2);
                if (a.Length < 2)
                    files.Add(arg);
                else if (a[0] == "host")
                    host = a[1];
                else if (a[0] == "port")
                    port = int.Parse(a[1]);
                else if (a[0] == "notify_port")
                    notify_port = int.Parse(a[1]);
                else if (a[0] == "format")
                    format = a[1];
                else
                    files.Add(arg);
            }
            if (files.Count == 0 || Array.IndexOf(new string[] { "raw", "palette", "fpc", "bpc" }, format) < 0)
            {
                Console.Error.WriteLine("Usage: PresentationServer.exe [host=127.0.0.1] [port=52789] [notify_port=52788] [format=raw|palette|fpc|bpc] picture1.png [picture2.png ...]");
                return 2;
            }

            UdpClient input = new UdpClient(new IPEndPoint(IPAddress.Any, notify_port));
            Thread printer = new Thread(() => PrintInput(input));
            printer.IsBackground = true;
            printer.Start();

            using (TcpClient client = new TcpClient(host, port))
            {
                NetworkStream stream = client.GetStream();
                BinaryWriter w = new BinaryWriter(stream);
                for (int i = 0; i < files.Count; i++)
                {
                    if (i > 0)
                        Thread.Sleep(1000);
                    using (Bitmap bitmap = new Bitmap(files[i]))
                    {
                        byte[] picture = Encode(bitmap, format);
                        if (picture == null)
                        {
                            Console.WriteLine("{0}: too many colours for {1}", files[i], format);
                            continue;
                        }
                        w.Write(picture.Length);
                        w.Write(bitmap.Width);
                        w.Write(bitmap.Height);
                        w.Write(picture);
                        w.Flush();
                        Console.WriteLine("sent {0} ({1}x{2}, {3}, {4} bytes)", files[i], bitmap.Width, bitmap.Height, format, picture.Length);
                    }
                }

                // GarmeLor never sends on this connection, so a read ends only when it closes.
                while (stream.Read(new byte[1], 0, 1) > 0)
                {
                }
            }
            return 0;
        }

        static void PrintInput(UdpClient input)
        {
            IPEndPoint from = null;
            while (true)
            {
                BinaryReader r = new BinaryReader(new MemoryStream(input.Receive(ref from)));
                byte kind = r.ReadByte();
                if (kind == 1)
                    Console.WriteLine("key {0} {1}", r.ReadInt32(), r.ReadBoolean() ? "down" : "up");
                else if (kind == 2)
                    Console.WriteLine("mouse {0} {1} {2} {3}", (MouseButtons)r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadBoolean() ? "down" : "up");
                else if (kind == 3)
                    Console.WriteLine("wheel {0} {1} {2}", r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
                Console.Out.Flush();
            }
        }

        /// <summary>
        /// Encodes the pixels, each 3 bytes in a Format24bppRgb bitmap's memory order, or returns
        /// null when the picture has more colours than the format holds.
        /// </summary>
        static byte[] Encode(Bitmap bitmap, string format)
        {
            int xs = bitmap.Width, ys = bitmap.Height;
            BitmapData bd = bitmap.LockBits(new Rectangle(0, 0, xs, ys), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            byte[] rows = new byte[bd.Stride * ys];
            Marshal.Copy(bd.Scan0, rows, 0, rows.Length);
            bitmap.UnlockBits(bd);
            int[] pixels = new int[xs * ys];
            for (int y = 0; y < ys; y++)
                for (int x = 0; x < xs; x++)
                {
                    int o = y * bd.Stride + x * 3;
                    pixels[y * xs + x] = rows[o] << 16 | rows[o + 1] << 8 | rows[o + 2];
                }

            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            if (format == "raw")
            {
                w.Write((byte)255);
                for (int y = 0; y < ys; y++)
                    w.Write(rows, y * bd.Stride, xs * 3);
                return ms.ToArray();
            }

            BitWriter bits = new BitWriter();
            if (format == "fpc")
            {
                // A literal colour is a 0 bit and 24 bits whose highest byte is the first in memory.
                w.Write((byte)1);
                foreach (int c in pixels)
                    bits.Write((uint)c << 1, 25);
            }
            else
            {
                // An index is a 0 bit and the index, in 1 to 10 bits for palette and 11 to 17 for
                // bpc, the fewest that the count of colours allows.
                Dictionary<int, int> palette = new Dictionary<int, int>();
                foreach (int c in pixels)
                    if (!palette.ContainsKey(c))
                        palette.Add(c, palette.Count);
                int max = format == "palette" ? 1024 : 131072;
                if (palette.Count > max)
                    return null;
                int width = format == "palette" ? 1 : 11;
                while ((1 << width) < palette.Count)
                    width++;

                w.Write((byte)(format == "palette" ? 0 : 2));
                w.Write(palette.Count);
                foreach (int c in palette.Keys)
                {
                    w.Write((byte)(c >> 16));
                    w.Write((byte)(c >> 8));
                    w.Write((byte)c);
                }
                foreach (int c in pixels)
                    bits.Write((uint)palette[c] << 1, width + 1);
            }
            w.Write(bits.ToArray());
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Packs codes from the lowest bit of each byte upwards, as Decompress reads them.
    /// </summary>
    class BitWriter
    {
        List<byte> bytes = new List<byte>();
        int used;

        public void Write(uint code, int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (used % 8 == 0)
                    bytes.Add(0);
                if ((code >> i & 1) != 0)
                    bytes[bytes.Count - 1] |= (byte)(1 << used % 8);
                used++;
            }
        }

        public byte[] ToArray()
        {
            return bytes.ToArray();
        }
    }
}
