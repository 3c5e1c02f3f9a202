/*
 * Builds the discipline catalog from a catalog file and the user's free disciplines, and drives
 * the cascading federation, weapon type and discipline combo boxes of the competition form.
 * LoadDisciplineCatalog replaces the disciplines dictionary, and the Refresh methods read it to
 * fill the choices. RefreshDisciplineChoices records every listed text in disciplineChoiceKeys, so
 * SelectedDisciplineProfile can turn the combo text back into a profile. ApplySelectedProfile
 * copies distance and scoring values into the form unless suppressProfileApplication or
 * isLoadingControls is set. Any typed text not found among the listed entries counts as an own
 * discipline, which changes the label and the summary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Federation given to every free discipline; it also decides where free disciplines appear
        /// in the federation list and keeps the official catalog note out of their details.
        /// </summary>
        private const string FreeDisciplineFederation = "Freie Disziplinen";

        // Key "Verband|Waffenart|Code" of the official catalog, see W2103CatalogExchange.ProfileKey.
        private Dictionary<string, DisciplineProfile> disciplines = new Dictionary<string, DisciplineProfile>(StringComparer.OrdinalIgnoreCase);

        // Text shown in W-02.50 -> catalog key, for the entries of the current federation and weapon type.
        private readonly Dictionary<string, string> disciplineChoiceKeys = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);

        /// <summary>
        /// Fills the catalog: the signed master catalog (data folder first, then the program
        /// folder) when one is there and verifies, and the free disciplines of menu 4.3. Hidden
        /// free disciplines stay in the catalog, so older competitions and M sessions still find
        /// them, but they are not offered for selection.
        /// </summary>
        internal void LoadDisciplineCatalog()
        {
            // Starts empty, so when no folder yields a readable catalog, only the free disciplines
            // end up in the result.
            Dictionary<string, DisciplineProfile> loaded = new Dictionary<string, DisciplineProfile>(StringComparer.OrdinalIgnoreCase);
            // The data folder is tried before the program folder. The first file that reads and
            // maps without throwing wins through the break below. A file that throws lets the loop
            // go on to the next folder.
            foreach (string folder in new[] { dataDirectory, AppDomain.CurrentDomain.BaseDirectory })
            {
                // Skips a folder that is not set, for example a null dataDirectory.
                if (string.IsNullOrWhiteSpace(folder)) continue;
                string path = Path.Combine(folder, W2103CatalogExchange.AssetName);
                if (!File.Exists(path)) continue;
                try
                {
                    // The current catalog is passed to Map along with the file contents. If Read
                    // or Map throws, loaded keeps its earlier value.
                    loaded = W2103CatalogExchange.Map(W2103CatalogExchange.Read(path), disciplines);
                    break;
                }
                catch (Exception ex)
                {
                    // A damaged or foreign catalog is reported once per session; the free
                    // disciplines stay usable.
                    if (!catalogLoadFailureShown)
                    {
                        // The flag is set before the message box is shown, so a failure in the
                        // second folder or on a later reload in the same session shows nothing.
                        catalogLoadFailureShown = true;
                        W500Localization.ShowMessage(W2103CatalogText.T("Error") + "\r\n\r\n" + W2103CatalogText.Detail(ex.Message), W2103CatalogText.T("Import"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            if (data != null && data.CustomDisciplines != null)
            {
                // Records without a code are skipped, because the code is part of the dictionary
                // key.
                foreach (CustomDisciplineRecord record in data.CustomDisciplines.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Code)))
                {
                    // The totals are derived from the record: 4 series of 10 shots with at most 10
                    // per shot give 40 shots fired, 40 counted and a maximum of 400. A hidden
                    // record stays in the catalog but is not selectable.
                    DisciplineProfile profile = new DisciplineProfile
                    {
                        Federation = FreeDisciplineFederation, WeaponType = record.WeaponType ?? "", Code = record.Code.Trim(), Name = record.Name ?? "",
                        Distance = record.Distance ?? "", Position = record.Position ?? "", Calibers = record.Caliber ?? "", TimeText = record.TimeText ?? "",
                        Targets = record.Target ?? "", Description = record.Note ?? "", RuleStatus = record.RuleVersion ?? "", SourceStatus = "Freie Disziplin",
                        CatalogStand = record.PoolRevision ?? "", SeriesCount = record.SeriesCount, ShotsPerSeries = record.ShotsPerSeries, MaxPerShot = record.MaxPerShot,
                        TotalShotsFired = record.SeriesCount * record.ShotsPerSeries, CountedShots = record.SeriesCount * record.ShotsPerSeries,
                        MaximumResult = record.SeriesCount * record.ShotsPerSeries * record.MaxPerShot, ScoringMode = "sum", Selectable = !record.Hidden
                    };
                    // DetailLevel is set after the initializer, from HasNumericScoring of the
                    // filled profile.
                    profile.DetailLevel = profile.HasNumericScoring ? DisciplineDetailLevel.NumericScoring : DisciplineDetailLevel.Unstructured;
                    // Same "Federation|WeaponType|Code" form as the catalog keys. The weapon type
                    // is trimmed only in the key, not in the profile field.
                    string key = profile.Federation + "|" + profile.WeaponType.Trim() + "|" + profile.Code;
                    // When two entries give the same key, the one already present is kept: a
                    // catalog entry beats a free record, and an earlier free record beats a later
                    // one.
                    if (!loaded.ContainsKey(key)) loaded.Add(key, profile);
                }
            }
            // The dictionary is swapped in one assignment. disciplineChoiceKeys still holds keys
            // of the old catalog until RefreshDisciplineChoices runs.
            disciplines = loaded;
        }

        /// <summary>
        /// Rebuilds the items of a list combo box and selects the given value, which is added when
        /// it is not among the values, so a stored value is never lost.
        /// </summary>
        private static void FillChoices(ComboBox combo, IEnumerable<string> values, string selected)
        {
            if (combo == null) return;
            // Drops blank values, trims the rest and removes duplicates that differ only in case,
            // keeping the first spelling and the original order.
            List<string> items = values.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
            string wanted = (selected ?? "").Trim();
            // A stored value missing from the list is appended at the end. For example, values
            // Kurzwaffe and Langwaffe with selected "Luftgewehr" give three items with Luftgewehr
            // selected.
            if (wanted.Length > 0 && !items.Any(x => string.Equals(x, wanted, StringComparison.CurrentCultureIgnoreCase))) items.Add(wanted);
            // BeginUpdate suppresses redrawing while the items are replaced, and the finally block
            // guarantees EndUpdate even if adding throws.
            combo.BeginUpdate();
            try
            {
                combo.Items.Clear();
                foreach (string item in items) combo.Items.Add(item);
            }
            finally { combo.EndUpdate(); }
            int index = items.FindIndex(x => string.Equals(x, wanted, StringComparison.CurrentCultureIgnoreCase));
            // A DropDownList can only show listed items, so it selects by index, falling back to
            // the first item, or -1 when the list is empty. An editable combo gets the text
            // instead, which keeps a wanted value that is not listed.
            if (combo.DropDownStyle == ComboBoxStyle.DropDownList) combo.SelectedIndex = index >= 0 ? index : (items.Count > 0 ? 0 : -1);
            else combo.Text = index >= 0 ? items[index] : wanted;
        }

        private void RefreshFederationChoices(string selected)
        {
            // Federations known from the stored data come first, then the catalog federations
            // sorted by name. FillChoices removes the repeats. The free disciplines federation
            // goes last, and only when at least one selectable free discipline exists.
            List<string> values = W3DataTools.AvailableFederations(data);
            values.AddRange(disciplines.Values.Where(x => x.Selectable && x.Federation != FreeDisciplineFederation).Select(x => x.Federation).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase));
            if (disciplines.Values.Any(x => x.Selectable && x.Federation == FreeDisciplineFederation)) values.Add(FreeDisciplineFederation);
            FillChoices(cmbFederation, values, selected);
        }

        private void RefreshWeaponTypeChoices()
        {
            // Prefers the text already in the box. When the box is empty, it falls back to the
            // weapon type of the current competition, or to "" when there is none.
            RefreshWeaponTypeChoices(cmbWeaponType == null || string.IsNullOrWhiteSpace(cmbWeaponType.Text) ? (current == null ? "" : current.WeaponType) : cmbWeaponType.Text);
        }

        /// <summary>
        /// Kurzwaffe and Langwaffe are always offered, since the stand settings know them; the
        /// catalog adds the weapon types of the selected federation.
        /// </summary>
        private void RefreshWeaponTypeChoices(string selected)
        {
            if (cmbWeaponType == null) return;
            // Reads the federation box, so that box must be refreshed before this one.
            string federation = cmbFederation == null ? "" : cmbFederation.Text;
            List<string> values = new List<string> { "Kurzwaffe", "Langwaffe" };
            // Only selectable profiles of the chosen federation add weapon types. Repeats and the
            // two fixed entries are merged by FillChoices.
            values.AddRange(disciplines.Values.Where(x => x.Selectable && string.Equals(x.Federation, federation, StringComparison.CurrentCultureIgnoreCase)).Select(x => x.WeaponType).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase));
            FillChoices(cmbWeaponType, values, selected);
        }

        private void RefreshDisciplineChoices()
        {
            RefreshDisciplineChoices(false, false);
        }

        /// <summary>
        /// Lists the selectable profiles of the chosen federation and weapon type in natural code
        /// order. reloadCatalog rebuilds the catalog first (after a change of the free
        /// disciplines); applyProfile takes the values of the selected profile afterwards. The
        /// typed text is kept, so an own discipline survives the rebuild.
        /// </summary>
        private void RefreshDisciplineChoices(bool reloadCatalog, bool applyProfile)
        {
            if (cmbDiscipline == null) return;
            if (reloadCatalog)
            {
                LoadDisciplineCatalog();
                // The weapon text is read before the federation list is rebuilt and handed back
                // afterwards, so the weapon selection survives the reload.
                string weapon = cmbWeaponType == null ? "" : cmbWeaponType.Text;
                RefreshFederationChoices(cmbFederation == null ? "" : cmbFederation.Text);
                RefreshWeaponTypeChoices(weapon);
            }
            // Clearing the items can reset the text of the box, so the typed text is saved here
            // and restored after the rebuild.
            string keep = cmbDiscipline.Text;
            string federation = cmbFederation == null ? "" : cmbFederation.Text;
            string weaponType = cmbWeaponType == null ? "" : cmbWeaponType.Text;
            // The previous flag is saved and restored rather than reset to false, so a caller that
            // had already set it keeps it. While the flag is set, ApplySelectedProfile returns
            // early during the rebuild.
            bool oldSuppress = suppressProfileApplication;
            suppressProfileApplication = true;
            try
            {
                cmbDiscipline.BeginUpdate();
                try
                {
                    cmbDiscipline.Items.Clear();
                    disciplineChoiceKeys.Clear();
                    // Filters by federation and trimmed weapon type, then sorts by the natural
                    // code key and, for equal keys, by name.
                    foreach (KeyValuePair<string, DisciplineProfile> entry in disciplines
                        .Where(x => x.Value.Selectable && string.Equals(x.Value.Federation, federation, StringComparison.CurrentCultureIgnoreCase) && string.Equals((x.Value.WeaponType ?? "").Trim(), weaponType, StringComparison.CurrentCultureIgnoreCase))
                        .OrderBy(x => NaturalDisciplineSortKey(x.Value.Code), StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Value.Name, StringComparer.CurrentCultureIgnoreCase))
                    {
                        string text = entry.Value.SelectionText;
                        // When two profiles share a selection text, only the first in sort order
                        // is listed and reachable through the map.
                        if (disciplineChoiceKeys.ContainsKey(text)) continue;
                        disciplineChoiceKeys.Add(text, entry.Key);
                        cmbDiscipline.Items.Add(text);
                    }
                }
                finally { cmbDiscipline.EndUpdate(); }
                // If the restored text equals a listed text, it maps to that profile; otherwise it
                // counts as an own discipline.
                cmbDiscipline.Text = keep;
            }
            finally { suppressProfileApplication = oldSuppress; }
            // Runs after the flag is restored, so an own discipline text can replace the summary
            // here.
            UpdateOwnDisciplineLabel();
            // Must come after the flag is restored, because ApplySelectedProfile returns early
            // while suppressProfileApplication is set.
            if (applyProfile) ApplySelectedProfile();
        }

        private DisciplineProfile SelectedDisciplineProfile()
        {
            string key;
            DisciplineProfile profile;
            // Two lookups, from text to key and from key to profile. The result is null for an
            // unknown text, or when the key is missing from the current catalog.
            if (cmbDiscipline == null || !disciplineChoiceKeys.TryGetValue((cmbDiscipline.Text ?? "").Trim(), out key)) return null;
            return disciplines.TryGetValue(key, out profile) ? profile : null;
        }

        /// <summary>
        /// Takes distance and the scoring fields W-02.71 to W-02.73 from the selected profile and
        /// shows its summary. Nothing is applied while a competition is being loaded, so stored
        /// values are never replaced by catalog values.
        /// </summary>
        private void ApplySelectedProfile()
        {
            // Returns early while a rebuild or a load is running, or before the controls exist.
            if (suppressProfileApplication || isLoadingControls || cmbDiscipline == null || txtProfileSummary == null) return;
            profileSnapshotRefreshRequested = false;
            DisciplineProfile profile = SelectedDisciplineProfile();
            // Without a profile, the scoring fields and distance stay as they are; only the
            // summary is set to the own discipline hint or emptied, and the detail label mirrors
            // it.
            if (profile == null)
            {
                txtProfileSummary.Text = IsOwnDisciplineSelection(cmbDiscipline.Text)
                    ? W500Localization.ProgramText("Eigene Disziplin: Bezeichnung, Entfernung und Wertungsdaten frei eintragen.")
                    : "";
                lblProfileDetailText.Text = txtProfileSummary.Text;
                UpdateOwnDisciplineLabel();
                return;
            }
            // The distance is overwritten only when the profile has one, so a blank catalog
            // distance keeps the user's value.
            if (!string.IsNullOrWhiteSpace(profile.Distance)) cmbDistance.Text = profile.Distance.Trim();
            if (profile.HasNumericScoring)
            {
                // Values are clamped to each control's range, because setting NumericUpDown.Value
                // outside Minimum..Maximum throws ArgumentOutOfRangeException.
                numSeriesCount.Value = Clamp(profile.SeriesCount, numSeriesCount.Minimum, numSeriesCount.Maximum);
                numShotsPerSeries.Value = Clamp(profile.ShotsPerSeries, numShotsPerSeries.Minimum, numShotsPerSeries.Maximum);
                numMaxPerShot.Value = Clamp(profile.MaxPerShot, numMaxPerShot.Minimum, numMaxPerShot.Maximum);
            }
            txtProfileSummary.Text = BuildProfileSummary(profile);
            lblProfileDetailText.Text = BuildProfileDetails(profile);
            UpdateOwnDisciplineLabel();
            // Called last, so it sees the distance and scoring values just applied.
            CheckStandAvailability();
        }

        private string BuildProfileSummary(DisciplineProfile profile)
        {
            // Blank parts are dropped when the list is joined below.
            List<string> parts = new List<string> { profile.Federation, profile.WeaponType, profile.SelectionText, profile.Distance };
            // Uses MaximumResult when it is positive, otherwise series times shots times maximum
            // per shot. For example, 4 × 10 Schuss at 10 per shot gives "max. 400"; the "0.##"
            // format drops trailing zeros.
            if (profile.HasNumericScoring)
                parts.Add(profile.SeriesCount + " × " + profile.ShotsPerSeries + " " + W500Localization.ProgramText("Schuss") + " · max. " + (profile.MaximumResult > 0 ? profile.MaximumResult : profile.SeriesCount * profile.ShotsPerSeries * profile.MaxPerShot).ToString("0.##", CultureInfo.CurrentCulture));
            string text = string.Join(" · ", parts.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray());
            if (!profile.HasNumericScoring)
                text += "\r\n" + W500Localization.ProgramText("ACHTUNG: Wertungsfelder W-02.71 bis W-02.73 werden für dieses Profil nicht automatisch verändert. Bitte nach aktueller Ausschreibung prüfen.");
            return text;
        }

        private string BuildProfileDetails(DisciplineProfile profile)
        {
            StringBuilder text = new StringBuilder();
            // Appends a labelled line only for a non-blank value, so empty profile fields leave no
            // line at all.
            Action<string, string> line = delegate(string label, string value)
            {
                if (!string.IsNullOrWhiteSpace(value)) text.AppendLine(W500Localization.ProgramText(label) + ": " + value.Trim());
            };
            line("Verband", profile.Federation);
            line("Waffenart", profile.WeaponType);
            line("Disziplin", profile.SelectionText);
            line("Entfernung", profile.Distance);
            line("Anschlag", profile.Position);
            line("Kaliber", profile.Calibers);
            line("Zeit", profile.TimeText);
            line("Scheibe", profile.Targets);
            if (profile.HasNumericScoring) line("Wertung", profile.SeriesCount + " × " + profile.ShotsPerSeries + " · max. " + profile.MaxPerShot.ToString("0.##", CultureInfo.CurrentCulture));
            // Stages may be null. Each stage line joins distance, time and "series × shots"; the
            // last part always contains " × ", so a stage always produces a line.
            foreach (DisciplineStage stage in profile.Stages ?? new List<DisciplineStage>())
                line(string.IsNullOrWhiteSpace(stage.Title) ? "Durchgang" : stage.Title, string.Join(" · ", new[] { stage.Distance, stage.Time, stage.Series + " × " + stage.ShotsPerSeries }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray()));
            line("Beschreibung", profile.Description);
            line("Regelstand", profile.RuleStatus);
            line("Quelle", string.Join(" · ", new[] { profile.SourceStatus, profile.SourceUrl }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray()));
            line("Katalogstand", profile.CatalogStand);
            // The check-the-rules note is added after a blank line for every profile that is not a
            // free discipline.
            if (profile.Federation != FreeDisciplineFederation)
                text.AppendLine().Append(W500Localization.ProgramText("Offizieller Katalogeintrag. Wertungsablauf, Klassen und Sonderregeln sind vor dem Wettkampf anhand der aktuellen Sportordnung und Ausschreibung zu prüfen."));
            // TrimEnd removes the newline left by the last AppendLine.
            return text.ToString().TrimEnd();
        }

        private void UpdateOwnDisciplineLabel()
        {
            if (lblDiscipline == null || cmbDiscipline == null) return;
            bool own = IsOwnDisciplineSelection(cmbDiscipline.Text);
            string caption = own ? "Eigene Disziplin" : "Disziplin";
            // The "[?]" marker appears only when help text exists for the field.
            lblDiscipline.Text = "W-02.50  " + W500Localization.ProgramText(caption) + (string.IsNullOrWhiteSpace(GetFieldHelp("Disziplin")) ? "" : "  [?]");
            lblDiscipline.ForeColor = own ? Color.FromArgb(30, 64, 175) : Color.FromArgb(15, 23, 42);
            // Typing an own discipline replaces the summary of the profile chosen before.
            if (own && !isLoadingControls && !suppressProfileApplication && txtProfileSummary != null)
                txtProfileSummary.Text = W500Localization.ProgramText("Eigene Disziplin: Bezeichnung, Entfernung und Wertungsdaten frei eintragen.");
        }

        /// <summary>
        /// A text that is not one of the listed catalog entries is the user's own discipline.
        /// </summary>
        private bool IsOwnDisciplineSelection(string text)
        {
            // The trimmed text is looked up with the same case-insensitive comparer as the choice
            // map; blank text is never an own discipline.
            return !string.IsNullOrWhiteSpace(text) && !disciplineChoiceKeys.ContainsKey(text.Trim());
        }

        /// <summary>
        /// W-02.81 toggles the floating layer with the full profile information.
        /// </summary>
        private void ShowProfileInfo()
        {
            if (pnlProfileDetailOverlay == null) return;
            // A second press on an open layer closes it instead of rebuilding it.
            if (pnlProfileDetailOverlay.Visible) { CloseProfileInfo(); return; }
            DisciplineProfile profile = SelectedDisciplineProfile();
            // Without a selected profile, the layer falls back to the current summary text, for
            // example the own discipline hint.
            string details = profile != null ? BuildProfileDetails(profile) : (txtProfileSummary == null ? "" : txtProfileSummary.Text);
            lblProfileDetailText.Text = string.IsNullOrWhiteSpace(details) ? W500Localization.ProgramText("Bitte zuerst eine Disziplin auswählen.") : details;
            PositionProfileDetailOverlay();
            pnlProfileDetailOverlay.Visible = true;
            pnlProfileDetailOverlay.BringToFront();
            // Restarting the timer counts its interval anew from this opening.
            if (profileDetailCloseTimer != null) { profileDetailCloseTimer.Stop(); profileDetailCloseTimer.Start(); }
        }

        private void CloseProfileInfo()
        {
            if (profileDetailCloseTimer != null) profileDetailCloseTimer.Stop();
            if (pnlProfileDetailOverlay != null) pnlProfileDetailOverlay.Visible = false;
        }

        /// <summary>
        /// Lays the detail layer over the table from the profile row downwards, as wide as the
        /// profile field and at least 320 × 140 px, kept inside the group.
        /// </summary>
        private void PositionProfileDetailOverlay()
        {
            if (pnlProfileDetailOverlay == null || txtProfileSummary == null) return;
            Control host = pnlProfileDetailOverlay.Parent;
            Control anchor = txtProfileSummary.Parent ?? txtProfileSummary;
            if (host == null) return;
            Point location = Point.Empty;
            // Adds up the offsets of the anchor and its parents up to the host, giving the anchor
            // position in host coordinates.
            for (Control c = anchor; c != null && c != host; c = c.Parent) location.Offset(c.Left, c.Top);
            Rectangle area = host.DisplayRectangle;
            // The width is the anchor width, capped by the room to the right edge less 4 px, but
            // never under 320. For example, anchor width 500 at X 300 with the right edge at 700
            // gives min(500, 396) = 396.
            int width = Math.Max(320, Math.Min(anchor.Width, area.Right - location.X - 4));
            // Moves the layer left when its width would overrun the right edge, but never past the
            // left edge of the area.
            int left = Math.Max(area.Left, Math.Min(location.X, area.Right - width));
            // Fills down to 4 px above the bottom edge, with at least 140 px.
            int height = Math.Max(140, area.Bottom - location.Y - 4);
            // Moves the layer up when the minimum height does not fit below the anchor, but not
            // above the top edge.
            int top = Math.Max(area.Top, Math.Min(location.Y, area.Bottom - height));
            pnlProfileDetailOverlay.SetBounds(left, top, width, height);
        }

        private bool HasCompleteScoringConfiguration(CompetitionRecord competition)
        {
            // Complete only when series count, shots per series and maximum per shot are all
            // positive.
            return competition != null && competition.SeriesCount > 0 && competition.ShotsPerSeries > 0 && competition.MaxPerShot > 0;
        }

        /// <summary>
        /// Natural order of discipline codes, see the note in ShowCustomDisciplines.
        /// </summary>
        private string NaturalDisciplineSortKey(string code)
        {
            return RankedRow.NaturalKey(code);
        }

        /// <summary>
        /// Upper case without blanks and separators, so "K 18", "k18" and "K.18" are one code and
        /// "K.20.LV" is "K20LV".
        /// </summary>
        private string NormalizeDisciplineCode(string code)
        {
            // Removes runs of whitespace, dots, hyphens, slashes and underscores, then
            // upper-cases; null gives "".
            return Regex.Replace(code ?? "", @"[\s\.\-/_]+", "").ToUpperInvariant();
        }

        private bool IsKnownDisciplineCode(string code)
        {
            string normalized = NormalizeDisciplineCode(code);
            // An empty code is never known. The comparison covers every profile, hidden free
            // disciplines included.
            return normalized.Length > 0 && disciplines.Values.Any(x => NormalizeDisciplineCode(x.Code) == normalized);
        }
    }
}
