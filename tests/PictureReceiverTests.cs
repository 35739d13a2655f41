using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The receivers share Program's ports and one display, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarmeLor.Tests
{
    public class PictureReceiverTests
    {
        static int FreePort()
        {
            // Port 0 lets the system pick a free port. It is released so the receiver can bind it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Sends a raw picture whose pixels are given one colour each, row by row.
        /// </summary>
        static void SendPicture(BinaryWriter w, int xs, int ys, params Color[] pixels)
        {
            // The length counts the type byte plus three bytes per pixel. For example, 100x50
            // gives 1 + 15000.
            w.Write(1 + pixels.Length * 3);
            w.Write(xs);
            w.Write(ys);
            w.Write((byte)255);
            foreach (Color c in pixels)
                w.Write(new byte[] { c.B, c.G, c.R });
            w.Flush();
        }

        static void WaitFor(Func<bool> done)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done())
            {
                // Fails the test after 10 s. DoEvents lets the form's handlers run on this thread
                // meanwhile.
                Assert.True(sw.ElapsedMilliseconds < 10000, "timed out");
                Application.DoEvents();
            }
        }

        static byte[] Receive(UdpClient udp)
        {
            IPEndPoint from = null;
            return udp.Receive(ref from);
        }

        /// <summary>
        /// Skips type-2 datagrams whose last byte is 0, which are button releases or pointer moves.
        /// A real release is skipped too, so use this only where none is expected.
        /// </summary>
        static byte[] NextButMoves(UdpClient udp)
        {
            byte[] datagram;
            do
                datagram = Receive(udp);
            while (datagram[0] == 2 && datagram[datagram.Length - 1] == 0);
            return datagram;
        }

        static void Invoke(Control control, string method, object argument)
        {
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { argument });
        }

        /// <summary>
        /// Connects as the presentation server once the receiver listens.
        /// </summary>
        static TcpClient Connect()
        {
            TcpClient server = null;
            WaitFor(() =>
            {
                try
                {
                    // This throws until the receiver listens, so WaitFor retries it.
                    server = new TcpClient("127.0.0.1", Program.listen_port);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
            return server;
        }

        [Fact]
        public void MainFormShowsAPictureAndSendsClicksInPictureCoordinates()
        {
            Program.listen_port = FreePort();
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (MainForm f = new MainForm())
            {
                // A missing datagram then fails the test instead of hanging it.
                udp.Client.ReceiveTimeout = 10000;
                Program.notify_port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
                f.Show();
                Control view = f.Controls.Find("MainPicture", true)[0];
                // A 100x50 picture in 400x300 scales to 400x200, offset by (300 - 200) / 2 = 50.
                view.Size = new Size(400, 300);
                using (TcpClient server = Connect())
                {
                    Color[] pixels = new Color[100 * 50];
                    for (int i = 0; i < pixels.Length; i++)
                        pixels[i] = Color.Teal;
                    SendPicture(new BinaryWriter(server.GetStream()), 100, 50, pixels);
                    WaitFor(() => f.Controls.Find("CurrentSize", true)[0].Text == "100x50");

                    // A notch of the wheel over the focused picture reaches the form too, but is sent
                    // once: the next datagram after it, moves of the pointer aside, is the click.
                    view.Focus();
                    Invoke(view, "OnMouseEnter", EventArgs.Empty);
                    // 0x020A is WM_MOUSEWHEEL. The high word of wParam is a delta of 120, one
                    // notch. lParam packs x 200 in the low word and y 150 in the high word.
                    Invoke(view, "WndProc", Message.Create(view.Handle, 0x020A, (IntPtr)(120 << 16), (IntPtr)(150 << 16 | 200)));

                    // The picture is drawn 400x200 at (0, 50), so (200, 150) is its (50, 25). Moves
                    // of the pointer over the window may come first, as releases of no button.
                    Invoke(view, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 200, 150, 0));
                    Assert.Equal(3, NextButMoves(udp)[0]);
                    // Type 2, buttons as a little-endian int (0x00100000 is MouseButtons.Left),
                    // then x 50 and y 25 as ints, then 1 for pressed.
                    Assert.Equal(new byte[] { 2, 0, 0, 0x10, 0, 50, 0, 0, 0, 25, 0, 0, 0, 1 }, NextButMoves(udp));
                }
                f.Close();
            }
        }

        [Fact]
        public void DrawsThePictureScaledAfterDroppingARefusedOne()
        {
            Program.listen_port = FreePort();
            ViewWindow view = new ViewWindow();
            view.Size = new Size(40, 20);
            PictureReceiver pr = new PictureReceiver(view);
            pr.Start();
            try
            {
                using (TcpClient server = Connect())
                {
                    BinaryWriter w = new BinaryWriter(server.GetStream());
                    SendPicture(w, 1, 1, Color.Teal);
                    int width = 0, height = 0;
                    WaitFor(() => { pr.UpdateBitmap(ref width, ref height); return width == 1; });

                    // A 3x3 picture of an unknown type is dropped without its size. The next one is a
                    // 4x4 picture in four quadrants of red, lime, blue and yellow.
                    w.Write(1);
                    w.Write(3);
                    w.Write(3);
                    w.Write((byte)7);
                    Color[] quadrants = { Color.Red, Color.Lime, Color.Blue, Color.Yellow };
                    Color[] pixels = new Color[16];
                    for (int i = 0; i < pixels.Length; i++)
                        pixels[i] = quadrants[i / 8 * 2 + i % 4 / 2];
                    SendPicture(w, 4, 4, pixels);
                    WaitFor(() => { pr.UpdateBitmap(ref width, ref height); Assert.NotEqual(3, width); return width == 4; });
                    Assert.Equal(4, height);
                }

                using (Bitmap b = new Bitmap(40, 20))
                using (Graphics g = Graphics.FromImage(b))
                {
                    pr.RefreshBitmap(g);
                    // The 4x4 picture kept square in 40x20 becomes 20x20, centred at x 10. The bar
                    // at (5, 10) is never drawn and stays transparent 0.
                    Assert.Equal(new int[] { 10, 0, 20, 20 }, new int[] { pr.px, pr.py, pr.pxs, pr.pys });
                    Assert.Equal(new int[] { 0, Color.Red.ToArgb(), Color.Lime.ToArgb(), Color.Blue.ToArgb(), Color.Yellow.ToArgb() },
                        new int[] { b.GetPixel(5, 10).ToArgb(), b.GetPixel(15, 5).ToArgb(), b.GetPixel(25, 5).ToArgb(), b.GetPixel(15, 15).ToArgb(), b.GetPixel(25, 15).ToArgb() });

                    // Stretched to 40x20, each quadrant becomes 20x10.
                    pr.keepaspectratio = false;
                    pr.RefreshBitmap(g);
                    Assert.Equal(new int[] { 0, 0, 40, 20 }, new int[] { pr.px, pr.py, pr.pxs, pr.pys });
                    Assert.Equal(new int[] { Color.Red.ToArgb(), Color.Lime.ToArgb(), Color.Blue.ToArgb(), Color.Yellow.ToArgb() },
                        new int[] { b.GetPixel(10, 5).ToArgb(), b.GetPixel(30, 5).ToArgb(), b.GetPixel(10, 15).ToArgb(), b.GetPixel(30, 15).ToArgb() });
                }
            }
            finally
            {
                // Stopping in finally frees the port even when an assertion fails.
                pr.Stop();
            }
        }

        [Fact]
        public void SendsInputToTheConnectedServerOnly()
        {
            Program.listen_port = FreePort();
            PictureReceiver pr = new PictureReceiver(new ViewWindow());
            pr.Start();
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                udp.Client.ReceiveTimeout = 10000;
                Program.notify_port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
                try
                {
                    // Before a server connects there is nowhere to send, so this key is lost.
                    pr.SendKeys(66, true);
                    using (TcpClient server = Connect())
                    {
                        SendPicture(new BinaryWriter(server.GetStream()), 1, 1, Color.Teal);
                        int width = 0, height = 0;
                        WaitFor(() => { pr.UpdateBitmap(ref width, ref height); return width == 1; });

                        pr.SendKeys(65, true);
                        pr.SendMouseButton(MouseButtons.Right, 3, 4, false);
                        pr.SendMouseWheel(-120, 5, 6);
                        // Type 1, then the key as an int, then 1 for down. Key 66 never arrives,
                        // so this is the first datagram.
                        Assert.Equal(new byte[] { 1, 65, 0, 0, 0, 1 }, Receive(udp));
                        // 0x00200000 is MouseButtons.Right, and the last byte 0 marks the release.
                        Assert.Equal(new byte[] { 2, 0, 0, 0x20, 0, 3, 0, 0, 0, 4, 0, 0, 0, 0 }, Receive(udp));
                        // Type 3, then the delta -120 as little-endian 0xFFFFFF88, then x 5 and y
                        // 6.
                        Assert.Equal(new byte[] { 3, 0x88, 0xFF, 0xFF, 0xFF, 5, 0, 0, 0, 6, 0, 0, 0 }, Receive(udp));
                    }
                }
                finally
                {
                    pr.Stop();
                }
            }
        }
    }
}
