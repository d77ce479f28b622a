/*
 * A Windows Forms window runs a two-page setup flow. The first page takes a language, a game
 * folder and install options, and the choices page appears only when mod conflicts or an Xvm probe
 * need a decision. Once the window is shown, a background search fills the folder box, and every
 * edit revalidates it and sets a status key. Next runs the checks off the UI thread, then either
 * installs at once or swaps in the choices page, where Install collects the answers and Remove
 * goes back. RefreshText reads the shared flags installing, finished, choosing and hasPath to set
 * every label and enabled state, so code that changes those flags must end with RefreshText or
 * SetStatus.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ValtarenDesign;

namespace FenreRo
{
    sealed class SetupWindow : Form
    {
        /// <summary>
        /// Upper limit, in 96-DPI pixels, on how much taller the window may grow for the choices
        /// page; it is always passed through Scaled before use.
        /// </summary>
        const int ChoiceGrowth = 300;
        /// <summary>
        /// Palette aliases are static, so the nested Header and the instance code share one set of
        /// colours.
        /// </summary>
        static readonly Color Surface = Design.Surface;
        static readonly Color Raised = Design.SurfaceRaised;
        static readonly Color Hover = Design.SurfaceHover;
        static readonly Color Line = Design.Border;
        static readonly Color Ink = Design.Text;
        static readonly Color Muted = Design.TextSecondary;
        static readonly Color Accent = Design.TextSecondary;
        static readonly Color AccentDark = Design.SurfaceSelected;
        static readonly Color Success = Design.TextUp;
        static readonly Color Error = Design.TextDown;
        readonly Label languageLabel;
        readonly Label folderLabel;
        readonly Label status;
        readonly TextBox folder;
        readonly Button browse;
        readonly Button install;
        readonly Button remove;
        readonly Button[] languages;
        readonly CheckBox automaticUpdates, startHelper;
        readonly Label helperInfo;
        readonly CheckBox euConsent;
        readonly ConsentCaption euConsentCaption;
        readonly Label euConsentInfo;
        readonly LinkLabel euTerms, euPrivacy;
        readonly Panel rail, fill, page;
        /// <summary>
        /// These controls are hidden while the choices page covers their area, and ShowFirstPage
        /// makes them visible again.
        /// </summary>
        readonly Control[] firstPage;
        /// <summary>
        /// Non-null only while the choices page is built; ShowFirstPage clears both so FitPage and
        /// RefreshText stop consulting them.
        /// </summary>
        ConflictList conflictList;
        XvmChoice xvmChoice;
        /// <summary>
        /// Key under which the Xvm answer is merged into the conflict choices dictionary passed to
        /// the install.
        /// </summary>
        string xvmKey;
        bool choosing;
        /// <summary>
        /// Height added by ShowChoices; ShowFirstPage subtracts exactly this amount so the window
        /// returns to its original size.
        /// </summary>
        int grown;
        readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// statusOverride replaces the localized status text after a failure, and every SetStatus
        /// call clears it.
        /// </summary>
        string selected = "auto", statusKey = "locating", statusDetail, statusOverride;
        /// <summary>
        /// detected is set by discovery and consumed by the next ValidateFolder; userLanguage stops
        /// folder-based language detection from overwriting a button the user pressed.
        /// </summary>
        bool installing, finished, detected, hasPath, userLanguage;

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        internal SetupWindow()
        {
            // Layout stays suspended until every control is placed, so positions are applied in
            // one pass.
            SuspendLayout();
            // All coordinates below are laid out at 96 DPI and scaled by Dpi mode; Scaled uses the
            // same 96 base.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            // The total of 279 makes room for the update, helper and EU consent rows, and the
            // footer below is offset by the same amount (status lands at 290 + 279 = 569).
            int extra = 109 + 170;
            ClientSize = new Size(626, 400 + extra);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            BackColor = Surface;
            ForeColor = Ink;
            DoubleBuffered = true;
            ResizeRedraw = true;
            Font = new Font("Segoe UI", 10F);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            Control header = new Header { Location = new Point(22, 20), Size = new Size(582, 93), TabStop = false };
            Controls.Add(header);

            languageLabel = AddLabel(22, 132, 582, 24, Ink);
            languages = new Button[4];
            // Order must match Installation.Languages, since a click stores Languages[index] and
            // RefreshText highlights by the same index; RefreshText replaces the first caption
            // with the localized "auto" text.
            string[] labels = { "Авто", "Українська", "English", "Русский" };
            for (int i = 0; i < labels.Length; i++)
            {
                // A per-iteration copy gives each click handler its own index.
                int index = i;
                Button button = AddButton(22 + i * 104, 161, 96, 33);
                button.Text = labels[i];
                button.Click += (sender, e) => { selected = Installation.Languages[index]; userLanguage = true; RefreshText(); };
                languages[i] = button;
            }

            folderLabel = AddLabel(22, 210, 582, 24, Ink);
            Panel field = new Panel { Location = new Point(22, 240), Size = new Size(470, 38), BackColor = Raised, Padding = new Padding(10, 8, 8, 0) };
            // The panel draws the border itself because the text box inside it has none.
            field.Paint += (sender, e) => ControlPaint.DrawBorder(e.Graphics, field.ClientRectangle, Line, ButtonBorderStyle.Solid);
            folder = new TextBox { Dock = DockStyle.Top, BorderStyle = BorderStyle.None, BackColor = Raised, ForeColor = Ink, Font = new Font("Segoe UI", 10.5f) };
            // Edits revalidate only when idle; during and after an operation the box is read-only
            // anyway.
            folder.TextChanged += (sender, e) => { if (!installing && !finished) ValidateFolder(); };
            field.Controls.Add(folder);
            Controls.Add(field);
            browse = AddButton(500, 240, 104, 38);
            browse.Click += Browse;

            // With no saved profile, automatic updates default to on and the logon helper to off.
            var profile = RalveTra.Profile.Read();
            automaticUpdates = new CheckBox { Left = 22, Top = 291, Width = 582, Checked = profile == null || profile.AutomaticUpdates };
            startHelper = new CheckBox { Left = 22, Top = 318, Width = 582, Checked = profile != null && profile.Logon };
            automaticUpdates.BackColor = startHelper.BackColor = Color.Transparent;
            helperInfo = AddLabel(22, 344, 582, 43, Muted);
            Controls.Add(automaticUpdates);
            Controls.Add(startHelper);
            // The box carries no text of its own; the separate caption draws the wrapped wording.
            euConsent = new CheckBox
            {
                Left = 22,
                Top = 395,
                Width = 18,
                Height = 21,
                Checked = false,
                BackColor = Color.Transparent,
                ForeColor = Ink,
                CheckAlign = ContentAlignment.MiddleLeft
            };
            euConsentCaption = new ConsentCaption
            {
                Left = 44,
                Top = 393,
                Width = 560,
                Height = 68,
                BackColor = Color.Transparent,
                ForeColor = Ink
            };
            // Clicking the caption toggles the box, but only while the box is enabled, so it
            // cannot change during an operation.
            euConsentCaption.Click += (sender, e) => { if (euConsent.Enabled) euConsent.Checked = !euConsent.Checked; };
            Controls.Add(euConsentCaption);
            euConsentInfo = new ConsentCaption
            {
                Left = 22,
                Top = 464,
                Width = 582,
                Height = 64,
                BackColor = Color.Transparent,
                ForeColor = Muted
            };
            Controls.Add(euConsentInfo);
            euTerms = AddExternalLink(22, 531, 250,
                "https://developers.wargaming.net/documentation/rules/agreement/?language=en#6-how-you-may-use-the-api");
            // With no url, this link's own handler does nothing, and the handler attached next
            // opens the embedded notice instead.
            euPrivacy = AddExternalLink(280, 531, 324, null);
            euPrivacy.LinkClicked += (sender, e) => ShowPrivacyNotice();
            Controls.Add(euConsent);

            // The footer sits below the extra rows and is anchored to the bottom, so when
            // ShowChoices grows the window it moves down with the bottom edge.
            status = AddLabel(22, 290 + extra, 582, 46, Muted);
            rail = new Panel { Location = new Point(22, 344 + extra), Size = new Size(582, 3), BackColor = Line };
            // The fill docked left inside the rail is the progress bar, and RefreshText sets its
            // width.
            fill = new Panel { Dock = DockStyle.Left, Width = 0, BackColor = Accent };
            rail.Controls.Add(fill);
            Controls.Add(rail);
            install = AddButton(444, 356 + extra, 160, 34);
            install.BackColor = AccentDark;
            install.FlatAppearance.BorderColor = Accent;
            install.FlatAppearance.MouseOverBackColor = Hover;
            install.Click += Install;
            remove = AddButton(22, 356 + extra, 160, 34);
            remove.Click += Remove;
            status.Anchor = rail.Anchor = remove.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            install.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            // The page overlays the first-page area from y=128 and is anchored on all sides, so it
            // grows with the window when the choices are shown.
            page = new Panel
            {
                Location = new Point(22, 128),
                Size = new Size(582, 156 + extra),
                AutoScroll = true,
                BackColor = Color.Transparent,
                Visible = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            // Refitting on every size change keeps the choice controls matched to the page width.
            page.ClientSizeChanged += (sender, e) => FitPage();
            Controls.Add(page);
            List<Control> first = new List<Control>
            {
                languageLabel, folderLabel, field, browse
            };
            first.AddRange(languages);
            first.AddRange(new Control[] { automaticUpdates, startHelper, helperInfo });
            first.AddRange(new Control[] { euConsent, euConsentCaption, euConsentInfo, euTerms, euPrivacy });
            // This second TextChanged handler unticks EU consent on any folder change, including
            // auto-detection filling the box, so consent must be given again after the folder is
            // set.
            folder.TextChanged += (sender, e) => { euConsent.Checked = false; };
            firstPage = first.ToArray();

            // Enter triggers Install, which on the first page means Next.
            AcceptButton = install;
            // The search starts only once the window is visible, so the window appears before
            // discovery finishes.
            Shown += FindGame;
            FormClosing += (sender, e) => { if (installing) e.Cancel = true; };
            RefreshText();
            ResumeLayout(false);
        }

        /// <summary>
        /// Once the handle exists, a DWM window attribute is set on it; a missing dwmapi or export
        /// is ignored, and the return value is not checked.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            int enabled = 1;
            try { DwmSetWindowAttribute(Handle, 20, ref enabled, 4); }
            catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
        }

        /// <summary>
        /// A zero-sized client area (for example when minimized) falls back to the base painter,
        /// because LinearGradientBrush rejects an empty rectangle.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Rectangle area = ClientRectangle;
            if (area.Width <= 0 || area.Height <= 0) { base.OnPaintBackground(e); return; }
            using (LinearGradientBrush brush = new LinearGradientBrush(area, Design.GradientTop, Design.GradientBottom, LinearGradientMode.Vertical))
                e.Graphics.FillRectangle(brush, area);
        }

        /// <summary>
        /// Discovery runs on the thread pool, and I/O or access errors count as not found. After
        /// the await, the result is dropped if the window is gone, an operation has started or the
        /// box is no longer empty, so a folder the user typed always wins. Setting the text fires
        /// ValidateFolder, which sees detected and reports "detected".
        /// </summary>
        async void FindGame(object sender, EventArgs e)
        {
            string found = null;
            try
            {
                found = await System.Threading.Tasks.Task.Run(() => GameDiscovery.Locate(true));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            if (IsDisposed || installing || finished || folder.TextLength != 0) return;
            if (found != null)
            {
                if (!userLanguage) selected = Installation.CurrentLanguage(found);
                detected = true;
                folder.Text = found;
            }
            else
            {
                SetStatus("choose");
            }
        }

        /// <summary>
        /// detected is cleared before the text is set, so a browsed folder reports "ready". The
        /// explicit ValidateFolder covers picking the same path again, which raises no TextChanged.
        /// </summary>
        void Browse(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog
            {
                Description = Texts.Get(selected, "choose"),
                ShowNewFolderButton = false,
                SelectedPath = folder.Text
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                detected = false;
                if (!userLanguage) selected = Installation.CurrentLanguage(dialog.SelectedPath);
                folder.Text = dialog.SelectedPath;
                ValidateFolder();
            }
        }

        /// <summary>
        /// GameDiscovery.Check returns null for a usable folder or a reason key otherwise, and
        /// malformed paths map to "invalid". An empty box shows "choose" instead of the reason.
        /// detected is reset so only the first validation after discovery says "detected".
        /// </summary>
        void ValidateFolder()
        {
            string reason;
            try { reason = GameDiscovery.Check(folder.Text.Trim(), true); }
            catch (ArgumentException) { reason = "invalid"; }
            catch (NotSupportedException) { reason = "invalid"; }
            hasPath = reason == null;
            SetStatus(hasPath ? (detected ? "detected" : "ready") : (folder.TextLength == 0 ? "choose" : reason));
            detected = false;
        }

        /// <summary>
        /// After finishing, the button closes the window. On the choices page the conflict list's
        /// dictionary is used, or an empty case-insensitive one, with the Xvm answer added under
        /// xvmKey. ShowFirstPage runs before Execute so progress shows on the restored first page
        /// at normal size.
        /// </summary>
        void Install(object sender, EventArgs e)
        {
            if (finished) { Close(); return; }
            if (choosing)
            {
                Dictionary<string, string> choices = conflictList != null ? conflictList.Choices
                    : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (xvmChoice != null) choices[xvmKey] = xvmChoice.Choice;
                ShowFirstPage();
                Execute(false, choices);
                return;
            }
            Next();
        }

        /// <summary>
        /// On the choices page this acts as Back and revalidates to restore the first-page status;
        /// otherwise it uninstalls unless already finished.
        /// </summary>
        void Remove(object sender, EventArgs e)
        {
            if (choosing)
            {
                ShowFirstPage();
                ValidateFolder();
                return;
            }
            if (!finished) Execute(true, null);
        }

        /// <summary>
        /// installing is set during the checks so inputs are disabled and closing is blocked. Xvm
        /// is inspected only when the stricter Check(root, false) passes, otherwise it stays null.
        /// With no conflicts and no Xvm probe, the install starts directly with empty choices;
        /// Execute sets installing again itself.
        /// </summary>
        async void Next()
        {
            string root = folder.Text.Trim();
            installing = true;
            SetStatus("checking");
            ModConflicts.Report report = null;
            XvmSelection.Probe xvm = null;
            try
            {
                report = await System.Threading.Tasks.Task.Run(() => Installation.Conflicts(root));
                if (GameDiscovery.Check(root, false) == null)
                    xvm = await System.Threading.Tasks.Task.Run(() => XvmSelection.Inspect(root, GameDiscovery.Version));
            }
            catch (Exception failure)
            {
                SetupError issue = Program.Diagnose(failure);
                installing = false;
                SetStatus(issue.Key, issue.Detail);
                return;
            }
            installing = false;
            if (report.Conflicts.Count == 0 && xvm == null)
                Execute(false, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
            else ShowChoices(report, xvm);
        }

        /// <summary>
        /// Builds a one-column auto-sizing table holding the Xvm choice above the conflict list.
        /// The list's Changed event refreshes the buttons, so Install stays disabled until
        /// conflictList.Ready. Growth is the content height beyond the page plus a scaled 8, capped
        /// at Scaled(300) and never negative. At 96 DPI the page is 435 tall, so content of 600
        /// grows the window by 173, while content of 900 grows it by 300 and the page scrolls.
        /// </summary>
        void ShowChoices(ModConflicts.Report report, XvmSelection.Probe xvm)
        {
            SuspendLayout();
            page.Controls.Clear();
            TableLayoutPanel container = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.Transparent, Padding = new Padding(0, 0, 6, 0) };
            xvmChoice = xvm == null ? null : new XvmChoice(selected, xvm.CanValtaren);
            xvmKey = xvm == null ? null : xvm.Key;
            conflictList = report.Conflicts.Count == 0 ? null : new ConflictList(selected, report);
            if (xvmChoice != null) container.Controls.Add(xvmChoice);
            if (conflictList != null)
            {
                conflictList.Changed += (sender, e) => RefreshText();
                container.Controls.Add(conflictList);
            }
            page.Controls.Add(container);
            foreach (Control control in firstPage) control.Visible = false;
            page.Visible = true;
            choosing = true;
            FitPage();
            // FitPage first, so the lists wrap at their final width before they are measured.
            Size preferred = container.GetPreferredSize(new Size(page.ClientSize.Width, 0));
            int required = preferred.Height - page.ClientSize.Height;
            // The first page already has a tight layout. Expand only enough to expose choice
            // addresses and the bottom path options, without shifting the global navigation.
            grown = Math.Max(0, Math.Min(Scaled(ChoiceGrowth), required + Scaled(8)));
            ClientSize = new Size(ClientSize.Width, ClientSize.Height + grown);
            FitPage();
            ResumeLayout(true);
            // The scroll position is reset only after layout resumes, so the page opens at the
            // top.
            page.AutoScrollPosition = Point.Empty;
            SetStatus("choices");
        }

        /// <summary>
        /// Returns at once unless choosing, so grown is subtracted only once.
        /// </summary>
        void ShowFirstPage()
        {
            if (!choosing) return;
            SuspendLayout();
            choosing = false;
            page.Visible = false;
            // The choices are disposed, not only removed, so their window handles go with them.
            foreach (Control control in page.Controls.Cast<Control>().ToArray()) control.Dispose();
            page.Controls.Clear();
            conflictList = null;
            xvmChoice = null;
            ClientSize = new Size(ClientSize.Width, ClientSize.Height - grown);
            grown = 0;
            foreach (Control control in firstPage) control.Visible = true;
            ResumeLayout(true);
        }

        /// <summary>
        /// Room for the vertical scroll bar is always reserved, so the width given to the lists is
        /// the same whether or not the bar shows.
        /// </summary>
        void FitPage()
        {
            int width = page.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
            if (conflictList != null) conflictList.Fit(width);
            if (xvmChoice != null) xvmChoice.Fit(width);
        }

        /// <summary>
        /// Converts a 96-DPI value to the current scale; at 144 DPI, 300 becomes 450.
        /// </summary>
        int Scaled(int value) { return (int)Math.Round(value * CurrentAutoScaleDimensions.Height / 96F); }

        /// <summary>
        /// Every option is read on the UI thread before Task.Run, so the worker never touches
        /// controls. Progress&lt;T&gt;, built here, posts stage reports back to the UI thread;
        /// reports that arrive after installing is cleared are ignored and cannot overwrite the
        /// final status. A SupportOnly outcome returns early, and finally still clears installing.
        /// </summary>
        async void Execute(bool removing, Dictionary<string, string> choices)
        {
            string root = folder.Text.Trim();
            installing = true;
            SetStatus("checking");
            IProgress<string> progress = new Progress<string>(stage => { if (installing) SetStatus(stage); });
            bool automatic = automaticUpdates.Checked;
            bool logon = startHelper.Checked;
            string language = selected;
            bool consent = euConsent.Checked;
            try
            {
                if (removing)
                    await System.Threading.Tasks.Task.Run(() => SetupPipeline.Remove(root, progress.Report));
                else
                {
                    SetupPipeline.Outcome outcome = await System.Threading.Tasks.Task.Run(() =>
                        SetupPipeline.Install(root, language, automatic, logon, progress.Report, choices, consent));
                    if (outcome == SetupPipeline.Outcome.SupportOnly)
                    {
                        finished = true;
                        SetStatus("supportInstalled");
                        return;
                    }
                }
                finished = true;
                // After removal, the status depends on whether any recorded decision kept valtaren, and
                // the detail gives the folder holding disabled conflicts.
                SetStatus(removing ? RemovedStatus(root) : "installed", removing ? ModConflicts.Disabled : null);
            }
            catch (Exception failure)
            {
                // Exceptions that are not SetupFailure are wrapped with the "remove" or
                // "preflight" stage. The summary override must be set after SetStatus, because
                // SetStatus clears it.
                SetupFailure issue = failure as SetupFailure;
                if (issue == null) issue = new SetupFailure(removing ? "remove" : "preflight", failure, true, SetupLog.Current);
                SetStatus(issue.Issue.Key, issue.Issue.Detail);
                statusOverride = Diagnostics.Summary(selected, issue);
                RefreshText();
                MessageBox.Show(this, Diagnostics.Describe(selected, issue), Texts.Get(selected, "title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { installing = false; RefreshText(); }
        }

        /// <summary>
        /// A "valtaren" choice in any recorded conflict decision means "removedKept"; any failure to
        /// read the decisions falls back to plain "removed".
        /// </summary>
        static string RemovedStatus(string root)
        {
            try { return ModConflicts.ReadDecisions(Path.GetFullPath(root)).Any(item => item.Choice == "valtaren") ? "removedKept" : "removed"; }
            catch (Exception) { return "removed"; }
        }

        /// <summary>
        /// Relaunches this executable through the shell "runas" verb with the mode, the quoted root
        /// and the language, adding encoded choices only for an apply. Trailing backslashes are
        /// doubled so they do not escape the closing quote: "D:\Games\" is passed as "D:\Games\\".
        /// The call waits for the child, and a nonzero exit code becomes "error".
        /// </summary>
        static void RetryElevated(string root, string selected, bool removing, IDictionary<string, string> choices = null)
        {
            root = Path.GetFullPath(root);
            int slashes = root.Length - root.TrimEnd('\\').Length;
            ProcessStartInfo start = new ProcessStartInfo(Application.ExecutablePath)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = (removing ? "--remove" : "--apply") + " \"" + root + new string('\\', slashes) + "\" " + selected +
                    (!removing && choices != null && choices.Count != 0 ? " --choices " + Program.EncodeChoices(choices) : ""),
                WindowStyle = ProcessWindowStyle.Hidden
            };
            try
            {
                using (Process process = Process.Start(start))
                {
                    if (process == null) throw new SetupError("denied");
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new SetupError("error");
                }
            }
            catch (Win32Exception ex)
            {
                // 1223 is the Win32 cancelled-operation code, raised when the elevation prompt is
                // declined; any other start failure maps to "denied".
                throw new SetupError(ex.NativeErrorCode == 1223 ? "cancelled" : "denied");
            }
        }

        /// <summary>
        /// The url opens through the shell, and failures to start a handler are ignored.
        /// </summary>
        LinkLabel AddExternalLink(int x, int y, int width, string url)
        {
            LinkLabel link = new LinkLabel
            {
                Left = x,
                Top = y,
                Width = width,
                Height = 24,
                BackColor = Color.Transparent,
                LinkColor = Ink,
                ActiveLinkColor = Muted,
                VisitedLinkColor = Ink
            };
            link.LinkClicked += (sender, e) =>
            {
                if (url == null) return;
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch (Win32Exception) { }
            };
            Controls.Add(link);
            return link;
        }

        /// <summary>
        /// Shows the embedded privacy text unrendered in a modal read-only box; bare "\n" breaks
        /// are converted because a multi-line TextBox breaks lines only on CRLF.
        /// </summary>
        void ShowPrivacyNotice()
        {
            using (Stream stream = typeof(SetupWindow).Assembly.GetManifestResourceStream("valtaren.legal.PRIVACY.md"))
            using (StreamReader reader = new StreamReader(stream))
            using (Form notice = new Form
            {
                Text = Texts.Get(selected, "euPrivacy"),
                ClientSize = new Size(640, 450),
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false
            })
            {
                TextBox text = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    WordWrap = true,
                    ScrollBars = ScrollBars.Vertical,
                    Font = Font,
                    Text = reader.ReadToEnd().Replace("\n", Environment.NewLine)
                };
                notice.Controls.Add(text);
                notice.ShowDialog(this);
            }
        }

        /// <summary>
        /// Labels are transparent so the form gradient shows through, and long text is cut with an
        /// ellipsis; the status label also repeats its full text in a tooltip.
        /// </summary>
        Label AddLabel(int x, int y, int width, int height, Color ink)
        {
            Label label = new Label
            {
                Location = new Point(x, y),
                Size = new Size(width, height),
                ForeColor = ink,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            Controls.Add(label);
            return label;
        }

        Button AddButton(int x, int y, int width, int height)
        {
            Button button = new Button
            {
                Location = new Point(x, y),
                Size = new Size(width, height),
                FlatStyle = FlatStyle.Flat,
                BackColor = Raised,
                ForeColor = Ink,
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderColor = Line;
            button.FlatAppearance.MouseOverBackColor = Hover;
            button.FlatAppearance.MouseDownBackColor = AccentDark;
            Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Any new status clears a failure summary set in statusOverride.
        /// </summary>
        void SetStatus(string key, string detail = null)
        {
            statusKey = key;
            statusDetail = detail;
            statusOverride = null;
            RefreshText();
        }

        /// <summary>
        /// Recomputes every caption and enabled state from selected, the flags and the status key.
        /// Install stays enabled once finished, so it can close the window. A status key missing
        /// from the normal list is painted as an error. The progress fill is full when finished and
        /// 0 when idle; while installing it is 3/4 during copying or removing and 1/4 otherwise, so
        /// at 96 DPI a 582 rail gives 436 or 145.
        /// </summary>
        void RefreshText()
        {
            Text = Texts.Get(selected, "title") + " | 1.2.1 EU | Public";
            languageLabel.Text = Texts.Get(selected, "language");
            folderLabel.Text = Texts.Get(selected, "folder");
            folder.AccessibleName = folderLabel.Text;
            browse.Text = Texts.Get(selected, "browse");
            install.Text = Texts.Get(selected, finished ? "done" : (choosing ? "install" : "next"));
            install.Enabled = finished || (!installing && hasPath && (!choosing || conflictList == null || conflictList.Ready));
            remove.Text = Texts.Get(selected, choosing ? "back" : "remove");
            remove.Enabled = !finished && !installing && hasPath;
            browse.Enabled = !installing && !finished;
            folder.ReadOnly = installing || finished;
            automaticUpdates.Text = Texts.Get(selected, "automaticUpdates");
            startHelper.Text = Texts.Get(selected, "scheduleHelper");
            helperInfo.Text = Texts.Get(selected, "helperInfo");
            euConsentCaption.Text = Texts.Get(selected, "euConsent");
            euConsent.AccessibleName = euConsentCaption.Text;
            euConsentInfo.Text = Texts.Get(selected, "euConsentInfo");
            euTerms.Text = Texts.Get(selected, "euTerms");
            euPrivacy.Text = Texts.Get(selected, "euPrivacy");
            euConsent.Enabled = !installing && !finished;
            automaticUpdates.Enabled = startHelper.Enabled = !installing && !finished;
            languages[0].Text = Texts.Get(selected, "auto");
            for (int i = 0; i < languages.Length; i++)
            {
                bool active = selected == Installation.Languages[i];
                languages[i].BackColor = active ? AccentDark : Raised;
                languages[i].FlatAppearance.BorderColor = active ? Accent : Line;
                languages[i].Enabled = !installing && !finished;
            }
            status.Text = statusOverride ?? Texts.Get(selected, statusKey, statusDetail);
            tip.SetToolTip(status, status.Text);
            bool normal = new[] { "locating", "choose", "detected", "ready", "checking", "copying", "removing", "access", "installed", "supportInstalled", "removed", "removedKept", "choices", "supportStep", "bootstrapStep" }.Contains(statusKey);
            status.ForeColor = finished ? Success : (normal ? Muted : Error);
            fill.BackColor = finished ? Success : Ink;
            fill.Width = finished ? rail.Width : (installing ? rail.Width * (statusKey == "copying" || statusKey == "removing" ? 3 : 1) / 4 : 0);
        }

        /// <summary>
        /// A label that paints its own word-wrapped lines instead of using the Label's text
        /// drawing.
        /// </summary>
        sealed class ConsentCaption : Label
        {
            const TextFormatFlags LineStyle = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

            /// <summary>
            /// Greedy wrap on spaces: a word joins the current line while the measured width stays
            /// within the limit. The first word of a line is never measured, so a word wider than
            /// the limit still gets its own line. Repeated spaces collapse, and empty text gives no
            /// lines.
            /// </summary>
            internal static string[] WrapLines(IDeviceContext dc, string text, Font font, int width)
            {
                List<string> lines = new List<string>();
                string current = "";
                foreach (string word in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string candidate = current.Length == 0 ? word : current + " " + word;
                    if (current.Length != 0 &&
                        TextRenderer.MeasureText(dc, candidate, font, Size.Empty, LineStyle).Width > width)
                    {
                        lines.Add(current);
                        current = word;
                    }
                    else current = candidate;
                }
                if (current.Length != 0) lines.Add(current);
                return lines.ToArray();
            }

            /// <summary>
            /// Line height comes from measuring "Ag", and drawing starts 3 pixels down. NoPrefix
            /// shows "&amp;" literally instead of as a mnemonic.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                string[] lines = WrapLines(e.Graphics, Text, Font, ClientSize.Width);
                int height = TextRenderer.MeasureText(e.Graphics, "Ag", Font, Size.Empty, LineStyle).Height;
                Point point = new Point(0, 3);
                foreach (string line in lines)
                {
                    TextRenderer.DrawText(e.Graphics, line, Font, point, ForeColor, LineStyle);
                    point.Y += height;
                }
            }
        }

        /// <summary>
        /// Paints a fixed 582x93 design scaled uniformly to the control's width, so it follows the
        /// DPI scaling of its bounds.
        /// </summary>
        sealed class Header : Control
        {
            public Header() { DoubleBuffered = true; }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics graphics = e.Graphics;
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                float scale = Width / 582F;
                graphics.ScaleTransform(scale, scale);
                Rectangle area = new Rectangle(0, 0, 582, 93);
                using (SolidBrush brush = new SolidBrush(Raised)) graphics.FillRectangle(brush, area);
                graphics.SmoothingMode = SmoothingMode.None;
                // Bars are 4 wide and 6 apart, bottom-aligned at y=62 with height 10 + 4i: bar 0
                // spans 52 to 62 and bar 2 spans 44 to 62. Antialiasing is off so their edges stay
                // sharp.
                for (int i = 0; i < Design.Ranks.Length; i++)
                {
                    int h = 10 + i * 4;
                    using (SolidBrush rank = new SolidBrush(Design.Ranks[i]))
                        graphics.FillRectangle(rank, 20 + i * 6, 62 - h, 4, h);
                }
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (Font title = new Font("Segoe UI", 21F, FontStyle.Regular, GraphicsUnit.Pixel))
                using (Font sub = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel))
                using (SolidBrush text = new SolidBrush(Ink))
                using (SolidBrush secondary = new SolidBrush(Muted))
                {
                    graphics.DrawString("Vehicle Performance Index", title, text, 66, 19);
                    graphics.DrawString("World of Tanks EU  2.4.2.1", sub, secondary, 67, 52);
                }
            }
        }
    }
}
