/*
 * Tests of the SMX exchange between W and M. Each test builds a package with the W1101Exchange
 * helpers or as raw JSON, writes it as UTF-8 into its own temporary folder and reads it through
 * MainForm methods on a form whose constructor never ran. The round-trip test imports a package,
 * exports the sessions back, checks that W refuses its own return package, rewrites it as an
 * M-TO-W package and compares both imports field by field. Other tests cover checksum refusal,
 * revision updates, the compact JSON writer and parser, and performance samples. After any edit to
 * a package, the tests remove Checksum and hash the package again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Xunit;

namespace SchiesssportManagerW.Tests
{
    public class ExchangeTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own folder, named with a fresh GUID, so tests running side by side
        /// never share files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "w-exchange-" + Guid.NewGuid().ToString("N"));

        public ExchangeTests() { Directory.CreateDirectory(folder); }

        /// <summary>
        /// The folder is deleted recursively. An IOException, such as a file that is still open, is
        /// ignored so that cleanup does not fail a test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } }

        /// <summary>
        /// A MainForm that only carries its data, enough for the import steps that follow the
        /// dialogs of 5.1.
        /// </summary>
        private static MainForm FormWith(AppData data)
        {
            // GetUninitializedObject runs no constructor, so no controls or window exist. Only the
            // private data field is set, so the form methods called on it can rely on nothing but
            // that AppData.
            MainForm form = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
            // Without this, the finalizer would run on an object whose constructor never ran.
            GC.SuppressFinalize(form);
            typeof(MainForm).GetField("data", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, data);
            return form;
        }

        /// <summary>
        /// Builds a training snapshot for discipline lg-10m with a rule snapshot inside. Mode
        /// "shots" gives one series with the values 9.5 and 10. Any other mode leaves shotValues
        /// empty and sets totalScore to 371 instead.
        /// </summary>
        private static SmxJsonNode Snapshot(string date, string mode, string note)
        {
            SmxJsonNode rule = W1101Exchange.Object();
            W1101Exchange.Set(rule, "snapshotVersion", W1101Exchange.Number(1));
            W1101Exchange.Set(rule, "disciplineId", W1101Exchange.String("lg-10m"));
            W1101Exchange.Set(rule, "shots", W1101Exchange.Number(10));
            SmxJsonNode snapshot = W1101Exchange.Object();
            W1101Exchange.Set(snapshot, "type", W1101Exchange.String("training"));
            W1101Exchange.Set(snapshot, "date", W1101Exchange.String(date));
            W1101Exchange.Set(snapshot, "disciplineId", W1101Exchange.String("lg-10m"));
            W1101Exchange.Set(snapshot, "inputMode", W1101Exchange.String(mode));
            SmxJsonNode values = new SmxJsonNode { Kind = SmxJsonKind.Array };
            if (mode == "shots")
            {
                SmxJsonNode series = new SmxJsonNode { Kind = SmxJsonKind.Array };
                series.ArrayItems.Add(W1101Exchange.Number(9.5m)); series.ArrayItems.Add(W1101Exchange.Number(10));
                values.ArrayItems.Add(series);
            }
            else W1101Exchange.Set(snapshot, "totalScore", W1101Exchange.Number(371));
            W1101Exchange.Set(snapshot, "shotValues", values);
            W1101Exchange.Set(snapshot, "note", W1101Exchange.String(note));
            W1101Exchange.Set(snapshot, "ruleSnapshot", rule);
            W1101Exchange.Set(snapshot, "recordStatus", W1101Exchange.String("aktiv"));
            return snapshot;
        }

        /// <summary>
        /// Wraps a snapshot as a record at revision 1, with base revision 0 and an empty base
        /// checksum.
        /// </summary>
        private static SmxJsonNode Record(string id, SmxJsonNode snapshot)
        {
            SmxJsonNode record = W1101Exchange.Object();
            W1101Exchange.Set(record, "Id", W1101Exchange.String(id));
            W1101Exchange.Set(record, "ShooterId", W1101Exchange.String("shooter-1"));
            W1101Exchange.Set(record, "Revision", W1101Exchange.Number(1));
            W1101Exchange.Set(record, "RecordStatus", W1101Exchange.String("aktiv"));
            W1101Exchange.Set(record, "CreatedAt", W1101Exchange.String("2026-03-01T10:00:00.000Z"));
            W1101Exchange.Set(record, "ModifiedAt", W1101Exchange.String("2026-03-01T10:00:00.000Z"));
            SmxJsonNode origin = W1101Exchange.Object();
            W1101Exchange.Set(origin, "System", W1101Exchange.String("M"));
            W1101Exchange.Set(origin, "RecordId", W1101Exchange.String("m-" + id));
            W1101Exchange.Set(origin, "ShooterId", W1101Exchange.String("shooter-1"));
            W1101Exchange.Set(record, "Origin", origin);
            W1101Exchange.Set(record, "BaseRevision", W1101Exchange.Number(0));
            W1101Exchange.Set(record, "BaseChecksum", W1101Exchange.String(""));
            // ContentChecksum is hashed from the canonical form of the same snapshot node that is
            // stored below, so the two agree.
            W1101Exchange.Set(record, "ContentChecksum", W1101Exchange.String(W1101Exchange.Hash(W1101Exchange.Canonical(snapshot))));
            W1101Exchange.Set(record, "SessionSnapshot", snapshot);
            return record;
        }

        /// <summary>
        /// An extended package as M sends it: Direction M-TO-W, the sender and a SHA-256 over the
        /// compact form without Checksum.
        /// </summary>
        private string WriteMobilePackage(string name)
        {
            SmxJsonNode package = W1101Exchange.Object();
            W1101Exchange.Set(package, "Format", W1101Exchange.String("SCHIESSSPORT-MANAGER-EXCHANGE"));
            W1101Exchange.Set(package, "Extension", W1101Exchange.String(W1101Exchange.Extension));
            W1101Exchange.Set(package, "Direction", W1101Exchange.String("M-TO-W"));
            W1101Exchange.Set(package, "ExportId", W1101Exchange.String("export-1"));
            SmxJsonNode sender = W1101Exchange.Object();
            W1101Exchange.Set(sender, "Id", W1101Exchange.String("shooter-1"));
            W1101Exchange.Set(sender, "FirstName", W1101Exchange.String("Anna"));
            W1101Exchange.Set(sender, "LastName", W1101Exchange.String("Muster"));
            W1101Exchange.Set(package, "Sender", sender);
            SmxJsonNode records = new SmxJsonNode { Kind = SmxJsonKind.Array };
            // The first note contains a non-ASCII letter and escaped quotes, so string escaping
            // must survive writing and reading. The second record uses total mode with an empty
            // note.
            records.ArrayItems.Add(Record("a1", Snapshot("2026-02-01", "shots", "Grün \"gut\"")));
            records.ArrayItems.Add(Record("a2", Snapshot("2026-03-01", "total", "")));
            W1101Exchange.Set(package, "Records", records);
            W1101Exchange.Set(package, "ChecksumAlgorithm", W1101Exchange.String("SHA-256"));
            // The hash covers ToCompactJson(true), which leaves out the top-level Checksum.
            // Checksum is set last, so every other property is covered.
            W1101Exchange.Set(package, "Checksum", W1101Exchange.String(W1101Exchange.Hash(package.ToCompactJson(true))));
            return Write(name, package.ToCompactJson(false));
        }

        private string Write(string name, string text)
        {
            string path = Path.Combine(folder, name);
            // UTF8Encoding(false, true) writes no byte-order mark and throws on characters it
            // cannot encode instead of replacing them.
            File.WriteAllText(path, text, new UTF8Encoding(false, true));
            return path;
        }

        private static void Import(MainForm form, string file)
        {
            List<W1101ExchangePreview> items;
            // Reads and checks the file and returns one preview per record, which Apply then takes
            // together with the parsed package.
            SmxJsonNode package = form.W1101ReadSmxPackage(file, out items);
            // Stands for the confirmed preview: every record mapped to one local discipline.
            foreach (W1101ExchangePreview item in items) item.LocalDisciplineKey = "DSB|Luftgewehr|1.10";
            // The imported sessions and members end up in the AppData the form was built with.
            form.W1101ApplySmxPackage(package, items, null, file, "");
        }

        private static string Key(MobileSessionRecord x)
        {
            // Joins every compared field, the canonical form of the snapshot JSON and the shot
            // series as "number:values". Two sessions therefore give equal keys only if all of
            // these agree.
            return string.Join("|", x.Id, x.MemberId, x.Type, x.Date, x.InputMode, x.DisciplineId, x.Revision, x.RecordStatus, x.OriginSystem, x.OriginRecordId, x.ContentChecksum, x.ConfirmedRuleChecksum, x.LocalDisciplineKey,
                W1101Exchange.Canonical(SmxJsonParser.Parse(x.SessionSnapshotJson)), string.Join(";", x.ShotSeries.Select(s => s.Number + ":" + string.Join(",", s.Values))));
        }

        [Fact]
        public void ReturnExportReadsBackWithTheSameSessions()
        {
            AppData first = new AppData();
            Import(FormWith(first), WriteMobilePackage("m.smx"));
            // The two records of the package become two sessions.
            Assert.Equal(2, first.MobileSessions.Count);

            // The return export as in W1101ExportMobileSelection: compact JSON, UTF-8 without BOM.
            SmxJsonNode returned = W1101Exchange.CreateReturn(first.MobileSessions, Guid.NewGuid().ToString("N"), DateTime.UtcNow);
            string returnFile = Write("return.smx", returned.ToCompactJson(false));
            // W reads only packages sent by M; the return package itself is refused.
            List<W1101ExchangePreview> refused;
            // The message is compared as literal text, so rewording it in the reader breaks this
            // test.
            Assert.Equal("Falsche Übertragungsrichtung.", Assert.Throws<InvalidDataException>(() => FormWith(new AppData()).W1101ReadSmxPackage(returnFile, out refused)).Message);

            // M sends the same records back, addressed to W.
            SmxJsonNode answer = SmxJsonParser.Parse(File.ReadAllText(returnFile, Encoding.UTF8));
            // The export must already carry a checksum equal to the hash of its compact form
            // without Checksum.
            Assert.Equal(W1101Exchange.Hash(answer.ToCompactJson(true)), answer.Get("Checksum").AsString());
            // Sender takes the former Recipient. Recipient and the old Checksum are then removed,
            // and a new checksum is hashed over the result.
            W1101Exchange.Set(answer, "Direction", W1101Exchange.String("M-TO-W"));
            W1101Exchange.Set(answer, "Sender", answer.Get("Recipient"));
            answer.Properties.RemoveAll(x => x.Name == "Recipient" || x.Name == "Checksum");
            W1101Exchange.Set(answer, "Checksum", W1101Exchange.String(W1101Exchange.Hash(answer.ToCompactJson(true))));
            AppData second = new AppData();
            Import(FormWith(second), Write("answer.smx", answer.ToCompactJson(false)));

            // Both key lists are sorted, so only the contents of the sessions count, not their
            // order.
            Assert.Equal(first.MobileSessions.Select(Key).OrderBy(x => x), second.MobileSessions.Select(Key).OrderBy(x => x));
            // The total-mode record carries its totalScore of 371 into Total.
            Assert.Equal(371m, second.MobileSessions.Single(x => x.Id == "a2").Total);
            // The first import creates the member from the sender's first and last name. The
            // second import's sender is the former recipient, so only its id is checked.
            Assert.Equal("Anna Muster", first.Members.Single().FullName);
            Assert.Equal("shooter-1", second.Members.Single().Id);
        }

        [Fact]
        public void UpdateWithAnUpperCaseBaseChecksumIsAChangeNotAConflict()
        {
            AppData data = new AppData();
            string file = WriteMobilePackage("m.smx");
            Import(FormWith(data), file);
            // W edited the record to revision 2 and returned it; M's revision 3 builds on that.
            MobileSessionRecord local = data.MobileSessions.Single(x => x.Id == "a2");
            // Makes the local copy look like W's revision 2, with a content checksum from a
            // snapshot whose note differs.
            local.Revision = 2;
            local.ContentChecksum = W1101Exchange.Hash(W1101Exchange.Canonical(Snapshot("2026-03-01", "total", "in W")));
            SmxJsonNode package = SmxJsonParser.Parse(File.ReadAllText(file, Encoding.UTF8));
            SmxJsonNode record = package.Get("Records").ArrayItems[1];
            SmxJsonNode snapshot = Snapshot("2026-03-01", "total", "nachgetragen");
            W1101Exchange.Set(record, "Revision", W1101Exchange.Number(3));
            W1101Exchange.Set(record, "BaseRevision", W1101Exchange.Number(2));
            // The base checksum is sent in upper case. The test expects the reader to match it to
            // the lower-case local checksum anyway, giving the status "geändert" instead of a
            // conflict.
            W1101Exchange.Set(record, "BaseChecksum", W1101Exchange.String(local.ContentChecksum.ToUpperInvariant()));
            W1101Exchange.Set(record, "ContentChecksum", W1101Exchange.String(W1101Exchange.Hash(W1101Exchange.Canonical(snapshot))));
            W1101Exchange.Set(record, "SessionSnapshot", snapshot);
            // A new ExportId marks this as a separate export. Checksum is then removed and hashed
            // again over the edited package.
            W1101Exchange.Set(package, "ExportId", W1101Exchange.String("export-2"));
            package.Properties.RemoveAll(x => x.Name == "Checksum");
            W1101Exchange.Set(package, "Checksum", W1101Exchange.String(W1101Exchange.Hash(package.ToCompactJson(true))));
            List<W1101ExchangePreview> items;
            FormWith(data).W1101ReadSmxPackage(Write("update.smx", package.ToCompactJson(false)), out items);
            // The preview for a2 is found through its link to the existing local record.
            W1101ExchangePreview update = items.Single(x => x.Existing != null && x.Existing.Id == "a2");
            Assert.Equal("geändert", update.Status);
            Assert.False(update.Conflict);
        }

        [Fact]
        public void ChangedValueIsRefusedForItsChecksum()
        {
            string file = WriteMobilePackage("m.smx");
            // Changes one quoted date value after the checksum was computed, so the stored hash no
            // longer matches.
            File.WriteAllText(file, File.ReadAllText(file, Encoding.UTF8).Replace("\"2026-03-01\"", "\"2026-03-02\""), new UTF8Encoding(false));
            AppData data = new AppData();
            List<W1101ExchangePreview> items;
            InvalidDataException error = Assert.Throws<InvalidDataException>(() => FormWith(data).W1101ReadSmxPackage(file, out items));
            Assert.Equal("Die SHA-256-Prüfsumme des erweiterten SMX-Pakets stimmt nicht.", error.Message);
            // Reading throws before anything is applied, so no session is stored.
            Assert.Empty(data.MobileSessions);
        }

        [Fact]
        public void PlainPackageWithWrongChecksumIsRefused()
        {
            // A plain package has no Format or Direction. Its checksum does not match, and the
            // expected message is the plain-package one, not the extended one.
            string file = Write("plain.smx", "{\"Sender\":{\"Id\":\"s1\"},\"Records\":[{\"Id\":\"r1\",\"Revision\":1,\"Total\":95}],\"Checksum\":\"" + new string('0', 64) + "\"}");
            List<W1101ExchangePreview> items;
            Assert.Equal("Die SHA-256-Prüfsumme des SMX-Pakets stimmt nicht.", Assert.Throws<InvalidDataException>(() => FormWith(new AppData()).W1101ReadSmxPackage(file, out items)).Message);
        }

        [Fact]
        public void CompactJsonIsStable()
        {
            // The input has spacing and a newline, numbers written as 1.50, -0 and 1e3, escaped
            // characters, and a Checksum both at the top level and nested.
            string source = "{ \"b\" : [ 1.50, -0, 1e3, true, false, null, [] ],\n \"a\\u00fc\": \"x\\/y\\n\\u00e4\", \"Checksum\": \"c\", \"o\": { \"Checksum\": 1 } }";
            string once = SmxJsonParser.Parse(source).ToCompactJson(false);
            // The compact form drops only whitespace; numbers and escapes stay exactly as written.
            Assert.Equal("{\"b\":[1.50,-0,1e3,true,false,null,[]],\"a\\u00fc\":\"x\\/y\\n\\u00e4\",\"Checksum\":\"c\",\"o\":{\"Checksum\":1}}", once);
            Assert.Equal(once, SmxJsonParser.Parse(once).ToCompactJson(false));
            // With true, only the top-level Checksum is dropped; the nested o.Checksum stays.
            Assert.Equal("{\"b\":[1.50,-0,1e3,true,false,null,[]],\"a\\u00fc\":\"x\\/y\\n\\u00e4\",\"o\":{\"Checksum\":1}}", SmxJsonParser.Parse(once).ToCompactJson(true));
            Assert.Equal("x/y\nä", SmxJsonParser.Parse(once).Get("aü").AsString());
        }

        /// <summary>
        /// The cases are a duplicate key, a trailing comma, a leading zero, a raw tab inside a
        /// string and text after the value. Each must throw InvalidDataException.
        /// </summary>
        [Theory]
        [InlineData("{\"a\":1,\"a\":2}")]
        [InlineData("[1,]")]
        [InlineData("{\"a\":01}")]
        [InlineData("\"a\tb\"")]
        [InlineData("{} x")]
        public void MalformedJsonIsRefused(string text)
        {
            Assert.Throws<InvalidDataException>(() => SmxJsonParser.Parse(text));
        }

        [Fact]
        public void CatalogEnvelopeMustBeFlat()
        {
            // A string-valued Payload is accepted; an object-valued one is refused.
            Assert.Equal("v", SmxJsonParser.ParseCatalogEnvelope("{\"Payload\":\"v\"}").Get("Payload").AsString());
            Assert.Throws<InvalidDataException>(() => SmxJsonParser.ParseCatalogEnvelope("{\"Payload\":{\"x\":1}}"));
        }

        [Fact]
        public void PerformanceSamplesOfTwoSessionsComeInDateOrder()
        {
            AppData data = new AppData();
            MemberRecord member = new MemberRecord { FirstName = "Anna", LastName = "Muster" };
            data.Members.Add(member);
            // The sessions are added with the later one first, so the expected ascending result
            // shows that Build sorts by date.
            data.MobileSessions.Add(new MobileSessionRecord { MemberId = member.Id, Type = "training", Date = "2026-05-10", Total = 95m, DisciplineCode = "1.10", DisciplineName = "Luftgewehr" });
            data.MobileSessions.Add(new MobileSessionRecord { MemberId = member.Id, Type = "training", Date = "2026-02-01", Total = 90m, DisciplineCode = "1.10", DisciplineName = "Luftgewehr" });

            List<W1101PerformanceSample> samples = W1101Performance.Build(data, member.Id, new DateTime(2026, 1, 1), new DateTime(2026, 12, 31), "");
            Assert.Equal(new[] { new DateTime(2026, 2, 1), new DateTime(2026, 5, 10) }, samples.Select(x => x.Date));
            Assert.Equal(new[] { 90m, 95m }, samples.Select(x => x.Total));

            MainForm.W1800ComparisonRow row = MainForm.W1800Compare(samples).Single();
            // The single row compares the two samples in date order: 95 - 90 = 5, and the best
            // total is 95.
            Assert.Equal(5m, row.Change);
            Assert.Equal(95m, row.Best);
        }
    }
}
