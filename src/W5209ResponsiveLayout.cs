/*
 * Adapts WinForms control trees at runtime so screens fit their windows. On the first visit to
 * each control it shrinks the font, margins, padding and minimum size by 5%. On every pass it also
 * sets ellipsis, docking of edit fields, grid fill modes, label column widths and table scrolling.
 * Attach hooks a form's Resize and ControlAdded events so Apply reruns recursively, guarded by one
 * static flag against reentry. Per-object markers and state live in ConditionalWeakTables, so they
 * go away with their controls. FlowLayoutPanels registered through BindWrappedFlowHeight get their
 * own height, or their table row's height, recomputed from a simulated wrap of their visible
 * children.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace SchiesssportManagerW {
    internal static class W5209ResponsiveLayout {
        /// <summary>
        /// Empty marker value: only whether a key is present in a table carries meaning.
        /// </summary>
        private sealed class CacheMarker {}
        /// <summary>
        /// Captured original sizes and a floor height for one registered flow; Updating blocks
        /// reentry, because setting a height raises SizeChanged or Layout, which call
        /// UpdateWrappedFlowHeight again.
        /// </summary>
        private sealed class WrappedFlowState {
            public int MinimumHeight;
            public int OriginalPanelHeight;
            public TableLayoutPanel Table;
            /// <summary>
            /// Stays -1 when the flow's parent is not a TableLayoutPanel, which sends updates to
            /// the docked-panel branch instead.
            /// </summary>
            public int RowIndex = -1;
            public float OriginalRowHeight;
            public bool Updating;
        }

        /// <summary>
        /// Keys are held weakly, so registering a form or control here does not keep it alive after
        /// it is closed or disposed.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, CacheMarker> AttachedForms = new ConditionalWeakTable<Form, CacheMarker>();
        private static readonly ConditionalWeakTable<Form, CacheMarker> OuterFormScrollSuppressed = new ConditionalWeakTable<Form, CacheMarker>();
        private static readonly ConditionalWeakTable<Control, CacheMarker> Compacted = new ConditionalWeakTable<Control, CacheMarker>();
        private static readonly ConditionalWeakTable<TableLayoutPanel, CacheMarker> CompactedTables = new ConditionalWeakTable<TableLayoutPanel, CacheMarker>();
        private static readonly ConditionalWeakTable<FlowLayoutPanel, WrappedFlowState> WrappedFlows = new ConditionalWeakTable<FlowLayoutPanel, WrappedFlowState>();
        /// <summary>
        /// One flag shared by every form: an Apply request that arrives while a pass is running is
        /// dropped, not queued.
        /// </summary>
        private static bool applying = false;

        /// <summary>
        /// Marks the form so a later first Attach leaves form-level AutoScroll off, and turns it
        /// off immediately as well.
        /// </summary>
        public static void SuppressOuterFormScroll(Form form) {
            if (form == null || form.IsDisposed) return;
            CacheMarker unused;
            if (!OuterFormScrollSuppressed.TryGetValue(form, out unused))
                OuterFormScrollSuppressed.Add(form, new CacheMarker());
            form.AutoScroll = false;
        }

        /// <summary>
        /// Only the first call captures the original height and parent row and subscribes handlers;
        /// later calls can only raise the minimum, e.g. 40 then 30 keeps 40. The parent is read
        /// once here, so moving the flow to another parent later is not tracked.
        /// </summary>
        public static void BindWrappedFlowHeight(FlowLayoutPanel flow, int minimumHeight) {
            if (flow == null || flow.IsDisposed) return;
            WrappedFlowState state;
            if (!WrappedFlows.TryGetValue(flow, out state)) {
                state = new WrappedFlowState {
                    OriginalPanelHeight = Math.Max(1, flow.Height),
                    Table = flow.Parent as TableLayoutPanel
                };
                if (state.Table != null) {
                    state.RowIndex = state.Table.GetRow(flow);
                    if (state.RowIndex >= 0 && state.RowIndex < state.Table.RowStyles.Count)
                        state.OriginalRowHeight = state.Table.RowStyles[state.RowIndex].Height;
                }
                WrappedFlows.Add(flow, state);
                // The handlers below all lead to the same update, whose Updating guard stops the
                // loops that its own height changes would otherwise start.
                flow.SizeChanged += delegate { UpdateWrappedFlowHeight(flow, state); };
                flow.ControlAdded += delegate { UpdateWrappedFlowHeight(flow, state); };
                flow.Layout += delegate { UpdateWrappedFlowHeight(flow, state); };
                if (flow.Parent != null)
                    flow.Parent.SizeChanged += delegate { UpdateWrappedFlowHeight(flow, state); };
            }
            state.MinimumHeight = Math.Max(state.MinimumHeight, Math.Max(1, minimumHeight));
            // The height estimate assumes children wrap, so wrapping is forced on to match it.
            flow.WrapContents = true;
            UpdateWrappedFlowHeight(flow, state);
        }

        /// <summary>
        /// Simulates FlowLayoutPanel row wrapping to estimate the content height, then grows the
        /// owning table row or the docked panel to fit.
        /// </summary>
        private static void UpdateWrappedFlowHeight(FlowLayoutPanel flow, WrappedFlowState state) {
            if (flow == null || flow.IsDisposed || state == null || state.Updating) return;
            state.Updating = true;
            try {
                int width = flow.ClientSize.Width - flow.Padding.Horizontal;
                // Before the first layout the client width can be 0 or 1, so the parent's width
                // minus the flow's margins stands in for it.
                if (width <= 1 && flow.Parent != null)
                    width = flow.Parent.ClientSize.Width - flow.Margin.Horizontal - flow.Padding.Horizontal;
                width = Math.Max(1, width);
                int cursorX = 0, cursorHeight = 0, totalHeight = flow.Padding.Vertical;
                foreach (Control child in flow.Controls) {
                    if (child == null || !child.Visible)
                        continue;
                    // AutoSize children use the larger of their current and preferred size, so a
                    // child that has not been measured yet still counts at full size.
                    Size preferred = child.AutoSize
                        ? child.GetPreferredSize(Size.Empty)
                        : child.Size;
                    int childWidth = child.AutoSize
                        ? Math.Max(child.Width, preferred.Width)
                        : child.Width;
                    int childHeight = child.AutoSize
                        ? Math.Max(child.Height, preferred.Height)
                        : child.Height;
                    int outer = Math.Max(1, childWidth) + child.Margin.Horizontal;
                    int outerHeight = Math.Max(1, childHeight) + child.Margin.Vertical;
                    // A child wider than the whole line is clamped to the line width, so it fills
                    // exactly one row.
                    outer = Math.Min(outer, width);
                    // A new row starts only when the current row already holds something; e.g.
                    // with width 200, children of 120 and 100 take two rows, since 120 + 100 >
                    // 200.
                    if (cursorX > 0 && cursorX + outer > width) {
                        totalHeight += cursorHeight;
                        cursorX = 0;
                        cursorHeight = 0;
                    }
                    cursorX += outer;
                    cursorHeight = Math.Max(cursorHeight, outerHeight);
                    // A flow break closes the row after this child, as the panel itself does.
                    if (flow.GetFlowBreak(child)) {
                        totalHeight += cursorHeight;
                        cursorX = 0;
                        cursorHeight = 0;
                    }
                }
                totalHeight += cursorHeight;

                // In a table, only Absolute rows are resized, to the largest of the minimum, the
                // original row height and the content height plus margins, so the row never drops
                // below its original height.
                if (state.Table != null && state.RowIndex >= 0 && state.RowIndex < state.Table.RowStyles.Count) {
                    RowStyle row = state.Table.RowStyles[state.RowIndex];
                    if (row.SizeType == SizeType.Absolute) {
                        float desired = Math.Max(Math.Max((float)state.MinimumHeight, state.OriginalRowHeight),
                            totalHeight + flow.Margin.Vertical);
                        // The half-pixel tolerance skips float rewrites that would only trigger
                        // another layout pass without a visible change.
                        if (Math.Abs(row.Height - desired) > 0.5f)
                            row.Height = desired;
                    }
                } else if (flow.Dock == DockStyle.Bottom || flow.Dock == DockStyle.Top) {
                    int desired = Math.Max(Math.Max(state.MinimumHeight, state.OriginalPanelHeight), totalHeight);
                    if (flow.Height != desired)
                        flow.Height = desired;
                }
            } catch {
                // Layout heuristics must never turn a valid window into a runtime crash.
            } finally {
                state.Updating = false;
            }
        }

        /// <summary>
        /// The first Attach for a form switches it to DPI scaling, decides form-level scrolling
        /// once and hooks its events. Every call then applies the tree under root.
        /// </summary>
        public static void Attach(Control root) {
            if (root == null || root.IsDisposed) return;
            Form form = root as Form ?? root.FindForm();
            if (form != null && !form.IsDisposed) {
                CacheMarker unused;
                if (!AttachedForms.TryGetValue(form, out unused)) {
                    AttachedForms.Add(form, new CacheMarker());
                    if (form.AutoScaleMode != AutoScaleMode.Dpi)
                        form.AutoScaleMode = AutoScaleMode.Dpi;
                    CacheMarker outerScroll;
                    // The whole form scrolls unless SuppressOuterFormScroll was called first or
                    // the form has no border.
                    bool needsOuterScroll = !OuterFormScrollSuppressed.TryGetValue(form, out outerScroll) &&
                        form.FormBorderStyle != FormBorderStyle.None;
                    if (form.AutoScroll != needsOuterScroll)
                        form.AutoScroll = needsOuterScroll;
                    // Resize reapplies the whole form; ControlAdded applies only the added
                    // control's subtree, and only for controls added directly to the form.
                    form.Resize += delegate { Apply(form); };
                    form.ControlAdded += delegate(Object sender, ControlEventArgs e) {
                        Apply(e.Control);
                    };
                }
            }
            Apply(root);
        }

        /// <summary>
        /// Runs one guarded pass; any exception ends the pass quietly, so controls visited before
        /// the failure keep their changes and later ones stay untouched.
        /// </summary>
        public static void Apply(Control root) {
            if (applying || root == null || root.IsDisposed) return;
            applying = true;
            try {
                ConfigureTree(root);
            } catch {
                // The compatibility layout layer is intentionally defensive: a screen must remain usable
                // even if one control is outside a recognizable simple field layout.
            } finally {
                applying = false;
            }
        }

        /// <summary>
        /// Depth-first: each control is compacted before it is configured and before its children.
        /// Controls named as W0350 series elements are still compacted and their children still
        /// visited; only ConfigureControl is skipped for them.
        /// </summary>
        private static void ConfigureTree(Control control) {
            if (control == null || control.IsDisposed) return;
            CompactOnce(control);
            if (!PreservesW0350SeriesGeometry(control))
                ConfigureControl(control);
            foreach (Control child in control.Controls)
                ConfigureTree(child);
        }

        private static bool PreservesW0350SeriesGeometry(Control control) {
            string name = control == null ? string.Empty : (control.Name ?? string.Empty);
            return string.Equals(name, "W0350SeriesGrid", StringComparison.Ordinal)
                || name.StartsWith("W0350SeriesItem", StringComparison.Ordinal)
                || name.StartsWith("W0350SeriesInput", StringComparison.Ordinal);
        }

        /// <summary>
        /// The Tag is read as a semicolon-separated list compared case-insensitively after
        /// trimming, e.g. "Wide; no_ellipsis" matches NO_ELLIPSIS.
        /// </summary>
        private static bool HasControlTag(Control control, string expected) {
            string tag = control == null ? string.Empty : Convert.ToString(control.Tag);
            if (String.IsNullOrWhiteSpace(tag) || String.IsNullOrWhiteSpace(expected)) return false;
            string[] parts = tag.Split(new[] { ';' });
            foreach (string part in parts)
                if (String.Equals(part.Trim(), expected, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// The marker is added before the work, so a control that throws here is never retried.
        /// </summary>
        private static void CompactOnce(Control control) {
            if (control == null || control.IsDisposed) return;
            CacheMarker marker;
            if (Compacted.TryGetValue(control, out marker)) return;
            Compacted.Add(control, new CacheMarker());
            try {
                // A child whose font equals its already compacted parent's font is skipped, so the
                // same reduction is not applied to it a second time. Fonts of 7pt or less stay
                // unchanged, and results are floored at 7pt, e.g. 7.2pt becomes 7pt, not 6.84pt.
                bool inheritsCompactedFont = control.Parent != null && Compacted.TryGetValue(control.Parent, out marker)
                    && control.Font != null && control.Font.Equals(control.Parent.Font);
                if (!inheritsCompactedFont && control.Font != null && control.Font.SizeInPoints > 7f) {
                    control.Font = new Font(control.Font.FontFamily, Math.Max(7f, control.Font.SizeInPoints * 0.95f),
                        control.Font.Style, GraphicsUnit.Point);
                }
                control.Margin = CompactPadding(control.Margin);
                control.Padding = CompactPadding(control.Padding);
                // Forms keep their minimum size; other minimum sizes shrink, e.g. 100x40 becomes
                // 95x38.
                if (!(control is Form) && control.MinimumSize != Size.Empty)
                    control.MinimumSize = new Size((int)Math.Round(control.MinimumSize.Width * 0.95), (int)Math.Round(control.MinimumSize.Height * 0.95));
            } catch {
                // Compaction uses public properties only; a non-standard control simply keeps its native geometry.
            }
        }

        /// <summary>
        /// Rounds each side to the nearest integer, so small values often stay the same: 3 becomes
        /// 2.85, which rounds back to 3, while 20 becomes 19.
        /// </summary>
        private static Padding CompactPadding(Padding p) {
            return new Padding((int)Math.Round(p.Left * 0.95), (int)Math.Round(p.Top * 0.95),
                (int)Math.Round(p.Right * 0.95), (int)Math.Round(p.Bottom * 0.95));
        }

        /// <summary>
        /// Dispatches on control type; the first matching branch returns, so a control gets at most
        /// one kind of treatment.
        /// </summary>
        private static void ConfigureControl(Control control) {
            Label label = control as Label;
            if (label != null) {
                // Only Environment.NewLine counts as a line break here; text broken by a bare line
                // feed still gets ellipsis.
                bool multiline = (label.Text ?? String.Empty).IndexOf(Environment.NewLine, StringComparison.Ordinal) >= 0;
                bool wantEllipsis = !HasControlTag(label, "NO_ELLIPSIS") && !multiline;
                if (label.AutoEllipsis != wantEllipsis)
                    label.AutoEllipsis = wantEllipsis;
                return;
            }

            Button button = control as Button;
            if (button != null) {
                bool wantEllipsis = !HasControlTag(button, "NO_ELLIPSIS");
                if (button.AutoEllipsis != wantEllipsis)
                    button.AutoEllipsis = wantEllipsis;
                // Buttons whose names start with W03 get their minimum height set to exactly 24
                // scaled pixels, which can also lower it. Other fixed-size buttons are only raised
                // to at least 32 scaled pixels.
                if (!String.IsNullOrWhiteSpace(button.Name) && button.Name.StartsWith("W03", StringComparison.Ordinal)) {
                    Size logicalMinimum = new Size(button.MinimumSize.Width, Scale(button, 24));
                    if (button.MinimumSize != logicalMinimum)
                        button.MinimumSize = logicalMinimum;
                } else if (!button.AutoSize) {
                    if (button.MinimumSize.Height < Scale(button, 32))
                        button.MinimumSize = new Size(button.MinimumSize.Width, Scale(button, 32));
                }
                return;
            }

            TextBoxBase textBox = control as TextBoxBase;
            ComboBox combo = control as ComboBox;
            NumericUpDown numeric = control as NumericUpDown;
            DateTimePicker picker = control as DateTimePicker;
            if (textBox != null || combo != null || numeric != null || picker != null) {
                // Edit controls fill their table cell so they stretch with the value column.
                if (control.Parent is TableLayoutPanel && control.Dock != DockStyle.Fill)
                    control.Dock = DockStyle.Fill;
                // This fixed margin is not passed through Scale, and it overrides the compacted
                // margin on every pass.
                Padding editPadding = new Padding(3, 2, 3, 2);
                if (!control.Margin.Equals(editPadding))
                    control.Margin = editPadding;
                return;
            }

            // Only flows registered through BindWrappedFlowHeight are recalculated; others are
            // left alone.
            FlowLayoutPanel flow = control as FlowLayoutPanel;
            if (flow != null) {
                WrappedFlowState state;
                if (WrappedFlows.TryGetValue(flow, out state))
                    UpdateWrappedFlowHeight(flow, state);
                return;
            }

            DataGridView grid = control as DataGridView;
            if (grid != null) {
                // The whole Tag must equal this marker; unlike HasControlTag, a semicolon list
                // does not match.
                if (!String.Equals(Convert.ToString(grid.Tag), "W5209-PreserveGridLayout", StringComparison.OrdinalIgnoreCase)) {
                    if (grid.AutoSizeColumnsMode != DataGridViewAutoSizeColumnsMode.Fill)
                        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
                    if (grid.AutoSizeRowsMode != DataGridViewAutoSizeRowsMode.DisplayedCellsExceptHeaders)
                        grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCellsExceptHeaders;
                }
                return;
            }

            TableLayoutPanel table = control as TableLayoutPanel;
            if (table != null) {
                ConfigureTable(table);
            }
        }

        /// <summary>
        /// Shrinks absolute row and column sizes once per table, lays out label and field tables,
        /// then decides table scrolling on every pass.
        /// </summary>
        private static void ConfigureTable(TableLayoutPanel table) {
            CacheMarker marker;
            if (!CompactedTables.TryGetValue(table, out marker)) {
                CompactedTables.Add(table, new CacheMarker());
                foreach (RowStyle row in table.RowStyles)
                    if (row.SizeType == SizeType.Absolute) row.Height = Math.Max(24f, row.Height * 0.95f);
                foreach (ColumnStyle column in table.ColumnStyles)
                    if (column.SizeType == SizeType.Absolute && column.Width > 0f) column.Width = Math.Max(60f, column.Width * 0.95f);
            }
            if (IsTwoColumnFieldTable(table)) {
                int contentWidth = table.ClientSize.Width;
                if (contentWidth <= 0 && table.Parent != null) contentWidth = table.Parent.ClientSize.Width;
                // E.g. at 96 dpi, a 600-wide table with a 17-pixel scrollbar gives 600 - 17 - 12 =
                // 571, and 31% of that is 177, so the label column is 177. At 1000 wide the result
                // is capped at 285.
                contentWidth = Math.Max(Scale(table, 420), contentWidth - SystemInformation.VerticalScrollBarWidth - Scale(table, 12));
                int minLabel = Scale(table, 150), defaultLabel = Scale(table, 285);
                int labelWidth = Math.Max(minLabel, Math.Min(defaultLabel, (int)(contentWidth * 0.31)));
                EnsureColumnStyles(table, labelWidth);
                foreach (Control child in table.Controls) {
                    TableLayoutPanelCellPosition position = table.GetPositionFromControl(child);
                    Label label = child as Label;
                    // Only labels in the first column are restyled; the field column's children
                    // are handled by ConfigureControl.
                    if (label != null && position.Column == 0) {
                        if (label.TextAlign != ContentAlignment.MiddleLeft) label.TextAlign = ContentAlignment.MiddleLeft;
                        Padding labelPadding = new Padding(Scale(label, 6), 0, Scale(label, 6), 0);
                        if (!label.Padding.Equals(labelPadding)) label.Padding = labelPadding;
                        bool wantEllipsis = !HasControlTag(label, "NO_ELLIPSIS") && (label.Text ?? String.Empty).IndexOf(Environment.NewLine, StringComparison.Ordinal) < 0;
                        if (label.AutoEllipsis != wantEllipsis) label.AutoEllipsis = wantEllipsis;
                    }
                }
            }

            // Sums the ceiling of each Absolute row height plus the table's vertical padding,
            // giving the height that fixed rows need.
            int absoluteRows = table.Padding.Vertical;
            bool sawAbsoluteRow = false;
            foreach (RowStyle row in table.RowStyles) {
                if (row.SizeType == SizeType.Absolute) {
                    sawAbsoluteRow = true;
                    absoluteRows += (int)Math.Ceiling(row.Height);
                }
            }
            // The table named W03EntryTable, or a table tagged exactly W5209-NoAutoScroll, never
            // scrolls by itself.
            bool entryCanFit = String.Equals(table.Name, "W03EntryTable", StringComparison.Ordinal);
            bool explicitFixedDensity = String.Equals(Convert.ToString(table.Tag), "W5209-NoAutoScroll", StringComparison.OrdinalIgnoreCase);
            if (entryCanFit || explicitFixedDensity) {
                if (table.AutoScroll) table.AutoScroll = false;
                if (table.AutoScrollMinSize != Size.Empty) table.AutoScrollMinSize = Size.Empty;
            } else if (sawAbsoluteRow && table.RowCount >= 6) {
                if (!table.AutoScroll) table.AutoScroll = true;
                if (absoluteRows > 0) {
                    Size minimum = new Size(0, absoluteRows + Scale(table, 8));
                    if (table.AutoScrollMinSize != minimum) table.AutoScrollMinSize = minimum;
                }
            }
        }

        /// <summary>
        /// Needs exactly two columns, at least two rows, at least two labels in column 0 and at
        /// least two non-label controls in column 1.
        /// </summary>
        private static bool IsTwoColumnFieldTable(TableLayoutPanel table) {
            if (table.ColumnCount != 2 || table.RowCount < 2) return false;
            int labels = 0, fields = 0;
            foreach (Control child in table.Controls) {
                TableLayoutPanelCellPosition position = table.GetPositionFromControl(child);
                if (position.Column == 0 && child is Label) labels++;
                if (position.Column == 1 && !(child is Label)) fields++;
            }
            return labels >= 2 && fields >= 2;
        }

        /// <summary>
        /// Adds default column styles until there are two, then makes column 0 absolute at
        /// labelWidth and column 1 take 100 percent of the remaining width. Small tolerances avoid
        /// rewriting unchanged values.
        /// </summary>
        private static void EnsureColumnStyles(TableLayoutPanel table, int labelWidth) {
            while (table.ColumnStyles.Count < 2)
                table.ColumnStyles.Add(new ColumnStyle());
            if (table.ColumnStyles[0].SizeType != SizeType.Absolute)
                table.ColumnStyles[0].SizeType = SizeType.Absolute;
            if (Math.Abs(table.ColumnStyles[0].Width - labelWidth) > 0.01f)
                table.ColumnStyles[0].Width = labelWidth;
            if (table.ColumnStyles[1].SizeType != SizeType.Percent)
                table.ColumnStyles[1].SizeType = SizeType.Percent;
            if (Math.Abs(table.ColumnStyles[1].Width - 100f) > 0.01f)
                table.ColumnStyles[1].Width = 100f;
        }

        /// <summary>
        /// Converts 96-dpi logical pixels using the owning form's DPI, or 96 when there is no form;
        /// e.g. 24 at 144 dpi becomes 36. The result is at least 1.
        /// </summary>
        private static int Scale(Control control, int logical) {
            Form form = control as Form ?? control.FindForm();
            int dpi = form == null ? 96 : MainForm.W2309DeviceDpi(form);
            return Math.Max(1, (int)Math.Round(logical * dpi / 96d));
        }
    }
}
