/*
 * Starts the program in one of three modes, chosen from the command line and the registry: a
 * silent install that copies the running exe into a folder and exits, a graphical installer form,
 * or the main window. Both install routes go through PerformInstall. It copies the exe, records
 * the copy's full path under a current-user registry key, and writes two shortcuts that start the
 * copy with --run. IsInstalledLocation later compares that recorded path with the running exe to
 * decide whether the installer is needed. Libraries, images, the icon and the native WebView2
 * loader come from manifest resources embedded in this assembly. The assembly resolver must be
 * attached before any code needing an embedded library is compiled, and the native loader must be
 * extracted and put on the DLL search path before the main form is created.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Drawing;
using System.Net;
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace BellaBex

{
    static class Program
    {
        /// <summary>
        /// Adds a folder to the search path Windows uses for native DLL loads; EnsureWebView2Loader
        /// points it at the temp folder that holds the extracted loader.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetDllDirectory(string lpPathName);

    // Extra DLLs are embedded inside this exe and loaded on demand from memory, once each.
    static readonly Dictionary<string, Assembly> _embedded = new Dictionary<string, Assembly>();
    /// <summary>
    /// Handler for AppDomain.AssemblyResolve, which is raised only after normal probing fails. It
    /// maps the requested simple name to the resource "BellaBex.Lib." + name + ".dll", so a request
    /// for "Microsoft.Web.WebView2.Core, Version=…" looks for
    /// "BellaBex.Lib.Microsoft.Web.WebView2.Core.dll". Any failure returns null, so the runtime
    /// reports its usual load error.
    /// </summary>
    static Assembly ResolveEmbeddedAssembly(object sender, ResolveEventArgs e)
    {
        // The lock serialises concurrent resolve requests, so a second request for the same name
        // waits and then finds the first request's result in the cache instead of loading the
        // bytes again.
        lock (_embedded)
        try
        {
            string name;
            // Only the simple name is kept, so a request for any version or culture gets the same
            // embedded file; a malformed name returns null.
            try { name = new AssemblyName(e.Name).Name + ".dll"; }
            catch (Exception) { return null; }
            Assembly loaded;
            // Returning the cached Assembly matters because each Assembly.Load(byte[]) call
            // creates a new, distinct assembly whose types would not match those already in use.
            if (_embedded.TryGetValue(name, out loaded)) return loaded;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("BellaBex.Lib." + name))
            {
                // No resource has this name, for example for framework or satellite assemblies;
                // null lets other handlers or the default failure take over.
                if (s == null) return null;
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    // Loaded from memory, so the assembly has no file location; it is stored and
                    // returned in one step.
                    return _embedded[name] = Assembly.Load(ms.ToArray());
                }
            }
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// WinForms dialogs such as FolderBrowserDialog and the COM shell object used for shortcuts
    /// need a single-threaded apartment.
    /// </summary>
    [STAThread]
        static void Main(string[] args)
        {
          // resolver is attached at the very top so even the installer form can
          // load libraries that are embedded resources.
          AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedAssembly;
            // ---------- command-line protocol ----------
            //   (no args)            -> normal app (install first if not installed)
            //   --run                -> start the app even outside the installed location
            //   --install-to DIR     -> install silently into DIR (then exit)
            //   --no-launch          -> with --install-to: do not start the app afterwards
            string installDir = null;
            bool runRequested = false;
            bool noLaunch = false;
            // Arguments are scanned left to right and unknown ones are skipped. --install-to
            // consumes the next argument and is ignored when it comes last; if it is repeated, the
            // last value wins. Example: "--install-to D:\Apps --no-launch" gives installDir =
            // "D:\Apps" and noLaunch = true.
            for (int ai = 0; ai < args.Length; ai++)
            {
                string a = args[ai];
                if (a == "--run") runRequested = true;
                else if (a == "--no-launch") noLaunch = true;
                else if (a == "--install-to" && ai + 1 < args.Length) installDir = args[++ai];
            }

            // Both calls must come before any window is created; SetCompatibleTextRenderingDefault
            // throws once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Silent install path: called with --install-to <dir> (and optionally
            // --no-launch); we copy ourselves, write shortcuts, print any error, exit.
            if (installDir != null)
            {
                // launch is the inverse of --no-launch; on success nothing is printed, so empty
                // output means the install worked.
                string err = PerformInstall(installDir, !noLaunch);
                if (err != null) Console.WriteLine(err); // the caller picks this up
                return;
            }

            // If the exe was double-clicked from a Downloads/Desktop folder (not the
            // installed location), hand off to the graphical installer first.
            if (!runRequested && !IsInstalledLocation())
            {
                // Main ends when the form closes. After a successful install the new copy has
                // already been started with --run, so this process never reaches the main form.
                Application.Run(new InstallForm());
                return;
            }

            // Assignment replaces the allowed protocol set rather than adding to it, and it must
            // happen before any web request is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Must run before RunMainForm, so the native loader can be found when the WebView2
            // control first needs it.
            EnsureWebView2Loader();
            RunMainForm();
        }

        // Mono loads MainForm's field types (WebView2) when it compiles the method that creates it:
        // that method must not be Main, which runs before the resolver of embedded libraries is attached.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void RunMainForm() { Application.Run(new MainForm()); }

        /// <summary>
        /// True only when the registry's InstallPath, after GetFullPath, equals the running exe's
        /// path, ignoring case. A missing key, an empty or non-string value, or any exception gives
        /// false, which sends a start without --run to the installer.
        /// </summary>
        static bool IsInstalledLocation()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\BellaBex"))
                {
                    if (k == null) return false;
                    string p = k.GetValue("InstallPath") as string;
                    if (string.IsNullOrEmpty(p)) return false;
                    return string.Equals(Path.GetFullPath(p), Path.GetFullPath(Application.ExecutablePath), StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>Copies this exe into dir and writes the registry entry + shortcuts. Returns null on success, an error message otherwise.</summary>
        public static string PerformInstall(string dir, bool launch)
        {
            try
            {
                // Null becomes empty, and surrounding whitespace and trailing slashes are removed,
                // so " D:\Apps\ " becomes "D:\Apps". Input made only of spaces or slashes ends
                // with the error message.
                dir = (dir ?? "").Trim().TrimEnd('\\', '/');
                if (dir.Length == 0) return "No installation folder given.";
                string target = Path.Combine(dir, "BellaBex.exe");
                string self = Application.ExecutablePath;
                // True when the installed copy runs the install on itself. The copy is then
                // skipped, but the registry entry and shortcuts are still rewritten.
                bool same = string.Equals(Path.GetFullPath(target), Path.GetFullPath(self), StringComparison.OrdinalIgnoreCase);
                if (!same)
                {
                    Directory.CreateDirectory(dir);
                    // The old file is deleted before copying. Any failure to delete, for example
                    // because a running copy holds the file, returns the marker string that
                    // InstallForm.DoInstall checks for.
                    if (File.Exists(target))
                    {
                        try { File.Delete(target); }
                        catch (Exception) { return "CLOSE_RUNNING"; } // caller asks the user to close the running copy
                    }
                    File.Copy(self, target, true);
                }
                // Records the copy's path; IsInstalledLocation compares against it on later starts
                // without --run.
                WriteInstallPath(target);
                // CreateShortcuts catches and logs its own errors, so missing shortcuts never make
                // the install report failure.
                CreateShortcuts(target, dir);
                // The new copy gets --run and therefore skips the installed-location check; the
                // launched process runs independently of this one.
                if (launch) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { Arguments = "--run", WorkingDirectory = dir });
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it. The value is the exe's path, not the folder's.
        /// </summary>
        static void WriteInstallPath(string target)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\BellaBex"))
            {
                if (k != null) k.SetValue("InstallPath", target);
            }
        }

        /// <summary>
        /// Uses late-bound COM through the WScript.Shell ProgID, so no interop assembly is needed.
        /// Each shortcut has its own try block, so a failure on the desktop one does not stop the
        /// Start-menu one, and every outcome goes to the temp log.
        /// </summary>
        static void CreateShortcuts(string target, string dir)
        {
            try
            {
                Type wshType = Type.GetTypeFromProgID("WScript.Shell");
                if (wshType == null) { Log("shortcut: WScript.Shell progid null"); return; }
                object shell = Activator.CreateInstance(wshType);
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs); // Start-menu "Programs"
                Log("shortcut: desktop=[" + desktop + "] programs=[" + programs + "]");
                string lnk1 = Path.Combine(desktop, "Elnebex.lnk");
                // The Start-menu shortcut goes in its own subfolder, which the loop creates when
                // it is missing.
                string lnk2 = Path.Combine(programs, Path.Combine("Elnebex", "Elnebex.lnk"));
                string[] paths = new string[] { lnk1, lnk2 };
                for (int i = 0; i < paths.Length; i++)
                {
                    try
                    {
                        string lnkPath = paths[i];
                        string lnkDir = Path.GetDirectoryName(lnkPath);
                        if (lnkDir != null && !Directory.Exists(lnkDir)) Directory.CreateDirectory(lnkDir);
                        // CreateShortcut only returns a shortcut object; nothing is written to
                        // disk until Save is invoked at the end.
                        object s = wshType.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                        Type t = s.GetType();
                        t.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { target });
                        t.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { "--run" });
                        t.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { dir });
                        // ",0" selects the first icon resource inside the target exe.
                        t.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { target + ",0" });
                        t.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { "Elnebex - publish, sell and track your books" });
                        t.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, s, null);
                        Log("shortcut[" + i + "] OK: " + lnkPath + " exists=" + File.Exists(lnkPath));
                    }
                    catch (Exception ie) { Log("shortcut[" + i + "] FAIL: " + ie); }
                }
            }
            catch (Exception ex) { Log("shortcut outer FAIL: " + ex); }
        }

        /// <summary>
        /// Appends a line stamped with the time of day to a log file in the user's temp folder.
        /// </summary>
        static void Log(string msg)
        {
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "elnebex-install.log"), DateTime.Now.ToString("HH:mm:ss") + " " + msg + Environment.NewLine); }
            catch (Exception) { /* logging best-effort */ }
        }

        /// <summary>
        /// Returns the whole manifest resource as bytes, or null when the name is not found or
        /// reading fails. Names are case-sensitive and carry the namespace prefix, as in
        /// "BellaBex.ico".
        /// </summary>
        public static byte[] ReadResource(string name)
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    if (s == null) return null;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Image.FromStream needs its stream to stay open for the image's lifetime. Copying into a
        /// new Bitmap lets both the stream and the temporary image be disposed here. Returns null
        /// on any failure.
        /// </summary>
        public static Image LoadResourceImage(string name)
        {
            try
            {
                byte[] b = ReadResource(name);
                if (b == null) return null;
                using (MemoryStream ms = new MemoryStream(b))
                using (Image img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
            catch (Exception) { return null; }
        }

        static Icon _appIcon;
        /// <summary>
        /// Loaded lazily and cached: first the embedded icon, then the icon associated with the exe
        /// file. If both fail, the field stays null and each later get tries again, so callers must
        /// check for null.
        /// </summary>
        public static Icon AppIcon
        {
            get
            {
                if (_appIcon == null)
                {
                    try
                    {
                        byte[] b = ReadResource("BellaBex.ico");
                        if (b != null) _appIcon = new Icon(new MemoryStream(b));
                    }
                    catch (Exception) { }
                    if (_appIcon == null)
                    {
                        try { _appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                        catch (Exception) { }
                    }
                }
                return _appIcon;
            }
        }

        /// <summary>
        /// Extracts the native loader to a fixed subfolder of the temp directory only when no file
        /// is there yet, so an existing file is kept as it is. It then adds that folder to the DLL
        /// search path and to the front of PATH for this process only.
        /// </summary>
        public static void EnsureWebView2Loader()
        {
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), "BellaBex");
                Directory.CreateDirectory(dir);
                string dll = Path.Combine(dir, "WebView2Loader.dll");
                if (!File.Exists(dll))
                {
                    byte[] b = ReadResource("BellaBex.WebView2Loader.dll");
                    if (b != null) File.WriteAllBytes(dll, b);
                }
                SetDllDirectory(dir);
                string path = Environment.GetEnvironmentVariable("PATH") ?? "";
                // A case-insensitive substring test, so a repeated call does not prepend the
                // folder a second time.
                if (path.IndexOf(dir, StringComparison.OrdinalIgnoreCase) < 0)
                    Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
            }
            catch (Exception) { /* the runtime may already be installed on the PC */ }
        }
    }

    /// <summary>Graphical installer shown when the exe is double-clicked outside the install folder.</summary>
    sealed class InstallForm : Form
    {
        PictureBox _logo;
        TextBox _path;
        Button _browse, _install;
        Label _status;

        /// <summary>
        /// Builds a fixed-size dialog whose controls are placed at absolute pixel positions. The
        /// default folder sits under the user's local application data, matching the current-user
        /// registry key that PerformInstall writes.
        /// </summary>
        public InstallForm()
        {
            Text = "Install Elnebex";
            // AppIcon can be null when neither icon source works, and then the default form icon
            // stays.
            if (Program.AppIcon != null) Icon = Program.AppIcon;
            Width = 500; Height = 330;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            BackColor = Color.FromArgb(10, 15, 28);
            Font = new Font("Segoe UI", 9F);

            _logo = new PictureBox();
            _logo.SizeMode = PictureBoxSizeMode.Zoom;
            _logo.Size = new Size(64, 64);
            _logo.Location = new Point(28, 24);
            _logo.BackColor = Color.FromArgb(10, 15, 28);
            // Null when the resource is missing, which leaves the picture box empty.
            Image li = Program.LoadResourceImage("Elnebex.logo.png");
            if (li != null) _logo.Image = li;

            Label title = new Label();
            title.Text = "ELNEBEX";
            title.Font = new Font("Segoe UI", 17F, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(168, 85, 247);
            title.AutoSize = true;
            title.Location = new Point(108, 30);

            Label sub = new Label();
            sub.Text = "for Windows 10 / 11";
            sub.Font = new Font("Segoe UI", 9.5F);
            sub.ForeColor = Color.FromArgb(150, 155, 190);
            sub.AutoSize = true;
            sub.Location = new Point(110, 62);

            Label sPath = new Label();
            sPath.Text = "The app will be installed to:";
            sPath.ForeColor = Color.FromArgb(205, 210, 235);
            sPath.AutoSize = true;
            sPath.Location = new Point(30, 112);

            _path = new TextBox();
            _path.Location = new Point(30, 138);
            _path.Size = new Size(360, 24);
            _path.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Elnebex");

            _browse = new Button();
            _browse.Text = "Browse...";
            _browse.Location = new Point(398, 136);
            _browse.Size = new Size(74, 28);
            _browse.FlatStyle = FlatStyle.Flat;
            _browse.FlatAppearance.BorderColor = Color.FromArgb(80, 84, 130);
            _browse.ForeColor = Color.FromArgb(205, 210, 235);
            _browse.BackColor = Color.FromArgb(22, 26, 52);
            _browse.Cursor = Cursors.Hand;
            // The dialog opens at the typed path, and only OK overwrites the text box.
            _browse.Click += delegate
            {
                using (FolderBrowserDialog fb = new FolderBrowserDialog())
                {
                    fb.SelectedPath = _path.Text;
                    if (fb.ShowDialog(this) == DialogResult.OK) _path.Text = fb.SelectedPath;
                }
            };

            Label note = new Label();
            note.Text = "Everything (pages included) is packed inside one file - nothing is left loose on your PC.";
            note.ForeColor = Color.FromArgb(120, 126, 165);
            note.Font = new Font("Segoe UI", 8.5F);
            note.AutoSize = true;
            note.Location = new Point(30, 176);

            _install = new Button();
            _install.Text = "Install";
            _install.Size = new Size(442, 46);
            _install.Location = new Point(30, 212);
            _install.FlatStyle = FlatStyle.Flat;
            _install.FlatAppearance.BorderSize = 0;
            _install.BackColor = Color.FromArgb(108, 92, 231);
            _install.ForeColor = Color.White;
            _install.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            _install.Cursor = Cursors.Hand;
            _install.Click += delegate { DoInstall(); };

            _status = new Label();
            _status.Text = "";
            _status.ForeColor = Color.FromArgb(251, 191, 36);
            _status.Location = new Point(30, 268);
            _status.Size = new Size(442, 22);

            Label link = new Label();
            link.Text = "bookpublisher.example";
            link.ForeColor = Color.FromArgb(90, 96, 135);
            link.Font = new Font("Segoe UI", 8.5F);
            link.AutoSize = true;
            link.Location = new Point(30, 292);

            Controls.Add(_logo); Controls.Add(title); Controls.Add(sub);
            Controls.Add(sPath); Controls.Add(_path); Controls.Add(_browse);
            Controls.Add(note); Controls.Add(_install); Controls.Add(_status); Controls.Add(link);
        }

        /// <summary>
        /// Runs the install on the UI thread. The button is disabled first so a second click cannot
        /// start another install, and DoEvents lets the status text repaint before the copy blocks
        /// the thread.
        /// </summary>
        void DoInstall()
        {
            _install.Enabled = false;
            _status.ForeColor = Color.FromArgb(150, 155, 190);
            _status.Text = "Installing...";
            Application.DoEvents();
            // launch is true, so a successful install has already started the copy by the time
            // this returns.
            string err = Program.PerformInstall(_path.Text, true);
            if (err == null)
            {
                _status.ForeColor = Color.FromArgb(16, 185, 129);
                _status.Text = "Installed. Starting Elnebex...";
                // Closing the installer makes Application.Run in Main return, which ends this
                // process.
                Application.Exit();
                return;
            }
            // The marker comes from PerformInstall when the old exe cannot be deleted; the button
            // is re-enabled below so the user can retry.
            if (err == "CLOSE_RUNNING")
            {
                _status.ForeColor = Color.FromArgb(251, 191, 36);
                _status.Text = "Elnebex is already running - close it, then click Install again.";
            }
            else
            {
                _status.ForeColor = Color.FromArgb(248, 113, 113);
                _status.Text = "Install failed: " + err;
            }
            _install.Enabled = true;
        }
    }
}
