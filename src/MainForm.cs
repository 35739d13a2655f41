/*
 * Shows a stream of pictures in a window and sends the user's keyboard and mouse input back
 * through a PictureReceiver; PacketPtr is a separate helper for ring indices. MainForm_Shown may
 * first enter full screen, then creates and starts the receiver and the 20 ms timer. Until then,
 * handlers that need pr either test it for null or end in their catch block. Each timer tick asks
 * the receiver to update and keeps the picture size it reports, and the mouse handlers scale
 * pointer positions to that size. Full screen saves the window layout in the old_ fields, and
 * Ctrl+Shift+Enter restores it.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace GarmeLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Created in MainForm_Shown. Until then Paint, UpdatePicture and
        /// AspectRatio_CheckedChanged do nothing, and the mouse handlers send nothing.
        /// </summary>
        PictureReceiver pr;
        /// <summary>
        /// Picture size last reported by pr.UpdateBitmap. It stays zero until the first tick
        /// reports a size, so ActualSize_Click does nothing until then; it is also the target size
        /// of the mouse coordinate scaling.
        /// </summary>
        int width, height;

        public MainForm()
        {
            InitializeComponent();
            Array.Clear(sended_keys, 0, sended_keys.Length);
            Assembly a = Assembly.GetExecutingAssembly();
            // The title gets the first three parts of the assembly version, for example 1.2.3 for
            // version 1.2.3.4.
            Text += " " + a.GetName().Version.ToString(3);

            // Once MainForm_Shown starts it, this Windows Forms timer raises Tick on the UI thread
            // every 20 ms; MainForm_FormClosed stops it.
            tmr.Interval = 20;
            tmr.Tick += new EventHandler(tmr_Tick);
        }

        /// <summary>
        /// Reporting every key as an input key lets arrows, Tab and similar keys reach KeyDown
        /// instead of moving the focus, so they can be forwarded too.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            return true;
        }

        private void MainPicture_Paint(object sender, PaintEventArgs e)
        {
            try
            {
                if (pr == null)
                    return;
                pr.RefreshBitmap(e.Graphics);
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message, "Error 2", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Draws at once through a new Graphics for the picture instead of waiting for a paint.
        /// With the aspect ratio kept, bands are then invalidated for Paint to redraw. When pr.py
        /// is not zero, these are the rows above pr.py and the rows from pr.py + pr.pys to the
        /// bottom: for a client 600 high with py 50 and pys 500, that is rows 0 to 50 and 550 to
        /// 600. pr.px and pr.pxs do the same for columns.
        /// </summary>
        void UpdatePicture()
        {
            try
            {
                if (pr == null)
                    return;
                // The Graphics is disposed as soon as the draw returns.
                using (Graphics g = MainPicture.CreateGraphics())
                {
                    pr.RefreshBitmap(g);
                }

                if (pr.keepaspectratio)
                {
                    if (pr.py != 0)
                    {
                        MainPicture.Invalidate(new Rectangle(0, 0, MainPicture.ClientRectangle.Width, pr.py));
                        MainPicture.Invalidate(new Rectangle(0, pr.py + pr.pys, MainPicture.ClientRectangle.Width, MainPicture.ClientRectangle.Height - pr.py - pr.pys));

                    }

                    if (pr.px != 0)
                    {
                        MainPicture.Invalidate(new Rectangle(0, 0, pr.px, MainPicture.ClientRectangle.Height));
                        MainPicture.Invalidate(new Rectangle(pr.px + pr.pxs, 0, MainPicture.ClientRectangle.Width - pr.px - pr.pxs, MainPicture.ClientRectangle.Height));
                    }
                }
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message, "Error 3", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The picture is anchored on all four sides, so a form resize or a switch to full screen
        /// changes its size and redraws it at once.
        /// </summary>
        private void MainPicture_ClientSizeChanged(object sender, EventArgs e)
        {
            UpdatePicture();
        }

        Timer tmr = new Timer();

        void tmr_Tick(object sender, EventArgs e)
        {
            try
            {
                // Copies are passed by reference to UpdateBitmap, so a change it makes shows up
                // when they are compared with the saved size.
                int width2 = width;
                int height2 = height;

                // The cursor is hidden once it has stayed still for more than 200 ms while over
                // the picture. cursor_hide stops Cursor.Hide from running twice, because Hide and
                // Show calls are counted.
                if ((DateTime.Now - cursor_time).TotalMilliseconds > 200.0
                    && can_hide_cursor 
                    && cursor_hide == false)
                { 
                    cursor_hide = true; 
                    Cursor.Hide(); 
                }

                pr.UpdateBitmap(ref width2, ref height2);
                if (width2 != width || height2 != height)
                {
                    width = width2;
                    height = height2;
                    // The label changes only when the size does, and reads for example 1024x768.
                    CurrentSize.Text = string.Format("{0}x{1}", width, height);
                }
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message, "Error 4", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // The designer wires no wheel event, so it is subscribed here. The form's own wheel
            // events go to the same handler, which filters them.
            MainPicture.MouseWheel += new MouseEventHandler(MainPicture_MouseWheel); 
            MouseWheel += new MouseEventHandler(MainPicture_MouseWheel); 
            MainPicture.Focus();
        }

        private FormBorderStyle old_style;
        private Rectangle old_pic_bounds, old_form_bounds;
        private FormWindowState old_state;

        /// <summary>
        /// Enters full screen on the given screen rectangle. The window state, border style and
        /// both bounds are saved first, for the restore in MainForm_KeyDown. The window is set to
        /// Normal before Bounds changes, so the new bounds also apply to a maximized window. The
        /// border is removed, the window stays on top and the bottom controls are hidden.
        /// </summary>
        void ShowFullScreen(Rectangle rect)
        {
            old_state = WindowState;
            WindowState = FormWindowState.Normal;
            SuspendLayout();
            old_style = FormBorderStyle;
            old_pic_bounds = MainPicture.Bounds;
            old_form_bounds = Bounds;
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            CurrentSize.Visible = false;
            ActualSize.Visible = false;
            FullScreen.Visible = false;
            AspectRatio.Visible = false;
            Bounds = rect;
            MainPicture.Location = new Point(0, 0);
            // Without a border, the form's Size equals its client area, so the picture covers the
            // whole form.
            MainPicture.Size = new Size(this.Size.Width, this.Size.Height);
            ResumeLayout();
            MainPicture.Focus();
        }

        /// <summary>
        /// Handles a display menu item, whose Tag holds the chosen screen's bounds as set in
        /// FullScreen_Click.
        /// </summary>
        void ShowFullScreen_Click(object sender, EventArgs e)
        {
            try
            {
                ToolStripMenuItem menu = sender as ToolStripMenuItem;
                if (sender == null)
                    return;
                ShowFullScreen((Rectangle)menu.Tag);
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message, "Error 5", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Display menu from the latest full-screen click; it is disposed on the next click and
        /// when the form closes.
        /// </summary>
        ContextMenuStrip menus;

        private void FullScreen_Click(object sender, EventArgs e)
        {
            try
            {
                // With one display the primary screen is used directly. Otherwise a menu lets the
                // user choose a display, and each item carries that screen's bounds in Tag. The
                // menu of an earlier click is released before a new one is made.
                if (Screen.AllScreens.Length < 2) 
                    ShowFullScreen(Screen.PrimaryScreen.Bounds);
                else
                {
                    if (menus != null)
                        menus.Dispose();
                    menus = new ContextMenuStrip();
                    for (int i = 0; i < Screen.AllScreens.Length; i++)
                    {
                        // Items are numbered from 1 in Screen.AllScreens order, the same order in
                        // which MainForm_Shown counts the fullscreen option.
                        ToolStripMenuItem menu = new ToolStripMenuItem("Display " + (i + 1).ToString() + (Screen.AllScreens[i].Primary ? " (Primary)" : ""), null, new EventHandler(ShowFullScreen_Click));
                        menu.Tag = Screen.AllScreens[i].Bounds;
                        menus.Items.Add(menu);
                    }
                    // The menu opens at the top left of the Full screen label.
                    menus.Show(FullScreen, new Point(0, 0));
                }
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message, "Error 6", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Resizes the form so the picture matches the last reported size pixel for pixel. The form
        /// grows by the difference between that size and the picture's, and the four-side anchoring
        /// stretches the picture by the same amount. For a size of 1024x768 and a 668x450 picture,
        /// the form grows by 356x318.
        /// </summary>
        void ActualSize_Click(object sender, EventArgs e)
        {
            try
            {
                if (width == 0 || height == 0)
                    return;
                int formw = width - MainPicture.Size.Width;
                int formh = height - MainPicture.Size.Height;
                SuspendLayout();
                Size = new Size(this.Size.Width + formw, this.Size.Height + formh);
                ResumeLayout();
                MainPicture.Focus();
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message, "Error 7", MessageBoxButtons.OK, MessageBoxIcon.Error); 
            }
        }

        /// <summary>
        /// Ctrl+Shift+Enter toggles full screen. While the Full screen link is visible the window
        /// is not in full screen, and the key takes the same path as a click. Otherwise the saved
        /// style, bounds and state are restored and the hidden controls are shown again. Any other
        /// key is forwarded as a press only while the pointer is over the picture.
        /// </summary>
        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (FullScreen.Visible)
                {
                    if (e.KeyCode == Keys.Enter && e.Control && e.Shift)
                    {
                        // Null arguments still take the display menu path when there are several
                        // displays.
                        FullScreen_Click(null, null);
                        e.Handled = true;
                        return;
                    }
                }
                else
                {
                    if (e.KeyCode == Keys.Enter && e.Control && e.Shift)
                    {
                        // Normal is set first so the saved bounds take effect, and the saved
                        // state, such as Maximized, is restored last.
                        WindowState = FormWindowState.Normal;
                        SuspendLayout();
                        FormBorderStyle = old_style;
                        TopMost = false;
                        Bounds = old_form_bounds;
                        MainPicture.Bounds = old_pic_bounds;
                        CurrentSize.Visible = true;
                        ActualSize.Visible = true;
                        FullScreen.Visible = true;
                        AspectRatio.Visible = true;
                        ResumeLayout();
                        WindowState = old_state;
                        MainPicture.Focus();
                        e.Handled = true;
                        return;
                    }
                }

                if (can_hide_cursor)
                {
                    // Counts forwarded presses for each key value, so KeyUp sends a release only
                    // for a key whose press was sent. A key pressed while the pointer was outside
                    // the picture is not released remotely. The cast keeps the index within the
                    // array.
                    sended_keys[(ushort)e.KeyValue]++;
                    pr.SendKeys(e.KeyValue, true);
                    e.Handled = true;
                }

            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message, "Error 8", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void MainForm_KeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                // The release of the combination is marked handled and sends nothing, like its
                // press, which was not forwarded.
                if (e.KeyCode == Keys.Enter && e.Control && e.Shift)
                {
                    e.Handled = true;
                }
                else if (sended_keys[(ushort)e.KeyValue] > 0)
                {
                    sended_keys[(ushort)e.KeyValue]--;
                    pr.SendKeys(e.KeyValue, false);
                    e.Handled = true;
                }
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message, "Error 9", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The timer stops before the receiver, so no tick reaches a receiver that has been
            // stopped.
            tmr.Stop();
            
            if (pr != null)
                pr.Stop();

            // The display menu is not one of the form's controls, so it is released here.
            if (menus != null)
                menus.Dispose();
        }

        private void MainPicture_Click(object sender, EventArgs e)
        {
            // A click gives the picture the focus, so keys reach its KeyDown handler.
            if (!MainPicture.Focused)
                MainPicture.Focus();
        }

        private void MainForm_Activated(object sender, EventArgs e)
        {
            MainPicture.Focus();
        }

        /// <summary>
        /// One press counter for each ushort key value, so every value the cast in the key handlers
        /// can produce has an entry.
        /// </summary>
        private ushort[] sended_keys = new ushort[65536];

        /// <summary>
        /// Last pointer position seen by MouseMove. The value -1 means none, so the first move
        /// after entering or leaving the picture always counts.
        /// </summary>
        int OldX = -1, OldY = -1;

        /// <summary>
        /// Maps the pointer to picture coordinates before sending. pr.px and pr.py are subtracted,
        /// the results are clamped to 0..pr.pxs and 0..pr.pys, and each is scaled to width or
        /// height where the two differ. For pr.px 100, pr.pxs 400 and width 800, an e.X of 300
        /// gives 200, then 400. MouseUp, MouseMove and MouseWheel repeat these steps.
        /// </summary>
        private void MainPicture_MouseDown(object sender, MouseEventArgs e)
        {
            try
            {
                if (pr == null)
                    return;

                int x = e.X - pr.px;
                if (x < 0) x = 0;
                if (x > pr.pxs) x = pr.pxs;

                int y = e.Y - pr.py;
                if (y < 0) y = 0;
                if (y > pr.pys) y = pr.pys;

                // Multiplying before dividing keeps integer precision: 200 * 800 / 400 is 400,
                // while 200 / 400 alone would round down to 0.
                if (pr.pxs != width)
                    x = x * width / pr.pxs;
                if (pr.pys != height)
                    y = y * height / pr.pys;

                pr.SendMouseButton(e.Button, x, y, true);
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message, "Error 10", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void MainPicture_MouseUp(object sender, MouseEventArgs e)
        {
            try
            {
                if (pr == null)
                    return;

                int x = e.X - pr.px;
                if (x < 0) x = 0;
                if (x > pr.pxs) x = pr.pxs;

                int y = e.Y - pr.py;
                if (y < 0) y = 0;
                if (y > pr.pys) y = pr.pys;

                if (pr.pxs != width)
                    x = x * width / pr.pxs;
                if (pr.pys != height)
                    y = y * height / pr.pys;

                pr.SendMouseButton(e.Button, x, y, false);
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message, "Error 11", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Time of the last real pointer move, which the timer checks before hiding the cursor.
        /// can_hide_cursor is true only between MouseEnter and MouseLeave, and cursor_hide records
        /// that the timer has hidden the cursor.
        /// </summary>
        DateTime cursor_time = DateTime.MinValue;
        bool can_hide_cursor, cursor_hide;

        private void MainPicture_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // Repeated events at the same position are ignored, so they neither keep the
                // cursor visible nor send duplicate moves.
                if (e.X == OldX && e.Y == OldY)
                    return;
                OldX = e.X;
                OldY = e.Y;

                cursor_time = DateTime.Now;
                if (cursor_hide)
                {
                    cursor_hide = false;
                    Cursor.Show();
                }

                if (pr == null)
                    return;

                int x = e.X - pr.px;
                if (x < 0) x = 0;
                if (x > pr.pxs) x = pr.pxs;

                int y = e.Y - pr.py;
                if (y < 0) y = 0;
                if (y > pr.pys) y = pr.pys;

                if (pr.pxs != width)
                    x = x * width / pr.pxs;
                if (pr.pys != height)
                    y = y * height / pr.pys;

                // A move is sent as a button event with no button and no press.
                pr.SendMouseButton(MouseButtons.None, x, y, false);
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message, "Error 12", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void MainPicture_MouseWheel(object sender, MouseEventArgs e)
        {
            try
            {
                // Wheel events are forwarded only while the pointer is over the picture, because
                // the form also routes its own wheel events here. While the picture has the focus
                // it gets each notch itself, and the form's event is the same notch again.
                if (!can_hide_cursor || (sender != MainPicture && MainPicture.Focused))
                    return;

                if (pr == null)
                    return;

                int x = e.X - pr.px;
                if (x < 0) x = 0;
                if (x > pr.pxs) x = pr.pxs;

                int y = e.Y - pr.py;
                if (y < 0) y = 0;
                if (y > pr.pys) y = pr.pys;

                if (pr.pxs != width)
                    x = x * width / pr.pxs;
                if (pr.pys != height)
                    y = y * height / pr.pys;

                pr.SendMouseWheel(e.Delta, x, y);
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message, "Error 13", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Entering the picture allows cursor hiding and the forwarding of keys and wheel events.
        /// </summary>
        private void MainPicture_MouseEnter(object sender, EventArgs e)
        {
            OldX = -1;
            OldY = -1;
            can_hide_cursor = true;
        }

        /// <summary>
        /// Leaving the picture stops both, and shows the cursor again if the timer had hidden it.
        /// </summary>
        private void MainPicture_MouseLeave(object sender, EventArgs e)
        {
            OldX = -1;
            OldY = -1;
            can_hide_cursor = false;

            if (cursor_hide)
            {
                cursor_hide = false;
                Cursor.Show();
            }
        }

        /// <summary>
        /// Runs when the form is first shown. Program.fullscreen counts displays from 1, and a
        /// number above the display count is clamped to the last display. 0 or -1 keeps the window
        /// normal, and with one display any positive value uses the primary screen. The receiver
        /// and timer start after the window has its final bounds.
        /// </summary>
        private void MainForm_Shown(object sender, EventArgs e)
        {
            if (Program.fullscreen > 0)
            {
                if (Screen.AllScreens.Length < 2)
                    ShowFullScreen(Screen.PrimaryScreen.Bounds);
                else
                {
                    if (Program.fullscreen > Screen.AllScreens.Length)
                        Program.fullscreen = Screen.AllScreens.Length;
                    ShowFullScreen(Screen.AllScreens[Program.fullscreen - 1].Bounds);
                    Program.fullscreen = 0;
                }
            }

            pr = new PictureReceiver(MainPicture);
            pr.Start();
            tmr.Start();

            // With the option off, this unchecks the box and raises CheckedChanged, which passes
            // the value to the receiver now that pr exists. With the option on, the box is already
            // checked and no event runs.
            AspectRatio.Checked = Program.keepaspectratio;
        }

        private void AspectRatio_CheckedChanged(object sender, EventArgs e)
        {
            if (pr != null)
            {
                pr.keepaspectratio = AspectRatio.Checked;
                UpdatePicture();
            }
        }
    }

    /// <summary>
    /// Indices for a ring of packet slots. The writer and reader each wrap at packet_length. Their
    /// counts of completed laps tell a full ring apart from an empty one.
    /// </summary>
    class PacketPtr
    {
        public volatile int recv_packet_ptr, copy_packet_ptr, recv_packet_laps, copy_packet_laps;
        public int packet_length;

        /// <summary>
        /// Advances the write index. At packet_length it wraps to 0 and the writer's lap count goes
        /// up, which CanWritePacket uses to measure the fill.
        /// </summary>
        public void WriteNextPacket()
        {
            recv_packet_ptr++;
            if (recv_packet_ptr == packet_length)
            {
                recv_packet_ptr = 0;
                recv_packet_laps++;
            }
        }

        /// <summary>
        /// Advances the read index the same way, counting the reader's laps.
        /// </summary>
        public void ReadNextPacket()
        {
            copy_packet_ptr++;
            if (copy_packet_ptr == packet_length)
            {
                copy_packet_ptr = 0;
                copy_packet_laps++;
            }
        }

        public bool CanReadPacket()
        {
            return recv_packet_ptr != copy_packet_ptr;
        }

        /// <summary>
        /// For packet_length 4, a writer at 1 on lap 1 and a reader at 2 on lap 0 give a fill of 1
        /// * 4 + 1 - 2 = 3. That is not below 3, so the writer must wait.
        /// </summary>
        public bool CanWritePacket()
        {
            // The writer may fill all but one slot, counted across laps, since a full ring would
            // make the two indices equal, which CanReadPacket takes for an empty one.
            return (recv_packet_laps - copy_packet_laps) * packet_length + recv_packet_ptr - copy_packet_ptr < packet_length - 1;
        }
    }
}
