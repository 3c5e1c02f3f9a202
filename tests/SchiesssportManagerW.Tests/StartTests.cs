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
    public class StartTests
    {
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

        private static void OnUi(Control control, Action action) { control.Invoke(action); }

        [Fact]
        public void StartOpensDashboardRouteOpensMainWindowAndBackReturns()
        {
            Exception failure = null;
            Thread ui = new Thread(() =>
            {
                try { typeof(W400DashboardForm).Assembly.GetType("SchiesssportManagerW.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }
                catch (Exception ex) { failure = ex; }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            try
            {
                W400DashboardForm dashboard = WaitFor(() => Application.OpenForms.OfType<W400DashboardForm>().FirstOrDefault(f => f.Visible), 90);
                Assert.True(dashboard != null, "dashboard did not open: " + string.Join(" | ", Application.OpenForms.Cast<Form>().Select(f => f.Text)));

                MethodInfo openRoute = typeof(W400DashboardForm).GetMethod("OpenRoute", BindingFlags.NonPublic | BindingFlags.Instance);
                dashboard.BeginInvoke((Action)(() => openRoute.Invoke(dashboard, new object[] { "main" })));
                MainForm main = WaitFor(() => Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => f.Visible), 60);
                Assert.NotNull(main);
                string[] groups = { "competitionGroupControl", "disciplineGroupControl", "entryGroupControl", "participantGroupControl", "rankingGroupControl" };
                foreach (string name in groups)
                    Assert.NotNull(typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main));
                string dataRoot = W1703DataSeparation.DataRoot(W1703EditionConfig.DataSubfolder);
                Assert.True(File.Exists(W1703DataSeparation.WCompetitionFile(W1703EditionConfig.DataSubfolder)));
                Assert.True(File.Exists(W1703DataSeparation.SharedFile(W1703EditionConfig.DataSubfolder)));
                Assert.StartsWith(W1703DataSeparation.ProductRoot, dataRoot);

                // "← Zurück" hides the work window and the dashboard is shown again.
                OnUi(main, () => typeof(MainForm).GetMethod("NavigateBackToDashboard", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(main, null));
                Assert.NotNull(WaitFor(() => dashboard.Visible && !main.Visible ? dashboard : null, 30));

                OnUi(dashboard, () => dashboard.Close());
                Assert.True(ui.Join(30000), "program did not exit");
                Assert.Null(failure);
            }
            finally
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    try { form.BeginInvoke((Action)form.Close); } catch { }
            }
        }

        [Fact]
        public void SecondStartIsRefusedWhileTheInstallationLockIsHeld()
        {
            string root = Path.Combine(Path.GetTempPath(), "w-guard-" + Guid.NewGuid().ToString("N"));
            using (W2520InstallationGuard.Acquire(root))
            {
                Assert.Throws<InvalidOperationException>(() => W2520InstallationGuard.Acquire(root));
            }
            W2520InstallationGuard.Acquire(root).Dispose();
        }
    }
}
