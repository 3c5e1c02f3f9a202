/*
 * Drives a real MainForm through a whole competition on an STA thread: a free discipline is added,
 * participants are entered, corrected, deleted, ranked, exported to CSV, saved, reopened from
 * history and completed. Private members are reached through Call and Get; Call picks a method by
 * name and argument count and rethrows the inner exception with its original stack. DialogAnswerer
 * runs on its own thread, answers every message box with Yes, fills the save dialog with the CSV
 * path and records each message so later asserts can check refusals. Multi-user setup comes before
 * the form and is shut down in finally, and RunCompetition's finally removes the test competition
 * and discipline and saves again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SchiesssportManagerW.Tests
{
    public class MainWindowTests
    {
        /// <summary>
        /// Public and non-public instance members, so private fields and handlers can be reached.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        private static object Call(MainForm form, string name, params object[] args)
        {
            // Overloads are told apart only by parameter count; two with the same count and name
            // would make First pick whichever reflection lists first.
            MethodInfo method = typeof(MainForm).GetMethods(Members).First(m => m.Name == name && m.GetParameters().Length == args.Length);
            // Reflection wraps thrown exceptions in TargetInvocationException, so the inner one is
            // rethrown with its stack and asserts see the real failure type.
            try { return method.Invoke(form, args); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }

        private static T Get<T>(MainForm form, string name)
        {
            // Reads fields only; properties such as readOnlyMode are read separately with
            // GetProperty.
            return (T)typeof(MainForm).GetField(name, Members).GetValue(form);
        }

        /// <summary>
        /// Answers every message box with Yes (recording caption and text) and fills a save
        /// dialog with the given path, from a watcher thread, as a user would.
        /// </summary>
        private sealed class DialogAnswerer : IDisposable
        {
            /// <summary>
            /// The watcher polls every 100 ms and a box stays open until its queued answer runs, so
            /// each form is recorded here to be answered once.
            /// </summary>
            private readonly HashSet<Form> handled = new HashSet<Form>();
            /// <summary>
            /// Written on the dialog's UI thread and read on the test thread, so every access locks
            /// it.
            /// </summary>
            private readonly List<string> messages = new List<string>();
            /// <summary>
            /// Volatile so the watcher loop sees the flag that Dispose sets from another thread.
            /// </summary>
            private volatile bool stop;

            internal DialogAnswerer(string savePath)
            {
                Thread watcher = new Thread(() =>
                {
                    while (!stop)
                    {
                        try
                        {
                            // ToArray takes a snapshot, but forms opening or closing during it can
                            // still throw InvalidOperationException, which is caught below and
                            // retried on the next poll.
                            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                            {
                                // BeginInvoke needs a window handle, so forms not yet shown or
                                // without a handle are skipped.
                                if (!f.Visible || !f.IsHandleCreated || handled.Contains(f)) continue;
                                Form box = f;
                                // Dialog forms are matched by type name rather than by type, and
                                // their inner fields are read by reflection.
                                if (box.GetType().Name == "MessageBoxForm")
                                {
                                    handled.Add(box);
                                    // BeginInvoke runs the answer on the form's own thread;
                                    // setting DialogResult closes the modal box as if Yes were
                                    // clicked, after caption and text are recorded.
                                    box.BeginInvoke((Action)(() =>
                                    {
                                        lock (messages) messages.Add(box.Text + ": " + box.GetType().GetField("msgbox_text", Members).GetValue(box));
                                        box.DialogResult = DialogResult.Yes;
                                    }));
                                }
                                else if (box.GetType().Name == "DialogForm")
                                {
                                    handled.Add(box);
                                    box.BeginInvoke((Action)(() =>
                                    {
                                        // The owner field holds the FileDialog; writing the path
                                        // into its name box and invoking its save handler acts
                                        // like typing the path and pressing Save.
                                        object dialog = box.GetType().GetField("owner", Members).GetValue(box);
                                        ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Members).GetValue(dialog)).Text = savePath;
                                        typeof(FileDialog).GetMethod("OnClickOpenSaveButton", Members).Invoke(dialog, new object[] { null, EventArgs.Empty });
                                    }));
                                }
                            }
                        }
                        catch (InvalidOperationException) { }
                        Thread.Sleep(100);
                    }
                });
                // As a background thread it cannot keep the process alive; Dispose only sets stop
                // and does not wait for the loop to end.
                watcher.IsBackground = true;
                watcher.Start();
            }

            /// <summary>
            /// Returns a copy taken under the lock, so callers can enumerate while the watcher
            /// keeps adding.
            /// </summary>
            internal List<string> Messages { get { lock (messages) return messages.ToList(); } }

            public void Dispose() { stop = true; }
        }

        /// <summary>
        /// Only the first two series inputs are filled, so the selected discipline needs at least
        /// two series; the club is always the same.
        /// </summary>
        private static void Enter(MainForm form, string start, string first, string last, string series1, string series2, decimal tieMm)
        {
            Get<TextBox>(form, "txtStartNumber").Text = start;
            Get<TextBox>(form, "txtFirstName").Text = first;
            Get<TextBox>(form, "txtLastName").Text = last;
            Get<ComboBox>(form, "cmbParticipantClub").Text = "SV Test";
            List<TextBox> series = Get<List<TextBox>>(form, "seriesValueInputs");
            series[0].Text = series1;
            series[1].Text = series2;
            Get<NumericUpDown>(form, "numTieDistance").Value = tieMm;
            Call(form, "AddParticipant");
        }

        /// <summary>
        /// Selects the first row whose Name starts with the given text, then calls the selection
        /// handler directly instead of relying on the grid raising it.
        /// </summary>
        private static void Select(MainForm form, string firstName)
        {
            DataGridView grid = Get<DataGridView>(form, "gridParticipants");
            grid.ClearSelection();
            grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells["Name"].Value).StartsWith(firstName)).Selected = true;
            Call(form, "ParticipantSelectionChanged", grid, EventArgs.Empty);
        }

        [Fact]
        public void FreeDisciplineCompetitionIsEnteredRankedExportedAndLockedWhenCompleted()
        {
            Exception failure = null;
            // WinForms needs an STA thread, and an exception on another thread would not fail the
            // test, so it is stored in failure.
            Thread ui = new Thread(() => { try { StartAndRunCompetition(); } catch (Exception ex) { failure = ex; } });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // 300000 ms is five minutes; a dialog left unanswered then fails the test instead of
            // hanging it.
            Assert.True(ui.Join(300000), "main window test did not finish");
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        private static void StartAndRunCompetition()
        {
            // A unique CSV path in the temp folder; the answerer types it into the save dialog
            // when ExportCsv asks.
            string csv = Path.Combine(Path.GetTempPath(), "w-rangliste-" + Guid.NewGuid().ToString("N") + ".csv");
            // As Program.Main does before the first window: the data root of the build's product root.
            W1703InstalledRole.Initialize();
            // The data root must exist before the multi-user files inside it are set up.
            Directory.CreateDirectory(W1703DataSeparation.DataRoot(W1703EditionConfig.DataSubfolder));
            W6100MultiUser.Initialize(W1703DataSeparation.WCompetitionFile(W1703EditionConfig.DataSubfolder), W1703DataSeparation.SharedFile(W1703EditionConfig.DataSubfolder));
            W6100MultiUser.StartConfiguredRole();
            // finally makes ShutdownCleanly run even when the competition steps throw.
            try { RunCompetition(csv); }
            finally { W6100MultiUser.ShutdownCleanly(); }
        }

        private static void RunCompetition(string csv)
        {
            // The answerer starts before the form so dialogs raised while the form is built are
            // answered too, and it stops after the form is disposed.
            using (DialogAnswerer answers = new DialogAnswerer(csv))
            using (MainForm form = new MainForm())
            {
                // The failure message appends the recorded dialog texts, which often explain why
                // loading failed.
                Assert.True(string.IsNullOrEmpty(Get<string>(form, "dataLoadFailure")), Get<string>(form, "dataLoadFailure") + string.Join(" | ", answers.Messages));
                Assert.False((bool)typeof(MainForm).GetProperty("readOnlyMode", Members).GetValue(form));
                AppData data = Get<AppData>(form, "data");
                // A random code keeps the discipline apart from records already in the shared data
                // root and lets finally remove exactly this one.
                string code = "T." + Guid.NewGuid().ToString("N").Substring(0, 6);
                data.CustomDisciplines.Add(new CustomDisciplineRecord { Code = code, Name = "Testdisziplin", WeaponType = "Kurzwaffe", Distance = "25 m", SeriesCount = 2, ShotsPerSeries = 5, MaxPerShot = 10 });
                // The choice lists are rebuilt so the new discipline can be selected below.
                Call(form, "RefreshDisciplineChoices", true, false);
                try
                {
                    // W-01 and W-02: a new competition with the free discipline.
                    Call(form, "NewCompetition", false);
                    Get<TextBox>(form, "txtCompetitionName").Text = "Test " + code;
                    Get<ComboBox>(form, "cmbHostClub").Text = "SV Test";
                    Get<TextBox>(form, "txtDirector").Text = "Max Leiter";
                    Get<ComboBox>(form, "cmbFederation").SelectedItem = "Freie Disziplinen";
                    Get<ComboBox>(form, "cmbWeaponType").SelectedItem = "Kurzwaffe";
                    Get<ComboBox>(form, "cmbDiscipline").SelectedItem = code + " – Testdisziplin";
                    // Selecting the discipline takes series count and distance from the custom
                    // record, which rebuilds the series inputs to two.
                    Assert.Equal(2m, Get<NumericUpDown>(form, "numSeriesCount").Value);
                    Assert.Equal("25 m", Get<ComboBox>(form, "cmbDistance").Text);
                    Assert.Equal(2, Get<List<TextBox>>(form, "seriesValueInputs").Count);
                    // Fewer series inputs than the default four: an untouched W-03 is no draft.
                    Assert.False((bool)Call(form, "W1805HasParticipantDraft"));

                    // W-03: Anna and Bernd tie at 91; Bernd's smaller tie distance puts him ahead.
                    Enter(form, "1", "Anna", "Alt", "45", "46", 7m);
                    Enter(form, "2", "Bernd", "Berg", "50", "41", 3.5m);
                    Enter(form, "3", "Carla", "Cord", "40", "40", 0m);
                    Enter(form, "4", "Dora", "Dorn", "10", "10", 0m);
                    // Start number 2 is already taken, so this entry is expected to be refused
                    // with a message naming it, leaving four participants.
                    Enter(form, "2", "Emil", "Ernst", "30", "30", 0m);
                    Assert.Contains(answers.Messages, m => m.Contains("Startnummer 2"));
                    // Clears the input left behind by the refused entry.
                    Call(form, "ClearParticipantFields");
                    CompetitionRecord current = Get<CompetitionRecord>(form, "current");
                    Assert.Equal(4, current.Participants.Count);

                    // Corrected through W-04 selection and W-03.81, deleted with W-03.82.
                    Select(form, "Carla");
                    List<TextBox> series = Get<List<TextBox>>(form, "seriesValueInputs");
                    series[0].Text = "48";
                    // The comma is parsed as a decimal point: 48 + 49.5 gives 97.5, which moves
                    // this participant from 80 to first place.
                    series[1].Text = "49,5";
                    Call(form, "UpdateParticipant");
                    Select(form, "Dora");
                    // Removes the fourth participant, whose total of 20 would otherwise be last.
                    Call(form, "DeleteParticipant");
                    current = Get<CompetitionRecord>(form, "current");
                    Assert.Equal(new[] { "Anna Alt", "Bernd Berg", "Carla Cord" }, current.Participants.Select(p => p.FullName).ToArray());

                    List<RankedRow> ranking = (List<RankedRow>)Call(form, "BuildRanking");
                    // The 91 tie is decided by tie distance, 3.5 before 7, so places are 1, 2, 3
                    // with no shared place.
                    Assert.Equal(new[] { "Carla Cord", "Bernd Berg", "Anna Alt" }, ranking.Select(r => r.Name).ToArray());
                    Assert.Equal(new[] { 1, 2, 3 }, ranking.Select(r => r.Place).ToArray());
                    Assert.Equal(97.5m, ranking[0].Total);
                    Assert.Contains("Trefferlage", ranking[1].Decision);
                    Assert.Equal(3, Get<DataGridView>(form, "gridRanking").Rows.Count);

                    // 7.2: the CSV holds the ranking in the same order.
                    Call(form, "ExportCsv");
                    // Keeps only data rows, which start with a digit place and contain a quoted
                    // field, and so drops header and title lines.
                    string[] rows = File.ReadAllLines(csv).Where(l => l.Length > 1 && char.IsDigit(l[0]) && l.Contains(";\"")).ToArray();
                    Assert.Equal(3, rows.Length);
                    Assert.StartsWith("1;\"3\";\"Carla Cord\";", rows[0]);
                    // The export writes the decimal point as a period even though the input used a
                    // comma.
                    Assert.Contains(";97.5;", rows[0]);
                    Assert.StartsWith("2;\"2\";\"Bernd Berg\";", rows[1]);
                    Assert.StartsWith("3;\"1\";\"Anna Alt\";", rows[2]);

                    // 1.2, then the saved competition is opened again from W-01.20.
                    Call(form, "SaveCurrentCompetition");
                    string id = current.Id;
                    Call(form, "NewCompetition", false);
                    ComboBox history = Get<ComboBox>(form, "cmbHistory");
                    history.SelectedItem = history.Items.OfType<CompetitionRecord>().Single(x => x.Id == id);
                    Assert.Equal(id, Get<CompetitionRecord>(form, "current").Id);
                    Assert.Equal(code + " – Testdisziplin", Get<ComboBox>(form, "cmbDiscipline").Text);
                    Assert.Equal(3, Get<DataGridView>(form, "gridParticipants").Rows.Count);

                    // 6.2: after completion no entry is accepted.
                    Call(form, "CompleteCompetition");
                    current = Get<CompetitionRecord>(form, "current");
                    Assert.Equal("Abgeschlossen", data.Competitions.Single(x => x.Id == current.Id).Status);
                    Enter(form, "9", "Fritz", "Frei", "40", "40", 0m);
                    Assert.Equal(3, current.Participants.Count);
                    Assert.Contains(answers.Messages, m => m.StartsWith("Wettkampf abgeschlossen"));
                }
                finally
                {
                    // current and data are read again because the form may have replaced them; the
                    // null checks let this cleanup run after a failure at any step.
                    CompetitionRecord current = Get<CompetitionRecord>(form, "current");
                    data = Get<AppData>(form, "data");
                    data.Competitions.RemoveAll(x => x != null && current != null && x.Id == current.Id);
                    data.CustomDisciplines.RemoveAll(x => x != null && x.Code == code);
                    // Saves so the removals reach the stored data, which would otherwise keep the
                    // test records.
                    Call(form, "SaveData");
                    // File.Delete does not throw when the file is missing, so this also works if
                    // the export never ran.
                    File.Delete(csv);
                }
            }
        }
    }
}
