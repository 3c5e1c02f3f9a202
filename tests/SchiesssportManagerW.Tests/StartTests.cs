/*
 * Starts the real program's Main in an AppDomain of its own, on a background STA thread, while the
 * test thread polls the open forms: the dashboard must appear, open the main window through its
 * private route, show the five group controls, have written both data files, then go back to the
 * dashboard and exit once the dashboard closes. A second test checks that the installation lock
 * refuses a second holder. The assembly attribute runs test collections one after another, so
 * these starts never overlap the network tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SchiesssportManagerW.Tests
{
    /// <summary>
    /// Runs the program's own Main in an AppDomain whose program folder is a copy under a fresh
    /// product root, so the start sees no state of other tests; returns "" or what went wrong.
    /// </summary>
    public sealed class StartAgent : MarshalByRefObject
    {
        /// <summary>
        /// Calls the probe every 200 ms until it returns non-null, or returns null once the time is
        /// up.
        /// </summary>
        private static T WaitFor<T>(Func<T> probe, int seconds) where T : class
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                T value = probe();
                if (value != null) return value;
                Thread.Sleep(200);
            }
            return null;
        }

        /// <summary>
        /// Lists type and title of each open form for the failure messages.
        /// </summary>
        private static string OpenForms() { return string.Join(" | ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + ":" + f.Text)); }

        public string Run()
        {
            Exception failure = null;
            // Main runs on its own thread so this thread stays free to poll; its exception is kept
            // in failure and reported after Join.
            Thread ui = new Thread(() =>
            {
                try { typeof(W400DashboardForm).Assembly.GetType("SchiesssportManagerW.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }
                catch (Exception ex) { failure = ex; }
            });
            // WinForms needs a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive if Main never returns.
            ui.IsBackground = true;
            ui.Start();
            try
            {
                W400DashboardForm dashboard = WaitFor(() => Application.OpenForms.OfType<W400DashboardForm>().FirstOrDefault(f => f.Visible), 90);
                if (dashboard == null) return "dashboard did not open: " + OpenForms();
                MethodInfo openRoute = typeof(W400DashboardForm).GetMethod("OpenRoute", BindingFlags.NonPublic | BindingFlags.Instance);
                // BeginInvoke runs the route on the UI thread without waiting for it.
                dashboard.BeginInvoke((Action)(() => openRoute.Invoke(dashboard, new object[] { "main" })));
                MainForm main = WaitFor(() => Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => f.Visible), 60);
                if (main == null) return "main window did not open: " + OpenForms();
                foreach (string name in new[] { "competitionGroupControl", "disciplineGroupControl", "entryGroupControl", "participantGroupControl", "rankingGroupControl" })
                    if (typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main) == null) return "group missing: " + name;
                if (!File.Exists(W1703DataSeparation.WCompetitionFile(W1703EditionConfig.DataSubfolder)) || !File.Exists(W1703DataSeparation.SharedFile(W1703EditionConfig.DataSubfolder)))
                    return "data files missing under " + W1703DataSeparation.DataRoot(W1703EditionConfig.DataSubfolder);
                // "← Zurück" hides the work window and the dashboard is usable again.
                main.Invoke((Action)(() => typeof(MainForm).GetMethod("NavigateBackToDashboard", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(main, null)));
                // The condition hands back the dashboard or null to fit WaitFor's reference-type
                // constraint.
                if (WaitFor(() => dashboard.Visible && dashboard.Enabled && !main.Visible ? dashboard : null, 30) == null) return "no way back to the dashboard: " + OpenForms();
                dashboard.Invoke((Action)dashboard.Close);
                // Closing the dashboard must end Main within 30 seconds.
                if (!ui.Join(30000)) return "program did not exit: " + OpenForms();
                return failure == null ? "" : failure.ToString();
            }
            finally
            {
                // Runs on every return, posting Close to any form still open; ToArray copies the
                // set first, and errors from forms already gone are ignored.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    try { form.BeginInvoke((Action)form.Close); } catch { }
            }
        }
    }

    public class StartTests
    {
        [Fact]
        public void StartFromAFreshProductRootOpensDashboardMainWindowAndBack()
        {
            string root = Path.Combine(Path.GetTempPath(), "w-start-" + Guid.NewGuid().ToString("N"));
            string program = Path.Combine(root, "PROGRAMM");
            Directory.CreateDirectory(program);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(program, Path.GetFileName(file)));
            AppDomain domain = AppDomain.CreateDomain("W-start", null, new AppDomainSetup { ApplicationBase = program });
            try
            {
                StartAgent agent = (StartAgent)domain.CreateInstanceAndUnwrap(typeof(StartAgent).Assembly.FullName, typeof(StartAgent).FullName);
                Assert.Equal("", agent.Run());
                // Both data files lie in DATEN directly under the product root, beside the copied
                // program folder.
                Assert.True(File.Exists(Path.Combine(root, "DATEN", "w-wettkaempfe.xml")));
                Assert.True(File.Exists(Path.Combine(root, "DATEN", "gemeinsame-stammdaten.xml")));
            }
            finally
            {
                // The domain is unloaded before the folder is deleted, as it loaded its assemblies
                // from that folder.
                try { AppDomain.Unload(domain); } catch { }
                try { Directory.Delete(root, true); } catch { }
            }
        }

        [Fact]
        public void SecondStartIsRefusedWhileTheInstallationLockIsHeld()
        {
            string root = Path.Combine(Path.GetTempPath(), "w-guard-" + Guid.NewGuid().ToString("N"));
            // The lock is held until the using block disposes it.
            using (W2520InstallationGuard.Acquire(root))
            {
                Assert.Throws<InvalidOperationException>(() => W2520InstallationGuard.Acquire(root));
            }
            // After release the lock can be taken again and is let go at once.
            W2520InstallationGuard.Acquire(root).Dispose();
        }
    }
}
