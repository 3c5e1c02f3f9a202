/*
 * Recolours open Windows Forms windows in one of seven fixed palettes and fits modal dialogs onto
 * the working area of their monitor. SetTheme and a 2.5-second timer both go through
 * ApplyToAllOpenForms. That pass skips a form whose recorded theme index and control-tree
 * signature still match. Otherwise it suspends drawing and layout, enables double buffering,
 * recolours the tree by control type and role, and hooks ControlAdded so later children are themed
 * at once. ShowDialogPrepared normalizes back buttons, prepares the form, then sizes, centres and
 * clamps it on Load, Shown, visibility and DPI events until the modal loop returns.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Static, so the theme index, timer and caches are shared process-wide. It touches controls
    /// directly and guards re-entry with a plain bool, so callers are expected on the UI thread,
    /// where the Windows Forms timer also raises Tick.
    /// </summary>
    internal static class W400ThemeManager
    {
        /// <summary>
        /// One named palette. Background is used for forms, panels and tab pages; Surface and
        /// SurfaceAlt for raised or editable areas; Accent for borders, grid lines, selection and
        /// frames; Text and Muted for normal and for secondary or disabled captions.
        /// </summary>
        internal sealed class ThemeDefinition
        {
            public string Name;
            public Color Background;
            public Color Surface;
            public Color SurfaceAlt;
            public Color Accent;
            public Color Text;
            public Color Muted;
        }

        /// <summary>
        /// Records how a form looked when last fully themed; IsPrepared compares both fields with
        /// the current index and a fresh signature to decide whether a pass can be skipped.
        /// </summary>
        private sealed class ThemeState
        {
            /// <summary>
            /// -1 can never equal a clamped index, so an unwritten state never counts as prepared.
            /// </summary>
            public int ThemeIndex = -1;
            public int ControlTreeSignature;
        }

        /// <summary>
        /// Empty value for the weak tables that serve only as sets of controls already handled.
        /// </summary>
        private sealed class CacheMarker
        {
        }

        /// <summary>
        /// Array position is the theme number used by SetTheme and DefinitionAt; position 0 is also
        /// the starting theme because themeIndex defaults to zero.
        /// </summary>
        private static readonly ThemeDefinition[] Themes = new[]
        {
            new ThemeDefinition { Name = "Grün", Background = Color.FromArgb(7, 31, 20), Surface = Color.FromArgb(16, 61, 37), SurfaceAlt = Color.FromArgb(20, 74, 43), Accent = Color.FromArgb(121, 204, 57), Text = Color.White, Muted = Color.FromArgb(211, 232, 217) },
            new ThemeDefinition { Name = "Blau", Background = Color.FromArgb(8, 35, 58), Surface = Color.FromArgb(18, 76, 116), SurfaceAlt = Color.FromArgb(22, 91, 137), Accent = Color.FromArgb(110, 204, 255), Text = Color.White, Muted = Color.FromArgb(218, 238, 250) },
            new ThemeDefinition { Name = "Rot", Background = Color.FromArgb(48, 11, 15), Surface = Color.FromArgb(105, 25, 35), SurfaceAlt = Color.FromArgb(127, 31, 43), Accent = Color.FromArgb(255, 110, 110), Text = Color.White, Muted = Color.FromArgb(248, 220, 222) },
            new ThemeDefinition { Name = "Anthrazit", Background = Color.FromArgb(21, 24, 29), Surface = Color.FromArgb(52, 58, 67), SurfaceAlt = Color.FromArgb(63, 70, 81), Accent = Color.FromArgb(215, 224, 235), Text = Color.White, Muted = Color.FromArgb(222, 226, 232) },
            new ThemeDefinition { Name = "Blendfrei Weiß", Background = Color.FromArgb(232, 231, 223), Surface = Color.FromArgb(242, 241, 234), SurfaceAlt = Color.FromArgb(236, 235, 228), Accent = Color.FromArgb(55, 82, 92), Text = Color.FromArgb(24, 27, 28), Muted = Color.FromArgb(62, 65, 65) },
            new ThemeDefinition { Name = "Schwarz", Background = Color.Black, Surface = Color.FromArgb(12, 12, 12), SurfaceAlt = Color.FromArgb(24, 24, 24), Accent = Color.FromArgb(240, 240, 240), Text = Color.White, Muted = Color.FromArgb(218, 218, 218) },
            new ThemeDefinition { Name = "Weiß", Background = Color.White, Surface = Color.White, SurfaceAlt = Color.FromArgb(246, 246, 246), Accent = Color.FromArgb(20, 70, 115), Text = Color.Black, Muted = Color.FromArgb(58, 58, 58) }
        };

        // The theme role is stored in AccessibleDescription as technical UI
        // metadata, never visible application data. Regular controls adapt
        // automatically; controls marked with the W_THEME_* roles below always
        // use the selected theme explicitly.

        private static int themeIndex;
        /// <summary>
        /// Created once by StartWatcher; later calls reuse it.
        /// </summary>
        private static Timer watcher;
        /// <summary>
        /// Set while ApplyToAllOpenForms runs, so a tick or SetTheme arriving during that pass
        /// returns at once instead of starting a nested pass.
        /// </summary>
        private static bool applyingTheme;
        /// <summary>
        /// Per form, the theme index and tree signature written by RememberPrepared; weak keys let
        /// closed forms drop out without cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, ThemeState> ThemedForms = new ConditionalWeakTable<Form, ThemeState>();
        /// <summary>
        /// Controls already subscribed to ControlAdded, so each gets the handler at most once.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, CacheMarker> ObservedControls = new ConditionalWeakTable<Control, CacheMarker>();
        /// <summary>
        /// Controls whose DoubleBuffered flag has already been attempted.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, CacheMarker> DoubleBufferedControls = new ConditionalWeakTable<Control, CacheMarker>();
        /// <summary>
        /// Win32 message that turns window repainting off (wParam 0) or back on (wParam 1).
        /// </summary>
        private const int WM_SETREDRAW = 0x000B;
        /// <summary>
        /// DoubleBuffered is protected on Control, so it is reached through reflection; a null
        /// result is tolerated by EnableDoubleBuffering.
        /// </summary>
        private static readonly PropertyInfo DoubleBufferedProperty = typeof(Control).GetProperty("DoubleBuffered", BindingFlags.NonPublic | BindingFlags.Instance);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Clamps to the nearest end instead of throwing, e.g. -3 gives Grün and 99 gives Weiß.
        /// </summary>
        internal static ThemeDefinition DefinitionAt(int index) => Themes[Math.Max(0, Math.Min(index, Themes.Length - 1))];
        internal static int ThemeCount => Themes.Length;

        /// <summary>
        /// Read on each access, so it follows SetTheme immediately.
        /// </summary>
        public static ThemeDefinition Current => EffectiveTheme();

        /// <summary>
        /// Clamps first, so requests that clamp to the current index (e.g. 10 and 6, both becoming
        /// 6) do nothing. A real change forces a full re-theme of the open forms regardless of
        /// their recorded signatures.
        /// </summary>
        public static void SetTheme(int index)
        {
            int clamped = Math.Max(0, Math.Min(index, Themes.Length - 1));
            if (themeIndex == clamped) return;
            themeIndex = clamped;
            ApplyToAllOpenForms(true);
        }

        /// <summary>
        /// Clamps again so the lookup stays in range whatever value themeIndex holds.
        /// </summary>
        private static ThemeDefinition EffectiveTheme()
        {
            return Themes[Math.Max(0, Math.Min(themeIndex, Themes.Length - 1))];
        }

        /// <summary>
        /// Repeated calls keep the first timer. Each tick passes force false, so only new forms or
        /// forms whose control tree changed are re-themed.
        /// </summary>
        public static void StartWatcher()
        {
            if (watcher != null) return;
            watcher = new Timer { Interval = 2500 };
            watcher.Tick += delegate { ApplyToAllOpenForms(false); };
            watcher.Start();
        }

        /// <summary>
        /// Stops repainting while many properties change. Controls without a handle are skipped,
        /// because reading Handle would create one; any exception is swallowed.
        /// </summary>
        public static void SuspendDrawing(Control control)
        {
            try { if (control != null && !control.IsDisposed && control.IsHandleCreated) SendMessage(control.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero); } catch { }
        }

        /// <summary>
        /// Pairs with SuspendDrawing. Re-enabling redraw alone does not repaint what changed
        /// meanwhile, so redraw invalidates the control with its children and paints synchronously
        /// through Update.
        /// </summary>
        public static void ResumeDrawing(Control control, bool redraw)
        {
            try
            {
                if (control == null || control.IsDisposed || !control.IsHandleCreated) return;
                SendMessage(control.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
                if (redraw)
                {
                    control.Invalidate(true);
                    control.Update();
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns Cancel for a null form without showing anything. Every handler attached here is
        /// removed in finally, so a form reused for another ShowDialog does not accumulate them.
        /// </summary>
        public static DialogResult ShowDialogPrepared(Form form, IWin32Window owner)
        {
            if (form == null) return DialogResult.Cancel;
            // MainForm gets its own first-display preparation before the generic steps.
            MainForm mainForm = form as MainForm;
            if (mainForm != null) mainForm.PrepareForFirstDisplay();

            // Normalize localized close buttons before fitting/centering. Some
            // dialogs force yes/no texts after creation; adding a back arrow can
            // widen the button and would otherwise slide outside the visible
            // working area after ShowDialog has already used the old position.
            if (!form.IsHandleCreated) form.CreateControl();
            // One walk both rewrites close captions and yields the same value
            // GetControlTreeSignature would compute, so the tree is not walked twice.
            int signature = NormalizeBackButtonsAndGetSignature(form);
            PrepareForDisplay(form, signature);
            // Only shrinks here and leaves Manual or borderless forms alone; centring waits until
            // Shown, when the final size is known.
            FitDialogToWorkingArea(form, owner);
            W5209ResponsiveLayout.Apply(form);

            // Several events may request a final fit; coalesce them into one
            // queued pass and ignore requests after the modal loop has ended.
            bool finalFitPending = false;
            // Centre requests are OR-ed together, so one queued pass recentres if any request
            // asked for it.
            bool finalFitMustCenter = false;
            // Set in finally once ShowDialog returns; the closures check it because a BeginInvoke
            // callback may still run afterwards.
            bool dialogFinished = false;
            Action<bool> queueFinalFit = delegate (bool center)
            {
                if (dialogFinished || form.IsDisposed || !form.IsHandleCreated) return;
                finalFitMustCenter |= center;
                if (finalFitPending) return;
                finalFitPending = true;
                try
                {
                    // BeginInvoke defers the fit until the current message finishes, so requests
                    // in one burst share a single pass. Flags are reset before the fit, so a
                    // request raised during it queues another.
                    form.BeginInvoke((MethodInvoker)delegate
                    {
                        bool mustCenter = finalFitMustCenter;
                        finalFitMustCenter = false;
                        finalFitPending = false;
                        if (dialogFinished || form.IsDisposed || !form.IsHandleCreated || !form.Visible) return;
                        SettleDialogInWorkingArea(form, owner, mustCenter);
                    });
                }
                catch
                {
                    // BeginInvoke can throw when the handle is gone; clearing both flags lets a
                    // later request queue again.
                    finalFitPending = false;
                    finalFitMustCenter = false;
                }
            };

            // Applying the theme/localization above can resize only slightly on
            // some Windows scaling setups. Run one synchronous fit/layout pass
            // on Load while ShowDialog has not drawn the form yet.
            System.EventHandler fitAfterLoad = null;
            // Runs synchronously inside Load before the first paint, without centring, and
            // unsubscribes itself so it fires only once.
            fitAfterLoad = delegate
            {
                try { SettleDialogInWorkingArea(form, owner, false); }
                finally { form.Load -= fitAfterLoad; }
            };
            form.Load += fitAfterLoad;

            System.EventHandler fitAfterShown = null;
            // Shown queues instead of fitting directly, so its pass can merge with a
            // VisibleChanged request, and it asks for recentring at the measured size.
            fitAfterShown = delegate
            {
                try { queueFinalFit(true); }
                finally { form.Shown -= fitAfterShown; }
            };
            form.Shown += fitAfterShown;

            // Localization can rename buttons after a dialog has been created.
            // Keep subsequent resizes inside the active monitor without changing
            // the measured minimum height again.
            System.EventHandler visibleChanged = delegate
            {
                // VisibleChanged fires on hide as well as show; only showing requests a fit.
                if (form.Visible) queueFinalFit(true);
            };
            form.VisibleChanged += visibleChanged;
            // A DPI change only refits and clamps; it does not recentre. DpiChanged exists from
            // .NET Framework 4.7 on but not under Mono, so it is bound only where it exists.
            System.EventHandler refitAfterDpi = delegate { queueFinalFit(false); };
            System.Reflection.EventInfo dpiEvent = typeof(Form).GetEvent("DpiChanged");
            // The handler is rebuilt with the event's exact delegate type because AddEventHandler
            // requires it; a missing event leaves dpiChanged null and skips both adding and
            // removing.
            Delegate dpiChanged = dpiEvent == null ? null : Delegate.CreateDelegate(dpiEvent.EventHandlerType, refitAfterDpi.Target, refitAfterDpi.Method);
            if (dpiChanged != null) dpiEvent.AddEventHandler(form, dpiChanged);
            try
            {
                // ShowDialog runs a modal message loop; the queued fits execute from inside that
                // loop.
                return owner == null ? form.ShowDialog() : form.ShowDialog(owner);
            }
            finally
            {
                // Removing Load and Shown here also covers a dialog that closed or threw before
                // those handlers unsubscribed themselves.
                dialogFinished = true;
                form.Load -= fitAfterLoad;
                form.Shown -= fitAfterShown;
                form.VisibleChanged -= visibleChanged;
                if (dpiChanged != null) dpiEvent.RemoveEventHandler(form, dpiChanged);
            }
        }

        /// <summary>
        /// Fits, lays out and fits again, because the responsive layout may change the size.
        /// allowManual is true so a form already switched to Manual by an earlier centring is still
        /// fitted. The final clamp runs whether or not centring happened.
        /// </summary>
        private static void SettleDialogInWorkingArea(Form form, IWin32Window owner, bool center)
        {
            if (form == null || form.IsDisposed) return;
            try
            {
                FitDialogToWorkingAreaCore(form, owner, false, true);
                W5209ResponsiveLayout.Apply(form);
                form.PerformLayout();
                FitDialogToWorkingAreaCore(form, owner, false, true);
                if (center) CenterDialogInWorkingArea(form, owner);
                // A previously shown dialog may only have lost a few pixels
                // because Windows reuses the old window position. Clamp that
                // rectangle synchronously so the title bar never opens below the
                // taskbar and must be dragged back into view.
                ClampDialogLocationToWorkingArea(form, owner, false);
            }
            catch { }
        }

        /// <summary>
        /// Leaves borderless forms and Manual start positions untouched, unlike the settle pass.
        /// </summary>
        internal static void FitDialogToWorkingArea(Form form, IWin32Window owner)
        {
            FitDialogToWorkingAreaCore(form, owner, false, false);
        }

        /// <summary>
        /// Accepts FormBorderStyle.None and Manual start positions, then clamps the location as
        /// well.
        /// </summary>
        internal static void FitBorderlessToWorkingArea(Form form, IWin32Window owner)
        {
            FitDialogToWorkingAreaCore(form, owner, true, true);
            ClampDialogLocationToWorkingArea(form, owner, true);
        }

        /// <summary>
        /// Shrinks but never enlarges a normal-state dialog to the working area minus 16 pixels per
        /// dimension. MinimumSize is capped too, since a larger minimum would block the shrink.
        /// Example: area 1280x720 gives caps 1264x704; a 900x800 form with minimum 600x750 ends
        /// with minimum 600x704 and size 900x704.
        /// </summary>
        private static void FitDialogToWorkingAreaCore(Form form, IWin32Window owner, bool allowBorderless, bool allowManual)
        {
            // Maximized or minimized windows are skipped because their bounds follow the window
            // state.
            if (form == null || form.IsDisposed || form.WindowState != FormWindowState.Normal) return;
            // These two form types are never resized or moved by the fit, centre or clamp helpers.
            if (form is MainForm || form is W400DashboardForm) return;
            if (!allowBorderless && form.FormBorderStyle == FormBorderStyle.None) return;
            // Any other start position returns early, so only centred forms and, with allowManual,
            // Manual forms are fitted.
            if (form.StartPosition != FormStartPosition.CenterParent &&
                form.StartPosition != FormStartPosition.CenterScreen &&
                (!allowManual || form.StartPosition != FormStartPosition.Manual)) return;
            try
            {
                Screen screen = DialogScreen(form, owner);
                if (screen == null) return;
                Rectangle work = screen.WorkingArea;

                // Math.Max keeps each cap at least 1 even for a working area under 16 pixels.
                int maximumWidth = Math.Max(1, work.Width - 16);
                int maximumHeight = Math.Max(1, work.Height - 16);

                Size minimum = form.MinimumSize;
                // A zero or negative minimum component means no minimum and stays 0.
                int minimumWidth = minimum.Width <= 0 ? 0 : Math.Min(minimum.Width, maximumWidth);
                int minimumHeight = minimum.Height <= 0 ? 0 : Math.Min(minimum.Height, maximumHeight);
                Size adjustedMinimum = new Size(minimumWidth, minimumHeight);
                // Assigned only when different, so an unchanged form sees no extra resize or
                // layout.
                if (form.MinimumSize != adjustedMinimum) form.MinimumSize = adjustedMinimum;

                int width = Math.Max(minimumWidth, Math.Min(form.Width, maximumWidth));
                int height = Math.Max(minimumHeight, Math.Min(form.Height, maximumHeight));
                Size adjustedSize = new Size(width, height);
                if (form.Size != adjustedSize) form.Size = adjustedSize;
            }
            catch { }
        }

        /// <summary>
        /// Centres inside the working area with an 8-pixel margin; a form larger than the area is
        /// pinned to the top-left margin. Example: area 1920x1040 at 0,0 and form 800x600 gives
        /// x=560, y=220; a 2000-wide form gets x=8. Switching to Manual keeps Windows from
        /// reapplying its own start position.
        /// </summary>
        private static void CenterDialogInWorkingArea(Form form, IWin32Window owner)
        {
            if (form == null || form.IsDisposed || form.WindowState != FormWindowState.Normal) return;
            if (form is MainForm || form is W400DashboardForm) return;
            try
            {
                Screen screen = DialogScreen(form, owner);
                if (screen == null) return;
                Rectangle work = screen.WorkingArea;
                int x = work.Left + Math.Max(8, (work.Width - form.Width) / 2);
                int y = work.Top + Math.Max(8, (work.Height - form.Height) / 2);
                int maximumX = Math.Max(work.Left + 8, work.Right - 8 - form.Width);
                int maximumY = Math.Max(work.Top + 8, work.Bottom - 8 - form.Height);
                x = Math.Max(work.Left + 8, Math.Min(x, maximumX));
                y = Math.Max(work.Top + 8, Math.Min(y, maximumY));
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(x, y);
            }
            catch { }
        }

        /// <summary>
        /// Defensive guard for narrow windows and older modal positions. It
        /// keeps the title bar above the selected monitor's taskbar/work area;
        /// if an even older minimum size prevents exact fitting, the bottom edge
        /// remains visible even when the lower internal buttons need scrolling.
        /// </summary>
        private static void ClampDialogLocationToWorkingArea(Form form, IWin32Window owner, bool allowBorderless)
        {
            if (form == null || form.IsDisposed || form.WindowState != FormWindowState.Normal) return;
            if (form is MainForm || form is W400DashboardForm) return;
            if (!allowBorderless && form.FormBorderStyle == FormBorderStyle.None) return;
            try
            {
                Screen screen = DialogScreen(form, owner);
                if (screen == null) return;
                Rectangle work = screen.WorkingArea;
                // When the form is larger than the area, the maximum falls back to the top-left
                // margin, so the top edge wins over the bottom. Example: area 0..1040 high, form
                // height 1100 at Top 50: maximumY = max(8, -68) = 8, so y=8.
                int maximumX = Math.Max(work.Left + 8, work.Right - 8 - form.Width);
                int maximumY = Math.Max(work.Top + 8, work.Bottom - 8 - form.Height);
                int x = Math.Max(work.Left + 8, Math.Min(form.Left, maximumX));
                int y = Math.Max(work.Top + 8, Math.Min(form.Top, maximumY));
                Point adjusted = new Point(x, y);
                if (form.Location != adjusted) form.Location = adjusted;
            }
            catch { }
        }

        /// <summary>
        /// Order: the visible form's monitor, then the owner's, then the hidden form's own handle,
        /// then the primary screen, so a dialog not yet shown follows its owner.
        /// </summary>
        private static Screen DialogScreen(Form form, IWin32Window owner)
        {
            Screen screen = null;
            if (form != null && form.Visible && form.IsHandleCreated) screen = Screen.FromHandle(form.Handle);
            if (owner != null && owner.Handle != IntPtr.Zero) screen = screen ?? Screen.FromHandle(owner.Handle);
            if (screen == null && form != null && form.IsHandleCreated) screen = Screen.FromHandle(form.Handle);
            return screen ?? Screen.PrimaryScreen;
        }

        /// <summary>
        /// Combines each control's hash and child count depth-first with the 17/31 recipe. Text is
        /// not hashed, so renaming leaves the value unchanged. Adding, removing or replacing a
        /// control anywhere changes it, barring collisions.
        /// </summary>
        private static int NormalizeBackButtonsAndGetSignature(Control root)
        {
            if (root == null || root.IsDisposed) return 0;
            int signature = 17;
            // unchecked makes the arithmetic wrap on overflow instead of throwing in a checked
            // build.
            signature = unchecked((signature * 31) + root.GetHashCode());
            signature = unchecked((signature * 31) + root.Controls.Count);

            Button button = root as Button;
            if (button != null)
            {
                string normalizedText = (button.Text ?? "").Trim();
                bool forceShortHeaderBack =
                    string.Equals(button.Name, "WMainHeaderBack", StringComparison.Ordinal) ||
                    string.Equals(button.Name, "WCustomDisciplinesBack", StringComparison.Ordinal);
                // The two German spellings compare culture-aware and case-insensitive, English
                // ordinally; a match gets the arrow caption.
                if (string.Equals(normalizedText, "Schließen", StringComparison.CurrentCultureIgnoreCase) ||
                    string.Equals(normalizedText, "Schliessen", StringComparison.CurrentCultureIgnoreCase) ||
                    string.Equals(normalizedText, "Close", StringComparison.OrdinalIgnoreCase))
                {
                    button.Text = "\u2190 Zurück";
                }

                // Also catches captions already starting with the arrow text (alone or followed by
                // a space and more), plus the two named header buttons whatever their caption.
                if (forceShortHeaderBack || string.Equals(button.Text, "\u2190 Zurück", StringComparison.CurrentCultureIgnoreCase) ||
                    button.Text.StartsWith("\u2190 Zurück ", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Named header buttons get no minimum and keep their height; the others get at
                    // least 180x44 and exactly 44 pixels height.
                    Size desiredMinimum = forceShortHeaderBack ? Size.Empty : new Size(180, 44);
                    if (button.MinimumSize != desiredMinimum) button.MinimumSize = desiredMinimum;
                    if (!forceShortHeaderBack && button.Height != 44) button.Height = 44;
                    // Never let Windows Forms carry identical 10 pt metrics but a
                    // slightly different recorded AutoSizeFactor across dialogs.
                    // That otherwise displays the same caption with different DPI
                    // scales, e.g. "Personenanmeldung" at 10 pt versus 9.166 pt.
                    if (button.AutoSize) button.AutoSize = false;
                    Font font = button.Font;
                    // Compared first, so a font that already matches is not replaced on every
                    // pass.
                    bool alreadyCanonical = font != null &&
                                            string.Equals(font.Name, "Segoe UI", StringComparison.OrdinalIgnoreCase) &&
                                            Math.Abs(font.SizeInPoints - 9.5f) <= 0.01f &&
                                            font.Style == FontStyle.Bold &&
                                            font.Unit == GraphicsUnit.Point;
                    if (!alreadyCanonical) button.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
                }
            }

            foreach (Control child in root.Controls)
                signature = unchecked((signature * 31) + NormalizeBackButtonsAndGetSignature(child));
            return signature;
        }

        /// <summary>
        /// Creates the handle first so the full pass works on a real window, then does nothing if
        /// the form is already prepared for this theme and tree.
        /// </summary>
        public static void PrepareForDisplay(Form form)
        {
            if (form == null || form.IsDisposed) return;
            if (!form.IsHandleCreated) form.CreateControl();
            int signature = GetControlTreeSignature(form);
            PrepareForDisplay(form, signature);
        }

        /// <summary>
        /// Full pass with drawing suspended but no redraw afterwards, since the form is not yet
        /// visible.
        /// </summary>
        private static void PrepareForDisplay(Form form, int currentSignature)
        {
            if (IsPrepared(form, currentSignature)) return;

            // Do not call ApplyNow(form) here: it redraws descendants and can
            // produce visible outlines around user controls. The form is still
            // hidden/being created at this point, so only recursively prepare
            // its unchanged child tree and leave the Form as final-composite presentation.
            ApplyNow(form, form, currentSignature, true, false);
        }

        /// <summary>
        /// Works on any control, not only a form. Drawing is suspended and repainted only for a
        /// visible control with a handle. The form's signature is recorded only when the control is
        /// the form itself; for a child, just the subtree is themed.
        /// </summary>
        public static void ApplyNow(Control control)
        {
            if (control == null || control.IsDisposed) return;
            Form form = control as Form ?? control.FindForm();
            int signature = form != null && !form.IsDisposed ? GetControlTreeSignature(form) : 0;
            bool redraw = control.Visible && control.IsHandleCreated;
            ApplyNow(control, form, signature, redraw, redraw);
        }

        /// <summary>
        /// Steps run in fixed order: double buffering, colours, then localization, layout,
        /// numbering, ControlAdded hooks and frames using Accent lightened by 16. Layout is
        /// suspended throughout and one PerformLayout follows. finally restores layout and drawing
        /// even when a step throws.
        /// </summary>
        private static void ApplyNow(Control control, Form form, int currentSignature, bool suspendDrawing, bool redraw)
        {
            if (suspendDrawing) SuspendDrawing(control);
            control.SuspendLayout();
            try
            {
                EnableDoubleBuffering(control);
                ApplyControl(control, EffectiveTheme());
                W500Localization.Apply(control);
                W5209ResponsiveLayout.Attach(control);
                W5210ControlNumbering.Attach(control);
                AttachImmediateTheming(control);
                W1814UniformFrames.Apply(control, Lighten(EffectiveTheme().Accent, 16));
                // Inside try, so a pass that throws is not recorded and is retried on the next
                // tick.
                if (form != null && ReferenceEquals(control, form)) RememberPrepared(form, currentSignature);
            }
            finally
            {
                control.ResumeLayout(false);
                control.PerformLayout();
                if (suspendDrawing) ResumeDrawing(control, redraw);
            }
        }

        /// <summary>
        /// Copies Application.OpenForms first so the live collection is not enumerated while forms
        /// are being themed.
        /// </summary>
        private static void ApplyToAllOpenForms(bool force)
        {
            if (applyingTheme) return;
            // Cleared in finally, so an exception does not leave later passes blocked.
            applyingTheme = true;
            try
            {
                var forms = new System.Collections.Generic.List<Form>();
                foreach (Form open in Application.OpenForms)
                {
                    if (open != null && !open.IsDisposed) forms.Add(open);
                }

                foreach (Form form in forms)
                {
                    // The dashboard reuses hidden MainForm instances between
                    // left-navigation routes. They are offscreen whenever the
                    // dashboard is visible, so repainting their complex trees
                    // on every watcher pass is unnecessary and can make clicks
                    // appear delayed.
                    if (IsHiddenDashboardRouteHost(form)) continue;
                    // Under Mono a message box is a managed form that draws its text in black;
                    // like the native one under Windows it keeps the system colours.
                    if (form.GetType().DeclaringType == typeof(MessageBox)) continue;
                    // Avoid manually recursing through every child again on each
                    // watcher pass. A form is recursively prepared only after it
                    // is new, after a child was added, or after a real theme change.
                    int signature = GetControlTreeSignature(form);
                    // Without force, a form whose index and signature both match is skipped.
                    // Example: a form gains a child, its child count alters the signature, and the
                    // next tick re-themes it once.
                    if (!force && IsPrepared(form, signature)) continue;
                    bool redraw = form.Visible && form.IsHandleCreated;
                    ApplyNow(form, form, signature, redraw, redraw);
                }
            }
            catch { }
            finally { applyingTheme = false; }
        }

        /// <summary>
        /// The marker is added before the property is set, so a control whose set fails is not
        /// retried. Children are always visited, even under a marked parent, so newly added
        /// descendants are reached.
        /// </summary>
        private static void EnableDoubleBuffering(Control control)
        {
            if (control == null || control.IsDisposed) return;
            if (!DoubleBufferedControls.TryGetValue(control, out _))
            {
                DoubleBufferedControls.Add(control, new CacheMarker());
                try { if (DoubleBufferedProperty != null) DoubleBufferedProperty.SetValue(control, true, null); }
                catch { }
            }
            foreach (Control child in control.Controls) EnableDoubleBuffering(child);
        }

		        /// <summary>
		        /// Entry point that skips dashboard trees; the recursive walk below does not repeat
		        /// that check for children.
		        /// </summary>
		        private static void AttachImmediateTheming(Control control)
		        {
		            if (control == null || control.IsDisposed) return;
		            // Dashboard route controls are intentionally long-lived and
		            // already theme-aware. Avoid walking thousands of child
		            // controls and resubscribe handlers to unchanged shells on
		            // every watcher tick or localization broadcast.
		            if (IsDashboardOwnedControl(control)) return;
		            AttachImmediateThemingTree(control);
		        }

		        private static void AttachImmediateThemingTree(Control control)
		        {
		            // An already observed control stops the walk with its children, which were
		            // subscribed on the first walk; later additions arrive through
		            // NewControlAdded.
		            if (control == null || control.IsDisposed || ObservedControls.TryGetValue(control, out _)) return;
		            ObservedControls.Add(control, new CacheMarker());
		            control.ControlAdded += NewControlAdded;
		            foreach (Control child in control.Controls) AttachImmediateThemingTree(child);
		        }

        /// <summary>
        /// Repeats ApplyNow's per-control steps for the added subtree only, without suspending
        /// drawing or recording form state. The form's stored signature then differs, so the next
        /// tick re-themes the whole form once. Exceptions are swallowed.
        /// </summary>
        private static void NewControlAdded(object sender, ControlEventArgs e)
        {
            try
            {
                if (e == null || e.Control == null || e.Control.IsDisposed) return;
                if (IsDashboardOwnedControl(e.Control)) return;
                EnableDoubleBuffering(e.Control);
                ApplyControl(e.Control, EffectiveTheme());
                W500Localization.Apply(e.Control);
                W5209ResponsiveLayout.Attach(e.Control);
                W5210ControlNumbering.Attach(e.Control);
                AttachImmediateTheming(e.Control);
                W1814UniformFrames.Apply(e.Control, Lighten(EffectiveTheme().Accent, 16));
            }
            catch { }
        }

        /// <summary>
        /// Example for a form with one childless child: the child gives (17*31+h1)*31+0, and the
        /// form gives ((17*31+h0)*31+1)*31 plus that, all wrapping on overflow.
        /// </summary>
        private static int GetControlTreeSignature(Control control)
        {
            if (control == null || control.IsDisposed) return 0;
            int signature = 17;
            signature = unchecked((signature * 31) + control.GetHashCode());
            signature = unchecked((signature * 31) + control.Controls.Count);
            foreach (Control child in control.Controls)
                signature = unchecked((signature * 31) + GetControlTreeSignature(child));
            return signature;
        }

        /// <summary>
        /// True only for a recorded form whose index and signature both match; a form never
        /// recorded is not prepared.
        /// </summary>
        private static bool IsPrepared(Form form, int signature)
        {
            if (form == null || form.IsDisposed) return false;
            ThemeState state;
            return ThemedForms.TryGetValue(form, out state) &&
                   state.ThemeIndex == themeIndex &&
                   state.ControlTreeSignature == signature;
        }

        /// <summary>
        /// GetValue creates the entry on first use and updates it in place afterwards.
        /// </summary>
        private static void RememberPrepared(Form form, int signature)
        {
            if (form == null || form.IsDisposed) return;
            ThemeState state = ThemedForms.GetValue(form, delegate { return new ThemeState(); });
            state.ThemeIndex = themeIndex;
            state.ControlTreeSignature = signature;
        }

        /// <summary>
        /// Such a host is skipped only while hidden or at zero opacity; once visible it is themed
        /// like any other form.
        /// </summary>
        private static bool IsHiddenDashboardRouteHost(Form form)
        {
            MainForm mainForm = form as MainForm;
            return mainForm != null && mainForm.IsDashboardRouteHostForThemeWatcher && (!form.Visible || form.Opacity <= 0);
        }

        /// <summary>
        /// Themes a context menu on request with System render mode. Only top-level items are
        /// coloured; nested drop-down items are not visited.
        /// </summary>
        public static void ApplyMenu(ContextMenuStrip menu)
        {
            if (menu == null) return;
            ThemeDefinition theme = EffectiveTheme();
            menu.BackColor = theme.Surface;
            menu.ForeColor = theme.Text;
            menu.RenderMode = ToolStripRenderMode.System;
            W500Localization.ApplyMenu(menu);
            foreach (ToolStripItem item in menu.Items)
            {
                item.BackColor = theme.Surface;
                item.ForeColor = theme.Text;
            }
        }

        /// <summary>
        /// Trimmed so surrounding spaces still match the W_THEME_* roles; null reads as empty.
        /// </summary>
        private static string ThemeRole(Control control)
        {
            return control == null ? "" : (control.AccessibleDescription ?? "").Trim();
        }

        /// <summary>
        /// FindForm returns null for a control without a parent form, so such a control is not
        /// treated as dashboard-owned.
        /// </summary>
        private static bool IsDashboardOwnedControl(Control control)
        {
            if (control == null || control.IsDisposed) return false;
            return control is W400DashboardForm || control.FindForm() is W400DashboardForm;
        }

		        private static void ApplyControl(Control control, ThemeDefinition t)
	        {
	            if (control == null || control.IsDisposed) return;
	            // Dashboard route controls own their complex local theme rules.
	            // Walking already-cached dashboard children on every watcher
	            // tick or language broadcast is unnecessary and can delay
	            // clicks when the complete tree is repainted.
	            if (IsDashboardOwnedControl(control)) return;
	            ApplyControlTree(control, t);
	        }

		        /// <summary>
		        /// Branches are tested in order, so a subclass takes the first matching case;
		        /// TabPage is tested before Panel, its base type. After the type branch, an
		        /// explicit role and then the disabled state may override the colours before
		        /// children are walked.
		        /// </summary>
		        private static void ApplyControlTree(Control control, ThemeDefinition t)
		        {
		            if (control == null || control.IsDisposed) return;
            string role = ThemeRole(control);

		            if (control is Form)
                {
                    control.BackColor = t.Background; control.ForeColor = t.Text;
                }
		            else if (control is DataGridView)
                {
                    DataGridView g = (DataGridView)control;
                    // Header cell colours only take effect with header visual styles turned off.
                    g.BackgroundColor = t.Background; g.GridColor = t.Accent; g.EnableHeadersVisualStyles = false;
                    g.ColumnHeadersDefaultCellStyle.BackColor = t.SurfaceAlt; g.ColumnHeadersDefaultCellStyle.ForeColor = t.Text;
                    g.DefaultCellStyle.BackColor = t.Surface; g.DefaultCellStyle.ForeColor = t.Text;
                    // Selection text follows ContrastText, so it stays readable on both light and
                    // dark accents.
                    g.DefaultCellStyle.SelectionBackColor = t.Accent; g.DefaultCellStyle.SelectionForeColor = ContrastText(t.Accent);
                    // Example: Grün Surface (16,61,37) lightened by 8 gives alternating rows
                    // (24,69,45).
                    g.AlternatingRowsDefaultCellStyle.BackColor = Lighten(t.Surface, 8); g.AlternatingRowsDefaultCellStyle.ForeColor = t.Text;
                }
		            else if (control is Button)
                {
                    // Flat style with UseVisualStyleBackColor off lets BackColor and the
                    // FlatAppearance colours show.
                    Button b = (Button)control; b.UseVisualStyleBackColor = false; b.FlatStyle = FlatStyle.Flat;
                    b.BackColor = t.SurfaceAlt; b.ForeColor = t.Text; b.FlatAppearance.BorderColor = t.Accent;
                    // Hover and press tint SurfaceAlt 12% and 28% toward Accent, e.g. Grün gives
                    // (32,90,45) on hover.
                    b.FlatAppearance.MouseOverBackColor = Blend(t.SurfaceAlt, t.Accent, 0.12f);
                    b.FlatAppearance.MouseDownBackColor = Blend(t.SurfaceAlt, t.Accent, 0.28f);
                    // Disabled buttons drop to Surface with Muted text and no hover or press
                    // change.
                    if (!b.Enabled) { b.BackColor = t.Surface; b.ForeColor = t.Muted; b.FlatAppearance.MouseOverBackColor = t.Surface; b.FlatAppearance.MouseDownBackColor = t.Surface; }
                }
		            else if (control is TextBoxBase)
                {
                    // Read-only boxes use Surface and editable ones SurfaceAlt, so editability is
                    // visible by colour.
                    TextBoxBase tb = (TextBoxBase)control; tb.BackColor = tb.ReadOnly ? t.Surface : t.SurfaceAlt;
                    tb.ForeColor = tb.Enabled ? t.Text : t.Muted; tb.BorderStyle = BorderStyle.FixedSingle;
                }
		            else if (control is ComboBox)
                {
                    ComboBox cb = (ComboBox)control; cb.BackColor = t.SurfaceAlt; cb.ForeColor = t.Text;
                }
		            else if (control is NumericUpDown || control is DateTimePicker)
                {
                    control.BackColor = t.SurfaceAlt; control.ForeColor = t.Text;
                    // Mono paints the date box white whatever its BackColor, so there its text
                    // keeps the system colour.
                    if (control is DateTimePicker && Type.GetType("Mono.Runtime") != null) control.ForeColor = SystemColors.WindowText;
                    // Mono draws right-aligned digits under the spin buttons.
                    if (control is NumericUpDown && Type.GetType("Mono.Runtime") != null) ((NumericUpDown)control).TextAlign = HorizontalAlignment.Left;
                }
		            else if (control is ListBox || control is CheckedListBox)
                {
                    control.BackColor = t.Surface; control.ForeColor = t.Text;
                }
		            else if (control is TabPage)
                {
                    control.BackColor = t.Background; control.ForeColor = t.Text;
                }
		            else if (control is GroupBox)
                {
                    control.BackColor = t.Surface; control.ForeColor = t.Accent;
                }
		            else if (control is Label)
                {
                    Label label = (Label)control;
                    // Let the parent's theme colors show through regular WinForms
                    // labels. A few intentional semantic-status labels are finalized
                    // after ApplyControl, so their saturated color remains visible.
                    label.BackColor = Color.Transparent;
                    // Captions starting with certain lead words are drawn Muted, the rest with
                    // Text.
                    label.ForeColor = IsSecondaryText(label.Text) ? t.Muted : t.Text;
                }
		            else if (control is CheckBox || control is RadioButton)
                {
                    // Keep transparent interiors, but theme the caption itself.
                    // Without this, many dialog options retained the designer's
                    // dark navy text while only the form background changed.
                    control.BackColor = Color.Transparent;
                    control.ForeColor = t.Text;
                }
		            else if (control is PictureBox)
                {
                    PictureBox picture = (PictureBox)control;
                    // Preserve real transparency and opaque brand art. Do not
                    // replace a transparent/image-only PictureBox with a dark
                    // theme rectangle; that caused the logo artwork to disappear.
                    if (picture.BackColor != Color.White) picture.BackColor = Color.Transparent;
                }
		            else if (control is Panel || control is TableLayoutPanel || control is FlowLayoutPanel || control is SplitContainer || control is TabControl)
                {
                    control.BackColor = t.Background; control.ForeColor = t.Text;
                }
		            else
		            {
			                // Any other control type falls back to Background and Text.
			                control.BackColor = t.Background; control.ForeColor = t.Text;
		            }
            // Explicit semantic theme roles must win over the type-specific
            // reset above, otherwise a Surface panel nested inside a colored
            // surface is repainted again.
            if (role == "W_THEME_SURFACE") { control.BackColor = t.Surface; control.ForeColor = t.Text; }
            else if (role == "W_THEME_SURFACE_ALT") { control.BackColor = t.SurfaceAlt; control.ForeColor = t.Text; }
            else if (role == "W_THEME_BACKGROUND") { control.BackColor = t.Background; control.ForeColor = t.Text; }

            // Buttons and text boxes handled their disabled state above; other disabled controls
            // get Muted text, and disabled input boxes drop to Surface. This runs after the roles,
            // so the disabled state wins over them.
            if (!control.Enabled && !(control is Button) && !(control is TextBoxBase)) { control.ForeColor = t.Muted; if (control is ComboBox || control is NumericUpDown || control is DateTimePicker) control.BackColor = t.Surface; }

            // Children are walked without the dashboard check, which only ApplyControl performs at
            // the root.
            foreach (Control child in control.Controls) ApplyControlTree(child, t);
        }

        /// <summary>
        /// Ordinal case-insensitive prefix check after trimming; blank or null text is never
        /// secondary. The two prefixes ending in a space need a separate word, so "Derby" does not
        /// match "Der ".
        /// </summary>
        private static bool IsSecondaryText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            string value = text.Trim();
            return value.StartsWith("Hinweis", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("Beispiel", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("Diese ", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("Der ", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Linear interpolation per channel, with amount clamped to 0..1 and the alpha of from
        /// kept. Example: (20,74,43) toward (121,204,57) at 0.12 gives 20+101*0.12=32.12→32,
        /// 74+130*0.12=89.6→90, 43+14*0.12=44.68→45.
        /// </summary>
        private static Color Blend(Color from, Color to, float amount)
        {
            amount = Math.Max(0, Math.Min(1, amount));
            int r = (int)Math.Round(from.R + (to.R - from.R) * amount);
            int g = (int)Math.Round(from.G + (to.G - from.G) * amount);
            int b = (int)Math.Round(from.B + (to.B - from.B) * amount);
            return Color.FromArgb(from.A, r, g, b);
        }

        /// <summary>
        /// Adds the same amount to each channel, capped at 255, so a very light colour ends at
        /// white; alpha is kept. Example: (121,204,57) plus 16 gives (137,220,73).
        /// </summary>
        private static Color Lighten(Color color, int amount)
        {
            return Color.FromArgb(color.A, Math.Min(255, color.R + amount), Math.Min(255, color.G + amount), Math.Min(255, color.B + amount));
        }

        /// <summary>
        /// Weighted luminance 0.299R+0.587G+0.114B on a 0..255 scale; 145 or more gets dark text,
        /// otherwise white. Example: Grün accent (121,204,57) gives 162.4, so dark text; Blendfrei
        /// Weiß accent (55,82,92) gives 75.1, so white.
        /// </summary>
        private static Color ContrastText(Color color)
        {
            double luminance = (color.R * 299 + color.G * 587 + color.B * 114) / 1000d;
            return luminance >= 145 ? Color.FromArgb(15, 23, 42) : Color.White;
        }
    }
}
