/*
 * Checks license evaluation, demo expiry, clock rollback, activation import and guide policy
 * without opening a window. Each test gets its own temp folder, and the durable demo clock under
 * the product root is moved aside in the constructor and restored in Dispose, so no run sees state
 * left by another. Evaluate builds a MainForm without running its constructor, points it at the
 * temp license file by reflection and reads back the state and read-only flag. StoreClock seeds
 * that file through the manager's private Write, so first start and last run can be placed in the
 * past or future.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Xunit;

namespace SchiesssportManagerW.Tests
{
    /// <summary>
    /// The demo clock also keeps a durable copy under the product root; each test starts without it
    /// and puts back whatever was there before.
    /// </summary>
    public class LicenseTests : IDisposable
    {
        /// <summary>
        /// A GUID-named folder per test instance keeps license files apart between tests; Dispose
        /// removes it recursively.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "w-licence-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This path lies outside the temp folder and is shared by every test, which is why its
        /// bytes are saved and restored.
        /// </summary>
        private readonly string durableClock = Path.Combine(W1703DataSeparation.ProductRoot, "LIZENZ", "demozeit.dat");
        /// <summary>
        /// Stays null when no durable clock existed, and Dispose then deletes any clock a test
        /// created.
        /// </summary>
        private readonly byte[] savedClock;

        public LicenseTests()
        {
            Directory.CreateDirectory(folder);
            // Deleting after saving makes each evaluation start without a durable clock, so an
            // expired or rolled-back state from an earlier run cannot leak in.
            if (File.Exists(durableClock)) { savedClock = File.ReadAllBytes(durableClock); File.Delete(durableClock); }
        }

        public void Dispose()
        {
            if (savedClock != null) File.WriteAllBytes(durableClock, savedClock);
            else if (File.Exists(durableClock)) File.Delete(durableClock);
            // Cleanup failures are swallowed so a file still held open does not turn a passing
            // test into a failure.
            try { Directory.Delete(folder, true); } catch { }
        }

        private string LicenseFile { get { return Path.Combine(folder, "lizenz-w1703.dat"); } }

        /// <summary>
        /// Runs MainForm.EvaluateLicense on a bare instance (no window) and returns the state and
        /// the read-only mode it sets.
        /// </summary>
        private W1703LicenseStatus Evaluate(out bool readOnly)
        {
            // GetUninitializedObject skips the constructor, so no controls or data are created and
            // every field keeps its default unless set below.
            MainForm form = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
            // The object was never constructed, so its finalizer is suppressed and never runs
            // against that half-built state.
            GC.SuppressFinalize(form);
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // licenseFile must be set before EvaluateLicense, otherwise evaluation would use the
            // default path instead of the temp folder.
            typeof(MainForm).GetField("licenseFile", flags).SetValue(form, LicenseFile);
            form.EvaluateLicense();
            // readOnlyMode is a property and licenseState a field, hence GetProperty here and
            // GetField on the next line.
            readOnly = (bool)typeof(MainForm).GetProperty("readOnlyMode", flags).GetValue(form);
            return (W1703LicenseStatus)typeof(MainForm).GetField("licenseState", flags).GetValue(form);
        }

        private void StoreClock(DateTime firstStartUtc, DateTime lastRunUtc)
        {
            // Write is private and static; calling it writes a status with only the two times set,
            // in the same format EvaluateLicense reads.
            typeof(W1703LicenseManager).GetMethod("Write", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { LicenseFile, new W1703LicenseStatus { FirstStartUtc = firstStartUtc, LastRunUtc = lastRunUtc } });
        }

        [Fact]
        public void FreshDataFolderRunsAsDemoWithAllDaysLeft()
        {
            bool readOnly;
            W1703LicenseStatus state = Evaluate(out readOnly);

            Assert.False(W6320Activation.IsFullVersion);
            Assert.False(state.FullVersion);
            Assert.False(state.IsExpired);
            Assert.Equal(W1703EditionConfig.BaseDays, state.DaysRemaining);
            Assert.False(readOnly);
            Assert.True(W6320DemoOutput.IsDemo);
            Assert.True(File.Exists(LicenseFile));
        }

        [Fact]
        public void ExpiredDemoIsReadOnly()
        {
            // First start 50 days back is expected to exceed the demo period, while a last run one
            // hour ago is in the past, so no rollback is flagged.
            StoreClock(DateTime.UtcNow.AddDays(-50), DateTime.UtcNow.AddHours(-1));
            bool readOnly;
            W1703LicenseStatus state = Evaluate(out readOnly);

            Assert.True(state.IsExpired);
            Assert.False(state.ClockRollbackDetected);
            Assert.Equal(0, state.DaysRemaining);
            Assert.True(readOnly);
        }

        [Fact]
        public void ClockSetBackIsReadOnlyAndStaysSo()
        {
            // A last run three days ahead of now makes the current clock look set back, which is
            // expected to expire the demo and force read-only mode.
            StoreClock(DateTime.UtcNow.AddDays(-2), DateTime.UtcNow.AddDays(3));
            bool readOnly;
            W1703LicenseStatus state = Evaluate(out readOnly);
            Assert.True(state.ClockRollbackDetected);
            Assert.True(state.IsExpired);
            Assert.True(readOnly);

            // The flag is kept in the clock files, so the next start is read-only as well.
            state = Evaluate(out readOnly);
            Assert.True(state.ClockRollbackDetected);
            Assert.True(readOnly);
        }

        [Fact]
        public void LicenceWhoseSignatureFailsIsRefusedAndTheStateStaysInactive()
        {
            // These settings are static, so they are saved here and restored in finally for the
            // tests that run afterwards.
            string oldRoot = W1101LicenseMove.Root, oldId = W1101LicenseMove.InstallationId;
            string installationId = Guid.NewGuid().ToString("N");
            // The same id goes into INSTALLATION_ID below, so the file matches this installation
            // and the signature is the check that fails.
            W1101LicenseMove.Initialize(folder, installationId);
            try
            {
                Func<string, string> b64 = s => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
                string issued = DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                // personal and keys are paired by index in the Select below, so both arrays must
                // keep the same length and order.
                string[] personal = { "Anna", "Berg", "Anna Berg", "Hauptstraße 1", "12345", "Musterstadt", "anna@example.org", "0000", "SV Muster", "12345", "Musterstadt", "sv@example.org" };
                string[] keys = { "FIRST_NAME_B64", "LAST_NAME_B64", "FULL_NAME_B64", "STREET_B64", "POSTAL_CODE_B64", "CITY_B64", "EMAIL_B64", "PHONE_B64", "ORGANIZATION_NAME_B64", "ORGANIZATION_POSTAL_CODE_B64", "ORGANIZATION_CITY_B64", "ORGANIZATION_EMAIL_B64" };
                byte[] signature = new byte[384];
                // The fixed seed makes the signature bytes the same on every run; they are not a
                // valid signature over the text.
                new Random(7).NextBytes(signature);
                // Lines are joined with a bare "\n" and end with one, and the personal fields sit
                // between the header and policy lines as Base64 of UTF-8.
                string text = string.Join("\n", new[] { "FORMAT=BS-LIZENZ-6", "PRODUCT=W", "VISIBLE_VERSION=2.0.0.0", "BUILD=A02000", "ROLE=MAIN", "INSTALLATION_ID=" + installationId, "SHOOTER_ID=-", "LICENSE_ID=LIZENZ-TEST-1", "CUSTOMER_ID=KUNDE-1" }
                    .Concat(keys.Select((k, i) => k + "=" + b64(personal[i])))
                    .Concat(new[] { "NAME_POLICY=EDITABLE", "ADDRESS_POLICY=EDITABLE", "ORGANIZATION_POLICY=FIXED", "LOGO_POLICY=LICENSE_FIXED", "LOGO_LEFT_PNG_B64=", "LOGO_RIGHT_PNG_B64=", "LICENSE_TYPE=VOLLVERSION", "ADDITIONAL_WORKSTATIONS=2", "SERVER_PERMISSION=1", "VALID_FROM_UTC=" + issued, "VALID_UNTIL_UTC=-", "ISSUED_UTC=" + issued, "SIGNATURE_ALGORITHM=RSA-SHA256", "SIGNATURE=" + Convert.ToBase64String(signature) })) + "\n";
                string path = Path.Combine(folder, "fremd.wliz");
                // UTF8Encoding(false) writes no byte order mark, so the file starts directly with
                // FORMAT=.
                File.WriteAllText(path, text, new UTF8Encoding(false));

                W6320ActivationImportResult result = W6320Activation.ImportFile(path);

                Assert.False(result.Success);
                // Recognized but not successful means the format was accepted and the import
                // stopped at the signature.
                Assert.True(result.Recognized);
                Assert.Equal("Die digitale Signatur der W-Lizenz ist ungueltig.", result.Message);
                Assert.False(W6320Activation.IsActivated);
                Assert.False(W6320Activation.IsFullVersion);
                Assert.Null(W6320Activation.VerifiedPersonalIdentity);
                // With nothing activated, ClubNameOr returns the fallback it is given and the
                // edition text stays at the base text.
                Assert.Equal("45-Tage-Demo", W6320Activation.ClubNameOr("45-Tage-Demo"));
                Assert.Equal(W1703EditionConfig.BaseEditionText, W1703EditionConfig.EditionText);
                // The only file left in the folder is the one imported, so a refused import stores
                // no license copy under the root.
                Assert.Equal(new[] { "fremd.wliz" }, Directory.GetFiles(folder).Select(Path.GetFileName).ToArray());
            }
            finally
            {
                W1101LicenseMove.Initialize(oldRoot, oldId);
            }
        }

        [Fact]
        public void GuideNeverReportsDemoOrFullWhenTheCheckFailed()
        {
            // Resolve takes eight flags; only the first set gives Demo, and each following case
            // sets further flags and expects a state other than Demo.
            Assert.Equal(W1130GuideState.Demo, W1130GuidePolicy.Resolve(true, false, false, false, false, false, false, false));
            Assert.Equal(W1130GuideState.LicenseProblem, W1130GuidePolicy.Resolve(true, false, false, false, false, true, true, false));
            Assert.Equal(W1130GuideState.Deactivated, W1130GuidePolicy.Resolve(true, false, true, false, false, false, true, false));
            Assert.Equal(W1130GuideState.ClientWaiting, W1130GuidePolicy.Resolve(true, true, false, false, false, false, true, false));
            // A client in demo state may not open the license even when the second argument is
            // true.
            Assert.False(W1130GuidePolicy.CanOpenLicense(W1130GuideState.ClientDemo, true));
        }
    }
}
