/*
 * Lets the user dictate a value by voice and write it into one of a fixed set of form fields.
 * W2510VoiceTarget wraps an allowed TextBox or NumericUpDown and checks that it can still be
 * written. W2510VoiceDialog drives a W2510VoiceSession: it starts W2510VoiceWindows, marshals
 * recognizer callbacks onto the UI thread, shows the preview for editing, and writes it back only
 * if the field still matches the snapshot taken when listening began. W2510VoiceWindows reaches
 * System.Speech entirely through reflection and tears the recognizer down on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
namespace SchiesssportManagerW {
/// <summary>
/// Instances come only from the Text, Number and Series factories, each of which rejects keys
/// outside its own accepted set.
/// </summary>
sealed class W2510VoiceTarget {
    internal string Key { get; private set; }
    internal string Label { get; private set; }
    Control control;
    Func<bool> permission;
    bool numericText;
    decimal minimum;
    decimal maximum;
    W2510VoiceTarget() { }
    /// <summary>
    /// Checked again before every read and write because the field's visibility, enabled state,
    /// read-only state or permission can change while the dialog is open; password-style text boxes
    /// are never offered.
    /// </summary>
    internal bool Available {
        get {
            if (!W2510VoicePolicy.IsAllowedField(Key) || control == null || control.IsDisposed || !control.Visible || !control.Enabled || permission == null || !permission()) return false;
            var textBox = control as TextBox;
            var number = control as NumericUpDown;
            return (number == null || !number.ReadOnly) && (textBox == null || !textBox.ReadOnly && !textBox.UseSystemPasswordChar && textBox.PasswordChar == 0);
        }
    }
    /// <summary>
    /// Current field content used to detect edits made elsewhere; a NumericUpDown value is
    /// formatted with the invariant culture, so comparing two snapshots does not depend on the
    /// user's number format.
    /// </summary>
    internal string Snapshot {
        get {
            var number = control as NumericUpDown;
            return number == null ? control.Text : number.Value.ToString(CultureInfo.InvariantCulture);
        }
    }
    internal static W2510VoiceTarget Text(string key, string label, TextBox control, Func<bool> permission) {
        if (!new[] { "W-01.30", "W-01.70", "W-01.80", "W-03.20", "W-03.30", "W-03.55.3", "W-03.70" }.Contains(key, StringComparer.Ordinal)) throw new ArgumentException("Not a speech-enabled text field.", "key");
        return new W2510VoiceTarget { Key = key, Label = label, control = control, permission = permission };
    }
    internal static W2510VoiceTarget Number(string key, string label, NumericUpDown control, Func<bool> permission) {
        if (key != "W-03.55.2" && key != "W-03.60" && key != "W-03.62") throw new ArgumentException("Not a speech-enabled numeric field.", "key");
        return new W2510VoiceTarget { Key = key, Label = label, control = control, permission = permission };
    }
    /// <summary>
    /// Series fields are text boxes holding numbers, so numericText makes TryApply parse and
    /// range-check the preview between 0 and the given maximum.
    /// </summary>
    internal static W2510VoiceTarget Series(string key, string label, TextBox control, decimal maximum, Func<bool> permission) {
        if (!W2510VoicePolicy.IsAllowedField(key) || !key.StartsWith("W-03.50-Serie-", StringComparison.Ordinal)) throw new ArgumentException("Not a speech-enabled series field.", "key");
        return new W2510VoiceTarget { Key = key, Label = label, control = control, permission = permission, numericText = true, minimum = 0, maximum = maximum };
    }
    /// <summary>
    /// Returns null on success, otherwise a text key that the dialog shows. "Changed" means the
    /// field is no longer usable or differs from expectedSnapshot, so the preview must be thrown
    /// away; "Invalid" means the preview does not fit the field and can still be edited.
    /// </summary>
    internal string TryApply(string expectedSnapshot, string preview) {
        if (!Available || !string.Equals(expectedSnapshot, Snapshot, StringComparison.Ordinal)) return "Changed";
        var textBox = control as TextBox;
        var number = control as NumericUpDown;
        if (textBox != null) {
            // A MaxLength of 0 is treated as no limit.
            if (textBox.MaxLength > 0 && preview.Length > textBox.MaxLength) return "Invalid";
            if (!textBox.Multiline && (preview.IndexOf('\n') >= 0 || preview.IndexOf('\r') >= 0)) return "Invalid";
            if (numericText) {
                decimal value;
                if (!W2510VoicePolicy.TryNumber(preview, CultureInfo.CurrentCulture, minimum, maximum, 28, out value)) return "Invalid";
                // The parsed value is written back in normalized form: trailing zeros are dropped
                // by the format, so a value of 12.50 is written as 12.5, using the current
                // culture's decimal separator.
                textBox.Text = value.ToString("0.############################", CultureInfo.CurrentCulture);
            } else textBox.Text = preview;
            return null;
        }
        if (number != null) {
            decimal value;
            // The control's own Minimum, Maximum and DecimalPlaces bound the accepted value, so
            // the assignment below stays within the control's range.
            if (!W2510VoicePolicy.TryNumber(preview, CultureInfo.CurrentCulture, number.Minimum, number.Maximum, number.DecimalPlaces, out value)) return "Invalid";
            number.Value = value;
            return null;
        }
        // Reached only for a control that is neither a TextBox nor a NumericUpDown.
        return "Changed";
    }
    /// <summary>
    /// Used by the field ComboBox as the display text of each entry.
    /// </summary>
    public override string ToString() { return Key + "  " + Label; }
}
static class W2510Voice {
    internal static string MenuText { get { return W2510VoiceText.T("Menu"); } }
    /// <summary>
    /// The using block disposes the dialog, and with it the recognizer, once the modal dialog
    /// returns.
    /// </summary>
    internal static void Show(IWin32Window owner, IEnumerable<W2510VoiceTarget> targets) {
        using (var dialog = new W2510VoiceDialog(targets)) W400ThemeManager.ShowDialogPrepared(dialog, owner);
    }
}
sealed class W2510VoiceDialog : Form {
    readonly CheckBox enabled; readonly ComboBox field; readonly TextBox preview; readonly Label status; readonly Button microphone; readonly Button apply; readonly Button cancel; readonly System.Windows.Forms.Timer limit;
    /// <summary>
    /// snapshot is null whenever no listening run has started for the current field; Apply and
    /// preview editing both require it to be set.
    /// </summary>
    W2510VoiceWindows engine; string snapshot; bool closeConfirmed; bool updatePreview; bool updateSetting; readonly W2510VoiceSession session = new W2510VoiceSession();
    readonly string language = W500Localization.CurrentLanguage;
    internal W2510VoiceDialog(IEnumerable<W2510VoiceTarget> targets) {
        Text = T("Title"); StartPosition = FormStartPosition.CenterParent; Size = new Size(840, 700); MinimumSize = new Size(700, 600); AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Segoe UI", 10F);
        // Eight rows: checkbox, help, field label, field list, preview label, preview, status and
        // buttons; the three percentage rows share the height left over.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, Padding = new Padding(16) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 44));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 31));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 25)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        enabled = new CheckBox { Text = T("Enabled"), AutoSize = true, Checked = W2510VoicePreferences.Load(), Padding = new Padding(0, 0, 0, 8) }; layout.Controls.Add(enabled, 0, 0);
        var help = new TextBox { Text = T("Help"), ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, TabStop = false, BorderStyle = BorderStyle.FixedSingle };
        layout.Controls.Add(help, 0, 1); layout.Controls.Add(new Label { Text = T("Field"), AutoSize = true, Padding = new Padding(0, 8, 0, 4) }, 0, 2);
        field = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        // Only targets that are available when the dialog opens are listed; availability is
        // checked again before listening and applying.
        foreach (var target in (targets ?? Enumerable.Empty<W2510VoiceTarget>()).Where(value => value != null && value.Available)) field.Items.Add(target);
        if (field.Items.Count > 0) field.SelectedIndex = 0;
        layout.Controls.Add(field, 0, 3); layout.Controls.Add(new Label { Text = T("Preview"), AutoSize = true, Padding = new Padding(0, 8, 0, 4) }, 0, 4);
        preview = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, MaxLength = 4096 }; layout.Controls.Add(preview, 0, 5);
        status = new Label { Text = T(enabled.Checked ? field.Items.Count > 0 ? "Ready" : "NoField" : "Disabled"), Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0) }; layout.Controls.Add(status, 0, 6);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
        microphone = new Button { Text = T("Microphone"), AutoSize = true, MinimumSize = new Size(140, 38) };
        apply = new Button { Text = T("Apply"), AutoSize = true, MinimumSize = new Size(120, 38) };
        cancel = new Button { Text = T("Cancel"), AutoSize = true, MinimumSize = new Size(120, 38) };
        var close = new Button { Text = T("Close"), AutoSize = true, MinimumSize = new Size(100, 38) };
        actions.Controls.AddRange(new Control[] { microphone, apply, cancel, close }); layout.Controls.Add(actions, 0, 7); Controls.Add(layout);
        // Stops listening after 30 seconds while keeping whatever was recognized so far.
        limit = new System.Windows.Forms.Timer { Interval = 30000 }; limit.Tick += (sender, args) => StopListening(false);
        enabled.CheckedChanged += OnEnabledChanged;
        // Switching fields drops any preview and snapshot, because they belong to the field that
        // was selected before.
        field.SelectedIndexChanged += (sender, args) => { StopEngine(); session.Discard(); snapshot = null; ShowPreview(); status.Text = T("Ready"); UpdateButtons(); };
        // updatePreview is set while ShowPreview writes the box, so only the user's own typing is
        // passed to the session as an edit.
        preview.TextChanged += (sender, args) => { if (!updatePreview) { session.EditPreview(preview.Text); UpdateButtons(); } };
        microphone.Click += (sender, args) => { if (session.Listening) StopListening(false); else StartListening(); };
        apply.Click += (sender, args) => Apply(); cancel.Click += (sender, args) => CancelPreview(); close.Click += (sender, args) => Close();
        FormClosing += OnClosing; UpdateButtons();
    }
    /// <summary>
    /// Uses the language captured at construction, the same one given to the recognizer.
    /// </summary>
    string T(string key) { return W2510VoiceText.T(key, language); }
    W2510VoiceTarget Target { get { return field.SelectedItem as W2510VoiceTarget; } }
    void OnEnabledChanged(object sender, EventArgs args) {
        // Set while RevertSetting restores the checkbox, so restoring it does not trigger another
        // save.
        if (updateSetting) return;
        // If the setting cannot be stored, the checkbox is restored to the stored value instead of
        // continuing with a state that was not saved.
        try { W2510VoicePreferences.Save(enabled.Checked); } catch (IOException) { RevertSetting(); return; } catch (UnauthorizedAccessException) { RevertSetting(); return; }
        StopEngine(); session.Discard(); snapshot = null; ShowPreview(); status.Text = T(enabled.Checked ? field.Items.Count > 0 ? "Ready" : "NoField" : "Disabled"); UpdateButtons();
    }
    void RevertSetting() {
        updateSetting = true; enabled.Checked = W2510VoicePreferences.Load(); updateSetting = false;
        status.Text = T("SettingFailed"); StopEngine(); session.Discard(); snapshot = null; ShowPreview(); UpdateButtons();
    }
    void StartListening() {
        var target = Target;
        // Both the checkbox and the stored preference must be on; the stored value is read again
        // in case it changed outside this dialog.
        if (!enabled.Checked || !W2510VoicePreferences.Load()) { status.Text = T("Disabled"); return; }
        if (target == null || !target.Available) { status.Text = T("NoField"); return; }
        // The snapshot is taken before recognition starts, so TryApply can later tell whether the
        // field was edited during dictation. The token returned by Start is passed back with each
        // callback to the session.
        snapshot = target.Snapshot; var token = session.Start(true, true); ShowPreview(); status.Text = T("Listening"); UpdateButtons();
        try {
            // Recognizer events arrive off the UI thread, so both callbacks are routed through
            // Dispatch before touching controls or the session.
            engine = W2510VoiceWindows.Start(language, text => Dispatch(() => {
                // If the feature was turned off or the field was switched or became unusable
                // meanwhile, the run is discarded instead of filling a preview for the wrong
                // field.
                if (!enabled.Checked || !W2510VoicePreferences.Load() || Target != target || !target.Available) { StopListening(true); status.Text = T("Changed"); return; }
                // A false result from the session means this recognition is not used; nothing is
                // shown.
                if (!session.Recognized(token, text, language)) return;
                ShowPreview();
                // Once a cancel word has been marked, the microphone is stopped and focus moves to
                // Cancel so the user can confirm.
                if (session.CancelMarked) { StopEngine(); status.Text = T("CancelMarked"); cancel.Focus(); }
                UpdateButtons();
            }), error => Dispatch(() => {
                if (!session.Complete(token)) return;
                // A null error with an empty preview reports "NoResult" rather than "Review".
                StopEngine(); ShowPreview(); status.Text = T(error != null ? "Unavailable" : session.HasPreview ? "Review" : "NoResult"); UpdateButtons();
            })); limit.Start();
        } catch (Exception) {
            StopEngine(); session.Complete(token); ShowPreview(); status.Text = T("Unavailable"); UpdateButtons();
        }
    }
    void Dispatch(Action action) {
        // Callbacks that arrive after the form is gone are dropped; the catch covers the handle
        // being destroyed between this check and BeginInvoke.
        if (IsDisposed || Disposing || !IsHandleCreated) return;
        try { BeginInvoke(action); } catch (InvalidOperationException) { }
    }
    /// <summary>
    /// The field is cleared before Dispose, so nested or repeated calls find no engine and do not
    /// dispose it twice.
    /// </summary>
    void StopEngine() { limit.Stop(); var active = engine; engine = null; if (active != null) active.Dispose(); }
    void StopListening(bool discard) {
        // With discard false, the session is completed using its current generation, so the text
        // recognized so far stays available for review.
        if (discard) { session.Discard(); snapshot = null; } else session.Complete(session.Generation);
        StopEngine(); ShowPreview(); status.Text = T(session.HasPreview ? "Review" : "NoResult"); UpdateButtons();
    }
    void ShowPreview() { updatePreview = true; preview.Text = session.Preview; updatePreview = false; }
    void UpdateButtons() {
        var usable = enabled.Checked && Target != null && Target.Available;
        field.Enabled = enabled.Checked && !session.Listening;
        // The preview can be edited only after a listening run has set the snapshot, and not while
        // listening or while a cancel is pending.
        preview.ReadOnly = !usable || session.Listening || session.CancelMarked || snapshot == null;
        microphone.Enabled = usable; microphone.Text = T(session.Listening ? "Stop" : "Microphone");
        apply.Enabled = usable && snapshot != null && session.CanApply;
        cancel.BackColor = session.CancelMarked ? Color.Gold : SystemColors.Control; cancel.UseVisualStyleBackColor = !session.CancelMarked;
    }
    void Apply() {
        // Every precondition is checked again, because the preference, the session or the
        // selection may have changed since the button was last enabled.
        if (!enabled.Checked || !W2510VoicePreferences.Load() || !session.CanApply || snapshot == null || Target == null) return;
        var result = Target.TryApply(snapshot, session.Preview);
        // "Invalid" keeps the preview so it can be corrected; "Changed" discards it, since the
        // field no longer matches the snapshot.
        if (result != null) { status.Text = T(result); if (result == "Changed") { session.Discard(); snapshot = null; ShowPreview(); UpdateButtons(); } return; }
        // closeConfirmed lets the close go past the guard in OnClosing without asking again.
        session.ApplyPreview(); closeConfirmed = true; Close();
    }
    void CancelPreview() {
        // Cancel works in two taps: the engine stops at once, but the dialog closes only when
        // CancelTap reports that the preview should be dropped.
        var discard = session.CancelTap(); StopEngine();
        if (discard) { snapshot = null; closeConfirmed = true; Close(); return; }
        status.Text = T("CancelAgain"); cancel.Focus(); UpdateButtons();
    }
    void OnClosing(object sender, FormClosingEventArgs args) {
        // Closing with an active run, a pending preview or a cancel mark goes through the same
        // two-step confirmation as the Cancel button.
        if (!closeConfirmed && (session.Listening || session.HasPreview || session.CancelMarked)) {
            var discard = session.CancelTap(); StopEngine();
            if (!discard) { args.Cancel = true; status.Text = T("CancelAgain"); cancel.Focus(); UpdateButtons(); return; }
            closeConfirmed = true; snapshot = null;
        }
        // Every close path ends with the session discarded and the engine stopped.
        session.Discard(); StopEngine();
    }
    protected override void Dispose(bool disposing) { if (disposing) { session.Discard(); StopEngine(); limit.Dispose(); } base.Dispose(disposing); }
}
/// <summary>
/// Uses only reflection, so no compile-time reference to System.Speech is needed.
/// </summary>
sealed class W2510VoiceWindows : IDisposable {
    /// <summary>
    /// disposed is volatile because the event handlers read it on the recognizer's thread while
    /// Dispose sets it on the UI thread.
    /// </summary>
    object recognizer; Type recognizerType; volatile bool disposed;
    readonly List<KeyValuePair<EventInfo, Delegate>> subscriptions = new List<KeyValuePair<EventInfo, Delegate>>();
    internal static W2510VoiceWindows Start(string language, Action<string> recognized, Action<Exception> completed) {
        // Thrown outside Windows NT before any loading; the dialog's catch turns this into the
        // "Unavailable" status.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new PlatformNotSupportedException("Windows speech recognition is optional and Windows-only.");
        var result = new W2510VoiceWindows();
        try {
            var assembly = Assembly.Load("System.Speech, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            result.recognizerType = assembly.GetType("System.Speech.Recognition.SpeechRecognitionEngine", true);
            var infoType = assembly.GetType("System.Speech.Recognition.RecognizerInfo", true);
            object info = null;
            // Picks the first installed recognizer whose culture's two-letter language matches,
            // case-insensitively, so "de" matches a de-DE recognizer.
            foreach (var candidate in (System.Collections.IEnumerable)result.recognizerType.GetMethod("InstalledRecognizers", Type.EmptyTypes).Invoke(null, null))
                if (string.Equals(((CultureInfo)infoType.GetProperty("Culture").GetValue(candidate, null)).TwoLetterISOLanguageName, language, StringComparison.OrdinalIgnoreCase)) { info = candidate; break; }
            if (info == null) throw new NotSupportedException("No matching installed Windows recognizer.");
            result.recognizer = result.recognizerType.GetConstructor(new[] { infoType }).Invoke(new[] { info });
            var grammarType = assembly.GetType("System.Speech.Recognition.Grammar", true);
            // Free dictation supplies the text for the preview.
            var dictation = Activator.CreateInstance(assembly.GetType("System.Speech.Recognition.DictationGrammar", true));
            result.recognizerType.GetMethod("LoadGrammar", new[] { grammarType }).Invoke(result.recognizer, new[] { dictation });
            // A small command grammar for cancel words, with duplicates removed when the
            // language's cancel command equals the fixed word.
            var cancelWords = new[] { W2510VoicePolicy.CancelCommand(language), "abbruch" }.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var choicesType = assembly.GetType("System.Speech.Recognition.Choices", true);
            var choices = choicesType.GetConstructor(new[] { typeof(string[]) }).Invoke(new object[] { cancelWords });
            var builderType = assembly.GetType("System.Speech.Recognition.GrammarBuilder", true);
            var builder = builderType.GetConstructor(new[] { choicesType }).Invoke(new[] { choices });
            // The builder's culture is set to the recognizer's culture so the command grammar can
            // be loaded into this recognizer.
            builderType.GetProperty("Culture").SetValue(builder, infoType.GetProperty("Culture").GetValue(info, null), null);
            var command = grammarType.GetConstructor(new[] { builderType }).Invoke(new[] { builder });
            // Priority 100 is set on the command grammar, not on the dictation grammar.
            grammarType.GetProperty("Priority").SetValue(command, 100, null);
            result.recognizerType.GetMethod("LoadGrammar", new[] { grammarType }).Invoke(result.recognizer, new[] { command });
            // Recognition stops after 8 seconds of initial silence and after 15 seconds of
            // unrecognized sound.
            result.recognizerType.GetProperty("InitialSilenceTimeout").SetValue(result.recognizer, TimeSpan.FromSeconds(8), null);
            result.recognizerType.GetProperty("BabbleTimeout").SetValue(result.recognizer, TimeSpan.FromSeconds(15), null);
            result.Subscribe("SpeechRecognized", (sender, args) => {
                // Events already queued when Dispose runs are dropped by this check.
                if (result.disposed) return;
                var value = args.GetType().GetProperty("Result").GetValue(args, null);
                if (value == null) return;
                var text = (string)value.GetType().GetProperty("Text").GetValue(value, null);
                recognized(text);
            });
            result.Subscribe("RecognizeCompleted", (sender, args) => {
                if (result.disposed) return;
                var error = (Exception)args.GetType().GetProperty("Error").GetValue(args, null);
                completed(error);
            });
            result.recognizerType.GetMethod("SetInputToDefaultAudioDevice", Type.EmptyTypes).Invoke(result.recognizer, null);
            var modeType = assembly.GetType("System.Speech.Recognition.RecognizeMode", true);
            // RecognizeMode.Multiple keeps recognizing phrase after phrase until it is cancelled
            // in Dispose.
            result.recognizerType.GetMethod("RecognizeAsync", new[] { modeType }).Invoke(result.recognizer, new[] { Enum.Parse(modeType, "Multiple") });
            return result;
        } catch { result.Dispose(); throw; }
    }
    /// <summary>
    /// The event's handler type is only known at run time, so an expression tree builds a delegate
    /// of exactly that type that casts both arguments to object and calls callback; each handler is
    /// kept so Dispose can remove it.
    /// </summary>
    void Subscribe(string name, Action<object, object> callback) {
        var evt = recognizerType.GetEvent(name); var invoke = evt.EventHandlerType.GetMethod("Invoke"); var parameters = invoke.GetParameters();
        var sender = System.Linq.Expressions.Expression.Parameter(parameters[0].ParameterType, "sender");
        var args = System.Linq.Expressions.Expression.Parameter(parameters[1].ParameterType, "args");
        var body = System.Linq.Expressions.Expression.Call(System.Linq.Expressions.Expression.Constant(callback), typeof(Action<object, object>).GetMethod("Invoke"), System.Linq.Expressions.Expression.Convert(sender, typeof(object)), System.Linq.Expressions.Expression.Convert(args, typeof(object)));
        var handler = System.Linq.Expressions.Expression.Lambda(evt.EventHandlerType, body, sender, args).Compile(); evt.AddEventHandler(recognizer, handler); subscriptions.Add(new KeyValuePair<EventInfo, Delegate>(evt, handler));
    }
    public void Dispose() {
        // Runs only once; the recognizer is cleared first so no later call reaches it.
        if (disposed) return; disposed = true; var active = recognizer; recognizer = null; if (active == null) return;
        // Each teardown step has its own catch, so a failure in one step does not stop the others:
        // handlers are removed, recognition is cancelled, input is detached, then the engine is
        // disposed.
        foreach (var pair in subscriptions) { try { pair.Key.RemoveEventHandler(active, pair.Value); } catch (Exception) { } }
        subscriptions.Clear();
        try { recognizerType.GetMethod("RecognizeAsyncCancel", Type.EmptyTypes).Invoke(active, null); } catch (Exception) { }
        try { recognizerType.GetMethod("SetInputToNull", Type.EmptyTypes).Invoke(active, null); } catch (Exception) { }
        var disposable = active as IDisposable;
        if (disposable != null) try { disposable.Dispose(); } catch (Exception) { }
    }
}
}
