/*
 * Runs a Windows Forms dialog that imports a main game package and an optional DLC package into a
 * portable install, then applies extras and starts the game. The constructor flags pick the mode:
 * manage shows repair and re-import and launches the game straight after an import; dlcOnly asks
 * only for a DLC package; the default setup mode adds the extras section and a Play button. Paths
 * come from the browse buttons, drag and drop, a constructor argument, or a scan of the install
 * root, and all of them pass through SelectInput to Find or Import. Each slow step goes through
 * Run, which sets busy, runs the work on a pool thread with a fresh cancellation token and sends
 * progress back through Report. A DLC chosen before the game is ready is only validated and kept
 * in pendingDlc, then imported right after the main package. Closing while busy becomes a
 * cancellation, and the form closes once Run's work has stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Bbr.Setup
{
    internal sealed class ImportForm : Form
    {
        /// <summary>
        /// Client height in setup mode, which includes the extras section; manage mode uses a
        /// shorter 686-pixel layout.
        /// </summary>
        private const int ExtrasHeight = 800;
        private const int Shift = 114;
        private readonly PortableGame game;
        private readonly bool manage;
        private readonly bool dlcOnly;
        private readonly bool rerun;
        /// <summary>
        /// Path handed in at construction; Initialize processes it once, with DLC detection on.
        /// </summary>
        private readonly string initialInput;
        private readonly Label status;
        private readonly ImportProgress progress;
        private readonly ListBox choices;
        private readonly Button file;
        private readonly Button dlc;
        private readonly Button skipDlc;
        private readonly Button cancel;
        private readonly Label selectedDlc;
        private readonly Button play;
        private readonly ExtraToggle fullscreen;
        private readonly ExtraToggle desktopShortcut;
        private readonly ExtraToggle keepSaves;
        private readonly Button saveFolder;
        /// <summary>
        /// Set while UpdateSaveFolder changes the checkbox in code, so the CheckedChanged handler
        /// does not treat that change as a user click.
        /// </summary>
        private bool updatingSaveFolder;
        /// <summary>
        /// Path of a DLC package that was validated before the game was ready. While it is
        /// non-null, Play stays disabled; it is cleared once imported or when Skip DLC is clicked.
        /// </summary>
        private string pendingDlc;
        /// <summary>
        /// Three states: null means no change is pending, an empty string means go back to the
        /// default folder, and any other value is the full path to move saves to. The change is
        /// applied only when Play is clicked.
        /// </summary>
        private string pendingUserData;
        /// <summary>
        /// Message shown in setup mode when the dialog opens; if the install is already ready,
        /// Initialize stops after showing it.
        /// </summary>
        internal string Notice;
        /// <summary>
        /// Game process that may be running; Import closes it before writing files, and
        /// ReturnToGame brings its window forward when this form closes.
        /// </summary>
        internal Process RunningGame;
        /// <summary>
        /// Replaced at the start of each Run and disposed in its finally block; FormClosing cancels
        /// it while an operation is running.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// True while Run's work is running; Run, SelectInput, Play, list selection and drag and
        /// drop all check it so only one operation runs at a time.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set when the user closes the window during an operation; Run closes the form after the
        /// work ends.
        /// </summary>
        private bool closeRequested;
        /// <summary>
        /// Whether the packages in the choice list are DLC, recorded by Find for the list's
        /// selection handler.
        /// </summary>
        private bool choiceDlc;
        /// <summary>
        /// Client size in 96-DPI design pixels; FitTo and ShrinkToFit multiply it by layoutScale to
        /// get real pixels.
        /// </summary>
        private Size designClient;
        /// <summary>
        /// Ratio of real pixels to design pixels: 1 at first, set from the monitor DPI in OnLoad,
        /// then multiplied by each shrink factor.
        /// </summary>
        private float layoutScale;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);

        /// <summary>
        /// HasExited throws InvalidOperationException when the Process object has no associated
        /// process, so that case counts as not open.
        /// </summary>
        private bool GameOpen
        {
            get
            {
                try
                {
                    return RunningGame != null && !RunningGame.HasExited;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Builds every control at fixed design-pixel positions and wires the handlers; nothing is
        /// scanned or imported until the Shown event calls Initialize.
        /// </summary>
        internal ImportForm(
            PortableGame game,
            bool manage,
            string input,
            bool dlcOnly = false,
            bool rerun = false)
        {
            this.game = game;
            this.manage = manage;
            this.dlcOnly = dlcOnly;
            this.rerun = rerun;
            initialInput = input;
            status = new Label();
            progress = new ImportProgress();
            choices = new ListBox();
            file = new LauncherButton(LauncherTheme.Cyan, false);
            dlc = new LauncherButton(LauncherTheme.Cyan, false);
            skipDlc = new LauncherButton(LauncherTheme.Muted, false);
            cancel = new LauncherButton(LauncherTheme.Muted, false);
            selectedDlc = new Label();
            play = new LauncherButton(LauncherTheme.Pink, true);
            fullscreen = new ExtraToggle(
                "Start in fullscreen",
                "Switch any time in Help & Options > Graphics.");
            desktopShortcut = new ExtraToggle(
                "Create desktop shortcut",
                "Adds a Boom Boom Rocket icon to your desktop that opens this folder's game.");
            keepSaves = new ExtraToggle(
                "Keep saves and user data in another folder",
                "");
            saveFolder = new LauncherButton(LauncherTheme.Muted, false);
            layoutScale = 1f;
            // Paired with ResumeLayout at the end of the constructor, so the many additions are
            // laid out once.
            SuspendLayout();
            // Controls are authored at 96 DPI and scaled by the monitor's DPI ratio; OnLoad reads
            // the resulting factor back.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = dlcOnly ? "Boom Boom Rocket — Import DLC"
                : manage ? "Boom Boom Rocket — Game Files" : "Boom Boom Rocket";
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.FromArgb(9, 15, 23);
            ForeColor = Color.White;
            ClientSize = new Size(960, manage ? 686 : ExtrasHeight);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Taken before any DPI scaling or shrinking, so it stays in design pixels.
            designClient = ClientSize;
            DoubleBuffered = true;
            Icon = GameIcon();
            AddLabel("01", 88, 176, 60, 42, 24F, LauncherTheme.Cyan, false);
            AddLabel(
                dlcOnly ? "Boom Boom Rock Pack DLC"
                    : manage ? "Original game assets" : "Your original game package",
                167,
                176,
                727,
                30,
                12F,
                Color.White,
                true);
            AddLabel(
                dlcOnly
                    ? "Choose your legally obtained Rock Pack package to add the extra songs."
                    : "Choose your legally obtained Xbox 360 package. Your original files stay untouched.",
                167,
                214,
                727,
                24,
                10F,
                LauncherTheme.Muted,
                false);
            AddButton(
                file,
                dlcOnly ? "Browse DLC package"
                    : manage ? "Repair / re-import" : rerun ? "Re-import package" : "Browse package",
                167,
                250,
                280);
            // In dlcOnly mode this button browses for a DLC package; otherwise it browses for the
            // main package.
            file.Click += async delegate { await Browse(dlcOnly); };
            AddButton(dlc, "Browse DLC (optional)", 167, 404, 280);
            dlc.Visible = !dlcOnly;
            dlc.Click += async delegate { await Browse(true); };
            AddButton(skipDlc, "Skip DLC", 465, 404, 140);
            skipDlc.Visible = false;
            // Drops the held DLC; SetBusy(false) then re-checks Play, which can enable now that
            // pendingDlc is null.
            skipDlc.Click += delegate
            {
                pendingDlc = null;
                selectedDlc.Text = "";
                skipDlc.Visible = false;
                status.Text = game.Ready()
                    ? "DLC skipped. Click Play when you're ready."
                    : "DLC skipped. Choose your game package to start.";
                SetBusy(false);
            };
            AddLabel("02", 88, 316, 60, 42, 24F, LauncherTheme.Cyan, false);
            AddLabel(
                dlcOnly ? "Or drag and drop here"
                    : "Boom Boom Rock Pack DLC (Optional)",
                167,
                316,
                727,
                30,
                12F,
                Color.White,
                true);
            AddLabel(
                dlcOnly
                    ? "Drop one DLC package or a folder containing it.\nImport completes straight into play. Your saves and settings are kept."
                    : "Import optional DLC before or after your game package, then click Play.\nYou can also add it later from Download Content on the main menu.",
                167,
                354,
                727,
                36,
                10F,
                LauncherTheme.Muted,
                false);
            // Occupies the same slot as the package list, which only appears later.
            selectedDlc.Location = new Point(167, 460);
            selectedDlc.Size = new Size(727, 26);
            selectedDlc.BackColor = Color.Transparent;
            selectedDlc.ForeColor = LauncherTheme.Cyan;
            selectedDlc.AutoEllipsis = true;
            selectedDlc.Text = dlcOnly
                ? ""
                : "You can also drag and drop a package or its folder anywhere in this window.";
            Controls.Add(selectedDlc);
            choices.Location = new Point(167, 460);
            choices.Size = new Size(727, 43);
            choices.BackColor = BackColor;
            choices.ForeColor = ForeColor;
            choices.Visible = false;
            choices.HorizontalScrollbar = true;
            // Choosing an entry imports it at once; the null check covers the moment the list is
            // cleared.
            choices.SelectedIndexChanged += async delegate
            {
                if (busy || choices.SelectedItem == null) return;
                await Import(((PackageChoice)choices.SelectedItem).Path, choiceDlc);
            };
            Controls.Add(choices);
            // Only setup mode has the extras section; manage mode leaves this space out and uses
            // the shorter layout.
            if (!manage)
            {
                AddLabel("03", 88, 512, 60, 42, 24F, LauncherTheme.Cyan, false);
                AddLabel("Optional extras", 167, 512, 170, 30, 12F, Color.White, true);
                AddLabel("Applied when you click Play.", 340, 517, 300, 24, 9.5F,
                    LauncherTheme.Muted, false);
                AddExtra(fullscreen, 167, 548, 727);
                AddExtra(desktopShortcut, 167, 588, 727);
                AddExtra(keepSaves, 167, 628, 551);
                // Only user clicks reach KeepSavesChanged; code-driven changes are filtered out by
                // the updatingSaveFolder guard.
                keepSaves.CheckedChanged += delegate { if (!updatingSaveFolder) KeepSavesChanged(); };
                AddButton(saveFolder, "Choose folder", 734, 630, 160);
                saveFolder.Height = 34;
                saveFolder.BringToFront();
                saveFolder.Click += delegate { ChooseSaveFolder(); };
                // Sets the checkbox and its detail from the install's current save-folder setting.
                UpdateSaveFolder();
            }
            status.BackColor = Color.Transparent;
            status.ForeColor = LauncherTheme.Muted;
            status.Location = manage ? new Point(85, 550) : new Point(167, 676);
            status.Size = manage ? new Size(813, 26) : new Size(731, 24);
            Controls.Add(status);
            progress.Location = new Point(85, manage ? 584 : 706);
            progress.Size = new Size(813, manage ? 13 : 8);
            progress.Visible = manage;
            Controls.Add(progress);
            // SetBusy relabels this button "Cancel" while busy; Close then goes through
            // FormClosing, which turns it into a cancellation.
            AddButton(cancel, "Close", manage ? 798 : 653, manage ? 609 : 723, 128);
            cancel.Click += delegate { Close(); };
            CancelButton = cancel;
            AddButton(play, "Play", 798, manage ? 609 : 723, 128);
            play.Visible = !manage;
            play.Enabled = false;
            // Applies a pending save-folder move first, then extras, then launches and closes. If
            // the move fails or is cancelled, moved stays false and nothing is launched.
            play.Click += async delegate
            {
                if (busy || pendingDlc != null || !game.Ready()) return;
                if (pendingUserData != null)
                {
                    // An empty string means return to the default folder, so it is resolved to
                    // DefaultUserData here.
                    string chosen = pendingUserData.Length == 0
                        ? game.DefaultUserData : pendingUserData;
                    bool moved = false;
                    await Run(delegate(CancellationToken token)
                    {
                        game.SetUserData(chosen, Report, token);
                        moved = true;
                    }, false);
                    // After the await the form may be closing or already disposed, so nothing more
                    // is touched in that case.
                    if (!moved || IsDisposed || closeRequested) return;
                    pendingUserData = null;
                    UpdateSaveFolder();
                }
                try
                {
                    game.ApplyExtras(
                        fullscreen.Checked, desktopShortcut.Checked, null);
                    game.Launch();
                    Close();
                }
                catch (Exception error)
                {
                    MessageBox.Show(
                        this,
                        error.Message,
                        "Could not start game",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            };
            AllowDrop = true;
            // Accepts only file drops, and only while no operation is running.
            DragEnter += delegate(object sender, DragEventArgs e)
            {
                e.Effect = !busy && e.Data.GetDataPresent(DataFormats.FileDrop)
                    ? DragDropEffects.Copy : DragDropEffects.None;
            };
            DragDrop += async delegate(object sender, DragEventArgs e)
            {
                string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (paths == null) return;
                // Dropping several items at once is refused rather than picking one of them.
                if (paths.Length != 1)
                {
                    status.Text = "Drop one package or folder at a time.";
                    return;
                }
                // detect is true so SelectInput can notice that a dropped file is a DLC package.
                await SelectInput(paths[0], dlcOnly, true);
            };
            // While busy, the close is refused and the running work is cancelled instead. Run's
            // finally block calls Close again once busy is false, and that second close goes
            // through.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (!busy) return;
                e.Cancel = true;
                closeRequested = true;
                cancellation.Cancel();
                status.Text = "Cancelling safely...";
            };
            Shown += async delegate
            {
                // Toggling TopMost pulls this window in front of a running game, which would
                // otherwise keep the foreground.
                if (GameOpen)
                {
                    TopMost = true;
                    Activate();
                    TopMost = false;
                }
                await Initialize();
            };
            // Once the dialog is gone, focus goes back to the game if it is still running.
            FormClosed += delegate { ReturnToGame(); };
            ResumeLayout(true);
        }

        /// <summary>
        /// Reads the DPI factor (for example 144 / 96 = 1.5), then shrinks the dialog to the work
        /// area of the monitor under the cursor. It re-centres because the size changed after
        /// CenterScreen placed it.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // AutoScaleDimensions is already at the monitor's DPI when OnLoad runs.
            layoutScale = CurrentAutoScaleDimensions.Height / 96F;
            if (FitTo(Screen.FromPoint(Cursor.Position).WorkingArea))
            {
                CenterToScreen();
            }
        }

        /// <summary>
        /// Shrinks the whole dialog (client size, text and every gap between them) to fit a
        /// work area. Windows enlarges the text itself on a high-DPI display, but an explicit
        /// ClientSize disables that, leaving a dialog authored in pixels to run off a small
        /// monitor. Returns whether anything changed.
        /// </summary>
        internal bool FitTo(Rectangle area)
        {
            Size border = SizeFromClientSize(Size.Empty);
            // Uses the smaller of the width and height ratios, keeping a 16-pixel margin. Example:
            // at layoutScale 1.5 the 960x800 design is 1440x1200; in a 1366x728 area with a 16x39
            // border, the height ratio (728-39-16)/1200 ≈ 0.56 beats the width ratio 1334/1440 ≈
            // 0.93, so the factor is 0.56.
            float factor = Math.Min(
                (area.Width - border.Width - 16) / (designClient.Width * layoutScale),
                (area.Height - border.Height - 16) / (designClient.Height * layoutScale));
            // A factor of 1 or more means it already fits; the dialog is never enlarged.
            if (factor >= 1F) return false;
            ShrinkToFit(factor);
            return true;
        }

        /// <summary>
        /// Scale moves and resizes controls but does not touch fonts, so fonts are scaled here
        /// separately.
        /// </summary>
        internal void ShrinkToFit(float factor)
        {
            // Controls whose Font is the very object the form uses inherit the form's font; only
            // those with their own font are recorded, and that must happen before Form.Font is
            // replaced. Only direct children are checked.
            List<KeyValuePair<Control, Font>> own = new List<KeyValuePair<Control, Font>>();
            foreach (Control control in Controls)
            {
                if (!ReferenceEquals(control.Font, Font))
                {
                    own.Add(new KeyValuePair<Control, Font>(control, control.Font));
                }
            }
            SuspendLayout();
            Font = Scaled(Font, factor);
            foreach (KeyValuePair<Control, Font> item in own)
            {
                item.Key.Font = Scaled(item.Value, factor);
            }
            // Shrinks the locations and sizes of the child controls by the same factor.
            Scale(new SizeF(factor, factor));
            layoutScale *= factor;
            // Computed from the design size times the running scale, not from the current size, so
            // rounding does not build up over repeated shrinks. Example: 960 × 0.84 = 806.4
            // becomes 806.
            ClientSize = new Size(
                (int)Math.Round(designClient.Width * layoutScale),
                (int)Math.Round(designClient.Height * layoutScale));
            ResumeLayout(true);
            Invalidate(true);
        }

        /// <summary>
        /// Sizes are kept at 6 points or more; a 10-point font at factor 0.5 would be 5 and becomes
        /// 6.
        /// </summary>
        private static Font Scaled(Font font, float factor)
        {
            return new Font(
                font.FontFamily,
                Math.Max(6F, font.SizeInPoints * factor),
                font.Style,
                GraphicsUnit.Point);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The caption text depends on the mode; the last argument is true in setup mode.
            LauncherTheme.Paint(
                e.Graphics,
                ClientSize,
                dlcOnly ? "D L C   I M P O R T" : manage ? "G A M E   F I L E S" : "",
                !manage);
        }

        /// <summary>
        /// Each label gets its own Font object, so ShrinkToFit treats it as an own font and scales
        /// it separately.
        /// </summary>
        private void AddLabel(
            string text,
            int x,
            int y,
            int width,
            int height,
            float size,
            Color color,
            bool bold = false)
        {
            Controls.Add(
                new Label
                {
                    Text = text,
                    Location = new Point(x, y),
                    Size = new Size(width, height),
                    BackColor = Color.Transparent,
                    ForeColor = color,
                    Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular)
                });
        }

        /// <summary>
        /// Buttons are always 44 design pixels high; callers may change Height afterwards.
        /// </summary>
        private void AddButton(Button button, string text, int x, int y, int width)
        {
            button.Text = text;
            button.Location = new Point(x, y);
            button.Size = new Size(width, 44);
            button.FlatStyle = FlatStyle.Flat;
            button.ForeColor = LauncherTheme.Cyan;
            Controls.Add(button);
        }

        private void AddExtra(ExtraToggle toggle, int x, int y, int width)
        {
            toggle.Location = new Point(x, y);
            toggle.Size = new Size(width, 38);
            Controls.Add(toggle);
        }

        /// <summary>
        /// Recomputes every enabled state from busy, install readiness and pendingDlc, so it is
        /// called after any of these changes. The main-package button stays usable on a ready
        /// install only in manage or rerun mode, and Play needs idle, ready and no held DLC.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            bool ready = game.Ready();
            file.Enabled = !value && (manage || rerun || !ready);
            choices.Enabled = dlc.Enabled = skipDlc.Enabled
                = fullscreen.Enabled = desktopShortcut.Enabled = keepSaves.Enabled
                = saveFolder.Enabled = !value;
            play.Enabled = !value && pendingDlc == null && ready;
            cancel.Text = value ? "Cancel" : "Close";
            // In setup mode the progress bar shows only during work; in manage mode it stays
            // visible.
            if (!manage)
            {
                progress.Visible = value;
            }
        }

        /// <summary>
        /// Called from the worker thread, so the update is posted to the UI thread with
        /// BeginInvoke. Values are clamped to 0..100, so 120 shows as 100 and -5 as 0.
        /// </summary>
        private void Report(int value, string text)
        {
            if (IsDisposed)
            {
                return;
            }
            BeginInvoke(
                new Action(delegate
                {
                    progress.Value = Math.Max(0, Math.Min(100, value));
                    status.Text = text;
                }));
        }

        /// <summary>
        /// The only path to background work. A call made while busy is ignored and its work never
        /// runs, so callers learn the outcome from flags the work sets (moved, valid, found).
        /// launch true means the work installed the game, so manage mode then starts it and closes.
        /// </summary>
        private async Task Run(Action<CancellationToken> operation, bool launch)
        {
            if (busy)
            {
                return;
            }
            cancellation = new CancellationTokenSource();
            SetBusy(true);
            try
            {
                // Exceptions thrown on the pool thread come back at this await and reach the catch
                // blocks below.
                await Task.Run(delegate { operation(cancellation.Token); });
                // A close requested during the work takes priority over the success follow-up.
                if (closeRequested)
                {
                    SetBusy(false);
                    Close();
                    return;
                }
                if (launch)
                {
                    if (manage)
                    {
                        game.Launch();
                        SetBusy(false);
                        Close();
                        return;
                    }
                    // Setup mode stays open after an import; Skip DLC appears only if a held DLC
                    // is still waiting.
                    choices.Visible = false;
                    skipDlc.Visible = pendingDlc != null;
                    status.Text = "Game ready. Add optional DLC, or click Play to start.";
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported quietly in the status line, with no message box.
                status.Text = "Import cancelled. Installed files are unchanged.";
            }
            catch (Exception error)
            {
                // Any other failure is shown to the user and the dialog stays open for another
                // try.
                status.Text = "Import did not complete.";
                MessageBox.Show(
                    this,
                    error.Message,
                    "Check your game files",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            finally
            {
                // Runs on every path, including the early returns above, so busy is always cleared
                // and the token source released.
                SetBusy(false);
                cancellation.Dispose();
                // Busy is now false, so this Close passes FormClosing and the deferred close
                // completes.
                if (closeRequested)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Sets the first state when the dialog is shown. The checks run in this order: a notice on
        /// a ready install, a ready install in setup mode, a path given at construction, then a
        /// scan of the install root in setup mode or instructions in manage mode.
        /// </summary>
        private async Task Initialize()
        {
            if (IsDisposed || closeRequested)
            {
                return;
            }
            // The buttons start as the install allows, so Play is enabled on a ready install.
            SetBusy(false);
            if (Notice != null && !manage)
            {
                status.Text = Notice;
                if (game.Ready())
                {
                    return;
                }
            }
            if (!manage && game.Ready())
            {
                status.Text = rerun
                    ? "Game ready. Re-import your package, add DLC or choose Extras, or click Play. Saves and settings are kept."
                    : "Game ready. Add optional DLC, or click Play to start.";
                return;
            }
            if (initialInput != null)
            {
                await SelectInput(initialInput, dlcOnly, true);
                return;
            }
            if (!manage)
            {
                // Scans only the install root itself (not nested) for the main package.
                await Find(game.Root, false, false);
            }
            else
            {
                status.Text = dlcOnly
                    ? "Choose your Boom Boom Rock Pack DLC package. Import starts as soon as you select it."
                    : "Import optional DLC, or repair assets. Saves and settings are preserved.";
            }
        }

        // The embedded icon resource, or else the executable's associated icon.
        private static Icon GameIcon()
        {
            // The Icon constructor throws ArgumentException when the resource is not a valid icon;
            // that falls through to the executable's icon, and to no icon at all if that fails
            // too.
            try
            {
                using (Stream stream = typeof(ImportForm).Assembly.GetManifestResourceStream(
                    "Bbr.GameIcon"))
                {
                    if (stream != null)
                    {
                        return new Icon(stream);
                    }
                }
            }
            catch (ArgumentException)
            {
            }
            try
            {
                return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
                return null;
            }
        }

        // Brings the running game's window back to the front.
        private void ReturnToGame()
        {
            if (!GameOpen)
            {
                return;
            }
            try
            {
                // Refresh updates the cached MainWindowHandle, which is zero when the game has no
                // main window.
                RunningGame.Refresh();
                if (RunningGame.MainWindowHandle != IntPtr.Zero)
                {
                    SetForegroundWindow(RunningGame.MainWindowHandle);
                }
            }
            catch (InvalidOperationException)
            {
                // The game closed between the check and the activation.
            }
        }

        /// <summary>
        /// Works out the folder to display: the install's current custom folder when nothing is
        /// pending, none when a return to default is pending, otherwise the pending path. The
        /// checkbox is on only when there is a folder to show.
        /// </summary>
        private void UpdateSaveFolder()
        {
            string resolved = pendingUserData == null
                ? game.CustomUserData()
                : (pendingUserData.Length == 0 ? null : pendingUserData);
            updatingSaveFolder = true;
            keepSaves.Checked = resolved != null;
            updatingSaveFolder = false;
            keepSaves.Detail = resolved == null
                ? "Off: they stay in this folder (resources\\userdata)."
                : resolved;
            keepSaves.DetailAccent = resolved != null;
        }

        /// <summary>
        /// While busy, a click is undone by showing the current state again. Checking opens the
        /// folder picker. Unchecking queues a return to the default folder only if a custom folder
        /// is set now; otherwise nothing is pending.
        /// </summary>
        private void KeepSavesChanged()
        {
            if (busy)
            {
                UpdateSaveFolder();
                return;
            }
            if (keepSaves.Checked)
            {
                ChooseSaveFolder();
                return;
            }
            pendingUserData = game.CustomUserData() == null ? null : "";
            UpdateSaveFolder();
            if (pendingUserData != null)
            {
                status.Text = "Click Play to keep saves in this folder again (resources\\userdata). Your other folder is kept.";
            }
        }

        /// <summary>
        /// Cancelling the picker calls UpdateSaveFolder, which unchecks a box the user had just
        /// checked. Picking the default folder counts as switching back to it, and any other folder
        /// becomes the pending path. Nothing is moved until Play.
        /// </summary>
        private void ChooseSaveFolder()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Choose where to keep your Boom Boom Rocket saves and user data.";
                dialog.ShowNewFolderButton = true;
                string current = game.UserData;
                if (Directory.Exists(current))
                {
                    dialog.SelectedPath = current;
                }
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    UpdateSaveFolder();
                    return;
                }
                try
                {
                    string fullPath = game.ResolveUserData(dialog.SelectedPath);
                    // Compared case-insensitively, as paths are on Windows.
                    if (string.Equals(
                        fullPath, game.DefaultUserData, StringComparison.OrdinalIgnoreCase))
                    {
                        pendingUserData = game.CustomUserData() == null ? null : "";
                    }
                    else
                    {
                        pendingUserData = fullPath;
                    }
                    UpdateSaveFolder();
                    // This message appears only when the default folder was picked and no custom
                    // folder is set, because that is the only case that leaves pendingUserData
                    // null.
                    status.Text = pendingUserData == null
                        ? "That is already your save folder."
                        : (PortableGame.HasSaveData(fullPath)
                            ? "Existing saves found there. Click Play to use them."
                            : "Click Play to copy your saves there. The old folder is kept.");
                }
                catch (IOException error)
                {
                    // ResolveUserData can reject the chosen folder with an IOException; the
                    // checkbox is put back before the message.
                    UpdateSaveFolder();
                    MessageBox.Show(
                        this,
                        error.Message,
                        "Choose another folder",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// detect stays false here, so which button the user clicked decides whether the file is
        /// treated as DLC.
        /// </summary>
        private async Task Browse(bool addon)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = addon ? "Choose Boom Boom Rock Pack DLC" : "Choose your original Boom Boom Rocket package";
                dialog.Filter = "Xbox 360 package (all files)|*.*";
                dialog.CheckFileExists = true;
                dialog.RestoreDirectory = true;
                dialog.InitialDirectory = game.Root;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                await SelectInput(dialog.FileName, addon);
            }
        }

        /// <summary>
        /// Folders are either adopted as existing resources or scanned for packages. For a file
        /// with detect on, the DLC flag is set when ValidatePackage accepts it with the flag true;
        /// InvalidDataException or IOException leave it as a main package.
        /// </summary>
        internal async Task SelectInput(string path, bool addon, bool detect = false)
        {
            if (busy)
            {
                return;
            }
            if (Directory.Exists(path))
            {
                // There is nothing to adopt once the game is already installed.
                string legacy = addon || game.Ready() ? null : game.LegacyResources(path);
                if (legacy != null)
                {
                    // Adopting installs the game, so a held DLC is imported right after it and
                    // launch is true.
                    await Run(delegate(CancellationToken token)
                    {
                        game.Adopt(legacy, Report, token);
                        if (pendingDlc != null)
                        {
                            game.Import(pendingDlc, true, Report, token);
                            pendingDlc = null;
                        }
                    }, true);
                    return;
                }
                // A chosen folder is searched in its subfolders as well.
                await Find(path, addon, true);
                return;
            }
            if (detect && !addon)
            {
                try
                {
                    PortableGame.ValidatePackage(path, true);
                    addon = true;
                }
                catch (InvalidDataException)
                {
                }
                catch (IOException)
                {
                }
            }
            await Import(path, addon);
        }

        /// <summary>
        /// Runs the scan inside Run. When a main package is wanted, the install is ready and a
        /// nested scan finds nothing, it searches again for DLC and switches to DLC mode if any
        /// turn up. One result is imported straight away, several fill the choice list, and none
        /// gives a hint.
        /// </summary>
        private async Task Find(string path, bool addon, bool nested)
        {
            List<string> found = null;
            await Run(delegate(CancellationToken token)
            {
                found = PortableGame.FindPackages(path, addon, nested, token);
                if (nested && !addon && game.Ready() && found.Count == 0)
                {
                    found = PortableGame.FindPackages(path, true, true, token);
                    if (found.Count > 0)
                    {
                        addon = true;
                    }
                }
            }, false);

            // found stays null when Run skipped the work or the scan threw, and the form may be
            // closing after the await.
            if (IsDisposed || closeRequested || found == null)
            {
                return;
            }
            if (found.Count == 1)
            {
                await Import(found[0], addon);
                return;
            }

            choices.Items.Clear();
            choiceDlc = addon;
            // With a single result already imported above, the list shows only for two or more;
            // zero leaves it hidden.
            choices.Visible = found.Count > 1;
            foreach (string candidate in found)
            {
                choices.Items.Add(new PackageChoice { Path = candidate });
            }
            status.Text = found.Count > 1
                ? "Multiple compatible packages found. Click the one to import."
                : (addon
                    ? "No compatible Rock Pack DLC found. Browse for a DLC package or drop another folder."
                    : "Choose your original package to start. DLC is optional and can be added later.");
        }

        /// <summary>
        /// List entry for a found package; the ListBox shows its ToString as "file name — folder".
        /// </summary>
        private sealed class PackageChoice
        {
            internal string Path;

            public override string ToString()
            {
                return System.IO.Path.GetFileName(Path)
                    + " — " + System.IO.Path.GetDirectoryName(Path);
            }
        }

        /// <summary>
        /// Three paths: a main package on a ready install in plain setup mode is refused with a
        /// message; a DLC before the game is ready is only validated and held; anything else is
        /// imported in Run, followed by any held DLC.
        /// </summary>
        private async Task Import(string path, bool addon)
        {
            // Manage and rerun modes allow importing the main package again over a ready install.
            if (!addon && !manage && !rerun && game.Ready())
            {
                status.Text = "Game package already imported. Add optional DLC, or click Play.";
                return;
            }

            // DLC chosen before the game package is validated now and held until the
            // game package is imported.
            if (addon && !game.Ready())
            {
                bool valid = false;
                await Run(delegate(CancellationToken token)
                {
                    // Stops before validating if the work was already cancelled.
                    token.ThrowIfCancellationRequested();
                    PortableGame.ValidatePackage(path, true);
                    valid = true;
                }, false);
                // valid stays false if validation threw or Run skipped the work; the held DLC
                // changes only on success.
                if (valid && !IsDisposed && !closeRequested)
                {
                    pendingDlc = path;
                    selectedDlc.Text = "Selected DLC: " + Path.GetFileName(path);
                    skipDlc.Visible = true;
                    choices.Visible = false;
                    status.Text = "DLC selected. Choose your game package to import both, then click Play.";
                }
                return;
            }

            await Run(delegate(CancellationToken token)
            {
                // A running game is closed only after its package passes validation, so a bad file
                // does not end the player's session; Prepare then runs before the import.
                if (GameOpen)
                {
                    // Check the package before closing a game that is still running.
                    PortableGame.ValidatePackage(path, addon);
                    CloseRunningGame(token);
                    game.Prepare(Report, token);
                }
                game.Import(path, addon, Report, token);
                // A held DLC needs the main package in place, so it is imported right after it, in
                // the same cancellable run.
                if (!addon && pendingDlc != null)
                {
                    game.Import(pendingDlc, true, Report, token);
                    pendingDlc = null;
                }
            }, true);
        }

        /// <summary>
        /// Runs on the worker thread: asks the game to close its main window, then polls every 250
        /// ms, checking cancellation on each round. waited is checked before it grows, so the
        /// IOException comes after 121 failed waits, about 30 seconds.
        /// </summary>
        private void CloseRunningGame(CancellationToken token)
        {
            Report(5, "Closing the game to add the DLC...");
            RunningGame.Refresh();
            RunningGame.CloseMainWindow();
            int waited = 0;
            while (!RunningGame.WaitForExit(250))
            {
                token.ThrowIfCancellationRequested();
                if (waited >= 30000)
                {
                    throw new IOException(
                        "The game is still closing. Try again in a moment.");
                }
                waited += 250;
            }
        }
    }
}
