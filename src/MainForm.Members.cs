/*
 * Handles member tasks for the main form. A dialog picks active members with e-mail addresses and
 * passes a BCC mailto URI to the default mail program. An evaluation collects each shooter's best
 * K18–K23 totals from stored competitions and derives an award level. Matching start registrations
 * are copied into the open competition as participants with consecutive start numbers. A CSV
 * import creates or updates members. The import and the start transfer both stop early in
 * read-only mode, and the transfer saves only when at least one participant was added.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Linq;
using System.Windows.Forms;
namespace SchiesssportManagerW;
public partial class MainForm : Form
{
    /// <summary>
    /// The CheckedListBox is filled in the same order as candidates, so a checked index always
    /// points at candidates[index]. Every button handler depends on that match.
    /// </summary>
    private void ShowMemberEmailComposer(IWin32Window owner, IEnumerable<string> preselectedIds)
    {
        // The sort by club, last name and first name fixes the list order, and with it the index
        // mapping used below.
        List<MemberRecord> candidates = data.Members.Where(x => x != null && x.Active && !string.IsNullOrWhiteSpace(x.Email)).OrderBy(x => x.Club).ThenBy(x => x.LastName).ThenBy(x => x.FirstName).ToList();
        if (candidates.Count == 0) { W500Localization.ShowMessage("Es sind keine aktiven Mitglieder mit E-Mail-Adresse vorhanden.", "Keine Empfänger", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // A null preselection counts as empty, and ids are compared without regard to case.
        HashSet<string> selected = new HashSet<string>(preselectedIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        using Form form = new();
        form.Text = W500Localization.ProgramText("Mitglieder per E-Mail informieren");
        form.StartPosition = FormStartPosition.CenterParent; form.Size = new System.Drawing.Size(900,720); form.MinimumSize = new System.Drawing.Size(760,600);
        TableLayoutPanel root=new(){Dock=DockStyle.Fill,ColumnCount=1,RowCount=5,Padding=new Padding(12)};
        // Row heights from top to bottom: notice 42px, recipient list 45%, selection buttons 92px,
        // message area 55%, dialog buttons 54px.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,42)); root.RowStyles.Add(new RowStyle(SizeType.Percent,45)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,92)); root.RowStyles.Add(new RowStyle(SizeType.Percent,55)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,54));
        root.Controls.Add(new Label{Dock=DockStyle.Fill,Text="Empfänger werden aus Datenschutzgründen im BCC-Feld eingetragen. Der Versand erfolgt erst nach deiner Bestätigung im normalen E-Mail-Programm.",TextAlign=System.Drawing.ContentAlignment.MiddleLeft},0,0);
        CheckedListBox recipients=new(){Dock=DockStyle.Fill,CheckOnClick=true,Font=new System.Drawing.Font("Segoe UI",9.5f)}; for(int i=0;i<candidates.Count;i++){MemberRecord x=candidates[i];recipients.Items.Add(x.FullName+" · "+x.Club+" · "+x.Email,selected.Contains(x.Id));}
        root.Controls.Add(recipients,0,1);
        FlowLayoutPanel actions=new(){Dock=DockStyle.Fill,FlowDirection=FlowDirection.LeftToRight,WrapContents=true,Padding=new Padding(0,7,0,0)}; Button all=MakeButton("Alle aktiven auswählen");Button none=MakeButton("Auswahl aufheben");Button host=MakeButton("Nur Gastgeberverein");
        // The host button sets every item, so it replaces the current selection rather than adding
        // to it. The club comes from the open competition, or from the default host club when none
        // is open. Null clubs compare as empty.
        all.Click+=(_,_)=>{for(int i=0;i<recipients.Items.Count;i++)recipients.SetItemChecked(i,true);};none.Click+=(_,_)=>{for(int i=0;i<recipients.Items.Count;i++)recipients.SetItemChecked(i,false);};host.Click+=(_,_)=>{string club=current==null?data.Settings.DefaultHostClub:current.HostClub;for(int i=0;i<candidates.Count;i++)recipients.SetItemChecked(i,string.Equals(candidates[i].Club??"",club??"",StringComparison.OrdinalIgnoreCase));};
        actions.Controls.Add(all);actions.Controls.Add(none);actions.Controls.Add(host);root.Controls.Add(actions,0,2);W5209ResponsiveLayout.BindWrappedFlowHeight(actions,92);
        TableLayoutPanel msg=new(){Dock=DockStyle.Fill,ColumnCount=2,RowCount=3,Padding=new Padding(0,6,0,0)}; msg.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,130));msg.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));msg.RowStyles.Add(new RowStyle(SizeType.Absolute,42));msg.RowStyles.Add(new RowStyle(SizeType.Absolute,42));msg.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        ComboBox preset=NewCombo();preset.Items.AddRange(new object[]{"Freier Betreff","Turnierhinweis","Arbeitseinsatz am Schießstand"});preset.SelectedIndex=0;TextBox subject=NewText();TextBox bodyBox=new TextBox{Dock=DockStyle.Fill,Multiline=true,ScrollBars=ScrollBars.Vertical,Font=new System.Drawing.Font("Segoe UI",10f)};
        // Index 0 leaves the subject as it is. The other presets overwrite anything already typed.
        preset.SelectedIndexChanged+=(_,_)=>{if(preset.SelectedIndex==1)subject.Text=W500Localization.ProgramText("Anstehendes Turnier");else if(preset.SelectedIndex==2)subject.Text=W500Localization.ProgramText("Arbeitseinsatz am Schießstand");};
        msg.Controls.Add(NewRightLabel("Vorlage"),0,0);msg.Controls.Add(preset,1,0);msg.Controls.Add(NewRightLabel("Betreff"),0,1);msg.Controls.Add(subject,1,1);msg.Controls.Add(NewRightLabel("Nachricht"),0,2);msg.Controls.Add(bodyBox,1,2);root.Controls.Add(msg,0,3);
        FlowLayoutPanel buttons=new(){Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false,Padding=new Padding(0,9,0,0)};Button close=MakeButton("Schließen");Button ok=MakeButton("Im E-Mail-Programm öffnen",null,true);
        close.Click+=(_,_)=>form.Close();
        // The dialog stays open after a successful hand-off, so the user can send a second
        // message.
        ok.Click+=(_,_)=>{List<string> selectedMails=new();foreach(int index in recipients.CheckedIndices)selectedMails.Add(candidates[index].Email.Trim());
            // Blank addresses are dropped and duplicates are removed without regard to case. Two
            // members who share one address therefore produce a single BCC entry.
            selectedMails=selectedMails.Where(x=>x.Length>0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();if(selectedMails.Count==0){W500Localization.ShowMessage("Bitte mindestens einen Empfänger auswählen.","Keine Empfänger",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
            // The addresses are comma-joined and escaped as one value. The subject is trimmed, but
            // the body is passed unchanged, including its line breaks.
            string mailto="mailto:?bcc="+Uri.EscapeDataString(string.Join(",",selectedMails))+"&subject="+Uri.EscapeDataString(subject.Text.Trim())+"&body="+Uri.EscapeDataString(bodyBox.Text);
            // If the launch fails, the addresses are copied to the clipboard separated by
            // semicolons. A clipboard failure is ignored so that the warning still appears.
            try{Process.Start(new ProcessStartInfo(mailto){UseShellExecute=true});}catch(Exception ex){try{Clipboard.SetText(string.Join(";",selectedMails));}catch{}W500Localization.ShowMessage("Das Standard-E-Mail-Programm konnte nicht geöffnet werden. Die BCC-Adressen wurden nach Möglichkeit in die Zwischenablage kopiert.\n\n"+ex.Message,"E-Mail-Programm nicht verfügbar",MessageBoxButtons.OK,MessageBoxIcon.Warning);}};
        buttons.Controls.Add(close);buttons.Controls.Add(ok);root.Controls.Add(buttons,0,4);form.Controls.Add(root);W400ThemeManager.ShowDialogPrepared(form,owner);
    }
    /// <summary>
    /// Only K18–K23 and their LV variants are counted. An LV result is filed under its base code,
    /// and only the highest total per shooter and base code is kept.
    /// </summary>
    private void ShowAdmiralEvaluation()
    {
        Dictionary<string,Dictionary<string,decimal>> best=new(StringComparer.OrdinalIgnoreCase);Dictionary<string,string> display=new(StringComparer.OrdinalIgnoreCase);
        foreach(CompetitionRecord record in data.Competitions)
        {
            string nc=NormalizeDisciplineCode(record.DisciplineCode);if(nc!="K18"&&nc!="K18LV"&&nc!="K19"&&nc!="K19LV"&&nc!="K20"&&nc!="K20LV"&&nc!="K21"&&nc!="K21LV"&&nc!="K22"&&nc!="K22LV"&&nc!="K23"&&nc!="K23LV")continue;
            // Shooters are keyed by upper-cased "name|club". For example, K20LV 130 and K20 127
            // for the same key leave K20 = 130. The display text is overwritten with the spelling
            // from the latest row seen.
            foreach(ParticipantResult row in record.Participants){string key=(row.FullName+"|"+row.Club).Trim().ToUpperInvariant();if(!best.ContainsKey(key))best[key]=new Dictionary<string,decimal>(StringComparer.OrdinalIgnoreCase);string baseCode=nc.EndsWith("LV",StringComparison.OrdinalIgnoreCase)?nc.Substring(0,nc.Length-2):nc;if(!best[key].TryGetValue(baseCode,out decimal previous)||row.Total>previous)best[key][baseCode]=row.Total;display[key]=row.FullName+" – "+row.Club;}
        }
        StringBuilder text=new();text.AppendLine(W500Localization.ProgramText("DSU Admiral-Pokal – Auswertung aus gespeicherten Ergebnissen"));text.AppendLine(W500Localization.ProgramText("Mindestleistung je benötigter Disziplin: 125 Punkte"));text.AppendLine();int found=0;
        // K18 and K19 count as the same requirement through the maximum of the two. A discipline
        // with no stored result scores 0.
        foreach(var kv in best.OrderBy(x=>display[x.Key])){decimal k18=Math.Max(GetScore(kv.Value,"K18"),GetScore(kv.Value,"K19"));decimal k20=GetScore(kv.Value,"K20");decimal k21=GetScore(kv.Value,"K21");decimal k22=GetScore(kv.Value,"K22");decimal k23=GetScore(kv.Value,"K23");string level="noch keine Stufe";
            // Each later check overwrites the earlier level, and 125 counts as a pass. Example:
            // K18 130, K20 126, K21 124 gives DSU-KADETT, because K21 misses the KAPITÄN
            // requirement.
            if(k18>=125)level="DSU-KADETT";if(k18>=125&&k20>=125&&k21>=125)level="DSU-KAPITÄN";if(k18>=125&&k20>=125&&k21>=125&&k22>=125&&k23>=125)level="DSU-ADMIRAL";text.AppendLine(display[kv.Key]);text.AppendLine("  K18/K19: "+k18.ToString("0.##")+" | K20: "+k20.ToString("0.##")+" | K21: "+k21.ToString("0.##")+" | K22: "+k22.ToString("0.##")+" | K23: "+k23.ToString("0.##"));text.AppendLine("  "+W500Localization.ProgramText("Höchste erreichte Stufe: ")+W500Localization.ProgramText(level));text.AppendLine();found++;}
        // found counts the shooters listed, so it is zero only when no K18–K23 results are stored
        // at all.
        if(found==0)text.AppendLine(W500Localization.ProgramText("Noch keine passenden Ergebnisse aus K18 bis K23 gespeichert."));ShowTextPreview("DSU Admiral-Pokal",text.ToString());
    }
    /// <summary>
    /// A missing discipline yields 0, which always stays below the 125 threshold.
    /// </summary>
    private decimal GetScore(Dictionary<string,decimal> scores,string code){return scores.TryGetValue(code,out decimal value)?value:0m;}
    /// <summary>
    /// Returns the number of participants added, or 0 whenever a precondition stops the transfer.
    /// </summary>
    private int TransferMatchingStartsToCurrentCompetition()
    {
        // Unsaved edits are read into current first, so the following checks see what is on
        // screen.
        if(readOnlyMode){ShowExpiredNotice();return 0;}if(current==null){W500Localization.ShowMessage("Bitte zuerst einen Wettkampf anlegen oder öffnen.");return 0;}ReadControlsToCurrent();
        if(!HasCompleteScoringConfiguration(current)){W500Localization.ShowMessage("Bitte zuerst die Wertungsfelder Serien, Schüsse je Serie und Maximalwert vollständig mit Werten größer als 0 eintragen.","Wertungsdaten fehlen",MessageBoxButtons.OK,MessageBoxIcon.Warning);return 0;}
        string currentCode=NormalizeDisciplineCode(current.DisciplineCode);if(string.IsNullOrWhiteSpace(currentCode)){W500Localization.ShowMessage("Bitte zuerst eine Disziplin für den aktuellen Wettkampf auswählen.");return 0;}
        // A registration matches when its normalized discipline equals the current one and it
        // either has no competition id, carries the current id, or has the same name (ignoring
        // case) on the same calendar date.
        List<StartRegistration> starts=data.StartRegistrations.Where(x=>NormalizeDisciplineCode(x.DisciplineCode)==currentCode&&(string.IsNullOrWhiteSpace(x.CompetitionId)||x.CompetitionId==current.Id||(string.Equals(x.CompetitionName,current.Name,StringComparison.OrdinalIgnoreCase)&&x.CompetitionDate.Date==current.Date.Date))).ToList();int added=0;
        // Registrations for unknown member ids are skipped. A member already present by first
        // name, last name and club (ignoring case) is not added again. Because new rows join
        // Participants right away, this check also blocks duplicates within a single run.
        foreach(StartRegistration start in starts){MemberRecord member=data.Members.FirstOrDefault(x=>x.Id==start.MemberId);if(member==null)continue;if(current.Participants.Any(x=>string.Equals(x.FirstName,member.FirstName,StringComparison.OrdinalIgnoreCase)&&string.Equals(x.LastName,member.LastName,StringComparison.OrdinalIgnoreCase)&&string.Equals(x.Club,member.Club,StringComparison.OrdinalIgnoreCase)))continue;
            // The start number is recomputed for each row from the participants added so far, so
            // new numbers run on consecutively. The series list gets one zero per configured
            // series, and the note joins whichever of team and note are non-blank.
            ParticipantResult row=new(){StartNumber=NextStartNumber(),FirstName=member.FirstName,LastName=member.LastName,Club=member.Club,BirthDate=member.BirthDate,Gender=member.Gender,ValueClass=DetermineValueClass(member,current.Date),Execution=start.Execution,Sight=start.Sight,Team=start.Team,SeriesValues=Enumerable.Repeat(0m,current.SeriesCount).ToList(),Note=string.Join(" · ",new[] {start.Team,start.Note}.Where(x=>!string.IsNullOrWhiteSpace(x)))};
            current.Participants.Add(row);added++;
        }
        if(added>0){PersistCurrentSilently();RefreshParticipantViews();W500Localization.ShowMessage(added.ToString()+" passende Starts wurden in den aktuellen Wettkampf übernommen.");}else W500Localization.ShowMessage("Es wurden keine neuen passenden Starts gefunden.");
        return added;
    }
    /// <summary>
    /// Non-numeric start numbers are ignored. For example, "3", "12" and "A" give "13", and an
    /// empty list gives "1". current must not be null.
    /// </summary>
    private string NextStartNumber(){int max=0;foreach(ParticipantResult p in current!.Participants){if(int.TryParse(p.StartNumber,System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out int n))max=Math.Max(max,n);}return (max+1).ToString(System.Globalization.CultureInfo.InvariantCulture);}
    private bool ImportMembersCsv()
    {
        if(readOnlyMode){ShowExpiredNotice();return false;}
        using OpenFileDialog dialog=new();dialog.Filter=W500Localization.ProgramText("CSV-Datei (*.csv)|*.csv|Textdatei (*.txt)|*.txt");
        if(dialog.ShowDialog(this)!=DialogResult.OK)return false;
        string[] lines=ReadCsvLinesUtf8First(dialog.FileName);
        // A header line plus at least one more line is required.
        if(lines.Length<2){W500Localization.ShowMessage("Die Datei enthält keine Datensätze.");return false;}
        // The header line decides the delimiter: semicolon wins ties. A header with neither
        // character therefore uses ';'.
        char delimiter=lines[0].Count(c=>c==';')>=lines[0].Count(c=>c==',')?';':',';
        // Header names are trimmed and lose trailing asterisks before being mapped to canonical
        // names, so "Vorname*" and "Vorname" match the same key.
        List<string> headers=ParseDelimitedLine(lines[0],delimiter).Select(x=>W500Localization.Canonical(x.Trim().TrimEnd('*'))).ToList();
        int created=0;int updated=0;
        for(int i=1;i<lines.Length;i++)
        {
            // Cells are matched to headers by position. Missing trailing cells become "", extra
            // cells are ignored, and a repeated header keeps the later column.
            if(string.IsNullOrWhiteSpace(lines[i])){continue;}List<string> row=ParseDelimitedLine(lines[i],delimiter);Dictionary<string,string> v=new(StringComparer.OrdinalIgnoreCase);for(int c=0;c<headers.Count;c++)v[headers[c]]=c<row.Count?row[c].Trim():"";
            // Rows without a first or last name are skipped and not counted. The club is chosen
            // via Prefer from the Verein column and a host-club fallback, which depends on
            // HostClubEditable.
            if(string.IsNullOrWhiteSpace(Value(v,"Vorname")) || string.IsNullOrWhiteSpace(Value(v,"Nachname"))){continue;}string club=Prefer(Value(v,"Verein"),HostClubEditable?data.Settings.DefaultHostClub:FixedHostClub);
            // A new member is added to data.Members before it is filled. FindExistingMember
            // decides between creating and updating.
            MemberRecord existing=FindExistingMember(v,club);if(existing==null){existing=new MemberRecord();data.Members.Add(existing);created++;}else updated++;
            FillMember(existing,v,club,Value(v,"Melde-ID"));AddClub(club);
        }SaveData();W500Localization.ShowMessage("CSV-Import abgeschlossen.\nNeue Schützen: "+created+"\nVorhandene ergänzt/zugeordnet: "+updated);return true;
    }
    /// <summary>
    /// Quote-aware splitting of one line. For example, a;"b;c";"d""e" yields a, b;c and d"e. Quote
    /// characters toggle quoting, and a doubled quote inside a quoted field becomes one literal
    /// quote. The result always has at least one field, even for a null or empty line.
    /// </summary>
    private List<string> ParseDelimitedLine(string line,char delimiter)
    {
        List<string> result=new();StringBuilder sb=new();bool quoted=false;for(int i=0;i<(line??"").Length;i++){char c=line[i];if(c=='"'){if(quoted&&i+1<line.Length&&line[i+1]=='"'){sb.Append('"');i++;}else quoted=!quoted;continue;}if(c==delimiter&&!quoted){result.Add(sb.ToString());sb.Clear();continue;}sb.Append(c);}result.Add(sb.ToString());return result;
    }
    /// <summary>
    /// Only a decoding failure triggers the second read. Other I/O errors are passed on to the
    /// caller.
    /// </summary>
    private static string[] ReadCsvLinesUtf8First(string path)
    {
        // Strict UTF-8 that throws on invalid bytes, so files saved in the Windows ANSI code page
        // are re-read with the current culture's ANSI code page instead of being decoded with replacement characters.
        try{return System.IO.File.ReadAllLines(path,new System.Text.UTF8Encoding(false,true));}
        catch(System.Text.DecoderFallbackException){return System.IO.File.ReadAllLines(path,System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage));}
    }
}
