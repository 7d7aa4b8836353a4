/*
 * Runs the main window on a dedicated STA thread and returns 1 if starting it throws, otherwise 0.
 * It also provides shared helpers that read embedded resources as bytes or images and the
 * executable's icon.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace BellaBex
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            int rc = 0;
            // The UI runs on a new thread explicitly set to STA, as WinForms requires. Main joins
            // that thread and returns the rc it set.
            Thread thread = new Thread(() =>
            {
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // Routes exceptions from UI event handlers to WinForms' own thread-exception
                    // handling, so they do not end Application.Run.
                    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

                    Application.Run(new MainForm());
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "Elnebex could not start: " + ex.Message,
                        "Elnebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    rc = 1;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return rc;
        }

        internal static Icon AppIcon
        {
            get
            {
                // Extracted from the executable file on first use and cached. A failure leaves it
                // null, so the next access tries again.
                if (_icon == null)
                    try { _icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); }
                    catch { }
                return _icon;
            }
        }

        private static Icon _icon;

        internal static byte[] ReadResource(string name)
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    if (s == null)
                        return null;
                    byte[] b = new byte[s.Length];
                    int off = 0;
                    // Loops because Stream.Read may return fewer bytes than requested. If Read
                    // returns 0 early, the rest of the buffer stays zero.
                    while (off < b.Length)
                    {
                        int n = s.Read(b, off, b.Length - off);
                        if (n <= 0)
                            break;
                        off += n;
                    }
                    return b;
                }
            }
            catch { return null; }
        }

        internal static Image LoadResourceImage(string name)
        {
            byte[] b = ReadResource(name);
            if (b == null)
                return null;
            try
            {
                // Copies into a new Bitmap because an image from Image.FromStream needs its stream
                // to stay open, and both the stream and the source image are disposed here.
                using (MemoryStream ms = new MemoryStream(b))
                using (Image img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
            catch { return null; }
        }
    }
}
