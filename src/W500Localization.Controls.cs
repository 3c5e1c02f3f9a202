/*
 * Pushes the current language onto a WinForms control tree. Apply walks a control and its
 * children, replacing the text of static display controls, tool strip items, grid and list view
 * column headers and tree nodes. It also hooks formatting handlers onto grids and list controls,
 * so cell and item values are translated as they are drawn. The first recorded text of each
 * element is kept in per-kind lookups, and every later call translates from that stored text.
 * Because of that, Apply can run again after a language switch without translating a translation.
 * Formatting handlers are attached once per grid or list control, tracked by marker entries.
 */
using System;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace SchiesssportManagerW
{
    internal static partial class W500Localization
    {
        /// <summary>
        /// Works top-down: the root's own text first, then its type-specific parts (items, columns,
        /// nodes, formatting hooks), then each child through recursion. A null or disposed root
        /// stops the walk for its whole subtree.
        /// </summary>
        public static void Apply(Control root)
        {
            if (root == null || root.IsDisposed)
            {
                return;
            }

            ApplyControl(root);

            ToolStrip toolStrip = root as ToolStrip;
            if (toolStrip != null)
            {
                ApplyItems(toolStrip.Items);
            }

            DataGridView grid = root as DataGridView;
            if (grid != null)
            {
                ApplyGridColumns(grid);
                AttachGridFormatting(grid);
            }

            ListView listView = root as ListView;
            if (listView != null)
            {
                ApplyListViewColumns(listView);
            }

            TreeView treeView = root as TreeView;
            if (treeView != null)
            {
                ApplyTreeNodes(treeView.Nodes);
            }

            // ListControl covers ComboBox and ListBox. Their items are translated only at display
            // time through the Format event, never rewritten in the data source.
            ListControl listControl = root as ListControl;
            if (listControl != null)
            {
                AttachListFormatting(listControl);
            }

            foreach (Control child in root.Controls)
            {
                Apply(child);
            }
        }

        /// <summary>
        /// Translates only the menu's items, recursing into submenus through ApplyItems. A context
        /// menu assigned through a ContextMenuStrip property is not in any Controls collection, so
        /// the Apply walk does not reach it.
        /// </summary>
        public static void ApplyMenu(ContextMenuStrip menu)
        {
            if (menu == null)
            {
                return;
            }

            ApplyItems(menu.Items);
        }

        /// <summary>
        /// Decides which controls may have their Text replaced. Editable text boxes and other input
        /// controls are left out, so user-entered content is not overwritten. ButtonBase also
        /// covers CheckBox and RadioButton, and any other control can opt in with the
        /// LOCALIZE_CONTENT tag flag.
        /// </summary>
        private static bool IsStaticDisplayControl(Control control)
        {
            if (control is Form || control is Label || control is ButtonBase || control is GroupBox || control is TabPage)
            {
                return true;
            }

            TextBoxBase textBox = control as TextBoxBase;
            if (textBox != null && textBox.ReadOnly)
            {
                return true;
            }

            return HasTagFlag(control.Tag, "LOCALIZE_CONTENT");
        }

        /// <summary>
        /// Gate used before a control's text is first recorded: true only if some table knows the
        /// text or one of its recognised wrappers. Wrapped forms are stripped and checked again
        /// recursively, so "Name [?] ▼" loses " ▼", then " [?]", and "Name" is looked up. All
        /// tables are consulted regardless of the current language.
        /// </summary>
        private static bool IsKnownTranslatableText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            if (ExactProgramTexts.ContainsKey(text))
            {
                return true;
            }

            if (W6320LicenseText.CanTranslateExact(text))
            {
                return true;
            }

            if (W6100RussianText.CanTranslateExact(text))
            {
                return true;
            }

            if (W6320GreekText.CanTranslateExact(text))
            {
                return true;
            }

            if (Phrases.ContainsKey(text))
            {
                return true;
            }

            if (text.EndsWith(" ▼", StringComparison.Ordinal) && IsKnownTranslatableText(text.Substring(0, text.Length - " ▼".Length)))
            {
                return true;
            }

            Match helpMatch = Regex.Match(text, "^(.*?)(\\s+\\[\\?\\])$", RegexOptions.Singleline | RegexOptions.CultureInvariant);
            if (helpMatch.Success && IsKnownTranslatableText(helpMatch.Groups[1].Value))
            {
                return true;
            }

            // Strips a leading number, either W-dd-dd(-dd), W-n(.n)*, or n.n(.n)*, followed by " -
            // " or whitespace. For example "W-01-02 - Einstellungen" leaves "Einstellungen" and
            // "3.1 Ergebnisse" leaves "Ergebnisse". A bare "12 Foo" does not match, because the
            // third form needs at least one dot.
            Match numberedMatch = Regex.Match(text, "^((?:(?:W-\\d{2}(?:-\\d{2}){1,2})|(?:W-\\d+(?:\\.\\d+)*)|(?:\\d+(?:\\.\\d+)+))(?:\\s+-\\s+|\\s+))(.+)$", RegexOptions.Singleline | RegexOptions.CultureInvariant);
            if (numberedMatch.Success && IsKnownTranslatableText(numberedMatch.Groups[2].Value))
            {
                return true;
            }

            // These two prefixes are accepted without looking up the rest of the text.
            if (text.StartsWith("Farbe: ", StringComparison.Ordinal))
            {
                return true;
            }

            if (text.StartsWith("Sprache: ", StringComparison.Ordinal))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A control seen for the first time is recorded only if its text is recognised.
        /// Unrecognised text is not stored and is checked again on the next Apply. Once recorded,
        /// the stored text is translated on every call, so switching languages back and forth
        /// always starts from the same source.
        /// </summary>
        private static void ApplyControl(Control control)
        {
            if (!IsStaticDisplayControl(control))
            {
                return;
            }

            if (HasTagFlag(control.Tag, "NO_LOCALIZE"))
            {
                return;
            }

            OriginalTextState state;
            if (!OriginalControlText.TryGetValue(control, out state))
            {
                string currentText = control.Text ?? string.Empty;
                if (!IsKnownTranslatableText(currentText))
                {
                    return;
                }

                state = GetOrAddOriginalText<Control>(OriginalControlText, control, currentText);
            }

            string translated = ProgramText(state.Text ?? string.Empty);
            // Assigns only on change, which avoids needless TextChanged events and repaints.
            if (control.Text != translated)
            {
                control.Text = translated;
            }
        }

        /// <summary>
        /// Tag flags are read from the tag's string form, split on ';', ',' or '|', trimmed and
        /// compared without case. For example, the tag "NO_LOCALIZE; localize_content" contains
        /// both flags. A null tag yields no parts and returns false.
        /// </summary>
        private static bool HasTagFlag(object tag, string flag)
        {
            string[] parts = (Convert.ToString(tag) ?? string.Empty).Split(new[] { ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                if (string.Equals(part.Trim(), flag, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike ApplyControl, headers are recorded unconditionally on first sight, whatever their
        /// text.
        /// </summary>
        private static void ApplyGridColumns(DataGridView grid)
        {
            foreach (DataGridViewColumn column in grid.Columns)
            {
                string translated = ProgramText(GetOrAddOriginalText<DataGridViewColumn>(OriginalColumnText, column, column.HeaderText ?? string.Empty).Text ?? string.Empty);
                if (!string.Equals(column.HeaderText, translated, StringComparison.Ordinal))
                {
                    column.HeaderText = translated;
                }
            }
        }

        /// <summary>
        /// Translates a value shown in a grid cell or list item and returns true only if the result
        /// differs from the input. Lookup order: the exact program table, then phrases, then the
        /// Russian table for language index 1 and the Greek table for the last language. Only
        /// composite text reaches the general translator T. When languageIndex is 0, the canonical
        /// form is returned without any lookup.
        /// </summary>
        private static bool TryTranslateFormattedText(string original, out string translated)
        {
            translated = original;
            if (string.IsNullOrEmpty(original))
            {
                return false;
            }

            string canonical = Canonical(original);
            translated = canonical;
            if (languageIndex == 0)
            {
                return !string.Equals(original, translated, StringComparison.Ordinal);
            }

            string exact;
            if (TryExactProgramText(canonical, out exact))
            {
                translated = exact;
                return !string.Equals(original, translated, StringComparison.Ordinal);
            }

            string[] phrase;
            if (Phrases.TryGetValue(canonical, out phrase))
            {
                translated = PhraseValue(phrase);
                return !string.Equals(original, translated, StringComparison.Ordinal);
            }

            if (languageIndex == 1)
            {
                string russian = W6100RussianText.TranslateExact(canonical);
                if (!string.Equals(russian, canonical, StringComparison.Ordinal))
                {
                    translated = russian;
                    return !string.Equals(original, translated, StringComparison.Ordinal);
                }
            }

            if (languageIndex == Codes.Length - 1)
            {
                string greek = W6320GreekText.TranslateExact(canonical);
                if (!string.Equals(greek, canonical, StringComparison.Ordinal))
                {
                    translated = greek;
                    return !string.Equals(original, translated, StringComparison.Ordinal);
                }
            }

            // Text counts as composite if it carries a separator, a line break, a tab, a " ▼" or
            // "[?]" suffix, or a leading W or digit followed later by a space. For example, "W-10
            // Ergebnis" is composite and goes to T, while a plain single word with no table match
            // comes back as its canonical form.
            bool isComposite = canonical.IndexOf(": ", StringComparison.Ordinal) >= 0
                || canonical.IndexOf('\n') >= 0
                || canonical.IndexOf('\r') >= 0
                || canonical.IndexOf('\t') >= 0
                || canonical.EndsWith(" ▼", StringComparison.Ordinal)
                || canonical.EndsWith("[?]", StringComparison.Ordinal)
                || ((canonical[0] == 'W' || char.IsDigit(canonical[0])) && canonical.IndexOf(' ') > 0);
            if (!isComposite)
            {
                return !string.Equals(original, translated, StringComparison.Ordinal);
            }

            translated = T(canonical);
            return !string.Equals(original, translated, StringComparison.Ordinal);
        }

        /// <summary>
        /// The marker entry keeps repeated Apply calls from stacking a second CellFormatting
        /// handler on the same grid.
        /// </summary>
        private static void AttachGridFormatting(DataGridView grid)
        {
            FormattingMarker marker;
            if (grid == null || grid.IsDisposed || FormattedGrids.TryGetValue(grid, out marker))
            {
                return;
            }

            grid.CellFormatting += (sender, e) =>
            {
                if (e.Value == null)
                {
                    return;
                }

                string original = Convert.ToString(e.Value) ?? string.Empty;
                string translated;
                TryTranslateFormattedText(original, out translated);
                // Fallback for untranslated values shaped like a profile name: up to 40 uppercase
                // letters, digits or symbols, then an en dash and a description, for example "LG
                // 10M – Luftgewehr".
                if (string.Equals(original, translated, StringComparison.Ordinal) && original.IndexOf('–') >= 0 && Regex.IsMatch(original, "^[A-ZÄÖÜ0-9./_ ()-]{1,40}\\s+–\\s+.+$"))
                {
                    translated = ProfileNameText(original);
                }

                // FormattingApplied is set only when the value changed; unchanged values fall
                // through to the grid's normal formatting.
                if (!string.Equals(original, translated, StringComparison.Ordinal))
                {
                    e.Value = translated;
                    e.FormattingApplied = true;
                }
            };
            FormattedGrids.Add(grid, new FormattingMarker());
        }

        private static void ApplyListViewColumns(ListView listView)
        {
            foreach (ColumnHeader column in listView.Columns)
            {
                string translated = ProgramText(GetOrAddOriginalText<ColumnHeader>(OriginalListColumnText, column, column.Text ?? string.Empty).Text ?? string.Empty);
                if (!string.Equals(column.Text, translated, StringComparison.Ordinal))
                {
                    column.Text = translated;
                }
            }
        }

        /// <summary>
        /// Walks the whole node tree depth-first. Each node's original text is recorded on first
        /// sight, just as for columns.
        /// </summary>
        private static void ApplyTreeNodes(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                string translated = ProgramText(GetOrAddOriginalText<TreeNode>(OriginalTreeNodeText, node, node.Text ?? string.Empty).Text ?? string.Empty);
                if (!string.Equals(node.Text, translated, StringComparison.Ordinal))
                {
                    node.Text = translated;
                }

                if (node.Nodes.Count > 0)
                {
                    ApplyTreeNodes(node.Nodes);
                }
            }
        }

        /// <summary>
        /// FormattingEnabled must be true or the Format event is not raised. Refresh redraws items
        /// that are already shown so they pick up the new handler at once.
        /// </summary>
        private static void AttachListFormatting(ListControl list)
        {
            FormattingMarker marker;
            if (list == null || list.IsDisposed || FormattedListControls.TryGetValue(list, out marker))
            {
                return;
            }

            list.FormattingEnabled = true;
            list.Format += (sender, e) =>
            {
                string original = Convert.ToString(e.Value) ?? string.Empty;
                string translated;
                TryTranslateFormattedText(original, out translated);
                if (!string.Equals(translated, original, StringComparison.Ordinal))
                {
                    e.Value = translated;
                    return;
                }

                if (original.IndexOf('–') >= 0 && Regex.IsMatch(original, "^[A-ZÄÖÜ0-9./_ ()-]{1,40}\\s+–\\s+.+$"))
                {
                    e.Value = ProfileNameText(original);
                    return;
                }

                // Even untranslated values are handed back as their string form, so the displayed
                // text is always the converted string. A null value shows as an empty string.
                e.Value = original;
            };
            FormattedListControls.Add(list, new FormattingMarker());
            list.Refresh();
        }

        /// <summary>
        /// Recurses into every drop-down item, so nested menus and split or drop-down buttons are
        /// translated at all depths.
        /// </summary>
        private static void ApplyItems(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                string translated = ProgramText(GetOrAddOriginalText<ToolStripItem>(OriginalItemText, item, item.Text ?? string.Empty).Text ?? string.Empty);
                if (!string.Equals(item.Text, translated, StringComparison.Ordinal))
                {
                    item.Text = translated;
                }

                ToolStripDropDownItem dropDownItem = item as ToolStripDropDownItem;
                if (dropDownItem != null)
                {
                    ApplyItems(dropDownItem.DropDownItems);
                }
            }
        }

        /// <summary>
        /// The untranslated text of a control, item, column or node. Text keeps the German (or
        /// original) wording, so every language switch translates from it and not from the text on screen.
        /// </summary>
        private sealed class OriginalTextState
        {
            public string Text;
        }

        /// <summary>
        /// Presence-only marker: the list control or grid already has its formatting handler.
        /// </summary>
        private sealed class FormattingMarker
        {
        }

        /// <summary>
        /// All tooltip bindings of one control.
        /// </summary>
        private sealed class ToolTipBindingCollection
        {
            /// <summary>
            /// One control can hold several bindings, for example when more than one ToolTip
            /// component describes it.
            /// </summary>
            public readonly System.Collections.Generic.List<ToolTipBinding> Bindings = new System.Collections.Generic.List<ToolTipBinding>();
        }

        /// <summary>
        /// One control and tooltip pair with the untranslated tooltip text. The control is held
        /// weakly so the binding never keeps it alive.
        /// </summary>
        private sealed class ToolTipBinding
        {
            public WeakReference Control;
            public ToolTip ToolTip;
            /// <summary>
            /// Source text that each language switch translates from, kept apart from whatever the
            /// tooltip currently shows.
            /// </summary>
            public string OriginalText;
        }
}
}
