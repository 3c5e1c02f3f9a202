/*
 * Builds the help center dialog with four document cards: short manual, standard manual, complete
 * manual and flyer, below a header and above a row of actions. Each card's file path and page
 * count come from the document updater for the normalized document language. A document that
 * cannot be found yields an empty path and zero pages. Its card then shows the missing-document
 * text and disables its open and share buttons. The form is localized and themed before it is
 * shown modally.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm
    {
        private void ShowHelpCenter()
        {
            using (var form = new Form())
            {
                // The language is normalized once and reused for all four lookups and for the
                // folder button.
                string selectedLanguage = NormalizeDocumentLanguage(W500Localization.CurrentDocumentSuffix);
                int external1Pages, external2Pages, external3Pages, flyerPages;
                string external1 = ExternalDocumentPath(selectedLanguage, "KURZ", out external1Pages);
                string external2 = ExternalDocumentPath(selectedLanguage, "STANDARD", out external2Pages);
                string external3 = ExternalDocumentPath(selectedLanguage, "KOMPLETT", out external3Pages);
                string flyer = ExternalDocumentPath(selectedLanguage, "FLYER", out flyerPages);
                // This flag decides whether the header shows the document revision or the
                // no-documents text. It also enables or disables the folder button.
                bool externalAvailable = W6328DocumentUpdater.HasInstalledDocumentSet;

                form.Text = W6400Text.T("HelpCenterForm");
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.MinimizeBox = false;
                form.MaximizeBox = true;
                form.ClientSize = new Size(1080, 780);
                form.MinimumSize = new Size(920, 650);
                form.AutoScaleMode = AutoScaleMode.Dpi;

                // There are six rows: an 82-pixel header, three 23% cards, a 31% flyer card with
                // extra height for its two share buttons, and a 62-pixel action row. The
                // percentages add up to 100.
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(20), AutoScroll = false };
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 23));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 23));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 23));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 31));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));

                // The header is built from parts already passed through W6400Text.T. It is tagged
                // NO_LOCALIZE, like the description labels and the glossary button whose texts
                // also come from that source.
                string titleText = W6400Text.T("HelpCenterTitle") + "\n" + W6400Text.T("LabelInternalVersion") + ": A02000  ·  " + W6400Text.T("HelpDocumentLanguage") + ": " + W500Localization.CurrentLanguageName + "  ·  " + (externalAvailable ? W6400Text.T("DocumentRevision") + ": " + W6328DocumentUpdater.DocumentRevisionText : W6400Text.T("HelpNoDocuments"));
                var title = new Label { Dock = DockStyle.Fill, Text = titleText, Font = new Font("Segoe UI", 14.5F, FontStyle.Bold), ForeColor = Color.FromArgb(11, 78, 162), TextAlign = ContentAlignment.MiddleLeft, Tag = "NO_LOCALIZE" };
                SetW6400Help(title, "HelpCenterStatus");
                layout.Controls.Add(title, 0, 0);

                layout.Controls.Add(MakeDocumentCard("W-11-02-00 Kurzhandbuch", DocumentDescription(external1Pages, W6400Text.T("HelpShortManual")), external1, "W-11-02-80 Öffnen", false), 0, 1);
                layout.Controls.Add(MakeDocumentCard("W-11-01-20 Standardhandbuch", DocumentDescription(external2Pages, W6400Text.T("HelpStandardManual")), external2, "W-11-01-80 Öffnen", false), 0, 2);
                layout.Controls.Add(MakeDocumentCard("W-11-03-00 Kompletthandbuch", DocumentDescription(external3Pages, W6400Text.T("HelpCompleteManual")), external3, "W-11-03-80 Öffnen", false), 0, 3);
                // The flyer card is the one card built with share buttons.
                layout.Controls.Add(MakeDocumentCard("W-11-04-00 Aktueller W-Flyer", DocumentDescription(flyerPages, W6400Text.T("HelpFlyer")), flyer, "W-11-04-80 Öffnen", true), 0, 4);

                var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
                var folder = MakeHelpActionButton("W-11-05-00 Dokumentordner öffnen");
                folder.Click += (a, b) => OpenExternalDocumentFolder(selectedLanguage);
                folder.Enabled = externalAvailable;
                var fields = MakeHelpActionButton("W-11-06-00 Feldkennungen und Feldhilfe");
                fields.Click += (a, b) => ShowFieldHelpOverview();
                var history = MakeHelpActionButton("W-11-07-00 Programm-Historie");
                history.Click += (a, b) => ShowProgramHistory();
                var glossary = MakeHelpActionButton(W6400Text.T("OpenGlossary"));
                glossary.Tag = "NO_LOCALIZE";
                glossary.Click += (a, b) => ShowW6400Glossary();
                var close = MakeHelpActionButton("← Zurück");
                close.Click += (a, b) => form.Close();
                // These widths replace the 220-pixel default from MakeHelpActionButton, so each
                // button fits its caption.
                folder.Width = 190; fields.Width = 200; history.Width = 175; glossary.Width = 205; close.Width = 130;
                SetW6400Help(folder, "TipDocumentFolder"); SetW6400Help(fields, "TipFieldHelp"); SetW6400Help(history, "TipProgramHistory"); SetW6400Help(glossary, "TipGlossary");
                actions.Controls.Add(folder); actions.Controls.Add(fields); actions.Controls.Add(history); actions.Controls.Add(glossary); actions.Controls.Add(close);
                layout.Controls.Add(actions, 0, 5);
                // The 62-pixel value matches the height of the action row.
                W5209ResponsiveLayout.BindWrappedFlowHeight(actions, 62);

                form.Controls.Add(layout);
                // The form is localized first, then themed, and then shown. The using block
                // disposes it after the dialog closes.
                W500Localization.Apply(form);
                W400ThemeManager.ApplyNow(form);
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// On success this returns the updater's path. On failure the page count is forced to 0 and
        /// the path is an empty string, and callers rely on both to mark the document as missing.
        /// </summary>
        private static string ExternalDocumentPath(string languageCode, string role, out int pages)
        {
            string path;
            if (W6328DocumentUpdater.TryGetDocumentPath(languageCode, role, out path, out pages)) return path;
            pages = 0;
            return "";
        }

        /// <summary>
        /// A page count of zero or less selects the missing-document text. For example, 12 pages
        /// gives "12", the translated word for pages, " - ", and then the description.
        /// </summary>
        private static string DocumentDescription(int pages, string installedDescription)
        {
            if (pages <= 0) return W6400Text.T("HelpDocumentMissing");
            return pages.ToString() + " " + W6400Text.T("Pages") + " - " + installedDescription;
        }

        /// <summary>
        /// The card is a 2x2 grid. The left column holds the title in a 42-pixel row with the
        /// description below it. The right column holds the open button, with either the share
        /// buttons or a hint label underneath. Every button is enabled only when filePath is not
        /// blank, and each click handler uses that same path.
        /// </summary>
        private Control MakeDocumentCard(string titleText, string description, string filePath, string openText, bool allowShare)
        {
            var card = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, CellBorderStyle = TableLayoutPanelCellBorderStyle.Single, Padding = new Padding(8), Margin = new Padding(0, 5, 0, 5) };
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68));
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            card.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var title = new Label { Dock = DockStyle.Fill, Text = W500Localization.ProgramText(titleText), Font = new Font("Segoe UI", 11.5F, FontStyle.Bold), ForeColor = Color.FromArgb(16, 109, 89), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 8, 0) };
            var desc = new Label { Dock = DockStyle.Fill, Text = description, Font = new Font("Segoe UI", 9.3F), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8), Tag = "NO_LOCALIZE" };
            var open = MakeHelpActionButton(openText);
            open.Dock = DockStyle.Fill;
            open.Click += (a, b) => OpenExternalDocument(filePath);
            open.Enabled = !string.IsNullOrWhiteSpace(filePath);
            // The description is also set as the accessible description and the tooltip, so it is
            // still available when the button is narrow.
            open.AccessibleDescription = description;
            fieldToolTip.SetToolTip(open, description);
            card.Controls.Add(title, 0, 0); card.Controls.Add(desc, 0, 1); card.Controls.Add(open, 1, 0);
            if (allowShare)
            {
                var shareLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
                var whatsapp = MakeHelpActionButton("W-11-04-81 WhatsApp");
                whatsapp.Dock = DockStyle.Fill;
                whatsapp.Click += (a, b) => ShareExternalFlyerViaWhatsApp(filePath);
                var email = MakeHelpActionButton("W-11-04-82 E-Mail");
                email.Dock = DockStyle.Fill;
                email.Click += (a, b) => ShareExternalFlyerViaEmail(filePath);
                whatsapp.Enabled = !string.IsNullOrWhiteSpace(filePath);
                email.Enabled = !string.IsNullOrWhiteSpace(filePath);
                SetW6400Help(whatsapp, "TipManualShare");
                SetW6400Help(email, "TipManualShare");
                shareLayout.Controls.Add(whatsapp, 0, 0);
                shareLayout.Controls.Add(email, 0, 1);
                card.Controls.Add(shareLayout, 1, 1);
            }
            else
            {
                var label = new Label { Dock = DockStyle.Fill, Text = W500Localization.ProgramText("PDF im Dokumentordner"), TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 9.0F, FontStyle.Italic) };
                label.AccessibleDescription = description; fieldToolTip.SetToolTip(label, description);
                card.Controls.Add(label, 1, 1);
            }
            return card;
        }

        /// <summary>
        /// AutoSize is off and the size is fixed at 220 by 42. Captions longer than the button are
        /// cut with an ellipsis instead of making the button wider.
        /// </summary>
        private Button MakeHelpActionButton(string text)
        {
            return new Button { Text = text, AutoSize = false, Width = 220, Height = 42, MinimumSize = new Size(0, 38), Padding = new Padding(6, 3, 6, 3), Margin = new Padding(4), AutoEllipsis = true, UseCompatibleTextRendering = true, UseVisualStyleBackColor = true };
        }
    }
}
