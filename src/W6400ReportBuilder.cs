/*
 * Builds localized plain-text reports about the installation, data, license, network and document
 * catalog, and writes text files to disk with read-back checks. Each Build method queries
 * W6400OperationStore and W6328DocumentUpdater on its own and turns a failed read into an error
 * line, so a report is still produced when either source is unreadable. Every labelled row goes
 * through Line, which looks up a localized label by key and appends ": value".
 * BuildInstalledStatus produces two pages, which ToPrintableHtml escapes and wraps as two A4
 * sections. WriteVerifiedTextFile writes through a temporary file, swaps it into place, re-reads
 * it and returns its SHA-256 from FileHash.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Holds no fields, so the report methods share no state between calls.
    /// </summary>
    internal static class W6400ReportBuilder
    {
        /// <summary>
        /// Returns a short summary with one labelled row per line. The last-backup time is the
        /// later of the manual and automatic backup times. A failed state or catalog read shows as
        /// an error text in its row and is not thrown.
        /// </summary>
        internal static string BuildMaintenanceSummary(string dataRoot,string dataFile,string sharedFile,AppData data)
        {
            // state is used only when opsOk is true. detail carries the reason shown when the read
            // fails.
            W6400OperationState state;string detail="";bool opsOk=W6400OperationStore.TryRead(dataRoot,out state,out detail);
            DateTime last=opsOk?(state.LastManualBackupUtc>state.LastAutomaticBackupUtc?state.LastManualBackupUtc:state.LastAutomaticBackupUtc):DateTime.MinValue;
            W6328DocumentCatalog catalog;string documentError;bool docsOk=W6328DocumentUpdater.TryLoadActiveCatalog(out catalog,out documentError);
            StringBuilder sb=new StringBuilder();
            sb.AppendLine(W6400Text.F("SummaryVersion","2.0.0.0","A02000"));
            sb.AppendLine(Line("LabelCustomerId",W1703EditionConfig.CustomerId));
            sb.AppendLine(Line("LabelLicense",W6320ProLicense.StatusText));sb.AppendLine(Line("LabelWorkstations",W6320ProLicense.TotalWorkstations.ToString(CultureInfo.CurrentCulture)));
            sb.AppendLine(Line("LabelNetwork",W6100MultiUser.StatusMessage));
            // One message covers both files, so a missing file is reported without saying which of
            // the two it is.
            sb.AppendLine(Line("LabelData",File.Exists(dataFile)&&File.Exists(sharedFile)?W6400Text.T("BothWorkingFilesPresent"):W6400Text.T("WorkingFileMissing")));
            sb.AppendLine(Line("LabelDocuments",docsOk?W6400Text.F("CheckedDocumentRevision",catalog.Documents.Count,catalog.Revision):W6400Text.T("NotFullyChecked")+" · "+documentError));
            sb.AppendLine(Line("LabelLastBackup",last==DateTime.MinValue?W6400Text.T("NotRecordedYet"):last.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")));
            sb.AppendLine(Line("LabelOperationalStatus",opsOk?W6400Text.T("PrimaryMirrorReadable"):W6400Text.T("Error")+" · "+detail));
            // A null AppData or a null discipline list is reported as "0".
            sb.AppendLine(Line("LabelCustomDisciplines",data==null||data.CustomDisciplines==null?"0":data.CustomDisciplines.Count.ToString(CultureInfo.CurrentCulture)));
            // TrimEnd drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns a multi-section diagnostic text, with a blank line before each section heading.
        /// Unlike the other builders, it keeps its trailing newline.
        /// </summary>
        internal static string BuildDiagnostic(string dataRoot,string dataFile,string sharedFile,AppData data)
        {
            StringBuilder report=new StringBuilder();
            report.AppendLine(W6400Text.T("DiagnosticHeading"));
            report.AppendLine(Line("LabelCreated",DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")));
            report.AppendLine(Line("LabelProduct","W-2.0.0.0"));
            report.AppendLine(Line("LabelInternalVersion","A02000"));report.AppendLine(Line("LabelCustomerId",W1703EditionConfig.CustomerId));
            report.AppendLine();report.AppendLine(W6400Text.T("SectionProgram"));
            // The executable path is used for the presence check, the printed path and the SHA-256
            // hash below.
            string exe=System.Reflection.Assembly.GetExecutingAssembly().Location;Version assemblyVersion=System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            report.AppendLine(Line("ProgramFilePresent",YesNo(File.Exists(exe))));report.AppendLine(Line("ProgramPath",exe));
            report.AppendLine(Line("AssemblyVersion",assemblyVersion==null?W6400Text.T("Unknown"):assemblyVersion.ToString()));report.AppendLine(Line("ExpectedInternalVersion","A02000"));
            // The hash is taken only when the file exists, because FileHash opens the file and
            // would throw otherwise.
            report.AppendLine(Line("ProgramSha",File.Exists(exe)?FileHash(exe):W6400Text.T("NotAvailable")));
            report.AppendLine(Line("ClrLabel",Environment.Version.ToString()));report.AppendLine(Line("OperatingSystem",Environment.OSVersion.ToString()));
            report.AppendLine(Line("Process",Environment.Is64BitProcess?W6400Text.T("Bit64"):W6400Text.T("Bit32")));
            // Both helpers catch their own exceptions and write them as a row, so display or
            // printer problems cannot end the report.
            report.AppendLine();report.AppendLine(W6400Text.T("SectionDisplayPrinter"));AppendDisplayDiagnostic(report);AppendPrinterDiagnostic(report);
            report.AppendLine();report.AppendLine(W6400Text.T("SectionDataBackup"));report.AppendLine(Line("DataFolder",dataRoot));
            AppendFile(report,W6400Text.T("CompetitionData"),dataFile);AppendFile(report,W6400Text.T("MasterData"),sharedFile);report.AppendLine(Line("CurrentInventory",DataCounts(data)));
            W6400OperationState state;string detail;
            // A last-backup row appears only when the state is readable. Otherwise only the mirror
            // row, carrying the error detail, is written.
            if(W6400OperationStore.TryRead(dataRoot,out state,out detail))
            {
                DateTime last=state.LastManualBackupUtc>state.LastAutomaticBackupUtc?state.LastManualBackupUtc:state.LastAutomaticBackupUtc;
                report.AppendLine(Line("LabelLastBackup",last==DateTime.MinValue?W6400Text.T("NotRecordedYet"):last.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")));report.AppendLine(Line("StateMirror",W6400Text.T("Valid")));
            }
            else report.AppendLine(Line("StateMirror",W6400Text.T("Error")+" · "+detail));
            report.AppendLine();report.AppendLine(W6400Text.T("SectionLicenseNetwork"));report.AppendLine(Line("LicenseStatus",W6320ProLicense.StatusText));
            report.AppendLine(Line("LicenseIntegrity",W6320ProLicense.HasIntegrityFailure?W6400Text.T("Error"):W6400Text.T("NoErrorReported")));
            report.AppendLine(Line("InstallationIdPresent",YesNo(!String.IsNullOrWhiteSpace(W6320ProLicense.InstallationId))));
            report.AppendLine(Line("TotalWorkstations",W6320ProLicense.TotalWorkstations.ToString(CultureInfo.CurrentCulture)));
            report.AppendLine(Line("NetworkAvailable",YesNo(System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())));
            report.AppendLine(Line("NetworkRole",W6400Text.NetworkRoleText(W6100MultiUser.ActiveRole)));report.AppendLine(Line("NetworkStatus",W6100MultiUser.StatusMessage));
            // Ports use the invariant culture, so a port such as 50000 prints without a thousands
            // separator under cultures that would group it.
            report.AppendLine(Line("TcpPort",W6100MultiUser.TcpPort.ToString(CultureInfo.InvariantCulture)));report.AppendLine(Line("UdpPort",W6100MultiUser.DiscoveryPort.ToString(CultureInfo.InvariantCulture)));
            report.AppendLine();report.AppendLine(W6400Text.T("SectionDocuments"));
            W6328DocumentCatalog catalog;string documentError;
            if(W6328DocumentUpdater.TryLoadActiveCatalog(out catalog,out documentError))
            {
                report.AppendLine(Line("CheckedDocuments",W6400Text.T("Valid")));report.AppendLine(Line("Revision",catalog.Revision.ToString(CultureInfo.InvariantCulture)));
                report.AppendLine(Line("Files",catalog.Documents.Count.ToString(CultureInfo.CurrentCulture)));
                // Pages is the sum over all catalog entries, across every language and role.
                report.AppendLine(Line("Pages",catalog.Documents.Sum(x=>x.Pages).ToString(CultureInfo.CurrentCulture)));
            }
            else report.AppendLine(Line("CheckedDocuments",W6400Text.T("Error")+" · "+documentError));
            report.AppendLine();report.AppendLine(W6400Text.T("SectionTestBoundary"));report.AppendLine(W6400Text.T("TestBoundaryText"));
            return report.ToString();
        }

        /// <summary>
        /// Builds two texts: CurrentPage, with identity, license, documents, pool and backup data,
        /// and HistoryAppendix, with operation events and the document list. The operation state is
        /// read once and reused for both. The document catalog is loaded separately by
        /// AppendDocuments and again for the appendix.
        /// </summary>
        internal static W6400StatusReport BuildInstalledStatus(string dataRoot,AppData data)
        {
            W6400StatusReport result=new W6400StatusReport();
            W6400OperationState state;string operationsError;bool opsOk=W6400OperationStore.TryRead(dataRoot,out state,out operationsError);
            StringBuilder page=new StringBuilder();
            page.AppendLine(W6400Text.T("StatusHeading"));page.AppendLine(Line("LabelCurrentAsOf",DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")));page.AppendLine();
            page.AppendLine(Line("LabelName",W1703EditionConfig.FixedUserFirstName+" "+W1703EditionConfig.FixedUserLastName));
            page.AppendLine(Line("LabelClub",W1703EditionConfig.FixedHostClub));
            page.AppendLine(Line("LabelEdition",W1703EditionConfig.EditionText));
            page.AppendLine(Line("LabelCustomerId",W1703EditionConfig.CustomerId));
            page.AppendLine(Line("LabelProduct","Schießsport-Manager Wettkampf"));
            page.AppendLine(Line("ProgramVersion","W-2.0.0.0"));
            page.AppendLine(Line("InternalBuild","A02000"));
            string programPath=System.Reflection.Assembly.GetExecutingAssembly().Location;
            // The shown date is the last-write time of the executable file, or "NotDetermined"
            // when the file cannot be found.
            page.AppendLine(Line("BuildDateInstalled",File.Exists(programPath)?File.GetLastWriteTime(programPath).ToString("dd.MM.yyyy HH:mm:ss"):W6400Text.T("NotDetermined")));
            page.AppendLine(Line("Equipment",W6320ProLicense.StatusText));
            page.AppendLine(Line("LabelWorkstations",W6400Text.F("WorkstationBreakdown",W6320ProLicense.AdditionalWorkstations,W6320ProLicense.TotalWorkstations)));
            page.AppendLine(Line("ClientDefinition",W6400Text.T("ClientDefinitionText")));
            page.AppendLine(Line("ProgramLanguages",W6400Text.T("ProgramLanguageList")));
            page.AppendLine(Line("InstallationId",String.IsNullOrWhiteSpace(W6320ProLicense.InstallationId)?W6400Text.T("NotAvailable"):W6320ProLicense.InstallationId));
            page.AppendLine(Line("NetworkStatus",W6100MultiUser.StatusMessage));page.AppendLine();
            // AppendDocuments writes either its rows or a single error row, so page layout varies
            // with catalog readability.
            AppendDocuments(page);page.AppendLine();
            // Each of the three pool counts falls back to 0 when data or its discipline list is
            // null.
            int customCount=data==null||data.CustomDisciplines==null?0:data.CustomDisciplines.Count;
            int ownCount=data==null||data.CustomDisciplines==null?0:data.CustomDisciplines.Count(W6400FreeDisciplineService.IsSubmittedByCurrentCustomer);
            // Null entries are skipped, so they count toward customCount but never toward
            // hiddenCount.
            int hiddenCount=data==null||data.CustomDisciplines==null?0:data.CustomDisciplines.Count(x=>x!=null&&x.Hidden);
            page.AppendLine(Line("FreeDisciplinePool",W6400Text.F("PoolBreakdown",customCount,ownCount,hiddenCount)));
            // Picks the greatest revision by case-insensitive string order, not by number: "9"
            // sorts above "10". The result is "" without data, or null when no entry has a
            // revision, and both print as LocalPoolNoApprovedRevision.
            string revision=data==null||data.CustomDisciplines==null?"":data.CustomDisciplines.Where(x=>x!=null&&!String.IsNullOrWhiteSpace(x.PoolRevision)).Select(x=>x.PoolRevision).OrderByDescending(x=>x,StringComparer.OrdinalIgnoreCase).FirstOrDefault();
            page.AppendLine(Line("PoolRevision",String.IsNullOrWhiteSpace(revision)?W6400Text.T("LocalPoolNoApprovedRevision"):revision));
            page.AppendLine(Line("DataInventory",DataCounts(data)));
            if(opsOk)
            {
                DateTime last=state.LastManualBackupUtc>state.LastAutomaticBackupUtc?state.LastManualBackupUtc:state.LastAutomaticBackupUtc;
                page.AppendLine(Line("LabelLastBackup",last==DateTime.MinValue?W6400Text.T("NotRecordedYet"):last.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")));
                // InstalledUtc is printed as stored. Unlike the backup time, a DateTime.MinValue
                // value is not replaced by a "not recorded" text.
                page.AppendLine(Line("VersionFirstStarted",state.InstalledUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")));
            }
            else page.AppendLine(Line("LabelOperationalStatus",W6400Text.T("Error")+" · "+operationsError));
            page.AppendLine();page.AppendLine(W6400Text.T("RecentChanges"));page.AppendLine(W6400Text.T("RecentChangesText"));
            page.AppendLine(W6400Text.T("DocsPhaseText"));
            page.AppendLine();page.AppendLine(W6400Text.T("DeliverySeparationText"));
            result.CurrentPage=page.ToString().TrimEnd();
            StringBuilder history=new StringBuilder();history.AppendLine(W6400Text.T("HistoryHeading"));
            // Three outcomes: unreadable state gives the HistoryUnreadable row with the error,
            // readable state with no events gives NoHistory, and otherwise the events are listed.
            if(!opsOk||state.Events.Count==0)history.AppendLine(opsOk?W6400Text.T("NoHistory"):Line("HistoryUnreadable",operationsError));
            else
            {
                // Events are listed newest first, one "local time | kind | detail" line each.
                foreach(W6400OperationEvent item in state.Events.OrderByDescending(x=>x.Utc))
                    history.AppendLine(item.Utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")+" | "+item.Kind+" | "+item.Detail);
            }
            history.AppendLine();history.AppendLine(W6400Text.T("DocumentAppendixHeading"));
            W6328DocumentCatalog catalog;string documentError;
            if(W6328DocumentUpdater.TryLoadActiveCatalog(out catalog,out documentError))
            {
                // Documents are sorted by language code, then by role.
                foreach(W6328DocumentDescriptor document in catalog.Documents.OrderBy(x=>x.LanguageCode).ThenBy(x=>x.Role))
                    history.AppendLine(document.LanguageCode+" | "+document.Role+" | "+document.Pages.ToString(CultureInfo.CurrentCulture)+" "+W6400Text.T("Pages")+" | "+document.RelativePath);
            }
            else history.AppendLine(Line("DocumentListUnreadable",documentError));
            // Both pages are trimmed of trailing newlines before being stored in the result.
            result.HistoryAppendix=history.ToString().TrimEnd();return result;
        }

        /// <summary>
        /// A null report yields two empty page sections. Text is HTML-escaped before line breaks
        /// become &lt;br&gt;, so the inserted tags are not escaped.
        /// </summary>
        internal static string ToPrintableHtml(W6400StatusReport report)
        {
            // "\r\n" is replaced before "\n", so a Windows line ending turns into one <br> instead
            // of two.
            string first=Html(report==null?"":report.CurrentPage).Replace("\r\n","<br>").Replace("\n","<br>");
            string second=Html(report==null?"":report.HistoryAppendix).Replace("\r\n","<br>").Replace("\n","<br>");
            // Each section is styled as an A4 sheet, and the print rules break after every section
            // except the last. The :first-line rule styles the text before the first <br> as the
            // page heading.
            return "<!doctype html><html lang=\""+W6400Text.LanguageCode+"\"><head><meta charset=\"utf-8\"><title>"+Html(W6400Text.T("StatusHtmlTitle"))+"</title><style>@page{size:A4;margin:14mm}*{box-sizing:border-box}body{margin:0;background:#e5e7eb;font:11pt 'Segoe UI',Arial,sans-serif;color:#000}.page{width:210mm;min-height:297mm;margin:8mm auto;padding:14mm;background:#fff;border-top:7mm solid #0b4ea2;box-shadow:0 2mm 7mm #888;line-height:1.45}.page:first-line{font-weight:800;color:#0b4ea2;font-size:18pt}@media print{body{background:#fff}.page{margin:0;box-shadow:none;page-break-after:always}.page:last-child{page-break-after:auto}}</style></head><body><section class=\"page\">"+first+"</section><section class=\"page\">"+second+"</section></body></html>";
        }

        /// <summary>
        /// Returns the SHA-256 of the file as 64 lowercase hex characters. FileShare.ReadWrite lets
        /// it read files that other handles hold open for writing. It throws when the file is
        /// missing, so callers check existence first.
        /// </summary>
        internal static string FileHash(string path)
        {
            using(FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite))
            using(SHA256 sha=SHA256.Create())
            {
                StringBuilder sb=new StringBuilder(64);
                foreach(byte b in sha.ComputeHash(stream))sb.Append(b.ToString("x2",CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Writes content as UTF-8, with an optional BOM, and returns the SHA-256 of the written
        /// file. The target is replaced only after the temporary copy reads back byte for byte. A
        /// failure after the swap restores the previous file when possible, then rethrows.
        /// </summary>
        internal static string WriteVerifiedTextFile(string path,string content,bool utf8Bom)
        {
            if(String.IsNullOrWhiteSpace(path))throw new ArgumentException("path");
            string full=Path.GetFullPath(path);string parent=Path.GetDirectoryName(full);
            // A path whose directory name is null or blank, such as a drive root, is rejected
            // before anything is created.
            if(String.IsNullOrWhiteSpace(parent))throw new ArgumentException("path");
            Directory.CreateDirectory(parent);
            // Content is encoded without a BOM, and the BOM is added separately, so bytes holds
            // exactly what both read-back comparisons expect. Null content writes an empty file,
            // or only the BOM.
            byte[] contentBytes=new UTF8Encoding(false).GetBytes(content??"");
            byte[] preamble=utf8Bom?new UTF8Encoding(true).GetPreamble():new byte[0];
            byte[] bytes=new byte[preamble.Length+contentBytes.Length];
            Buffer.BlockCopy(preamble,0,bytes,0,preamble.Length);Buffer.BlockCopy(contentBytes,0,bytes,preamble.Length,contentBytes.Length);
            // The GUID suffixes keep the temp and backup names unique. Both sit beside the target,
            // in the same directory as File.Replace works on.
            string temp=full+".neu-"+Guid.NewGuid().ToString("N");string backup=full+".alt-"+Guid.NewGuid().ToString("N");
            // moved means the target now holds the new bytes, and committed means that content
            // passed verification. The catch and finally blocks decide their cleanup from these
            // flags.
            bool existed=File.Exists(full);bool moved=false;bool committed=false;
            try
            {
                // CreateNew fails rather than overwrite an existing temp file. WriteThrough and
                // Flush(true) ask for the bytes to reach the disk before the read-back.
                using(FileStream output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,8192,FileOptions.WriteThrough))
                {output.Write(bytes,0,bytes.Length);output.Flush(true);}
                // The temp file is verified before the target is touched, so a bad write leaves
                // the original unchanged.
                if(!File.ReadAllBytes(temp).SequenceEqual(bytes))throw new InvalidDataException(W6400Text.T("ReportReadbackFailed"));
                // File.Replace keeps the old content in the backup file. Passing true ignores
                // errors merging file metadata.
                if(existed)File.Replace(temp,full,backup,true);else File.Move(temp,full);
                moved=true;
                // The second read-back checks the file at its final name, after the swap.
                if(!File.ReadAllBytes(full).SequenceEqual(bytes))throw new InvalidDataException(W6400Text.T("ReportReadbackFailed"));
                committed=true;return FileHash(full);
            }
            catch
            {
                // Rollback runs only after the swap. An existing original comes back from the
                // backup, and a newly created file is deleted. Errors during rollback are
                // swallowed so that the original exception is the one rethrown.
                if(moved&&existed&&File.Exists(backup))
                {
                    try{if(File.Exists(full))File.Replace(backup,full,null,true);else File.Move(backup,full);}
                    catch{}
                }
                else if(moved&&!existed)
                {
                    try{if(File.Exists(full))File.Delete(full);}catch{}
                }
                throw;
            }
            finally
            {
                // The temp file is always removed. The backup is deleted only after a verified
                // commit, so on failure the old content can remain in the ".alt-" file if
                // restoring it failed.
                try{if(File.Exists(temp))File.Delete(temp);}catch{}
                if(committed)
                {
                    try{if(File.Exists(backup))File.Delete(backup);}catch{}
                }
            }
        }

        /// <summary>
        /// Writes the catalog revision, the sorted distinct languages with their count, and one
        /// line per role giving the number of files and total pages. A failed load writes one error
        /// row instead.
        /// </summary>
        private static void AppendDocuments(StringBuilder page)
        {
            W6328DocumentCatalog catalog;string error;
            if(!W6328DocumentUpdater.TryLoadActiveCatalog(out catalog,out error)){page.AppendLine(Line("LabelDocuments",W6400Text.T("NotFullyChecked")+" · "+error));return;}
            page.AppendLine(Line("DocumentRevision",catalog.Revision.ToString(CultureInfo.InvariantCulture)));
            string[] languages=catalog.Documents.Select(x=>x.LanguageCode).Distinct().OrderBy(x=>x).ToArray();
            page.AppendLine(Line("DocumentLanguages",languages.Length.ToString(CultureInfo.CurrentCulture)+" · "+String.Join(", ",languages)));
            // Roles are printed in sorted key order, each with its file count and summed page
            // count.
            foreach(IGrouping<string,W6328DocumentDescriptor> role in catalog.Documents.GroupBy(x=>x.Role).OrderBy(x=>x.Key))
                page.AppendLine(W6400Text.F("DocumentsByRole",role.Key,role.Count(),role.Sum(x=>x.Pages)));
        }

        private static void AppendFile(StringBuilder report,string label,string path)
        {
            // The path is always printed. A second line then reports either the file size in bytes
            // with its hash, or that the file is missing.
            report.AppendLine(label+" · "+W6400Text.T("PathLabel")+": "+path);
            if(!File.Exists(path)){report.AppendLine(label+": "+W6400Text.T("MissingOrNotCreated"));return;}
            FileInfo info=new FileInfo(path);report.AppendLine(label+": "+W6400Text.F("FilePresent",info.Length,FileHash(path)));
        }

        /// <summary>
        /// Reports the primary screen size, the working area, the DPI and the scaling percentage.
        /// Any exception is written as a DisplayDetection error row.
        /// </summary>
        private static void AppendDisplayDiagnostic(StringBuilder report)
        {
            try
            {
                Screen primary=Screen.PrimaryScreen;
                if(primary==null){report.AppendLine(Line("PrimaryScreen",W6400Text.T("NotAvailable")));return;}
                report.AppendLine(Line("PrimaryScreen",W6400Text.F("PixelsByPixels",primary.Bounds.Width,primary.Bounds.Height)));
                report.AppendLine(Line("WorkingArea",W6400Text.F("PixelsByPixels",primary.WorkingArea.Width,primary.WorkingArea.Height)));
                // Graphics.FromHwnd(IntPtr.Zero) gives a desktop graphics context, which supplies
                // the DPI values.
                using(Graphics graphics=Graphics.FromHwnd(IntPtr.Zero))
                {
                    // Scale is DPI divided by the 96 DPI baseline, as a rounded percentage: 120
                    // DPI gives 125 and 144 DPI gives 150.
                    int sx=(int)Math.Round(graphics.DpiX/96.0f*100);int sy=(int)Math.Round(graphics.DpiY/96.0f*100);
                    report.AppendLine(Line("ScreenDpi",W6400Text.F("DpiByDpi",graphics.DpiX,graphics.DpiY)));report.AppendLine(Line("ScreenScale",W6400Text.F("PercentByPercent",sx,sy)));
                }
            }
            catch(Exception error){report.AppendLine(Line("DisplayDetection",W6400Text.T("Error")+" · "+error.Message));}
        }

        private static void AppendPrinterDiagnostic(StringBuilder report)
        {
            try
            {
                // Installed printer names are sorted case-insensitively in the current culture.
                List<string> printers=System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().OrderBy(x=>x,StringComparer.CurrentCultureIgnoreCase).ToList();
                var defaultSettings=new System.Drawing.Printing.PrinterSettings();
                // A new PrinterSettings refers to the default printer. When it is invalid or has a
                // blank name, NotAvailable is shown.
                string defaultPrinter=defaultSettings.IsValid&&!String.IsNullOrWhiteSpace(defaultSettings.PrinterName)?defaultSettings.PrinterName:W6400Text.T("NotAvailable");
                report.AppendLine(Line("DefaultPrinter",defaultPrinter));report.AppendLine(Line("InstalledPrinters",printers.Count.ToString(CultureInfo.CurrentCulture)));
                report.AppendLine(Line("PrinterList",printers.Count==0?W6400Text.T("NoneFound"):String.Join("; ",printers.ToArray())));
            }
            catch(Exception error){report.AppendLine(Line("PrinterDetection",W6400Text.T("Error")+" · "+error.Message));}
        }

        /// <summary>
        /// A null AppData gives a separate message. Otherwise each null collection counts as 0 in
        /// the formatted counts.
        /// </summary>
        private static string DataCounts(AppData data)
        {
            if(data==null)return W6400Text.T("NoLoadedInventory");
            return W6400Text.F("DataCounts",Count(data.Competitions),Count(data.Members),Count(data.StartRegistrations),Count(data.Organizations),Count(data.CustomDisciplines));
        }
        private static int Count<T>(ICollection<T> values){return values==null?0:values.Count;}
        private static string YesNo(bool value){return value?W6400Text.T("Yes"):W6400Text.T("No");}
        /// <summary>
        /// labelKey is a localization key passed to W6400Text.T, not the text that is displayed.
        /// </summary>
        private static string Line(string labelKey,string value){return W6400Text.T(labelKey)+": "+value;}
        /// <summary>
        /// "&amp;" is replaced first so that the entities added afterwards are not escaped a second
        /// time. Null becomes an empty string.
        /// </summary>
        private static string Html(string value){return (value??"").Replace("&","&amp;").Replace("<","&lt;").Replace(">","&gt;").Replace("\"","&quot;");}
    }
}
