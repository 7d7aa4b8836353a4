/*
 * Runs the built exe under Mono as a separate process, each with its own HOME and an isolated
 * network namespace, and checks how it installs itself. Start builds that sandboxed process. Run
 * waits for it to exit and returns its standard output. WindowOpens polls the X window tree for an
 * exact title and then kills the process either way. One test also drives InstallForm in-process
 * and calls ResolveEmbeddedAssembly directly by reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BellaBex.Tests
{
    // The built exe run as a user runs it, with a HOME (and so a registry) of its own.
    public class InstallTests
    {
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BellaBex.exe");

        [Fact]
        public void InstallerOpensOutsideTheInstalledLocation()
        {
            // Started from the test output folder with an empty HOME, the exe is not in its
            // installed location, so the installer window must appear.
            Assert.True(WindowOpens(Start(Exe, "", MainFormTests.NewFolder()), "Install Elnebex"));
            MainFormTests.OnUi(() =>
            {
                using (InstallForm f = new InstallForm())
                {
                    f.Show();
                    TextBox path = MainFormTests.Field<TextBox>(f, "_path");
                    // OnUi has pointed LocalApplicationData at a fresh empty folder, so this
                    // default comes from that folder.
                    Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Elnebex"), path.Text);
                    path.Text = "";
                    MainFormTests.Field<Button>(f, "_install").PerformClick();
                    // An empty folder is reported in the status label rather than thrown.
                    Assert.Equal("Install failed: No installation folder given.", MainFormTests.Field<Label>(f, "_status").Text);
                }
            });
        }

        [Fact]
        public void SilentInstallCopiesTheExeAndRegistersIt()
        {
            string home = MainFormTests.NewFolder(), target = Path.Combine(home, "Elnebex", "BellaBex.exe");
            // A silent install with --no-launch prints nothing, so any output means it failed.
            Assert.Equal("", Run(Exe, "--install-to \"" + Path.GetDirectoryName(target) + "\" --no-launch", home));
            // Only the exe is copied: the folder holds exactly one entry.
            Assert.Equal(new[] { target }, Directory.GetFileSystemEntries(Path.GetDirectoryName(target)));
            // Mono keeps the CurrentUser registry as XML under HOME/.mono/registry, and the
            // installed path must appear there as the whole text of an element.
            Assert.Contains(">" + target + "<", File.ReadAllText(Path.Combine(home, ".mono/registry/CurrentUser/software/bellabex/values.xml")));
            // A folder argument of only a space counts as none, and the message goes to standard
            // output.
            Assert.Equal("No installation folder given." + Environment.NewLine, Run(Exe, "--install-to \" \"", home));
        }

        [Fact]
        public void InstalledCopyRunsAloneAndOpensTheMainWindow()
        {
            string home = MainFormTests.NewFolder(), dir = Path.Combine(home, "Elnebex");
            // This installs first, so the exe started next is the installed copy rather than the
            // built one.
            Run(Exe, "--install-to \"" + dir + "\" --no-launch", home);
            // The site is out of reach in its network namespace, so the window shows the bundled index.
            Assert.True(WindowOpens(Start(Path.Combine(dir, "BellaBex.exe"), "", home), "Elnebex - publish, sell and track your books"));
            // An embedded library is loaded once, however many assemblies ask for it.
            MethodInfo resolve = typeof(Program).GetMethod("ResolveEmbeddedAssembly", BindingFlags.NonPublic | BindingFlags.Static);
            // These mimic an AssemblyResolve call, with a null sender and the WebView2 WinForms
            // assembly's full name.
            object[] ask = { null, new ResolveEventArgs(typeof(Microsoft.Web.WebView2.WinForms.WebView2).Assembly.FullName) };
            Assembly first = (Assembly)resolve.Invoke(null, ask);
            Assert.NotNull(first);
            Assert.Same(first, resolve.Invoke(null, ask));
        }

        // Starts the exe in a network namespace of its own: nothing it asks for leaves this machine.
        private static Process Start(string exe, string args, string home)
        {
            // A new network namespace has only loopback, and it starts down. exec replaces the
            // shell with mono.
            string run = "ip link set lo up && exec mono \"" + exe + "\" " + args; // Mono's Forms talk to themselves over loopback
            // -r maps the user to root in a new user namespace, which lets -n create the network
            // namespace and lets ip change the link without privileges.
            ProcessStartInfo info = new ProcessStartInfo("unshare", "-rn sh -c '" + run + "'") { UseShellExecute = false, RedirectStandardOutput = true };
            // HOME moves Mono's registry and user folders into the test's own folder.
            info.EnvironmentVariables["HOME"] = home;
            return Process.Start(info);
        }

        private static string Run(string exe, string args, string home)
        {
            using (Process p = Start(exe, args, home))
            {
                // Reading to the end before WaitForExit keeps a full output pipe from blocking the
                // child.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        private static bool WindowOpens(Process p, string title)
        {
            try
            {
                // 300 polls 100 ms apart give the window about 30 seconds.
                for (int i = 0; i < 300; i++)
                {
                    // xwininfo prints each window name in double quotes, so matching the quoted
                    // title requires the whole title.
                    using (Process x = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true }))
                        if (x.StandardOutput.ReadToEnd().Contains("\"" + title + "\""))
                            return true;
                    Thread.Sleep(100);
                }
                return false;
            }
            finally
            {
                // The process is killed whether or not the window appeared, so no instance
                // outlives its test.
                p.Kill();
                p.WaitForExit();
                p.Dispose();
            }
        }
    }
}
