/*
 * Starts the viewer as a single instance, reads name=value options into static fields, some of
 * which MainForm reads, and runs the main form in its own message loop. A named mutex in the
 * Global namespace, which spans all sessions, makes a second instance fail with an exception. That
 * error, like any other exception raised inside the try block, is shown in a message box. The
 * options are parsed before the form is created, so MainForm_Shown sees them.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;

namespace GarmeLor
{
    static class Program
    {
        /// <summary>
        /// Defaults that the listen_port and notify_port options replace.
        /// </summary>
        public static int notify_port = 52788;
        public static int listen_port = 52789;

        /// <summary>
        /// Display number from the fullscreen option, counted from 1. It is -1 by default and 0
        /// after a failed parse; both keep the window normal.
        /// </summary>
        public static int fullscreen = -1;
        public static bool keepaspectratio = true;

        public static string prog_path;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            bool createdNew;

            Mutex mutex = new Mutex(false, "Global\\presentationclientmutex", out createdNew);

            try
            {
                if (!createdNew)
                    throw new Exception("GarmeLor is already running");

                // Help is shown only when it is the first argument. Each argument is split at its
                // first '=', so a=b=c gives the value b=c. Arguments without '=' are skipped, and
                // names match in any letter case.
                if (args.Length > 0)
                {
                    if (args[0] == "/?" || args[0] == "-?" || args[0] == "?")
                    {
                        string usage = "Usage: GarmeLor.exe [listen_port=port1] [notify_port=port2] [fullscreen=display_number] [keepaspectratio=off]";
                        MessageBox.Show(usage, "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    foreach (string arg in args)
                    {
                        string[] a = arg.Split(new char[] { '=' }, 2);
                        if (a == null || a.Length < 2)
                            continue;

                        // A failed parse writes zero into its out argument, so a port is parsed
                        // into a local first and a bad value leaves the port as it was.
                        int port;
                        if (string.Compare(a[0], "listen_port", true) == 0)
                        {
                            if (!Int32.TryParse(a[1], out port))
                                MessageBox.Show("Invalid port: " + a[1]);
                            else
                                listen_port = port;
                        }
                        else if (string.Compare(a[0], "notify_port", true) == 0)
                        {
                            if (!Int32.TryParse(a[1], out port))
                                MessageBox.Show("Invalid port: " + a[1]);
                            else
                                notify_port = port;
                        }
                        else if (string.Compare(a[0], "fullscreen", true) == 0)
                        {
                            if (!Int32.TryParse(a[1], out fullscreen))
                                MessageBox.Show("Invalid display number: " + a[1]);
                        }
                        else if (string.Compare(a[0], "keepaspectratio", true) == 0)
                        {
                            if (string.Compare(a[1], "off", true) == 0)
                                keepaspectratio = false;
                        }
                    }
                }

                // Folder of the program with a trailing separator, so file names can be appended
                // directly.
                prog_path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + Path.DirectorySeparatorChar;

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (MainForm f = new MainForm())
                {
                    f.Show();
                    // Pumps messages until the form's window is destroyed, sleeping 1 ms between
                    // rounds; the using block then disposes the form.
                    while (f.Created)
                    {
                        Application.DoEvents();
                        Thread.Sleep(1);
                    }
                }

            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Error 1", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Closing the mutex lets a later instance start.
            mutex.Close();
        }
    }
}
