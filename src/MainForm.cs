/*
 * Main window of a tray utility with three jobs. It adjusts full-screen color (brightness,
 * saturation, color temperature, contrast) through native magnification color-effect calls, draws
 * a crosshair overlay on chosen monitors, and keeps named color profiles plus a library of
 * crosshair presets. The constructor builds the whole UI, loads settings, profiles and crosshair
 * files, reads the current system color matrix into `original`, and then calls Apply. Slider and
 * checkbox changes go through Apply, which pushes a matrix, refreshes the header buttons and
 * profile label, and restarts a debounced save. Crosshair edits stay in a draft until
 * ApplyCrosshairDraft copies them into the applied settings and saves them. The static Test*
 * methods drive a form pointed at a scratch directory and throw on any mismatch.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ObleTix;

internal sealed class MainForm : Form
{
    /// <summary>
    /// The four color sliders. The ValueChanged handlers that AddSlider attaches all end in Apply,
    /// so moving any slider rebuilds the full-screen matrix from all four current values.
    /// </summary>
    private readonly BlueSlider brightness = new(), saturation = new(), temperature = new(), contrast = new();
    private readonly Label status = new();
    /// <summary>
    /// Square header buttons. They have no checked state of their own: a click flips the hidden
    /// `crosshairEnabled` or `enabled` checkbox, and UpdateTopButtons repaints them from those
    /// checkboxes and from the overlay count or the last Apply result.
    /// </summary>
    private readonly StatusIconButton topCrosshairButton = new() { IsCrosshair = true }, topColorButton = new();
    private readonly Button settingsButton = new();
    private readonly ConfigSidebarButton configNavButton = new();
    /// <summary>
    /// The tab order is fixed by construction: 0 is the filter sliders, 1 the profile page, 2 the
    /// crosshair library (added by InitializeCrosshair) and 3 the potato page. The sidebar buttons,
    /// updateNavigation and the footer visibility logic all select or test these indices directly.
    /// </summary>
    private readonly TabControl navigationTabs = new PageTabs();
    private readonly ToolTip topButtonTips = new();
    /// <summary>
    /// `enabled` is never shown, but it is the master switch for the color effect: Apply reads it,
    /// and the top button and tray menu toggle it. `startup` mirrors the per-user Run registry
    /// value and is bound to the checkbox in the settings dialog.
    /// </summary>
    private readonly CheckBox enabled = new(), startup = new();
    private readonly ProfilePicker profiles = new();
    private readonly Label activeProfile = new();
    /// <summary>
    /// Holds only user-created profiles, which are the only ones written to profiles.txt. The two
    /// built-ins are rebuilt by BuiltIn each time PopulateProfiles runs, so they can never be
    /// edited or persisted.
    /// </summary>
    private readonly List<Profile> userProfiles = new();
    private readonly NotifyIcon tray = new();
    /// <summary>
    /// Debounced save. Apply and UpdateAppliedProfile stop and restart it on each change, so
    /// SaveSettings runs once, 400 ms after the last change. For example, a 40-step slider drag
    /// writes the file once rather than 40 times.
    /// </summary>
    private readonly System.Windows.Forms.Timer saveTimer = new() { Interval = 400 };
    /// <summary>
    /// Both files sit in a per-user local application-data folder. The constructor replaces these
    /// readonly paths when a test directory is passed.
    /// </summary>
    private readonly string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObleTix", "settings.txt");
    private readonly string profilesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObleTix", "profiles.txt");
    /// <summary>
    /// Reserved names. NameExists rejects them case-insensitively, and save, rename and delete
    /// refuse any selected profile whose name is in this array.
    /// </summary>
    private readonly string[] builtInNames = ["Стандартный", "Насыщенный"];
    private FlowLayoutPanel sidebarProfiles = null!;
    private System.Windows.Forms.Timer navigationTransitionTimer = null!;
    private bool navigationAnimationEnabled;
    /// <summary>
    /// The color matrix that was active when the app started. Apply uses it whenever `enabled` is
    /// off, and OnFormClosed writes it back so the screen returns to its prior state.
    /// </summary>
    private ColorMatrix original;
    /// <summary>
    /// `ready` gates Apply and the saving paths: it stays false during construction and inside
    /// SetValues, so setting several sliders one by one does not push partial matrices.
    /// `initialized` is true only when native setup and the probe read and write both succeeded.
    /// </summary>
    private bool ready, initialized, lastApplySucceeded, closeToTray, exitRequested;
    private readonly bool testMode;
    private string appliedProfile = "Стандартный";
    /// <summary>
    /// Keeps the last Win32 error code from a failed native call. The status text shown to the user
    /// is fixed wording and does not include this number.
    /// </summary>
    private int nativeError;
    private bool closeToTrayPreference = true;
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Win32 extended window styles (layered, click-through, tool window, no-activate).
    /// TestCrosshair checks that the overlay window carries all four at once.
    /// </summary>
    private const int WS_EX_LAYERED = 0x80000, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x8000000;
    private readonly CrosshairController crosshairController = new();
    private readonly CheckBox crosshairEnabled = new(), allCrosshairMonitors = new();
    private readonly BlueChoice crosshairShape = new();
    private readonly BlueNumber crosshairSize = new(), crosshairThickness = new(), crosshairOpacity = new(), crosshairGap = new();
    private readonly CheckedListBox crosshairMonitors = new();
    private readonly ColorChip crosshairColor = new();
    private readonly Label crosshairStatus = new();
    /// <summary>
    /// The applied and persisted crosshair state, which the overlays render. The editor never
    /// writes to it directly; it edits `crosshairDraft`, and ApplyCrosshairDraft copies the
    /// appearance fields across.
    /// </summary>
    private CrosshairSettings crosshairSettings = null!;
    private string crosshairPath = null!;
    /// <summary>
    /// Set while controls are filled from code. CrosshairChanged, CrosshairDraftChanged and the
    /// monitor ItemCheck handler return early while it is set, so programmatic updates neither save
    /// nor mark the draft as changed.
    /// </summary>
    private bool loadingCrosshair;
    /// <summary>
    /// The preset catalog. InitializePresetLibrary inserts the editable custom preset at index 0,
    /// which is why the grid's first item is always the custom entry.
    /// </summary>
    private readonly List<CrosshairPreset> crosshairCatalog = CrosshairPreset.Catalog();
    private readonly TextBox presetSearch = new();
    private readonly ComboBox presetGame = new();
    private readonly PresetGrid presetList = new();
    private readonly Label presetInfo = new(), draftStatus = new();
    private readonly LinkLabel presetSource = new();
    private CrosshairSettings crosshairDraft = null!;
    /// <summary>
    /// The catalog entry whose settings live in crosshair-custom.txt. When it is the selected
    /// preset, ApplyCrosshairDraft saves the draft to that file before applying it.
    /// </summary>
    private CrosshairPreset customCrosshair = null!;
    private string customCrosshairPath = null!;
    private readonly CrosshairPreview crosshairPreview = new();
    private Button applyCrosshairButton = null!;
    private TableLayoutPanel crosshairWorkspace = null!;
    private Panel presetPane = null!, editorPane = null!;

    public MainForm(bool hidden, string? testDirectory = null)
    {
        // A real run closes to the tray by default (LoadSettings may override this), while a test
        // run closes outright. Both this flag and `testMode` come from whether a test directory
        // was given.
        closeToTray = testDirectory is null;
        testMode = testDirectory is not null;
        if (testDirectory is not null)
        {
            settingsPath = Path.Combine(testDirectory, "settings.txt");
            profilesPath = Path.Combine(testDirectory, "profiles.txt");
        }
        Text = "Calvino";
        using (Stream logoStream = typeof(MainForm).Assembly.GetManifestResourceStream("Calvino.Icon.ico")!)
        using (Icon source = new(logoStream, new Size(256, 256)))
            Icon = (Icon)source.Clone();
        Font = AppTypography.Create(10);
        BackColor = GradientTheme.Canvas;
        ForeColor = GradientTheme.Text;
        // Slight window translucency, except in test mode or high-contrast mode, where it stays
        // fully opaque.
        Opacity = testMode || SystemInformation.HighContrast ? 1 : .96;
        Rectangle area = Screen.PrimaryScreen!.WorkingArea;
        // The client size is clamped against the primary work area minus 80 px: width between 960
        // and 1200, height between 820 and 900. A 1920×1040 work area gives 1200×900; a 1000×850
        // area gives 960×820.
        ClientSize = new(Math.Min(1200, Math.Max(960, area.Width - 80)), Math.Min(900, Math.Max(820, area.Height - 80)));
        MinimumSize = new(920, 820);
        StartPosition = FormStartPosition.CenterScreen;

        // Outer rows: the auto-sized header, the navigation shell that takes the remaining height,
        // and then footer rows. A fifth fixed 88-px row for the banner is added further down.
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, Padding = new(0, 0, 20, 20), ColumnCount = 1, RowCount = 4 };
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.AutoSize));
        Controls.Add(layout);

        // Four header columns, the middle two with zero width. Row 0 holds the logo group in
        // column 0 and the button stack in column 3; row 1 holds the section title, spanning all
        // four columns.
        TableLayoutPanel headerLayout = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4, Margin = new(0, 0, 0, 6), Padding = new(0, 0, 0, 4) };
        headerLayout.RowStyles.Add(new(SizeType.AutoSize));
        headerLayout.RowStyles.Add(new(SizeType.AutoSize));
        headerLayout.ColumnStyles.Add(new(SizeType.Percent, 100));
        headerLayout.ColumnStyles.Add(new(SizeType.Absolute, 0));
        headerLayout.ColumnStyles.Add(new(SizeType.Absolute, 0));
        headerLayout.ColumnStyles.Add(new(SizeType.AutoSize));
        TableLayoutPanel headerGroup = new() { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
        headerGroup.ColumnStyles.Add(new(SizeType.Absolute, 110));
        headerGroup.ColumnStyles.Add(new(SizeType.Percent, 100));
        PictureBox lettermark = new() { Size = new(84, 84), SizeMode = PictureBoxSizeMode.Zoom, Anchor = AnchorStyles.Top | AnchorStyles.Left, Margin = new(0, 0, 26, 0), AccessibleName = "Calvino W" };
        using (Stream logo = typeof(MainForm).Assembly.GetManifestResourceStream("Calvino.Lettermark.png")!)
        using (Image source = Image.FromStream(logo)) lettermark.Image = new Bitmap(source);
        // The picture box does not release this copied bitmap on its own, so it is disposed
        // together with the control.
        lettermark.Disposed += (_, _) => lettermark.Image?.Dispose();
        headerGroup.Controls.Add(lettermark);
        PaletteButton tikTok = new() { Text = "TikTok", AutoSize = false, Width = 116, Height = 42, Font = new(Font.FontFamily, 11, FontStyle.Bold), Margin = new(20, 6, 0, 0), AccessibleName = "Открыть TikTok в браузере" };
        tikTok.Click += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo("https://www.tiktok.com/@sample-creator") { UseShellExecute = true }); }
            catch (Exception exception) { MessageBox.Show("Не удалось открыть ссылку: " + exception.Message, "Calvino", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        using (Stream logo = typeof(MainForm).Assembly.GetManifestResourceStream("Calvino.TikTok.png")!)
        using (Image source = Image.FromStream(logo)) tikTok.Image = new Bitmap(source);
        tikTok.Disposed += (_, _) => tikTok.Image?.Dispose();

        tikTok.Anchor = AnchorStyles.Left;
        tikTok.Size = new(140, 52);
        tikTok.Margin = new(98, 0, 0, 0);
        TableLayoutPanel tikTokBottom = new() { AutoSize = false, Dock = DockStyle.Fill, Width = 720, Height = 110, ColumnCount = 2, RowCount = 2, Margin = new(0, 32, 0, 0) };
        tikTokBottom.ColumnStyles.Add(new(SizeType.Absolute, 232));
        tikTokBottom.ColumnStyles.Add(new(SizeType.Percent, 100));
        tikTokBottom.RowStyles.Add(new(SizeType.Absolute, 110));
        tikTokBottom.RowStyles.Add(new(SizeType.Absolute, 0));
        DiscordSupportButton discord = new() { Text = "Открыть Discord", AutoSize = false, Size = new(268, 174), Font = Font, Margin = new(36, 0, 0, 0), AccessibleName = "Открыть Discord поддержки в браузере" };
        using (Stream logo = typeof(MainForm).Assembly.GetManifestResourceStream("Calvino.Discord.png")!)
        using (Image source = Image.FromStream(logo)) discord.Image = new Bitmap(source);
        discord.Disposed += (_, _) => discord.Image?.Dispose();
        // Opens the invite through the shell so the default browser handles it. Any failure, such
        // as no registered handler, becomes a warning box rather than an unhandled exception.
        discord.Click += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo("https://discord.gg/example-invite") { UseShellExecute = true }); }
            catch (Exception exception) { MessageBox.Show("Не удалось открыть ссылку: " + exception.Message, "Calvino", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        tikTok.Dispose();
        tikTokBottom.ColumnStyles[0].Width = 0;
        tikTokBottom.Controls.Add(discord, 0, 0);
        tikTokBottom.SetColumnSpan(discord, 2);
        headerGroup.Controls.Add(tikTokBottom);
        headerLayout.Controls.Add(headerGroup, 0, 0);
        // Each time the header resizes, this reapplies the logo margin and the banner's fixed
        // 110-px row. Suspend/Resume batches the changes into one layout pass, and the Discord
        // button is re-docked to fill the cell.
        headerLayout.SizeChanged += (_, _) =>
        {
            lettermark.Margin = new(8, 21, 18, 0);
            tikTokBottom.SuspendLayout();
            tikTokBottom.Height = 110;
            tikTokBottom.RowStyles[0].Height = 110;
            tikTokBottom.RowStyles[1].Height = 0;
            discord.Margin = Padding.Empty; discord.Dock = DockStyle.Fill;
            tikTokBottom.ResumeLayout(true);
        };
        settingsButton.Text = "⚙  Настройки";
        settingsButton.AutoSize = true;
        settingsButton.MinimumSize = new(116, 34);
        settingsButton.Height = 34;
        settingsButton.Anchor = AnchorStyles.Right;
        settingsButton.Margin = new(0, 0, 6, 0);
        // Hides the window and shows a two-second tray balloon. Nothing is turned off, so the
        // color effect and crosshair overlays keep running.
        PaletteButton hideButton = new() { Text = "Свернуть в трей", AutoSize = false, Width = 160, Height = 36, FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(205, 235, 250), BackColor = Color.FromArgb(34, 91, 119), Margin = new(0, 0, 6, 8), AccessibleName = "Свернуть приложение в системный трей" };
        hideButton.FlatAppearance.BorderSize = 0;
        hideButton.Click += (_, _) => { Hide(); tray.ShowBalloonTip(2000, "Calvino", "Приложение работает в области уведомлений.", ToolTipIcon.Info); };
        TableLayoutPanel headerControls = new() { AutoSize = true, ColumnCount = 1, RowCount = 3, Anchor = AnchorStyles.Top | AnchorStyles.Right, Margin = new(8, 8, 0, 0) };
        settingsButton.Anchor = AnchorStyles.Right;
        settingsButton.Margin = new(0, 0, 0, 10);
        headerControls.Controls.Add(settingsButton, 0, 0);
        headerControls.Controls.Add(hideButton, 0, 1);
        headerLayout.Controls.Add(headerControls, 3, 0);
        TableLayoutPanel topButtons = new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, Margin = new(18, 4, 0, 0) };
        topButtons.ColumnStyles.Add(new(SizeType.Percent, 100)); topButtons.RowCount = 1; topButtons.RowStyles.Add(new(SizeType.AutoSize));
        // ConfigureTopButton sets a text-plus-icon style; the lines that follow override it into
        // 74×74 icon-only squares. UpdateTopButtons later clears their text and sets the state
        // colors.
        ConfigureTopButton(topCrosshairButton, true); ConfigureTopButton(topColorButton, false);
        topCrosshairButton.Dock = DockStyle.None; topColorButton.Dock = DockStyle.None;
        topCrosshairButton.Size = new(74, 74); topColorButton.Size = new(74, 74);
        topCrosshairButton.Anchor = AnchorStyles.Right; topColorButton.Anchor = AnchorStyles.Right;
        topCrosshairButton.Margin = new(0, 0, 6, 0); topColorButton.Margin = new(0, 0, 6, 0);
        // Toggling the hidden checkboxes, rather than calling the handlers directly, runs the same
        // paths as any other toggle: CrosshairChanged for the overlay, and for `enabled` the
        // custom-profile relabel, Apply and save.
        topCrosshairButton.Click += (_, _) => crosshairEnabled.Checked = !crosshairEnabled.Checked;
        topColorButton.Click += (_, _) => enabled.Checked = !enabled.Checked;
        FlowLayoutPanel topButtonGroup = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty, Anchor = AnchorStyles.Right };
        topButtonGroup.Controls.Add(topCrosshairButton); topButtonGroup.Controls.Add(topColorButton);
        headerControls.Controls.Add(topButtonGroup, 0, 2);
        TableLayoutPanel sectionHeader = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Margin = new(0, 0, 12, 0) };
        sectionHeader.RowStyles.Add(new(SizeType.AutoSize));
        sectionHeader.RowStyles.Add(new(SizeType.AutoSize));
        Label sectionTitle = new() { Text = "Фильтры игры", AutoSize = true, Font = AppTypography.Create(24, true), ForeColor = GradientTheme.Text, Margin = Padding.Empty };
        Label sectionDescription = new() { Text = "Цвет и видимость поверх игры", AutoSize = true, Font = AppTypography.Create(10), ForeColor = GradientTheme.Muted, Margin = new(0, 2, 0, 0) };
        sectionHeader.Controls.Add(sectionTitle); sectionHeader.Controls.Add(sectionDescription);
        topButtons.Controls.Add(sectionHeader, 0, 0);
        headerLayout.Controls.Add(topButtons, 0, 1);
        headerLayout.SetColumnSpan(topButtons, 4);
        layout.Controls.Add(headerLayout);
        topButtonTips.SetToolTip(topCrosshairButton, "Включить или выключить прицел поверх экрана");
        topButtonTips.SetToolTip(topColorButton, "Включить или выключить цветокоррекцию: насыщенность, яркость, температуру и контраст");
        TabControl tabs = navigationTabs;
        { // navigation UI
            tabs.Dock = DockStyle.Fill;
            tabs.Alignment = TabAlignment.Left;
            tabs.Multiline = true;
            tabs.SizeMode = TabSizeMode.Fixed;
            tabs.ItemSize = new(44, 130);
            tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
            // Owner-draws each vertical tab as a rounded rectangle: accent-tinted fill when
            // selected, lighter fill under the mouse, form background otherwise. A selected tab
            // also gets a 3-px accent bar on its left edge.
            tabs.DrawItem += (_, e) =>
            {
                bool selected = tabs.SelectedIndex == e.Index;
                // Hover is worked out from the cursor position at paint time, so the hot state
                // only changes when the tab happens to be repainted.
                bool hot = e.Bounds.Contains(tabs.PointToClient(Cursor.Position));
                var bounds = Rectangle.Inflate(e.Bounds, -5, -4);
                using (GraphicsPath path = new())
                {
                    // Rounded rectangle made of four 90° arcs, going clockwise from the top-left.
                    // AddArc takes the bounding-box size, so r = 12 gives corners of radius 6.
                    int r = 12; path.AddArc(bounds.Left, bounds.Top, r, r, 180, 90); path.AddArc(bounds.Right-r, bounds.Top, r, r, 270, 90); path.AddArc(bounds.Right-r, bounds.Bottom-r, r, r, 0, 90); path.AddArc(bounds.Left, bounds.Bottom-r, r, r, 90, 90); path.CloseFigure();
                    using SolidBrush fill = new(selected ? Color.FromArgb(36,67,72) : hot ? Color.FromArgb(29,42,49) : BackColor);
                    e.Graphics.FillPath(fill, path);
                    if (selected) using (SolidBrush accent = new(GradientTheme.Accent)) e.Graphics.FillRectangle(accent, bounds.Left, bounds.Top + 10, 3, bounds.Height - 20);
                }
                TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, Font, e.Bounds, selected?GradientTheme.Text:GradientTheme.Muted, TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
                // When the tab has keyboard focus, an accent outline is drawn 3 px inside the
                // fill, with arc size 10 (corner radius 5).
                if ((e.State & DrawItemState.Focus) != 0)
                {
                    var focusBounds = Rectangle.Inflate(e.Bounds, -8, -7);
                    using GraphicsPath focusPath = new();
                    using Pen pen = new(GradientTheme.Accent);
                    int r = 10;
                    focusPath.AddArc(focusBounds.Left, focusBounds.Top, r, r, 180, 90);
                    focusPath.AddArc(focusBounds.Right - r, focusBounds.Top, r, r, 270, 90);
                    focusPath.AddArc(focusBounds.Right - r, focusBounds.Bottom - r, r, r, 0, 90);
                    focusPath.AddArc(focusBounds.Left, focusBounds.Bottom - r, r, r, 90, 90);
                    focusPath.CloseFigure();
                    e.Graphics.DrawPath(pen, focusPath);
                }
            };
        }

        // Fixed 178-px sidebar beside the tab control. The footer row later uses the same 178-px
        // first column so the config button lines up under the sidebar.
        TableLayoutPanel navShell = new() { Dock = DockStyle.Fill, ColumnCount = 2, Margin = new(2, 2, 0, 0) };
        navShell.ColumnStyles.Add(new(SizeType.Absolute, 178));
        navShell.ColumnStyles.Add(new(SizeType.Percent, 100));
        Panel sidebar = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(20, 28, 35), Margin = new(0, 0, 10, 0) };
        Button screenNav = new() { Text = "Экран", Dock = DockStyle.Top, Height = 48, FlatStyle = FlatStyle.Flat, Font = AppTypography.Create(12, true) };
        Button crosshairNav = new() { Text = "Прицел", Dock = DockStyle.Top, Height = 48, FlatStyle = FlatStyle.Flat, Font = AppTypography.Create(12, true) };
        configNavButton.Name = "ConfigNavigationButton";
        configNavButton.Text = "Конфиг";
        configNavButton.Dock = DockStyle.Fill;
        configNavButton.Height = 48;
        configNavButton.Font = AppTypography.Create(12, true);
        configNavButton.Margin = Padding.Empty;
        sidebar.Controls.Add(crosshairNav); sidebar.Controls.Add(screenNav); 
        discord.Dock = DockStyle.Fill;
        MinimumSize = new(MinimumSize.Width, 820);
        navShell.Controls.Add(sidebar, 0, 0); navShell.Controls.Add(tabs, 1, 0); layout.Controls.Add(navShell);
        // The sidebar buttons map to tab indices 0 (filters), 2 (crosshair) and 1 (profiles).
        // These rely on InitializeCrosshair adding its page after the profile page.
        screenNav.Click += (_, _) => tabs.SelectedIndex = 0;
        crosshairNav.Click += (_, _) => tabs.SelectedIndex = 2;
        configNavButton.Click += (_, _) => tabs.SelectedIndex = 1;
        // The settings dialog is modal to this form and disposed when ShowDialog returns.
        settingsButton.Click += (_, _) => { using Form settingsWindow = CreateSettingsWindow(); settingsWindow.ShowDialog(this); };
        screenNav.Text = "Фильтры"; crosshairNav.Text = "Прицелы";
        screenNav.Dock = DockStyle.None; crosshairNav.Dock = DockStyle.None; screenNav.Size = new(116,36); crosshairNav.Size = new(116,36);
        FlowLayoutPanel navButtons = new() { AutoSize = false, Height = 126, Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new(6,2,6,2), Margin = Padding.Empty };
        screenNav.Size = new(154,54); crosshairNav.Size = new(154,54); navButtons.Controls.Add(screenNav); navButtons.Controls.Add(crosshairNav);
        PotatoNavigationButton potatoNav = new(CreatePotatoSticker()) { Size = new(154, 64), Font = AppTypography.Create(10, true) };
        // The potato page is tab 3, the last page added, by InitializePotatoGraphics.
        potatoNav.Click += (_, _) => tabs.SelectedIndex = 3;
        navButtons.Height = 198; navButtons.Controls.Add(potatoNav);
        sidebar.Controls.Add(navButtons);
        sidebar.BackColor = Color.FromArgb(20, 28, 35);
        Label profileHeading = new() { Text = "ПРОФИЛИ", Dock = DockStyle.Top, Height = 46, Padding = new(12,14,0,0), ForeColor = GradientTheme.Text, Font = AppTypography.Create(11, true) };
        FlowLayoutPanel localProfiles = new() { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new(8) };
        sidebarProfiles = localProfiles;
        // First set of sidebar profile buttons, for the built-ins only. PopulateProfiles at the
        // end of the constructor disposes them and rebuilds the list from all profiles through
        // RefreshSidebarProfiles.
        foreach (string name in builtInNames)
        {
            var button = new Button { Text = name, Width = 154, Height = 50, Font = AppTypography.Create(12, true), TextAlign = ContentAlignment.MiddleLeft, Padding = new(16,0,8,0), Margin = new(0,0,0,8) };
            // Selects the profile by name, applies it, and switches to the filter page so the user
            // sees the sliders change.
            button.Click += (_, _) => { PopulateProfiles(name); ApplySelectedProfile(); tabs.SelectedIndex = 0; };
            localProfiles.Controls.Add(button);
        }
        sidebar.Controls.Add(localProfiles); sidebar.Controls.Add(profileHeading);
        // Docked controls are laid out from the highest child index down, so navButtons (index 2)
        // goes at the very top, then the heading (1), then the profile list (0) underneath.
        sidebar.Controls.SetChildIndex(localProfiles, 0); sidebar.Controls.SetChildIndex(profileHeading, 1); sidebar.Controls.SetChildIndex(navButtons, 2);
        // Keeps the header text and sidebar highlights in step with the selected tab. The
        // crosshair page (index 2) gets its own title, and the potato branch at the end overrides
        // the title for index 3.
        Action updateNavigation = () =>
        {
            sectionTitle.Text = tabs.SelectedIndex == 2 ? "Библиотека прицелов" : "Фильтры игры";
            sectionDescription.Text = tabs.SelectedIndex == 2
                ? "Подбери и создай прицел на свой вкус"
                : "Цвет и видимость поверх игры. Изменения применяются сразу";
            AnimateNavigationSelection(screenNav, configNavButton, crosshairNav,
                tabs.SelectedIndex, sidebar.BackColor);
            // The potato button is not part of the animated set, so its highlight changes
            // instantly.
            potatoNav.BackColor = tabs.SelectedIndex == 3 ? Color.FromArgb(37, 76, 78) : sidebar.BackColor;
            if (tabs.SelectedIndex == 3)
            {
                sectionTitle.Text = "POTATO GRAPHICS"; sectionDescription.Text = "ROB RUN";
            }
        };
        tabs.SelectedIndexChanged += (_, _) => updateNavigation();
        // Tab 0: the active-profile label, then the slider blocks, then the action row.
        TabPage screen = new("Экран") { BackColor = BackColor, Padding = new(2), AutoScroll = true };
        TableLayoutPanel content = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new(8) };
        screen.Controls.Add(content); tabs.TabPages.Add(screen);
        activeProfile.AutoSize = true; activeProfile.MaximumSize = new(760, 0); activeProfile.Font = AppTypography.Create(15, true);
        content.Controls.Add(activeProfile);
        // Slider ranges and defaults: brightness 10–150 (100), saturation 0–400 (100), temperature
        // 2000–10000 K (6500), contrast 60–200 (100). SetValues, LoadSettings and LoadProfiles all
        // clamp to these ranges.
        AddSlider(content, brightness, "Яркость", 10, 150, 100, "%");
        AddSlider(content, saturation, "Насыщенность", 0, 400, 100, "%");
        AddSlider(content, temperature, "Цветовая температура", 2000, 10000, 6500, " K");
        AddSlider(content, contrast, "Контраст", 60, 200, 100, "%");
        // At this point the children are the label (0), brightness (1), saturation (2),
        // temperature (3) and contrast (4). Moving index 4 to 2 places the contrast block right
        // under brightness, inside the "image" group whose header reset also resets contrast.
        content.Controls.SetChildIndex(content.Controls[4], 2);
        enabled.Text = "Цветокоррекция включена"; enabled.AutoSize = true; enabled.Checked = true; content.Controls.Add(enabled);
        enabled.Visible = false;
        FlowLayoutPanel filterActions = new() { AutoSize = true, Dock = DockStyle.Top, Margin = new(0,12,0,0) };
        Button reset = new() { Text = "Сбросить настройки", AutoSize = true, Height = 34 };
        // Resets to neutral values with the effect on (contrast takes its default of 100), then
        // marks the state as custom settings.
        reset.Click += (_, _) => { SetValues(100, 100, 6500, true); appliedProfile = "Пользовательские настройки"; UpdateAppliedProfile(); };
        filterActions.Controls.Add(reset);
        Button saveSettings = new() { Text = "Сохранить конфиг", AutoSize = true, Height = 34 };
        saveSettings.Click += (_, _) => CreateProfile();
        filterActions.Controls.Add(saveSettings);
        content.Controls.Add(filterActions);
        Button manage = new() { Text = "Конфиг", AutoSize = true, Height = 34, Margin = new(0,12,0,0) };
        content.Controls.Add(manage); manage.Visible = false;
        TabPage normalProfiles = new("Конфиг") { BackColor = BackColor, Padding = new(14), AutoScroll = true };
        TableLayoutPanel profileLayout = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Font = AppTypography.Create(10) };
        normalProfiles.Controls.Add(profileLayout); tabs.TabPages.Add(normalProfiles);
        // A left click on the first tab's rectangle puts the profile page back at index 1 if it
        // has been removed. It is hooked to both MouseDown and MouseClick, and the Contains check
        // stops it from being inserted twice.
        MouseEventHandler showProfiles = (_, e) =>
        {
            if (e.Button != MouseButtons.Left || !tabs.GetTabRect(0).Contains(e.Location)) return;
            if (!tabs.TabPages.Contains(normalProfiles)) tabs.TabPages.Insert(1, normalProfiles);
        };
        tabs.MouseDown += showProfiles; tabs.MouseClick += showProfiles;
        manage.Click += (_, _) => tabs.SelectedTab = normalProfiles;
        profileLayout.Controls.Add(new Label { Text = "Профили цветокоррекции", AutoSize = true, Font = AppTypography.Create(14, true), ForeColor = GradientTheme.Text, Margin = new(3,0,3,8) });
        profiles.Dock = DockStyle.Top; profiles.Height = 48; profileLayout.Controls.Add(profiles);
        FlowLayoutPanel actions = new() { AutoSize = true, Dock = DockStyle.Top };
        Button apply = new() { Text = "Применить выбранный профиль", AutoSize = true, Height = 34 }; apply.Click += (_, _) => ApplySelectedProfile();
        Button create = new() { Text = "Создать профиль из текущих настроек", AutoSize = true, Height = 34 }; create.Click += (_, _) => CreateProfile();
        Button save = new() { Text = "Сохранить настройки в профиль", AutoSize = true, Height = 34 }; save.Click += (_, _) => SaveSelectedProfile();
        Button rename = new() { Text = "Переименовать профиль", AutoSize = true, Height = 34 }; rename.Click += (_, _) => RenameSelectedProfile();
        Button delete = new() { Text = "Удалить профиль", AutoSize = true, Height = 34 }; delete.Click += (_, _) => DeleteSelectedProfile();
        foreach (Button b in new[] { apply, create, save, rename, delete })
        {
            b.Padding = new(12, 6, 12, 6);
            b.Margin = new(3, 5, 8, 5);
        }
        actions.Controls.Add(apply); actions.Controls.Add(create); profileLayout.Controls.Add(actions);
        FlowLayoutPanel secondActions = new() { AutoSize = true, Dock = DockStyle.Top };
        secondActions.Controls.Add(save); secondActions.Controls.Add(rename); secondActions.Controls.Add(delete); profileLayout.Controls.Add(secondActions);
        profileLayout.Controls.Add(new Label { Text = "Изменения сохраняются в профиль только по кнопке сохранения.", AutoSize = true, MaximumSize = new(680,0), Font = AppTypography.Create(10), ForeColor = GradientTheme.Muted, Margin = new(0,8,0,0) });
        // The crosshair page must be added before the potato page so that their tab indices come
        // out as 2 and 3.
        InitializeCrosshair(tabs, content, testDirectory);
        InitializePotatoGraphics(tabs);
        // Animation is turned on only outside test mode, so tests read final button colors
        // immediately instead of mid-fade.
        navigationAnimationEnabled = !testMode;
        // Stops and disposes any running highlight fade so its Tick cannot touch disposed buttons
        // after the form closes.
        FormClosed += (_, _) => { if (navigationTransitionTimer is not null) { navigationTransitionTimer.Stop(); navigationTransitionTimer.Dispose(); navigationTransitionTimer = null!; } };
        // ApplyDarkTheme recursively overwrites the colors of every descendant. The lines that
        // follow re-apply surface and accent colors that must differ from the generic theme.
        ApplyDarkTheme(this);
        layout.BackColor = BackColor; headerLayout.BackColor = headerGroup.BackColor = topButtons.BackColor;
        headerGroup.Margin = Padding.Empty;
        screen.BackColor = content.BackColor = layout.BackColor;
        sidebar.BackColor = navButtons.BackColor = sidebarProfiles.BackColor = Color.FromArgb(20, 28, 35); profileHeading.BackColor = Color.FromArgb(20, 28, 35);
        // Post-theme fix-up for each slider. `item` is the four-column row (label at 0, value at
        // 3) and `block` is the outer panel. Only blocks with a header have more than one child,
        // and for them the header's title label gets the accent color.
        foreach (BlueSlider slider in new[] { brightness, contrast, saturation, temperature })
        {
            TableLayoutPanel item = (TableLayoutPanel)slider.Parent!; TableLayoutPanel block = (TableLayoutPanel)item.Parent!;
            Color surface = GradientTheme.Surface; item.Controls[0].BackColor = slider.BackColor = item.BackColor = block.BackColor = surface; item.Controls[3].BackColor = surface;
            item.Controls[0].ForeColor = item.Controls[3].ForeColor = Color.FromArgb(237, 245, 252);
            if (block.Controls.Count > 1) { Control header = block.Controls[0]; header.BackColor = header.Controls[0].BackColor = surface; header.Controls[0].ForeColor = GradientTheme.Accent; }
        }
        filterActions.BackColor = Color.FromArgb(18, 25, 34); filterActions.Padding = new(10, 5, 10, 5);
        activeProfile.ForeColor = GradientTheme.Text;
        saveSettings.BackColor = Color.FromArgb(26,112,119); saveSettings.FlatAppearance.BorderColor = GradientTheme.Accent;
        // Re-applies the crosshair editor's input colors, which ApplyDarkTheme has just replaced.
        UpdateCrosshairEditorAppearance();
        updateNavigation();
        // Footer: the profile-page button sits in the 178-px left column under the sidebar, and
        // the status text fills the rest, capped at 480 px wide.
        TableLayoutPanel footerRow = new() { Dock = DockStyle.Top, Height = 56, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty };
        footerRow.ColumnStyles.Add(new(SizeType.Absolute, 178));
        footerRow.ColumnStyles.Add(new(SizeType.Percent, 100));
        footerRow.RowStyles.Add(new(SizeType.Percent, 100));
        configNavButton.Dock = DockStyle.Fill;
        configNavButton.Margin = Padding.Empty;
        status.AutoSize = false;
        status.Dock = DockStyle.Fill;
        status.MaximumSize = new(480, 0);
        status.TextAlign = ContentAlignment.MiddleLeft;
        footerRow.Controls.Add(configNavButton, 0, 0);
        footerRow.Controls.Add(status, 1, 0);
        layout.Controls.Add(footerRow);
        layout.RowCount = 5;
        layout.RowStyles.Add(new(SizeType.Absolute, 88));
        SubscriptionBanner banner = new() { Name = "SubscriptionBanner", Dock = DockStyle.Fill, Margin = new(12, 6, 0, 0), Height = 80 };
        layout.Controls.Add(banner, 0, 4);
        // The status line is hidden on the crosshair tab and shown on all the others.
        Action updateFooterVisibility = () =>
        {
            bool visible = navigationTabs.SelectedIndex != 2;
            status.Visible = visible;
        };
        navigationTabs.SelectedIndexChanged += (_, _) => updateFooterVisibility();
        updateFooterVisibility();
        // LoadSettings runs while `ready` is still false, so its slider assignments do not trigger
        // Apply or saves. PopulateProfiles then selects the profile named in the loaded
        // `appliedProfile`, or the first built-in if none matches.
        LoadSettings(); LoadProfiles(); PopulateProfiles();
        // The startup box is checked if either of the two recognised Run value names exists under
        // the current user's key.
        using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey))
            startup.Checked = key is not null && (key.GetValue("Calvino") is not null || key.GetValue("ObleTix") is not null);
        // Only real runs bind the registry writer, so test forms never touch the Run key.
        if (testDirectory is null) startup.CheckedChanged += SetStartup;
        // A manual toggle of the effect relabels the state as custom settings, reapplies the
        // matrix and, once construction is done, saves immediately without waiting for the
        // debounce.
        enabled.CheckedChanged += (_, _) => { appliedProfile = "Пользовательские настройки"; UpdateAppliedProfile(); Apply(); if (ready) SaveSettings(); };
        // One-shot: the timer is stopped before saving so it only fires again when the next change
        // restarts it.
        saveTimer.Tick += (_, _) => { saveTimer.Stop(); SaveSettings(); };
        tray.Icon = Icon; tray.Text = "Calvino";
        ContextMenuStrip menu = new();
        // "Open" restores and activates the window even if it was hidden or minimised. "Exit" sets
        // `exitRequested` so OnFormClosing lets the close go through instead of hiding to the
        // tray.
        menu.Items.Add("Открыть", null, (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); });
        menu.Items.Add("Включить / выключить", null, (_, _) => enabled.Checked = !enabled.Checked);
        menu.Items.Add("Выход", null, (_, _) => { exitRequested = true; Close(); });
        tray.ContextMenuStrip = menu;
        // The licence check runs only outside tests. It inserts its menu item at index 1, between
        // open and toggle.
        if (!testMode) InitializeSubscription();
        tray.DoubleClick += (_, _) => { Show(); Activate(); };
        tray.Visible = testDirectory is null;

        // Native color-effect setup is skipped in test mode. With `initialized` false, Apply
        // always reports failure, which the tests rely on to reach the "unavailable" button state.
        initialized = testDirectory is null && Native.MagInitialize();
        if (!initialized) nativeError = Marshal.GetLastWin32Error();
        // Fallback neutral matrix built from default values. If the system read below succeeds, it
        // is replaced by the matrix that was actually in effect.
        original = Colors.Create(100, 100, 6500, 100);
        if (initialized)
        {
            // Reads the current full-screen effect and writes it straight back as a probe. If
            // either call fails, the error is recorded, native state is torn down, and
            // `initialized` stays false for the rest of the session.
            if (!Native.MagGetFullscreenColorEffect(ref original)
                || !Native.MagSetFullscreenColorEffect(ref original))
            {
                nativeError = Marshal.GetLastWin32Error();
                Native.MagUninitialize();
                initialized = false;
            }
        }
        // Only now is `ready` set, so this Apply is the first to push the loaded values to the
        // screen.
        ready = true;
        Apply();
        // A static system event. OnFormClosed unsubscribes it, because otherwise the static event
        // would keep this form referenced after it closes.
        SystemEvents.DisplaySettingsChanged += DisplayChanged;
        // When started hidden, the form is shown once (creating its handle) and then hidden as
        // soon as it appears.
        Shown += (_, _) => { if (hidden) Hide(); };
        GradientTheme.Attach(this);
        UpdateAppliedProfile();
    }

    /// <summary>
    /// Highlights the sidebar button that matches the selected tab (0, 1 or 2) and returns the
    /// other two to `idle`. Outside test mode the colors fade over 150 ms instead of changing at
    /// once.
    /// </summary>
    private void AnimateNavigationSelection(Button screen, Button config, Button crosshair,
        int selected, Color idle)
    {
        Button[] buttons = [screen, config, crosshair];
        Color[] target = [selected == 0 ? Color.FromArgb(37,76,78) : idle,
            selected == 1 ? Color.FromArgb(37,76,78) : idle,
            selected == 2 ? Color.FromArgb(37,76,78) : idle];
        // With animation off or the buttons already disposed, the target colors are set
        // immediately and no timer is created.
        if (!navigationAnimationEnabled || buttons[0].IsDisposed)
        {
            for (int i = 0; i < buttons.Length; i++) buttons[i].BackColor = target[i];
            return;
        }
        // A new selection cancels any fade still running. The next fade starts from whatever
        // colors the buttons show right now, so rapid tab changes blend smoothly from mid-fade.
        if (navigationTransitionTimer is not null)
        {
            navigationTransitionTimer.Stop(); navigationTransitionTimer.Dispose();
        }
        Color[] start = new Color[buttons.Length];
        for (int i = 0; i < buttons.Length; i++) start[i] = buttons[i].BackColor;
        System.Windows.Forms.Timer timer = new() { Interval = 16 };
        navigationTransitionTimer = timer;
        DateTime started = DateTime.UtcNow;
        timer.Tick += (_, _) =>
        {
            // Progress is measured from wall-clock time rather than tick count, so slow ticks do
            // not stretch the 150-ms fade. The smoothstep curve eases both ends: at 30 ms, linear
            // 0.2 gives 0.04 × 2.6 = 0.104.
            double linear = Math.Min(1, (DateTime.UtcNow - started).TotalMilliseconds / 150);
            double value = linear * linear * (3 - 2 * linear);
            // Each RGB channel is interpolated separately and truncated toward zero. For a start
            // value of 20 and a target of 37 at value 0.5, the channel becomes (int)28.5 = 28. The
            // three-argument FromArgb produces an opaque color.
            for (int i = 0; i < buttons.Length; i++)
                buttons[i].BackColor = Color.FromArgb(
                    (int)(start[i].R + (target[i].R - start[i].R) * value),
                    (int)(start[i].G + (target[i].G - start[i].G) * value),
                    (int)(start[i].B + (target[i].B - start[i].B) * value));
            // On completion the timer disposes itself. The field is cleared only if it still
            // points to this timer, so a newer fade's timer is never dropped.
            if (linear >= 1) { timer.Stop(); timer.Dispose(); if (ReferenceEquals(navigationTransitionTimer, timer)) navigationTransitionTimer = null!; }
        };
        timer.Start();
    }
    /// <summary>
    /// Recursively themes every descendant of `parent`. Plain buttons are flattened and rounded,
    /// while custom-painted button classes keep their own shape. Text inputs get a darker field;
    /// NumericUpDown text is centred, and the inner boxes of spin controls are not rounded.
    /// </summary>
    private static void ApplyDarkTheme(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            c.BackColor = GradientTheme.Canvas;
            c.ForeColor = GradientTheme.Text;
            if (c is Button button)
            {
                button.FlatStyle = FlatStyle.Flat;
                button.UseVisualStyleBackColor = false;
                button.FlatAppearance.BorderColor = Color.FromArgb(58,82,88);
                button.FlatAppearance.BorderSize = 0;
                button.FlatAppearance.MouseOverBackColor = Color.FromArgb(38,61,65);
                button.FlatAppearance.MouseDownBackColor = Color.FromArgb(35,112,111);
                button.BackColor = GradientTheme.Surface;
                if (button is not StatusIconButton and not PaletteButton
                    and not DiscordSupportButton and not PresetTile and not ConfigSidebarButton)
                    SoftStyle.Round(button);
            }
            else if (c is TextBox or NumericUpDown or ComboBox)
            {
                c.BackColor = Color.FromArgb(28, 39, 47);
                if (c is NumericUpDown control) control.TextAlign = HorizontalAlignment.Center;
                else if (c.Parent is not NumericUpDown and not BlueNumber)
                    SoftStyle.Round(c);
            }
            ApplyDarkTheme(c);
        }
    }

    /// <summary>
    /// Gives a header button a flat bordered style and a generated icon. The icon is drawn at 40×40
    /// with antialiasing, then scaled into a 28×28 copy, and the larger source bitmap is disposed.
    /// </summary>
    private void ConfigureTopButton(Button button, bool crosshair)
    {
        button.Dock = DockStyle.Fill;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = Color.FromArgb(64, 111, 112);
        button.Font = new(Font.FontFamily, 10, FontStyle.Bold);
        button.TextAlign = ContentAlignment.MiddleLeft;
        button.ImageAlign = ContentAlignment.MiddleLeft;
        button.TextImageRelation = TextImageRelation.ImageBeforeText;
        button.Padding = new(12,6,8,6);
        button.UseVisualStyleBackColor = false;
        Bitmap icon = new(40,40);
        using (Graphics graphics = Graphics.FromImage(icon))
        using (Pen pen = new(GradientTheme.Accent, 2.5F))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            if (crosshair)
            {
                // Crosshair icon: a ring of diameter 22 centred at (20,20), with four ticks from
                // the edges toward the ring. The other branch draws a monitor outline with a
                // stand.
                graphics.DrawEllipse(pen, 9,9,22,22); graphics.DrawLine(pen,20,2,20,13); graphics.DrawLine(pen,20,27,20,38);
                graphics.DrawLine(pen,2,20,13,20); graphics.DrawLine(pen,27,20,38,20);
            }
            else
            {
                graphics.DrawRectangle(pen, 3,6,34,24); graphics.DrawLine(pen,20,30,20,36); graphics.DrawLine(pen,11,36,29,36);
            }
        }
        button.Image = new Bitmap(icon, new(28,28));
        icon.Dispose();
    }

    /// <summary>
    /// Refreshes both header buttons from live state. The crosshair counts as active only if it is
    /// switched on and the controller currently shows at least one overlay. The color button has
    /// three states: off, on with the last Apply succeeding, or on but rejected by Windows.
    /// </summary>
    private void UpdateTopButtons()
    {
        bool crosshairActive = crosshairEnabled.Checked && crosshairController.Count > 0;
        topCrosshairButton.Text = string.Empty; topCrosshairButton.Active = crosshairActive;
        topCrosshairButton.AccessibleName = "Прицел";
        // "On but not visible" covers the case where the crosshair is enabled but no overlay
        // exists, for example when none of the chosen monitors is connected.
        topCrosshairButton.AccessibleDescription = crosshairActive ? "Включён" : crosshairEnabled.Checked ? "Включён, но не виден" : "Выключен";
        topButtonTips.SetToolTip(topCrosshairButton, "Прицел: " + topCrosshairButton.AccessibleDescription);
        topCrosshairButton.Invalidate();
        topCrosshairButton.BackColor = crosshairActive ? Color.FromArgb(32,87,83) : Color.FromArgb(29,39,47);
        topColorButton.Text = string.Empty; topColorButton.Active = enabled.Checked && lastApplySucceeded;
        topColorButton.AccessibleName = "Насыщенность";
        topColorButton.AccessibleDescription = !enabled.Checked ? "Выключена" : lastApplySucceeded ? "Включена" : "Недоступна";
        topButtonTips.SetToolTip(topColorButton, "Цветокоррекция: " + topColorButton.AccessibleDescription);
        topColorButton.Invalidate();
        topColorButton.BackColor = !enabled.Checked ? Color.FromArgb(29,39,47) : lastApplySucceeded ? Color.FromArgb(32,87,83) : Color.FromArgb(85,49,46);
    }

    /// <summary>
    /// Drives a form in `directory`. It checks that slider changes recolor the sidebar without
    /// rebuilding it, that value labels are not clipped, and that the slider paints blue. It also
    /// tests the header toggles, closing to the tray and restoring, the "unavailable" state when
    /// native setup was skipped, button placement, the settings window, and a final real exit that
    /// disposes the overlays.
    /// </summary>
    internal static void TestTopButtons(string directory)
    {
        using MainForm form = new(false, directory);
        form.Show();
        Application.DoEvents();
        if (form.sidebarProfiles.Controls.Count != form.profiles.Items.Count)
            throw new Exception("sidebar must contain built-in and user profiles");
        Control cachedProfile = form.sidebarProfiles.Controls[0];
        int restore = form.brightness.Value;
        // Forty consecutive value changes must only recolor the existing sidebar buttons through
        // UpdateAppliedProfile; the test confirms the cached first button was neither disposed nor
        // replaced.
        for (int i = 0; i < 40; i++) form.brightness.Value = 60 + i;
        Application.DoEvents();
        if (cachedProfile.IsDisposed || !ReferenceEquals(cachedProfile, form.sidebarProfiles.Controls[0]) || !cachedProfile.Visible)
            throw new Exception("slider updates rebuilt or hid sidebar");
        Control screenContent = form.navigationTabs.TabPages[0].Controls[0];
        foreach (Control row in screenContent.Controls)
        {
            if (row is not TableLayoutPanel group) continue;
            foreach (Control item in group.Controls)
            {
                if (item is TableLayoutPanel sliderRow && sliderRow.ColumnCount == 4)
                {
                    Control value = sliderRow.Controls[3];
                    if (value.Height < 38 || value.Bottom > sliderRow.ClientSize.Height || value.Region is not null)
                        throw new Exception("filter value clipped");
                }
            }
        }
        form.brightness.Value = restore;
        using (Bitmap rendered = new(form.brightness.Width, form.brightness.Height))
        {
            form.brightness.DrawToBitmap(rendered, new(Point.Empty, rendered.Size));
            bool found = false;
            for (int x = 0; x < rendered.Width; x++)
            {
                Color color = rendered.GetPixel(x, rendered.Height / 2);
                if (color.B > 200 && color.G > 130 && color.R < 110) found = true;
            }
            if (!found) throw new Exception("blue slider render");
        }

        form.crosshairEnabled.Checked = false;
        form.topCrosshairButton.PerformClick();
        if (!form.crosshairEnabled.Checked || form.crosshairController.Count == 0 || !form.topCrosshairButton.Active)
            throw new Exception("top crosshair button on");
        // Form.Close reports CloseReason.UserClosing, so with `closeToTray` set and no exit
        // request, OnFormClosing cancels the close and hides the form with both effects still
        // active.
        form.closeToTray = true;
        bool colorEnabled = form.enabled.Checked;
        form.Close();
        Application.DoEvents();
        if (form.IsDisposed || form.Visible || !form.crosshairEnabled.Checked || form.crosshairController.Count == 0 || form.enabled.Checked != colorEnabled)
            throw new Exception("close to tray preserves effects");
        form.Show();
        Application.DoEvents();
        if (!form.Visible) throw new Exception("restore hidden window");
        form.closeToTray = false;
        form.topCrosshairButton.PerformClick();
        if (form.crosshairEnabled.Checked || form.crosshairController.Count != 0 || form.topCrosshairButton.Active)
            throw new Exception("top crosshair button off");
        form.enabled.Checked = false;
        // In test mode native setup never ran, so turning the effect on leaves Apply failing, and
        // the button must report "unavailable" and stay inactive.
        form.topColorButton.PerformClick();
        if (!form.enabled.Checked || form.topColorButton.AccessibleDescription != "Недоступна" || form.topColorButton.Active)
            throw new Exception("top color button unavailable state");
        form.topColorButton.PerformClick();
        if (form.enabled.Checked || form.topColorButton.Active) throw new Exception("top color button off");
        if (form.topColorButton.Image is null || form.topCrosshairButton.Image is null || form.topColorButton.Height != 74
            || form.topCrosshairButton.Height != 74 || form.topColorButton.Text.Length != 0 || form.topCrosshairButton.Text.Length != 0)
            throw new Exception("icon-only top buttons");
        if (form.topColorButton.PointToScreen(Point.Empty).Y < form.settingsButton.PointToScreen(new(0, form.settingsButton.Height)).Y)
            throw new Exception("effect buttons must be below settings");
        using (Form settingsWindow = form.CreateSettingsWindow())
        {
            settingsWindow.Show(form); Application.DoEvents();
            if (settingsWindow.Controls.Find("CrosshairMonitor", true).Length != 1) throw new Exception("top settings window");
            settingsWindow.Close();
        }
        if (form.configNavButton.Parent is not TableLayoutPanel nav
            || nav.GetCellPosition(form.configNavButton).Column != 0
            || form.configNavButton.Height < 48
            || form.configNavButton.Bounds.IntersectsWith(form.status.Bounds))
            throw new Exception("config button at footer left without status overlap");
        using (Bitmap top = new(form.Width, form.Height))
        {
            form.DrawToBitmap(top, new(Point.Empty, top.Size));
            top.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-top-buttons.png"));
        }
        form.Size = new(1200, 960); Application.DoEvents();
        if (form.topColorButton.Width < 50 || form.topCrosshairButton.Bounds.IntersectsWith(form.topColorButton.Bounds))
            throw new Exception("top buttons narrow layout");
        using (Bitmap top = new(form.Width, form.Height))
        {
            form.DrawToBitmap(top, new(Point.Empty, top.Size));
            top.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-top-buttons-small.png"));
        }

        // With `exitRequested` set, the tray diversion is skipped: the form really closes, is
        // disposed by the framework, and OnFormClosed disposes every overlay.
        form.closeToTray = true; form.exitRequested = true; form.Close();
        if (!form.IsDisposed || form.crosshairController.Count != 0) throw new Exception("explicit exit cleanup");
    }

    /// <summary>
    /// Builds one slider block: an optional header (brightness and saturation only), then a
    /// four-column row with a 170-px label, the slider, a 44-px reset button and a 100-px value
    /// label. Rows for saturation and temperature are 62 px tall and the others 56 px.
    /// </summary>
    private void AddSlider(TableLayoutPanel parent, BlueSlider slider, string name, int min, int max, int value, string unit)
    {
        TableLayoutPanel item = new() { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 1, Padding = new(14, 3, 14, 3), Margin = new(0, 0, 0, 5), BackColor = GradientTheme.Surface };
        const int sliderRowHeight = 62;
        const int singleRowHeight = 56;
        bool hasHeader = slider == brightness || slider == saturation;
        if (hasHeader)
        {
            item.Margin = new(0,4,0,1);
            TableLayoutPanel header = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = new(0,0,0,1) };
            header.ColumnStyles.Add(new(SizeType.Percent, 100)); header.ColumnStyles.Add(new(SizeType.AutoSize));
            header.Controls.Add(new Label { Text = slider == brightness ? "Изображение" : "Палитра", Font = AppTypography.Create(14, true), ForeColor = GradientTheme.Accent, AutoSize = true, Margin = new(0,2,0,3) });
            Button block = new() { Text = "Сбросить блок", AutoSize = true, Font = AppTypography.Create(11), FlatStyle = FlatStyle.Flat };
            // The block reset covers a pair of sliders: the image block resets brightness and
            // contrast (contrast is moved under it later), the palette block resets saturation and
            // temperature. Each assignment fires its own ValueChanged, so Apply runs once per
            // slider.
            block.Click += (_, _) => { if (slider == brightness) { brightness.Value = 100; contrast.Value = 100; } else { saturation.Value = 100; temperature.Value = 6500; } };
            header.Controls.Add(block); item.Controls.Add(header);
        }
        item.RowCount = hasHeader ? 2 : 1;
        if (hasHeader) item.RowStyles.Add(new(SizeType.AutoSize));
        int rowHeight = slider == saturation || slider == temperature ? sliderRowHeight : singleRowHeight;
        item.RowStyles.Add(new(SizeType.Absolute, rowHeight));
        TableLayoutPanel row = new() { Dock = DockStyle.Top, AutoSize = false, Height = rowHeight, MinimumSize = new(0, rowHeight), ColumnCount = 4, RowCount = 1, Margin = Padding.Empty, BackColor = GradientTheme.Surface };
        row.RowStyles.Add(new(SizeType.Absolute, rowHeight));
        row.ColumnStyles.Add(new(SizeType.Absolute, 170)); row.ColumnStyles.Add(new(SizeType.Percent, 100));
        row.ColumnStyles.Add(new(SizeType.Absolute, 44)); row.ColumnStyles.Add(new(SizeType.Absolute, 100));
        Label label = new() { Text = name, Font = AppTypography.Create(12, true), ForeColor = GradientTheme.Text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        Label number = new() { Text = value + unit, Font = AppTypography.Create(15, true), ForeColor = GradientTheme.Text, AutoSize = false, MinimumSize = new(0, 38), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Margin = new(4), Padding = new(0,0,0,2), BorderStyle = BorderStyle.None };
        Button reset = new() { Text = "↺", Dock = DockStyle.Fill, Margin = new(3), AccessibleName = "Сбросить: " + name };
        // `value` is the default passed in, captured by the lambda, so each row's reset returns
        // its slider to its own default (6500 for temperature, 100 for the others).
        reset.Click += (_, _) => slider.Value = value;
        topButtonTips.SetToolTip(reset, "Сбросить: " + name);
        // Value is set before ValueChanged is subscribed, so setting up the slider does not
        // trigger Apply.
        slider.Minimum = min; slider.Maximum = max; slider.Value = value; slider.AutoSize = false; slider.TickStyle = TickStyle.None;
        slider.Dock = DockStyle.Fill;
        slider.Height = 34;
        // Temperature moves in 100 K steps (500 K for a large step); the percentage sliders move
        // by 1 (10).
        slider.SmallChange = unit == " K" ? 100 : 1; slider.LargeChange = unit == " K" ? 500 : 10;
        slider.ValueChanged += (_, _) =>
        {
            number.Text = slider.Value + unit;
            // During construction and inside SetValues `ready` is false, so loading values
            // programmatically keeps the current profile name; only user moves relabel the state
            // as custom settings.
            if (ready)
            {
                appliedProfile = "Пользовательские настройки";
                UpdateAppliedProfile();
            }
            Apply();
        };
        row.Controls.Add(label); row.Controls.Add(slider); row.Controls.Add(reset); row.Controls.Add(number); item.Controls.Add(row); parent.Controls.Add(item);
    }

    /// <summary>
    /// Depth-first, pre-order search for the first button with exactly this text anywhere under
    /// `root`. Returns null if none matches.
    /// </summary>
    private static Button? FindButton(Control root, string text)
    {
        foreach (Control child in root.Controls)
        {
            if (child is Button button && button.Text == text) return button;
            Button? nested = FindButton(child, text);
            if (nested is not null) return nested;
        }

        return null;
    }

    /// <summary>
    /// Sets all four sliders and the effect switch in one batch. Each value is clamped to its
    /// slider range (saturation 900 becomes 400). `ready` is held false so the per-slider handlers
    /// neither Apply nor relabel, and a single Apply runs at the end.
    /// </summary>
    private void SetValues(int b, int s, int t, bool on, int c = 100)
    {
        ready = false; brightness.Value = Math.Max(brightness.Minimum, Math.Min(brightness.Maximum, b));
        saturation.Value = Math.Max(saturation.Minimum, Math.Min(saturation.Maximum, s));
        temperature.Value = Math.Max(temperature.Minimum, Math.Min(temperature.Maximum, t));
        contrast.Value = Math.Max(contrast.Minimum, Math.Min(contrast.Maximum, c));
        // Changing `enabled` here still runs its handler, which resets `appliedProfile` to the
        // custom-settings label. That is why callers such as ApplySelectedProfile assign the
        // profile name only after SetValues returns.
        enabled.Checked = on; ready = true; Apply();
    }

    /// <summary>
    /// Built-in presets. Any name other than the second built-in yields the standard neutral
    /// profile.
    /// </summary>
    private Profile BuiltIn(string name) => name == "Насыщенный" ? new(name, 114, 200, 6500, true, 94) : new("Стандартный", 100, 100, 6500, true, 100);

    /// <summary>
    /// Refills the picker with the built-ins followed by the user profiles, then selects the item
    /// whose name exactly matches `selectedName` (or `appliedProfile` if none is given), falling
    /// back to index 0. It then rebuilds the sidebar list.
    /// </summary>
    private void PopulateProfiles(string? selectedName = null)
    {
        profiles.Items.Clear();
        foreach (string name in builtInNames) profiles.Items.Add(BuiltIn(name));
        foreach (Profile profile in userProfiles) profiles.Items.Add(profile);
        int selected = -1;
        for (int i = 0; i < profiles.Items.Count; i++) if (((Profile)profiles.Items[i]).Name == (selectedName ?? appliedProfile)) { selected = i; break; }
        profiles.SelectedIndex = selected >= 0 ? selected : 0;
        RefreshSidebarProfiles();
    }

    /// <summary>
    /// Replaces every sidebar profile button with a fresh one per picker item, highlighting the
    /// button for `appliedProfile`. The old buttons are removed and disposed so handlers and
    /// handles are not left behind.
    /// </summary>
    private void RefreshSidebarProfiles()
    {
        if (sidebarProfiles is null) return;
        sidebarProfiles.SuspendLayout();
        while (sidebarProfiles.Controls.Count > 0) { Control old = sidebarProfiles.Controls[0]; sidebarProfiles.Controls.Remove(old); old.Dispose(); }
        foreach (object item in profiles.Items)
        {
            Profile profile = (Profile)item;
            Button button = new() { Text = profile.Name, Width = 138, Height = 44, TextAlign = ContentAlignment.MiddleCenter,
                Margin = new(0,0,0,8), FlatStyle = FlatStyle.Flat, ForeColor = ForeColor,
                BackColor = profile.Name == appliedProfile ? Color.FromArgb(32,55,100) : Color.FromArgb(19,34,61) };
            button.FlatAppearance.BorderColor = profile.Name == appliedProfile ? Color.FromArgb(75,169,232) : Color.FromArgb(47,69,110);
            button.Click += (_, _) => { profiles.SelectedItem = profile; ApplySelectedProfile(); navigationTabs.SelectedIndex = 0; };
            sidebarProfiles.Controls.Add(button); SoftStyle.Round(button);
        }
        // The sidebar has fixed width; set a definite Height so AutoScroll is
        // always the authority for whether the scrollbar appears.
        sidebarProfiles.AutoSize = false;
        // Gives the list a fixed height so AutoScroll decides when a scrollbar appears: the
        // parent's client height minus 272 px for the navigation and heading above it, with a
        // minimum of 100. A 700-px sidebar gives 428; a 300-px one gives 100.
        sidebarProfiles.Height = Math.Max(100, sidebarProfiles.Parent!.ClientSize.Height - 272);
        sidebarProfiles.AutoScroll = true;
        // Removing the handler before adding it keeps exactly one Resize subscription, however
        // many times the sidebar is rebuilt.
        sidebarProfiles.Parent!.Resize -= ResizeProfileSidebar;
        sidebarProfiles.Parent.Resize += ResizeProfileSidebar;
        sidebarProfiles.ResumeLayout(true);
    }

    private void ResizeProfileSidebar(object? sender, EventArgs e)
    {
        if (sidebarProfiles is not null && !sidebarProfiles.IsDisposed)
            sidebarProfiles.Height = Math.Max(100, sidebarProfiles.Parent!.ClientSize.Height - 272);
    }

    private Profile? SelectedProfile => profiles.SelectedItem as Profile;

    /// <summary>
    /// Does nothing if nothing is selected. Otherwise it loads the profile's five values through
    /// SetValues and records the name; the name is set afterwards because SetValues may have
    /// relabeled the state as custom settings.
    /// </summary>
    private void ApplySelectedProfile()
    {
        Profile? profile = SelectedProfile; if (profile is null) return;
        SetValues(profile.Brightness, profile.Saturation, profile.Temperature, profile.Enabled, profile.Contrast); appliedProfile = profile.Name; UpdateAppliedProfile();
    }
    private void CreateProfile()
    {
        // AskName returns null on cancel or blank input. Duplicate names, including ones that
        // differ only in letter case or match a built-in, are refused.
        string? name = AskName("Название конфига", "Новый конфиг"); if (name is null) return;
        if (NameExists(name)) { MessageBox.Show("Профиль с таким именем уже существует.", "Профили"); return; }
        userProfiles.Add(CurrentProfile(name)); SaveProfiles(); PopulateProfiles(name);
    }
    /// <summary>
    /// Overwrites the selected user profile in place with the current slider and switch values and
    /// saves the file. Built-ins are refused by name.
    /// </summary>
    private void SaveSelectedProfile()
    {
        Profile? profile = SelectedProfile;
        if (profile is null || Array.IndexOf(builtInNames, profile.Name) >= 0) { MessageBox.Show("Встроенный профиль нельзя перезаписать. Создайте пользовательскую копию.", "Профили"); return; }
        profile.Brightness = brightness.Value; profile.Saturation = saturation.Value; profile.Temperature = temperature.Value; profile.Enabled = enabled.Checked; profile.Contrast = contrast.Value;
        SaveProfiles(); appliedProfile = profile.Name; UpdateAppliedProfile();
    }
    private void RenameSelectedProfile()
    {
        Profile? profile = SelectedProfile; if (profile is null || Array.IndexOf(builtInNames, profile.Name) >= 0) { MessageBox.Show("Встроенный профиль нельзя переименовать.", "Профили"); return; }
        // Leaving the name unchanged is a no-op. If the renamed profile was the applied one, the
        // applied name follows the rename so the highlight stays on it.
        string? name = AskName("Новое имя профиля", profile.Name); if (name is null || name == profile.Name) return;
        if (NameExists(name)) { MessageBox.Show("Профиль с таким именем уже существует.", "Профили"); return; }
        string old = profile.Name; profile.Name = name; if (appliedProfile == old) appliedProfile = name; SaveProfiles(); PopulateProfiles(name); UpdateAppliedProfile();
    }
    private void DeleteSelectedProfile()
    {
        Profile? profile = SelectedProfile; if (profile is null || Array.IndexOf(builtInNames, profile.Name) >= 0) { MessageBox.Show("Встроенные профили нельзя удалить.", "Профили"); return; }
        if (MessageBox.Show("Удалить профиль «" + profile.Name + "»?", "Профили", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // After deletion, if the profile was applied, the state is relabeled as custom settings.
        // PopulateProfiles then falls back to selecting index 0.
        bool wasApplied = appliedProfile == profile.Name; userProfiles.Remove(profile); SaveProfiles(); if (wasApplied) appliedProfile = "Пользовательские настройки"; PopulateProfiles(); UpdateAppliedProfile();
    }
    private Profile CurrentProfile(string name) => new(name, brightness.Value, saturation.Value, temperature.Value, enabled.Checked, contrast.Value);
    /// <summary>
    /// Case-insensitive check against both the built-in names and the user profiles.
    /// </summary>
    private bool NameExists(string name)
    {
        foreach (string builtIn in builtInNames) if (string.Equals(name, builtIn, StringComparison.OrdinalIgnoreCase)) return true;
        foreach (Profile profile in userProfiles) if (string.Equals(name, profile.Name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
    /// <summary>
    /// Small modal name prompt, limited to 64 characters. Enter and Esc map to OK and Cancel. The
    /// result is trimmed, and null is returned on cancel or whitespace-only input.
    /// </summary>
    private string? AskName(string title, string initial)
    {
        using Form dialog = new() { Text=title, FormBorderStyle=FormBorderStyle.FixedDialog, StartPosition=FormStartPosition.CenterParent, ClientSize=new(340,112), MinimizeBox=false, MaximizeBox=false };
        TextBox input = new() { Left=12, Top=14, Width=316, Text=initial, MaxLength=64 };
        Button ok = new() { Text="Сохранить", Left=166, Top=58, Width=78, DialogResult=DialogResult.OK }, cancel = new() { Text="Отмена", Left=250, Top=58, Width=78, DialogResult=DialogResult.Cancel };
        dialog.Controls.Add(input); dialog.Controls.Add(ok); dialog.Controls.Add(cancel); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
        return dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(input.Text) ? input.Text.Trim() : null;
    }
    /// <summary>
    /// Recolors the existing sidebar buttons without rebuilding them, so selection and focus
    /// survive frequent slider updates. Updates the label, adding a "not applied" note when the
    /// last Apply failed, and restarts the debounced save.
    /// </summary>
    private void UpdateAppliedProfile()
    {
        if (ready && sidebarProfiles is not null)
            foreach (Control control in sidebarProfiles.Controls)
                if (control is Button button)
                {
                    bool applied = button.Text == appliedProfile;
                    button.BackColor = applied ? Color.FromArgb(32, 55, 100) : Color.FromArgb(19, 34, 61);
                    button.FlatAppearance.BorderColor = applied ? Color.FromArgb(75, 169, 232) : Color.FromArgb(47, 69, 110);
                    button.Invalidate();
                }
        activeProfile.Text = (lastApplySucceeded ? "Активный профиль: " : "Настройки профиля: ") + appliedProfile + (lastApplySucceeded ? string.Empty : " (не применены)");
        if (ready) { saveTimer.Stop(); saveTimer.Start(); }
    }
    /// <summary>
    /// Reads tab-separated lines: URI-escaped name, brightness, saturation, temperature, enabled,
    /// then an optional contrast and an optional seventh field that is ignored. Malformed lines are
    /// skipped, and read errors leave whatever was loaded so far.
    /// </summary>
    private void LoadProfiles()
    {
        try
        {
            if (!File.Exists(profilesPath)) return;
            foreach (string raw in File.ReadAllLines(profilesPath))
            {
                string[] fields = raw.Split('\t'); int brightnessValue, saturationValue, temperatureValue; bool enabledValue; int contrastValue = 100;
                // Five fields means an older file, so contrast keeps its default of 100. With six
                // or seven fields the contrast must parse or the whole line is skipped:
                // "Invalid…\tbad\t140" is dropped, while "Previous…\t130\t140" loads with contrast
                // 130.
                if ((fields.Length != 5 && fields.Length != 6 && fields.Length != 7) || !int.TryParse(fields[1], out brightnessValue)
                    || !int.TryParse(fields[2], out saturationValue) || !int.TryParse(fields[3], out temperatureValue) || !bool.TryParse(fields[4], out enabledValue)) continue;
                if (fields.Length >= 6 && !int.TryParse(fields[5], out contrastValue)) continue;
                string name;
                try { name = Uri.UnescapeDataString(fields[0]); }
                catch (UriFormatException) { continue; }
                // Blank names and names that collide with a built-in or with an earlier line
                // (case-insensitively) are skipped, so the first occurrence wins.
                if (string.IsNullOrWhiteSpace(name) || NameExists(name)) continue;
                // Values are clamped to the slider ranges, so a stored contrast of 20 loads as 60
                // and a stored saturation of 900 as 400.
                userProfiles.Add(new(name, Math.Max(10, Math.Min(150, brightnessValue)), Math.Max(saturation.Minimum, Math.Min(saturation.Maximum, saturationValue)), Math.Max(2000, Math.Min(10000, temperatureValue)), enabledValue, Math.Max(contrast.Minimum, Math.Min(contrast.Maximum, contrastValue))));
            }
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    private void SaveProfiles()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(profilesPath)!);
            List<string> lines = [];
            // Names are URI-escaped so tabs, percent signs and slashes inside a name cannot break
            // the tab-separated format; LoadProfiles unescapes them. Exactly six fields are
            // written, so a legacy seventh field is dropped on the next save.
            foreach (Profile profile in userProfiles) lines.Add(Uri.EscapeDataString(profile.Name) + "\t" + profile.Brightness + "\t" + profile.Saturation + "\t" + profile.Temperature + "\t" + profile.Enabled + "\t" + profile.Contrast);
            File.WriteAllLines(profilesPath, lines.ToArray());
        }
        catch (Exception exception) { MessageBox.Show("Не удалось сохранить профили: " + exception.Message, "Calvino"); }
    }

    /// <summary>
    /// Pushes either the matrix built from the four sliders or, when the effect is off, the saved
    /// original matrix. Success is recorded only if native setup succeeded and the set call
    /// returned true; the header buttons, profile label and status text all follow that result.
    /// </summary>
    private void Apply()
    {
        if (!ready) return;
        ColorMatrix effect = enabled.Checked ? Colors.Create(brightness.Value, saturation.Value, temperature.Value, contrast.Value) : original;
        bool success = initialized && Native.MagSetFullscreenColorEffect(ref effect);
        lastApplySucceeded = success;
        UpdateTopButtons();
        UpdateAppliedProfile();
        if (initialized && !success) nativeError = Marshal.GetLastWin32Error();
        status.ForeColor = success ? Color.FromArgb(149,179,152) : Color.FromArgb(231,141,146);
        status.Text = success ? string.Empty : "Windows не разрешила цветокоррекцию. Настройки сохранены, но не применены. Проверьте другие цветовые фильтры.";
        // Restarting the timer here means a burst of Apply calls results in a single settings
        // write 400 ms later.
        saveTimer.Stop(); saveTimer.Start();
    }

    /// <summary>
    /// Display changes can be raised off the UI thread, so the work is marshalled with BeginInvoke.
    /// It reapplies the color matrix, reloads the monitor list, and rebuilds the overlays for the
    /// new screen layout.
    /// </summary>
    private void DisplayChanged(object? sender, EventArgs e)
    {
        if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => { Apply(); PopulateCrosshair(); RefreshCrosshair(); }));
    }

    /// <summary>
    /// Adds or removes the Run value so the executable starts with a tray argument, and always
    /// deletes the legacy value name. On any failure the checkbox is flipped back with the handler
    /// detached, so the revert does not try to write again.
    /// </summary>
    private void SetStartup(object? sender, EventArgs e)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey)!;
            if (startup.Checked) key.SetValue("Calvino", "\"" + Application.ExecutablePath + "\" --tray");
            else key.DeleteValue("Calvino", false);
            key.DeleteValue("ObleTix", false);
        }
        catch (Exception exception)
        {
            startup.CheckedChanged -= SetStartup; startup.Checked = !startup.Checked; startup.CheckedChanged += SetStartup;
            MessageBox.Show("Не удалось изменить автозапуск: " + exception.Message);
        }
    }

    /// <summary>
    /// Line layout: 0 brightness, 1 saturation, 2 temperature, 3 enabled, 4 applied profile name, 5
    /// contrast, 6 close-to-tray. Fewer than four lines, or any unparsable required field, leaves
    /// every default in place. This runs while `ready` is false, so nothing is applied until the
    /// constructor calls Apply.
    /// </summary>
    private void LoadSettings()
    {
        try
        {
            if (!File.Exists(settingsPath)) return;
            string[] lines = File.ReadAllLines(settingsPath);
            if (lines.Length < 4 || !int.TryParse(lines[0], out int b) || !int.TryParse(lines[1], out int s) || !int.TryParse(lines[2], out int t) || !bool.TryParse(lines[3], out bool on)) return;
            int contrastValue = 100;
            // A contrast line that exists but does not parse rejects the whole file before any
            // value is set. A file with only five lines keeps contrast at 100.
            if (lines.Length >= 6 && !int.TryParse(lines[5], out contrastValue)) return;
            brightness.Value = Math.Max(10, Math.Min(150, b));
            saturation.Value = Math.Max(saturation.Minimum, Math.Min(saturation.Maximum, s));
            temperature.Value = Math.Max(2000, Math.Min(10000, t));
            enabled.Checked = on;
            contrast.Value = Math.Max(contrast.Minimum, Math.Min(contrast.Maximum, contrastValue));
            // A four-line file has no profile name, so the state is labeled as custom settings.
            appliedProfile = lines.Length >= 5 ? lines[4] : "Пользовательские настройки";
            if (lines.Length >= 7 && bool.TryParse(lines[6], out bool trayBehavior))
                closeToTrayPreference = trayBehavior;
            // The tray preference is always loaded, but it only takes effect outside test mode.
            if (!testMode) closeToTray = closeToTrayPreference;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Writes all seven lines to a temporary file and then swaps it in with File.Replace, or moves
    /// it when no file exists yet, so an interrupted write does not leave a truncated settings
    /// file. Failures appear in the status line.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
            string temporary = settingsPath + ".tmp";
            File.WriteAllLines(temporary, [brightness.Value.ToString(), saturation.Value.ToString(), temperature.Value.ToString(), enabled.Checked.ToString(), appliedProfile, contrast.Value.ToString(), closeToTrayPreference.ToString()]);
            if (File.Exists(settingsPath)) File.Replace(temporary, settingsPath, null);
            else File.Move(temporary, settingsPath);
        }
        catch (Exception exception) { status.Text = "Не удалось сохранить настройки: " + exception.Message; }
    }

    /// <summary>
    /// For both on and off, sets values and both toggles, exits for real, then opens a new form on
    /// the same directory and checks that every value and toggle came back.
    /// </summary>
    internal static void TestEnabledRestart(string directory)
    {
        foreach (bool expected in new[] { true, false })
        {
            using (MainForm form = new(false, directory))
            {
                form.Show(); Application.DoEvents();
                form.SetValues(82, 138, 5100, expected, 115);
                form.crosshairEnabled.Checked = expected;
                form.exitRequested = true; form.closeToTray = true; form.Close();
            }
            using MainForm restarted = new(false, directory);
            if (restarted.enabled.Checked != expected || restarted.crosshairEnabled.Checked != expected
                || restarted.crosshairSettings.Enabled != expected || restarted.brightness.Value != 82
                || restarted.saturation.Value != 138 || restarted.temperature.Value != 5100
                || restarted.contrast.Value != 115)
                throw new Exception("enabled states and values lost on restart");
            restarted.Show(); Application.DoEvents(); restarted.Close();
        }
    }

    /// <summary>
    /// Covers saturation persistence and clamping at the 400 maximum, tab navigation and the
    /// profile page staying visible, the minimum window size, and the potato page actions. Also
    /// tests profile apply, explicit save versus implicit change, reload, rename and delete
    /// persistence, the failure status, and migration of legacy, malformed and below-minimum files.
    /// </summary>
    internal static void TestProfiles(string directory)
    {
        string high = Path.Combine(directory, "high-saturation"); Directory.CreateDirectory(high);
        using (MainForm form = new(false, high)) { form.SetValues(100, 400, 6500, true, 100); form.SaveSettings(); form.userProfiles.Add(form.CurrentProfile("400 percent")); form.SaveProfiles(); form.Close(); }
        using (MainForm form = new(false, high))
        {
            if (form.saturation.Maximum != 400 || form.saturation.Value != 400 || form.userProfiles.Count != 1 || form.userProfiles[0].Saturation != 400) throw new Exception("high saturation persistence");
            form.SetValues(100, 900, 6500, true, 100);
            if (form.saturation.Value != 400) throw new Exception("high saturation clamp");
            form.Close();
        }
        using (MainForm form = new(false, directory))
        {
            form.Show(); Application.DoEvents();
            if (form.navigationTabs.TabPages.Count != 4) throw new Exception("config and potato must be visible on startup");
            TabControl navigationTabs = form.navigationTabs;
            Rectangle screenTabRect = navigationTabs.GetTabRect(0);
            // Invokes the protected OnMouseClick through reflection so the tab control's
            // MouseClick handler runs as if the first tab had been clicked.
            typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(navigationTabs, new object[] { new MouseEventArgs(MouseButtons.Left, 1, screenTabRect.Left + 5, screenTabRect.Top + 5, 0) });
            if (navigationTabs.TabPages.Count != 4 || navigationTabs.SelectedIndex != 0 || navigationTabs.TabPages[1].Text != "Конфиг") throw new Exception("screen click must show config");
            typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(navigationTabs, new object[] { new MouseEventArgs(MouseButtons.Left, 1, screenTabRect.Left + 5, screenTabRect.Top + 5, 0) });
            if (navigationTabs.TabPages.Count != 4 || navigationTabs.TabPages[1].Text != "Конфиг") throw new Exception("second screen click must restore config under screen");
            typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(navigationTabs, new object[] { new MouseEventArgs(MouseButtons.Left, 1, screenTabRect.Left + 5, screenTabRect.Top + 5, 0) });
            if (navigationTabs.TabPages.Count != 4) throw new Exception("third screen click must keep config visible");
            typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(navigationTabs, new object[] { new MouseEventArgs(MouseButtons.Left, 1, screenTabRect.Left + 5, screenTabRect.Top + 5, 0) });
            if (navigationTabs.Alignment != TabAlignment.Left || navigationTabs.TabPages[1].Text != "Конфиг" || navigationTabs.TabPages[2].Text != "Прицел") throw new Exception("left navigation");
            navigationTabs.SelectedIndex = 0;
            TableLayoutPanel screenTab = (TableLayoutPanel)navigationTabs.TabPages[0].Controls[0];
            if (form.enabled.Visible) throw new Exception("removed screen shortcuts visible");
            navigationTabs.SelectedIndex = 1;
            if (navigationTabs.SelectedIndex != 1 || !form.profiles.Visible) throw new Exception("config navigation");
            navigationTabs.SelectedIndex = 0;
            if (navigationTabs.SelectedIndex != 0 || !form.brightness.Visible) throw new Exception("screen navigation");
            form.Size = form.MinimumSize; Application.DoEvents();
            if (navigationTabs.Width < 400 || navigationTabs.Height < 200) throw new Exception("minimum window layout");
            form.ClientSize = new(1020, 820); Application.DoEvents();
            navigationTabs.SelectedIndex = 3; Application.DoEvents();
            if (navigationTabs.SelectedTab.Text != "POTATO GRAPHICS") throw new Exception("potato navigation");
            Button? apply = FindButton(navigationTabs.SelectedTab, "Включить potato graphics");
            Button? reset = FindButton(navigationTabs.SelectedTab, "Сбросить по умолчанию");
            if (apply is null || reset is null) throw new Exception("potato actions missing");
            apply.PerformClick(); reset.PerformClick();
            for (int i = 0; i < navigationTabs.TabPages.Count; i++)
            {
                navigationTabs.SelectedIndex = i; Application.DoEvents();
                using Bitmap top = new(form.Width, form.Height);
                form.DrawToBitmap(top, new(Point.Empty, top.Size));
                top.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-tab-" + i + ".png"));
            }
            form.SetValues(73, 125, 4200, true, 135);
            form.userProfiles.Add(form.CurrentProfile("Мой профиль % / тест"));
            form.SaveProfiles(); form.PopulateProfiles("Мой профиль % / тест");
            form.SetValues(100, 100, 6500, false, 100);
            form.ApplySelectedProfile();
            if (form.brightness.Value != 73 || form.saturation.Value != 125 || form.temperature.Value != 4200 || form.contrast.Value != 135 || !form.enabled.Checked) throw new Exception("profile apply");
            // Moving sliders after applying a profile must not change the stored profile; only
            // SaveSelectedProfile writes the new values into it.
            form.brightness.Value = 66; form.contrast.Value = 145;
            if (form.userProfiles[0].Brightness != 73 || form.userProfiles[0].Contrast != 135) throw new Exception("implicit overwrite");
            form.SaveSelectedProfile();
            if (form.userProfiles[0].Brightness != 66 || form.userProfiles[0].Contrast != 145) throw new Exception("explicit save");
            form.SaveSettings();
            form.Close();
        }
        using (MainForm form = new(false, directory))
        {
            form.Show(); Application.DoEvents();
            if (form.userProfiles.Count != 1 || form.userProfiles[0].Name != "Мой профиль % / тест" || form.userProfiles[0].Brightness != 66 || form.userProfiles[0].Contrast != 145 || form.contrast.Value != 145 || form.brightness.Value != 66 || form.appliedProfile != "Мой профиль % / тест") throw new Exception("reload");
            form.userProfiles[0].Name = "Переименован"; form.SaveProfiles(); form.userProfiles.Clear(); form.LoadProfiles();
            if (form.userProfiles[0].Name != "Переименован") throw new Exception("rename persistence");
            form.userProfiles.Clear(); form.SaveProfiles(); form.LoadProfiles();
            if (form.userProfiles.Count != 0) throw new Exception("delete persistence");
            form.PopulateProfiles("Насыщенный"); form.ApplySelectedProfile();
            if (form.brightness.Value != 114 || form.saturation.Value != 200 || form.temperature.Value != 6500 || form.contrast.Value != 94 || form.profiles.Items.Count != 2) throw new Exception("built-in apply and profile catalog");
            TabControl navigationTabs = form.navigationTabs;
            navigationTabs.SelectedIndex = 0; Application.DoEvents();
            TableLayoutPanel screenTab = (TableLayoutPanel)navigationTabs.TabPages[0].Controls[0];
            Button? reset = FindButton(screenTab, "Сбросить настройки");
            if (reset is null) throw new Exception("missing reset button");
            reset.PerformClick();
            if (form.brightness.Value != 100 || form.saturation.Value != 100 || form.temperature.Value != 6500 || form.contrast.Value != 100 || !form.enabled.Checked) throw new Exception("reset button");
            // The status text must not expose the numeric error code, and the label must show the
            // "not applied" note because native setup is skipped in test mode.
            form.nativeError = 87; form.Apply();
            if (form.status.Text.Contains("87") || form.lastApplySucceeded || !form.activeProfile.Text.Contains("не применены")) throw new Exception("failure status");
            form.Close();
        }

        File.WriteAllLines(Path.Combine(directory, "settings.txt"), new[] { "90", "110", "5000", "True", "Старый", "130", "140" });
        File.WriteAllLines(Path.Combine(directory, "profiles.txt"), new[] { "Previous\t90\t110\t5000\tTrue\t130\t140" });
        using (MainForm form = new(false, directory))
        {
            if (form.contrast.Value != 130 || form.userProfiles.Count != 1 || form.userProfiles[0].Contrast != 130) throw new Exception("previous format migration");
            form.SaveProfiles(); form.SaveSettings();
            if (File.ReadAllLines(form.settingsPath).Length != 7 || File.ReadAllLines(form.profilesPath)[0].Split('\t').Length != 6) throw new Exception("removed field persisted");
            form.Close();
        }
        File.WriteAllLines(Path.Combine(directory, "settings.txt"), new[] { "90", "110", "5000", "True", "Старый" });
        File.WriteAllLines(Path.Combine(directory, "profiles.txt"), new[] { "Legacy\t90\t110\t5000\tTrue", "Invalid\t90\t110\t5000\tTrue\tbad\t140" });
        using (MainForm form = new(false, directory))
        {
            if (form.contrast.Value != 100 || form.userProfiles.Count != 1 || form.userProfiles[0].Contrast != 100) throw new Exception("legacy defaults and malformed profile");
            form.Close();
        }

        File.WriteAllLines(Path.Combine(directory, "settings.txt"), new[] { "90", "110", "5000", "True", "Low", "10" });
        File.WriteAllLines(Path.Combine(directory, "profiles.txt"), new[] { "Low\t90\t110\t5000\tTrue\t20" });
        using (MainForm form = new(false, directory))
        {
            if (form.contrast.Minimum != 60 || form.contrast.Value != 60 || form.userProfiles.Count != 1 || form.userProfiles[0].Contrast != 60) throw new Exception("minimum contrast load");
            form.SetValues(100, 100, 6500, true, 5);
            if (form.contrast.Value != 60) throw new Exception("minimum contrast set");
            form.PopulateProfiles("Low"); form.ApplySelectedProfile(); if (form.contrast.Value != 60) throw new Exception("minimum contrast profile apply");
            form.SaveSettings(); form.SaveProfiles();
            if (File.ReadAllLines(form.settingsPath)[5] != "60" || File.ReadAllLines(form.profilesPath)[0].Split('\t')[5] != "60") throw new Exception("minimum contrast persistence");
            form.Close();
        }
    }

    /// <summary>
    /// Every closing attempt saves both settings files first. The close is cancelled and the form
    /// hidden only for a user-initiated close with close-to-tray on and no explicit exit request;
    /// other close reasons, such as system shutdown, go ahead.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        SaveSettings();
        try { crosshairSettings.Save(crosshairPath); }
        catch (Exception exception) { status.Text = "Не удалось сохранить прицел: " + exception.Message; }
        if (closeToTray && !exitRequested && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            SaveSettings();
            Hide();
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// `ready` is cleared first so nothing triggered during teardown can Apply or restart the
    /// timer. If native setup succeeded, the starting color matrix is written back before
    /// uninitialising. Overlays, the tray icon, timers, icons and tooltips are then released.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        ready = false;
        saveTimer.Stop();
        SaveSettings();
        crosshairController.Dispose();
        SystemEvents.DisplaySettingsChanged -= DisplayChanged;
        if (initialized)
        {
            Native.MagSetFullscreenColorEffect(ref original);
            Native.MagUninitialize();
        }
        tray.Visible = false;
        tray.Dispose();
        saveTimer.Dispose();
        topCrosshairButton.Image.Dispose();
        topColorButton.Image.Dispose();
        topButtonTips.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Loads the applied crosshair from crosshair.txt, which sits next to the settings file or in
    /// the test directory; a load failure falls back to defaults with a status message. Builds the
    /// crosshair tab, which is the third page, and wires the controls: the on/off switch and
    /// monitor choices apply immediately, while appearance controls only edit the draft.
    /// </summary>
    private void InitializeCrosshair(TabControl tabs, TableLayoutPanel screenLayout, string? testDirectory)
    {
        crosshairPath = Path.Combine(testDirectory ?? Path.GetDirectoryName(settingsPath)!, "crosshair.txt");
        try { crosshairSettings = CrosshairSettings.Load(crosshairPath); }
        catch (Exception exception) { crosshairSettings = new(); crosshairStatus.Text = "Не удалось загрузить прицел: " + exception.Message; }
        // The draft starts as an independent copy, so editing it leaves the applied settings and
        // the overlays untouched until ApplyCrosshairDraft.
        crosshairDraft = crosshairSettings.Copy();
        { // crosshair UI
        TabPage crosshair = new("Прицел") { BackColor = BackColor, Padding = new(14,14,14,2), AutoScroll = false };
        tabs.TabPages.Add(crosshair);
        TableLayoutPanel content = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new(0, 4, 0, 0) };
        crosshair.Controls.Add(content);
        FlowLayoutPanel screenCrosshair = new() { AutoSize = true, Dock = DockStyle.Top, Margin = new(0,12,0,0) };
        crosshairEnabled.Text = "Прицел включён"; crosshairEnabled.AutoSize = true;
        Button openCrosshairTab = new() { Text = "Настроить прицел", AutoSize = true };
        openCrosshairTab.Click += (_, _) => tabs.SelectedTab = crosshair;
        // These controls stay hidden, but they still hold the enabled flag and monitor choices;
        // the header button and the settings dialog drive them.
        crosshairEnabled.Visible = false;
        screenCrosshair.Controls.Add(openCrosshairTab);
        screenLayout.Controls.Add(screenCrosshair);
        screenCrosshair.Visible = false;
        content.Controls.Add(new Label { Text = "Параметры прицела", AutoSize = true, ForeColor = GradientTheme.Accent, Font = AppTypography.Create(12, true), Margin = new(0,0,0,5) });
        // The shape index is stored as 0–3 in this order. Only index 3, the gapped cross, uses the
        // gap value, which is why the gap control is enabled only for shape 3.
        crosshairShape.Items.AddRange(new object[] { "Крест", "Круг", "Точка", "Крест с зазором" });
        AddCrosshairRow(content, "Форма", crosshairShape);
        crosshairColor.AccessibleName = "Выбрать цвет прицела";
        // The color picker works on the draft. Only an OK result changes the draft color, updates
        // the chip and marks the draft as changed.
        crosshairColor.Click += (_, _) =>
        {
            using CrosshairColorPicker picker = new(crosshairDraft.Color);
            if (picker.ShowDialog(this) == DialogResult.OK)
            {
                crosshairDraft.Color = picker.SelectedColor;
                crosshairColor.SelectedColor = picker.SelectedColor;
                CrosshairDraftChanged();
            }
        };
        AddCrosshairRow(content, "Цвет", crosshairColor);
        // Editor ranges: size 8–100 px, thickness 1–10, gap 0–40, opacity 0–100 %.
        crosshairSize.Minimum = 8; crosshairSize.Maximum = 100; crosshairThickness.Minimum = 1; crosshairThickness.Maximum = 10;
        crosshairOpacity.Minimum = 0; crosshairOpacity.Maximum = 100; crosshairGap.Minimum = 0; crosshairGap.Maximum = 40;
        AddCrosshairRow(content, "Размер, пикс.", crosshairSize);
        AddCrosshairRow(content, "Толщина, пикс.", crosshairThickness);
        AddCrosshairRow(content, "Зазор, пикс.", crosshairGap);
        AddCrosshairRow(content, "Непрозрачность, %", crosshairOpacity);
        allCrosshairMonitors.Visible = false; crosshairMonitors.Visible = false;
        crosshairStatus.Visible = false;
        PopulateCrosshair();
        InitializePresetLibrary(crosshair, content);
        crosshairEnabled.CheckedChanged += (_, _) => CrosshairChanged();
        crosshairShape.SelectedIndexChanged += (_, _) => CrosshairDraftChanged();
        crosshairSize.ValueChanged += (_, _) => CrosshairDraftChanged();
        crosshairThickness.ValueChanged += (_, _) => CrosshairDraftChanged();
        crosshairGap.ValueChanged += (_, _) => CrosshairDraftChanged();
        crosshairOpacity.ValueChanged += (_, _) => CrosshairDraftChanged();
        allCrosshairMonitors.CheckedChanged += (_, _) => { crosshairMonitors.Enabled = !allCrosshairMonitors.Checked; CrosshairChanged(); };
        // Checking a monitor adds its device name to the applied settings' monitor set, and
        // unchecking removes it, taking effect immediately. Changes made while the list is being
        // filled are ignored.
        crosshairMonitors.ItemCheck += (_, e) =>
        {
            if (loadingCrosshair) return;
            string name = ((Screen)crosshairMonitors.Items[e.Index]).DeviceName;
            if (e.NewValue == CheckState.Checked) crosshairSettings.Monitors.Add(name); else crosshairSettings.Monitors.Remove(name);
            CrosshairChanged();
        };
        // Overlays are created at startup only in real runs. Tests create them explicitly by
        // toggling the crosshair.
        if (testDirectory is null) RefreshCrosshair();
        }
    }

    /// <summary>
    /// Puts a 148-px label and a 184×28 control in one flowing row. InitializePresetLibrary later
    /// narrows these widths to fit the 350-px editor column.
    /// </summary>
    private static void AddCrosshairRow(TableLayoutPanel panel, string name, Control control)
    {
        FlowLayoutPanel row = new() { AutoSize = true, Dock = DockStyle.Top, WrapContents = false, Margin = new(0,2,0,2), Padding = new(6, 1, 6, 1), MinimumSize = new(0,34), BackColor = GradientTheme.Surface };
        row.Controls.Add(new Label { Text = name, AutoSize = false, Width = 148, Height = 26, ForeColor = GradientTheme.Text, Font = AppTypography.Create(10, true), TextAlign = ContentAlignment.MiddleLeft });
        control.Width = 184; control.Height = 28; row.Controls.Add(control); panel.Controls.Add(row);
    }

    /// <summary>
    /// Copies the applied settings into the switch and monitor controls, listing every connected
    /// screen and checking those whose device name is saved. It then fills the appearance editor
    /// from the draft. The loading flag keeps all of this from saving.
    /// </summary>
    private void PopulateCrosshair()
    {
        loadingCrosshair = true;
        crosshairEnabled.Checked = crosshairSettings.Enabled; allCrosshairMonitors.Checked = crosshairSettings.AllMonitors; crosshairMonitors.Enabled = !allCrosshairMonitors.Checked;
        crosshairMonitors.Items.Clear(); crosshairMonitors.DisplayMember = "DeviceName";
        foreach (Screen screen in Screen.AllScreens) crosshairMonitors.Items.Add(screen, crosshairSettings.Monitors.Contains(screen.DeviceName));
        loadingCrosshair = false;
        PopulateDraft();
    }

    /// <summary>
    /// Copies only the enabled flag and the all-monitors choice into the applied settings.
    /// Appearance reaches them only through ApplyCrosshairDraft. Overlays are then rebuilt and the
    /// file saved, and a save failure is reported without undoing the change.
    /// </summary>
    private void CrosshairChanged()
    {
        if (loadingCrosshair) return;
        crosshairSettings.Enabled = crosshairEnabled.Checked; crosshairSettings.AllMonitors = allCrosshairMonitors.Checked;
        RefreshCrosshair();
        try { crosshairSettings.Save(crosshairPath); }
        catch (Exception exception) { crosshairStatus.Text = "Прицел не сохранён: " + exception.Message; }
    }

    /// <summary>
    /// Rebuilds the overlays for the current settings and screens. The status reports the overlay
    /// count and notes a fully transparent crosshair. Failures are caught into the status text, and
    /// the header buttons and Apply highlight are refreshed either way.
    /// </summary>
    private void RefreshCrosshair()
    {
        try
        {
            crosshairController.Refresh(crosshairSettings, Screen.AllScreens);
            crosshairStatus.Text = !crosshairSettings.Enabled ? "Прицел выключен" : "Прицел: мониторов " + crosshairController.Count + (crosshairSettings.Opacity == 0 ? " (полностью прозрачен)" : string.Empty);
        }
        catch (Exception exception) { crosshairStatus.Text = "Не удалось показать прицел: " + exception.Message; }
        UpdateTopButtons(); UpdateCrosshairEditorAppearance();
    }

    /// <summary>
    /// Re-colors the editor inputs and their inner children. It also highlights the Apply button
    /// whenever the draft's appearance differs from the applied settings, telling the user there
    /// are changes not yet applied.
    /// </summary>
    private void UpdateCrosshairEditorAppearance()
    {
        foreach (Control control in new Control[] { crosshairShape, crosshairSize, crosshairThickness, crosshairGap, crosshairOpacity })
        {
            control.BackColor = Color.FromArgb(28, 39, 47);
            control.ForeColor = GradientTheme.Text;
            foreach (Control child in control.Controls)
            {
                child.BackColor = control.BackColor;
                child.ForeColor = control.ForeColor;
            }
        }
        if (applyCrosshairButton is not null && crosshairDraft is not null)
        {
            bool pending = !crosshairDraft.HasSameAppearance(crosshairSettings);
            applyCrosshairButton.BackColor = pending ? Color.FromArgb(30, 116, 111) : Color.FromArgb(29, 39, 47);
            applyCrosshairButton.ForeColor = Color.FromArgb(191, 232, 255);
            applyCrosshairButton.FlatAppearance.BorderColor = pending ? GradientTheme.Accent : Color.FromArgb(55, 74, 82);
        }
    }

    /// <summary>
    /// Builds a modeless-capable settings form that the caller must dispose. The color-filter
    /// dropdown offers only one choice. The crosshair dropdown maps index 0 to all monitors and
    /// indices 1..n to individual screens, and writes changes straight into the applied settings.
    /// </summary>
    private Form CreateSettingsWindow()
    {
        Color windowBack = Color.FromArgb(10,15,21), windowText = Color.FromArgb(236,242,255), muted = Color.FromArgb(170,188,221);
        Form window = new() { Text = "Настройки", Font = Font, BackColor = windowBack, ForeColor = windowText, StartPosition = FormStartPosition.CenterParent, ClientSize = new(380,294), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox=false, MinimizeBox=false, ShowInTaskbar=false };
        TableLayoutPanel content = new() { Dock=DockStyle.Fill, Padding=new(14), ColumnCount=1 };
        window.Controls.Add(content);
        content.Controls.Add(new Label { Text="Настройки", AutoSize=true, Font=new(Font, FontStyle.Bold), Margin=new(0,0,0,16) });
        content.Controls.Add(new Label { Text="Фильтры", AutoSize=true, ForeColor=muted });
        BlueChoice filter = SettingsDropdown(windowText);
        filter.Name = "FilterMonitor";
        filter.Items.Add("Все мониторы (по умолчанию)");
        filter.SelectedIndex = 0;
        content.Controls.Add(filter);
        ToolTip filterTip = new();
        filterTip.SetToolTip(filter, "Фильтры действуют на всех мониторах. Текущий API не поддерживает выбор отдельного экрана.");
        content.Controls.Add(new Label { Text="Прицел", AutoSize=true, ForeColor=muted, Margin=new(0,10,0,3) });
        BlueChoice target = SettingsDropdown(windowText); target.Name = "CrosshairMonitor";
        Screen[] screens = Screen.AllScreens;
        target.Items.Add("Все мониторы");
        // Monitor labels count from 1, because the label is built from the item count, which
        // already includes the "all monitors" entry.
        foreach (Screen screen in screens) target.Items.Add("Монитор " + target.Items.Count + (screen.Primary ? " (основной)" : string.Empty) + " — " + screen.Bounds.Width + "×" + screen.Bounds.Height);
        // A single saved monitor selects its screen's entry: with two screens and only the second
        // saved, the selection is index 2. Any other set, such as several monitors or a
        // disconnected one, gets an extra "current set" entry at the end.
        int selected = crosshairSettings.AllMonitors ? 0 : -1;
        if (!crosshairSettings.AllMonitors && crosshairSettings.Monitors.Count == 1)
            for (int i = 0; i < screens.Length; i++) if (crosshairSettings.Monitors.Contains(screens[i].DeviceName)) selected = i + 1;
        if (selected < 0) { target.Items.Add("Текущий набор мониторов"); selected = target.Items.Count - 1; }
        target.SelectedIndex = selected;
        target.SelectedIndexChanged += (_, _) =>
        {
            // The extra "current set" entry lies past the screen range and is ignored, so picking
            // it leaves the saved monitor set unchanged.
            int choice = target.SelectedIndex; if (choice < 0 || choice > screens.Length) return;
            crosshairSettings.AllMonitors = choice == 0;
            if (choice > 0) { crosshairSettings.Monitors.Clear(); crosshairSettings.Monitors.Add(screens[choice - 1].DeviceName); }
            allCrosshairMonitors.Checked = crosshairSettings.AllMonitors; CrosshairChanged();
        };
        content.Controls.Add(target);
        Panel separator = new() { Dock = DockStyle.Top, Height = 1, BackColor = Color.FromArgb(42, 58, 91), Margin = new(0,16,0,10) };
        content.Controls.Add(separator);
        SettingsCheckBox autorun = new() { Name = "WindowsStartup", Text = "Запускать вместе с Windows", Dock = DockStyle.Top, Height = 28, ForeColor = muted, Checked = startup.Checked };
        // Copies the new value to the main startup checkbox, whose handler writes the registry. If
        // that write fails and the main checkbox reverts, reading it back puts this checkbox into
        // the same state.
        autorun.CheckedChanged += (_, _) => { startup.Checked = autorun.Checked; autorun.Checked = startup.Checked; };
        content.Controls.Add(autorun);
        SettingsCheckBox trayOption = new() { Name = "CloseToTray", Text = "Закрывать в системный трей", Dock = DockStyle.Top, Height = 28, ForeColor = muted, Checked = closeToTrayPreference };
        // The tray preference takes effect and is saved immediately; test mode still keeps the
        // effective flag off.
        trayOption.CheckedChanged += (_, _) => { closeToTrayPreference = trayOption.Checked; if (!testMode) closeToTray = closeToTrayPreference; SaveSettings(); };
        content.Controls.Add(trayOption);
        window.FormClosed += (_,_) => filterTip.Dispose();
        return window;
    }

    private static BlueChoice SettingsDropdown(Color text) => new() { Dock=DockStyle.Top, Height=36, BackColor=Color.FromArgb(21,38,70), ForeColor=text, Margin=new(0,3,0,3) };

    /// <summary>
    /// Checks that the filter dropdown offers a single option, that neither dropdown uses a
    /// clipping region, that choosing a monitor updates and persists the crosshair target, and that
    /// the startup and tray checkboxes write through to the form and the settings file.
    /// </summary>
    internal static void TestSettingsWindow(string directory)
    {
        using MainForm form = new(false, directory);
        form.Show(); Application.DoEvents();
        using (Form settings = form.CreateSettingsWindow())
        {
            settings.Show(form); Application.DoEvents();
            BlueChoice settingsFilter = (BlueChoice)settings.Controls.Find("FilterMonitor", true)[0];
            if (settingsFilter.Items.Count != 1) throw new Exception("unsupported per-monitor colors offered");
            BlueChoice combo = (BlueChoice)settings.Controls.Find("CrosshairMonitor", true)[0];
            if (combo.Region is not null || settingsFilter.Region is not null || combo.Height < 32) throw new Exception("settings custom dropdown clipping");
            combo.SelectedIndex = 1;
            if (form.crosshairSettings.AllMonitors || !form.crosshairSettings.Monitors.Contains(Screen.AllScreens[0].DeviceName)) throw new Exception("settings monitor selection");
            CrosshairSettings persisted = CrosshairSettings.Load(form.crosshairPath);
            if (persisted.AllMonitors || !persisted.Monitors.Contains(Screen.AllScreens[0].DeviceName)) throw new Exception("settings monitor persistence");
            combo.SelectedIndex = 0;
            if (!form.crosshairSettings.AllMonitors) throw new Exception("settings all monitors");
            settingsFilter.TestMenuLifecycle();
            combo.TestMenuLifecycle();
            CheckBox startup = (CheckBox)settings.Controls.Find("WindowsStartup", true)[0];
            bool original = form.startup.Checked;
            startup.Checked = !original;
            if (form.startup.Checked == original) throw new Exception("settings startup binding");
            startup.Checked = original;
            CheckBox trayBehavior = (CheckBox)settings.Controls.Find("CloseToTray", true)[0]; trayBehavior.Checked = false;
            if (form.closeToTrayPreference || File.ReadAllLines(form.settingsPath)[6] != "False") throw new Exception("tray preference persistence");
            trayBehavior.Checked = true;
            Application.DoEvents();
            using (Bitmap rendered = new(settings.Width, settings.Height))
            {
                settings.DrawToBitmap(rendered, new(Point.Empty, rendered.Size));
                rendered.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-settings.png"));
            }
            settings.Close();
        }
        form.Close();
    }

    /// <summary>
    /// Covers the color picker's HEX and RGB sync and its validation, round-tripping crosshair
    /// settings through the file, overlay centring and window styles, the rendering of all four
    /// shapes, controller overlay counts, and then the crosshair editor inside a form.
    /// </summary>
    internal static void TestCrosshair(string directory)
    {
        using (CrosshairColorPicker paletteTest = new(Color.FromArgb(20, 40, 60)))
        {
            paletteTest.Show(); Application.DoEvents();
            if (paletteTest.Hex.Text != "#14283C") throw new Exception("custom palette initial color");
            paletteTest.Hex.Text = "#8ACCEE";
            if (paletteTest.Red.Value != 138 || paletteTest.Green.Value != 204 || paletteTest.Blue.Value != 238 || !paletteTest.ApplyButton.Enabled) throw new Exception("palette HEX to RGB");
            paletteTest.Hex.Text = "invalid";
            if (paletteTest.ApplyButton.Enabled) throw new Exception("palette invalid HEX accepted");
            paletteTest.Green.Value = 100;
            if (paletteTest.Hex.Text != "#8A64EE" || !paletteTest.ApplyButton.Enabled) throw new Exception("palette RGB to HEX");
            Application.DoEvents();
            foreach (BlueNumber number in new[] { paletteTest.Red, paletteTest.Green, paletteTest.Blue })
            {
                Control field = number.Controls[0];
                if (number.Height < 32 || field.Top < 0 || field.Bottom > number.ClientSize.Height
                    || number.Bottom > number.Parent!.ClientSize.Height)
                    throw new Exception("palette RGB field clipped");
            }
            if (paletteTest.ApplyButton.Region is not null) throw new Exception("palette button should not use clipping region");
            using (Bitmap rendered = new(paletteTest.Width, paletteTest.Height))
            {
                paletteTest.DrawToBitmap(rendered, new(Point.Empty, rendered.Size));
                rendered.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-color-picker.png"));
            }
            paletteTest.Close();
        }
        string path = Path.Combine(directory, "crosshair.txt");
        CrosshairSettings settings = new() { Enabled = true, AllMonitors = false, Shape = 3, Size = 42, Thickness = 4, Opacity = 70, Color = Color.Red, Gap = 24 };
        settings.Monitors.Add(Screen.PrimaryScreen!.DeviceName);
        settings.Save(path);
        CrosshairSettings loaded = CrosshairSettings.Load(path);
        if (loaded.Gap != 24) throw new Exception("crosshair gap persistence");
        if (!loaded.Enabled || loaded.AllMonitors || loaded.Shape != 3 || loaded.Size != 42 || loaded.Thickness != 4 || loaded.Opacity != 70 || loaded.Color.ToArgb() != Color.Red.ToArgb() || !loaded.Monitors.Contains(Screen.PrimaryScreen.DeviceName)) throw new Exception("crosshair persistence");

        Rectangle[] bounds = { new(0,0,1920,1080), new(-2560,-500,2560,1440), new(1920,0,1080,1920) };
        foreach (Rectangle bound in bounds)
        {
            Rectangle overlay = CrosshairOverlay.CenteredBounds(bound);
            // Checks that the overlay is 80 px up and left of each screen's centre, including
            // negative coordinates: for a screen at (-2560,-500) sized 2560×1440 the centre is
            // (-1280,220), so the overlay's left edge must be -1360.
            if (overlay.Left + 80 != bound.Left + bound.Width / 2 || overlay.Top + 80 != bound.Top + bound.Height / 2)
                throw new Exception("crosshair center");
        }
        using (CrosshairOverlay overlay = new(loaded, Screen.PrimaryScreen.Bounds))
        {
            if ((overlay.ExtendedStyle & (WS_EX_LAYERED|WS_EX_TRANSPARENT|WS_EX_TOOLWINDOW|WS_EX_NOACTIVATE)) != (WS_EX_LAYERED|WS_EX_TRANSPARENT|WS_EX_TOOLWINDOW|WS_EX_NOACTIVATE)
                || overlay.FormBorderStyle != FormBorderStyle.None || overlay.ShowInTaskbar || !overlay.TopMost || overlay.TransparencyKey != overlay.BackColor || Math.Abs(overlay.Opacity - .7) > .01)
                throw new Exception("crosshair transparency and click-through flags");
            overlay.TestLiveWindow();
        }
        for (int shape = 0; shape < 4; shape++)
        {
            using Bitmap bitmap = new(161, 161);
            settings.Shape = shape;
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Magenta);
                CrosshairOverlay.Draw(graphics, new(80, 80), settings);
            }
            int visible = 0;
            for (int y = 0; y < 161; y++)
                for (int x = 0; x < 161; x++)
                    if (bitmap.GetPixel(x,y).ToArgb() != Color.Magenta.ToArgb()) visible++;
            // Each shape must paint at least one pixel, at most 10000 of the 161×161 pixels, and
            // leave the corner untouched.
            if (visible == 0 || visible > 10000 || bitmap.GetPixel(0,0).ToArgb() != Color.Magenta.ToArgb()) throw new Exception("crosshair shape rendering");
        }

        using (CrosshairController controller = new())
        {
            controller.Refresh(loaded, Screen.AllScreens);
            Application.DoEvents();
            if (controller.Count != 1) throw new Exception("selected monitor overlay");
            loaded.AllMonitors = true;
            controller.Refresh(loaded, Screen.AllScreens);
            if (controller.Count != Screen.AllScreens.Length) throw new Exception("all monitors overlay");
            loaded.Enabled = false;
            controller.Refresh(loaded, Screen.AllScreens);
            if (controller.Count != 0) throw new Exception("hide overlay");
        }
        File.Delete(path);
        using (MainForm form = new(false, directory))
        {
            form.Show(); Application.DoEvents();
            TabControl navigationTabs = form.navigationTabs;
            if (form.crosshairEnabled.Visible || form.crosshairEnabled.Parent is not null) throw new Exception("screen crosshair toggle removed");
            Rectangle tab = navigationTabs.GetTabRect(2);
            var mouseClick = typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)!;
            mouseClick.Invoke(navigationTabs, new object[] { new MouseEventArgs(MouseButtons.Left, 1, tab.Left + 5, tab.Top + 5, 0) });
            // Clicking the crosshair tab only navigates; it must not turn the overlay on or off.
            if (form.crosshairEnabled.Checked || form.crosshairController.Count != 0) throw new Exception("tab click enabled overlay");
            navigationTabs.SelectedIndex = 2; Application.DoEvents();
            foreach (Control control in form.editorPane.Controls[0].Controls)
                if (control is Button button && button.Text == "Включить / выключить") throw new Exception("duplicate editor overlay toggle");
            form.topCrosshairButton.PerformClick();
            if (!form.crosshairEnabled.Checked || form.crosshairController.Count != Screen.AllScreens.Length) throw new Exception("overlay toggle button on");
            mouseClick.Invoke(navigationTabs, new object[] { new MouseEventArgs(MouseButtons.Left, 1, tab.Left + 5, tab.Top + 5, 0) });
            if (!form.crosshairEnabled.Checked || form.crosshairController.Count != Screen.AllScreens.Length) throw new Exception("tab click disabled overlay");
            form.topCrosshairButton.PerformClick();
            if (form.crosshairEnabled.Checked || form.crosshairController.Count != 0) throw new Exception("overlay toggle button off");
            form.crosshairShape.SelectedIndex = 1;
            form.crosshairSize.Value = 40;
            var mouseDown = typeof(BlueNumber).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)!;
            mouseDown.Invoke(form.crosshairSize, new object[] { new MouseEventArgs(MouseButtons.Left,1,form.crosshairSize.Width-10,5,0) });
            if (form.crosshairSize.Value != 41) throw new Exception("custom number up arrow");
            mouseDown.Invoke(form.crosshairSize, new object[] { new MouseEventArgs(MouseButtons.Left,1,form.crosshairSize.Width-10,form.crosshairSize.Height-5,0) });
            if (form.crosshairSize.Value != 40) throw new Exception("custom number down arrow");
            TextBox field = (TextBox)form.crosshairSize.Controls[0];
            field.Text = "100";
            if (form.crosshairSize.Value != 100 || field.Region is not null || field.Bottom > form.crosshairSize.Height || form.crosshairSize.Region is not null)
                throw new Exception("custom field input or clipping");
            form.crosshairSize.Value = 40;
            form.crosshairShape.SelectedIndex = 3;
            form.crosshairGap.Value = 30;
            form.ApplyCrosshairDraft();
            if (CrosshairSettings.Load(path).Gap != 30 || !form.crosshairGap.Enabled) throw new Exception("gap UI persistence");
            using (Bitmap gapBitmap = new(161, 161))
            {
                using (Graphics graphics = Graphics.FromImage(gapBitmap))
                {
                    graphics.Clear(Color.Magenta);
                    CrosshairOverlay.Draw(graphics, new(80, 80), form.crosshairSettings);
                }
                // With a gap of 30, the centre pixel must stay background while a pixel 20 px to
                // the right carries the crosshair color.
                if (gapBitmap.GetPixel(80, 80).ToArgb() != Color.Magenta.ToArgb()
                    || gapBitmap.GetPixel(100, 80).ToArgb() != form.crosshairSettings.Color.ToArgb())
                    throw new Exception("gap rendering");
            }

            form.crosshairShape.SelectedIndex = 1;
            form.ApplyCrosshairDraft();
            if (CrosshairSettings.Load(path).Shape != 1 || CrosshairSettings.Load(path).Size != 40) throw new Exception("crosshair UI persistence");
            navigationTabs.SelectedIndex = 2; Application.DoEvents();
            using (Bitmap top = new(form.Width, form.Height))
            {
                form.DrawToBitmap(top, new(Point.Empty, top.Size));
                top.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-crosshair.png"));
            }
            form.Close();
        }
    }
    /// <summary>
    /// Builds the two-pane crosshair workspace: a preset grid on the left and, in a 350-px right
    /// column, the editor moved out of the page. The custom preset comes from crosshair-custom.txt,
    /// or from a copy of the applied settings if that file is missing or unreadable. Selecting a
    /// preset only loads the draft; activating it or pressing Apply commits the draft.
    /// </summary>
    private void InitializePresetLibrary(TabPage page, TableLayoutPanel editor)
    {
        customCrosshairPath = Path.Combine(Path.GetDirectoryName(crosshairPath)!, "crosshair-custom.txt");
        CrosshairSettings loaded = crosshairSettings.Copy();
        try { if (File.Exists(customCrosshairPath)) loaded = CrosshairSettings.Load(customCrosshairPath); }
        catch (Exception exception) { draftStatus.Text = "Не удалось загрузить кастомный прицел: " + exception.Message; }
        customCrosshair = new() { IsCustom = true, Player="Кастомный", Game=string.Empty, Team=string.Empty, Source=string.Empty, Original=string.Empty, Settings=loaded };
        // Inserting at index 0 keeps the custom preset first in every filtered list, which the
        // tests rely on.
        crosshairCatalog.Insert(0, customCrosshair);
        crosshairWorkspace = new() { Dock=DockStyle.Fill, AutoSize=false, ColumnCount=2, RowCount=1, GrowStyle=TableLayoutPanelGrowStyle.FixedSize, Margin=Padding.Empty };
        crosshairWorkspace.MinimumSize = new(800, 0);
        crosshairWorkspace.ColumnStyles.Add(new(SizeType.Percent, 100));
        crosshairWorkspace.ColumnStyles.Add(new(SizeType.Absolute, 350));
        crosshairWorkspace.RowStyles.Add(new(SizeType.Percent, 100));
        presetPane = new() { Dock=DockStyle.Fill, Height=490, Margin=new(0,0,16,0), Padding=new(10), BackColor=Color.FromArgb(20,28,35) };
        editorPane = new() { Dock=DockStyle.Fill, AutoScroll=true, Margin=Padding.Empty, Padding=new(10), BackColor=Color.FromArgb(20,28,35) };
        // The editor panel was added straight to the page by InitializeCrosshair; it is moved into
        // the right pane here.
        page.Controls.Remove(editor); editorPane.Controls.Add(editor);
        TableLayoutPanel left = new() { Dock=DockStyle.Fill, ColumnCount=1, RowCount=3, BackColor=GradientTheme.Canvas };
        left.RowStyles.Add(new(SizeType.AutoSize)); left.RowStyles.Add(new(SizeType.Percent, 100)); left.RowStyles.Add(new(SizeType.AutoSize));
        FlowLayoutPanel search = new() { Dock=DockStyle.Fill, AutoSize=true, WrapContents=false, Margin=new(4,0,4,4), BackColor=GradientTheme.Canvas,
            Visible = false };
        presetSearch.Width=220; presetSearch.Height=34; presetSearch.AccessibleName="Поиск пресетов";
        presetSearch.BackColor=Color.FromArgb(28,39,47); presetSearch.ForeColor=GradientTheme.Text; presetSearch.BorderStyle=BorderStyle.FixedSingle;
        presetGame.DropDownStyle=ComboBoxStyle.DropDownList; presetGame.FlatStyle=FlatStyle.Flat;
        presetGame.BackColor=Color.FromArgb(28,39,47); presetGame.ForeColor=GradientTheme.Text;
        presetGame.Items.AddRange(new object[] { "Все игры", "CS2", "VALORANT", "Calvino" });
        presetGame.SelectedIndex = 0;
        presetGame.Width=150; presetGame.Height=34; presetGame.AccessibleName="Фильтр по игре";
        search.Controls.Add(presetSearch); search.Controls.Add(presetGame); left.Controls.Add(search,0,0);
        presetList.Dock = DockStyle.Fill; left.Controls.Add(presetList,0,1);
        Button current = new() { Text="Мои текущие настройки", AutoSize=true, Height=42, BackColor=Color.FromArgb(27,95,92), ForeColor=GradientTheme.Text, Margin=new(4,8,4,4) };
        // Clears the grid selection and loads the applied settings into the draft. With no preset
        // selected, a later apply will not overwrite the custom preset file.
        current.Click += (_,_) => { presetList.ClearSelected(); LoadDraft(crosshairSettings); presetInfo.Text = "Текущие пользовательские настройки"; presetSource.Text = string.Empty; presetSource.Visible = false; };
        left.Controls.Add(current,0,2);
        presetPane.Controls.Add(left); crosshairWorkspace.Controls.Add(presetPane,0,0); crosshairWorkspace.Controls.Add(editorPane,1,0);
        page.Controls.Add(crosshairWorkspace);
        presetInfo.AutoSize=true; presetInfo.MaximumSize=new(320,0); presetInfo.Text="Текущие пользовательские настройки"; presetInfo.Font=AppTypography.Create(11,true); presetInfo.ForeColor=GradientTheme.Text;
        presetSource.AutoSize=true; presetSource.MaximumSize=new(320,0); presetSource.Font=AppTypography.Create(10); presetSource.LinkColor=GradientTheme.Accent;
        presetSource.LinkClicked += (_,_) => { CrosshairPreset? preset=presetList.SelectedItem as CrosshairPreset; if(preset is null) return; try { Process.Start(preset.Source); } catch(Exception exception){ MessageBox.Show("Не удалось открыть источник: "+exception.Message); } };
        // Editor order after these insertions: preset name (0), source link (1), preview (2),
        // Apply button (3), draft status (4), then the original label and setting rows.
        editor.Controls.Add(presetInfo); editor.Controls.SetChildIndex(presetInfo,0); editor.Controls.Add(presetSource); editor.Controls.SetChildIndex(presetSource,1);
        presetSource.Visible = false;
        editor.Controls.Add(crosshairPreview); editor.Controls.SetChildIndex(crosshairPreview,2);
        Button apply=new(){Text="Применить изменения",AutoSize=true,Height=42,BackColor=Color.FromArgb(27,95,92),ForeColor=GradientTheme.Text,Margin=new(0,10,0,6)};
        applyCrosshairButton=apply;apply.Click+=(_,_)=>ApplyCrosshairDraft(); editor.Controls.Add(apply); editor.Controls.SetChildIndex(apply,3);
        draftStatus.AutoSize=true;draftStatus.MaximumSize=new(320,0);draftStatus.Font=AppTypography.Create(10);draftStatus.ForeColor=GradientTheme.Muted;editor.Controls.Add(draftStatus); editor.Controls.SetChildIndex(draftStatus,4);
        crosshairPreview.Height = 72; SoftStyle.Round(crosshairPreview);
        // Narrows the labels and the row contents (label 110 px, control 150 px) so they fit the
        // 350-px column.
        foreach (Control child in editor.Controls) { if(child is Label label) label.MaximumSize=new(314,0); if(child is FlowLayoutPanel row) foreach(Control item in row.Controls) item.Width=item is Label?110:150; }
        presetSearch.TextChanged += (_,_)=>FilterPresets();presetGame.SelectedIndexChanged += (_,_)=>FilterPresets();
        // Selecting a preset loads a copy of its settings into the draft and shows only the player
        // name. Nothing is applied or saved until activation or Apply.
        presetList.SelectedIndexChanged += (_,_)=>{if(presetList.SelectedItem is CrosshairPreset preset){LoadDraft(preset.Settings);presetInfo.Text=preset.Player;presetSource.Text=string.Empty;presetSource.Visible=false;}};
        presetList.ItemActivated+=(_,_)=>ApplyCrosshairDraft();
        page.SizeChanged += (_, _) => LayoutPresetLibrary(page.ClientSize.Width);
        FilterPresets();
        LayoutPresetLibrary(page.ClientSize.Width);
        // The preview holds the same object as the draft, so draft edits only need an Invalidate
        // to appear in it. LoadDraft and PopulateDraft re-point it whenever the draft object is
        // replaced.
        crosshairPreview.Settings=crosshairDraft;
    }

    /// <summary>
    /// Restores the side-by-side layout: the editor in column 1, each pane spanning one column, and
    /// a single full-height row. The preset pane is given the workspace's current height.
    /// </summary>
    private void LayoutPresetLibrary(int width)
    {
        if (crosshairWorkspace is null) return;
        crosshairWorkspace.SuspendLayout();
        crosshairWorkspace.SetCellPosition(editorPane, new(1, 0));
        crosshairWorkspace.SetColumnSpan(presetPane, 1);
        crosshairWorkspace.SetColumnSpan(editorPane, 1);
        crosshairWorkspace.RowStyles[0].SizeType = SizeType.Percent;
        crosshairWorkspace.RowStyles[0].Height = 100;
        presetPane.Height = crosshairWorkspace.Height;
        crosshairWorkspace.ResumeLayout(true);
    }

    /// <summary>
    /// Rebuilds the grid from the catalog using each preset's own Matches test against the search
    /// text and game filter, inside Begin/EndUpdate to avoid repainting per item. The previous
    /// selection is restored only if it survived the filter.
    /// </summary>
    private void FilterPresets()
    {
        object? selected = presetList.SelectedItem;
        presetList.BeginUpdate(); presetList.Items.Clear();
        foreach(CrosshairPreset preset in crosshairCatalog) if(preset.Matches(presetSearch.Text,presetGame.Text)) presetList.Items.Add(preset);
        if(selected is not null && presetList.Items.Contains(selected)) presetList.SelectedItem=selected;
        presetList.EndUpdate();
    }

    /// <summary>
    /// Copies the source so editing the draft never changes a catalog preset or the applied
    /// settings.
    /// </summary>
    private void LoadDraft(CrosshairSettings source) { crosshairDraft=source.Copy(); PopulateDraft(); draftStatus.Text="Предпросмотр. Ещё не применено."; }

    /// <summary>
    /// Writes every draft field into the editor controls while the loading flag suppresses
    /// CrosshairDraftChanged. The gap control is enabled only for shape 3.
    /// </summary>
    private void PopulateDraft()
    {
        loadingCrosshair=true;
        crosshairShape.SelectedIndex=crosshairDraft.Shape; crosshairSize.Value=crosshairDraft.Size; crosshairThickness.Value=crosshairDraft.Thickness;crosshairGap.Value=crosshairDraft.Gap;crosshairGap.Enabled=crosshairDraft.Shape==3;
        crosshairOpacity.Value=crosshairDraft.Opacity; crosshairColor.SelectedColor=crosshairDraft.Color;
        loadingCrosshair=false; crosshairPreview.Settings=crosshairDraft;crosshairPreview.Invalidate();
        UpdateCrosshairEditorAppearance();
    }

    /// <summary>
    /// Copies the editor's shape, size, thickness, gap and opacity into the draft; color is handled
    /// by the picker handler. It then repaints the shared preview and the Apply highlight.
    /// </summary>
    private void CrosshairDraftChanged()
    {
        if(loadingCrosshair) return;
        crosshairDraft.Shape=crosshairShape.SelectedIndex;crosshairDraft.Size=crosshairSize.Value;crosshairDraft.Thickness=crosshairThickness.Value;crosshairDraft.Gap=crosshairGap.Value;crosshairDraft.Opacity=crosshairOpacity.Value;
        crosshairGap.Enabled=crosshairDraft.Shape==3;
        draftStatus.Text="Изменения не применены.";crosshairPreview.Invalidate();
        UpdateCrosshairEditorAppearance();
    }

    /// <summary>
    /// When the custom preset is selected, a copy of the draft is first saved to its file and
    /// becomes that preset's settings; a save failure stops here with nothing applied. The draft's
    /// appearance is then copied into the applied settings, and CrosshairChanged rebuilds the
    /// overlays and saves. The enabled flag and monitor targets stay as they were.
    /// </summary>
    private void ApplyCrosshairDraft()
    {
        CrosshairPreset? preset=presetList.SelectedItem as CrosshairPreset;
        if(preset is not null && preset.IsCustom)
        {
            try{CrosshairSettings copy=crosshairDraft.Copy();copy.Save(customCrosshairPath);customCrosshair.Settings=copy;presetList.Invalidate(true);}
            catch(Exception exception){draftStatus.Text="Кастомный прицел не сохранён: "+exception.Message;return;}
        }
        crosshairSettings.CopyAppearanceFrom(crosshairDraft);
        CrosshairChanged();
        draftStatus.Text="Настройки применены"+(crosshairSettings.Enabled?"." : "; прицел выключен.");
    }

    /// <summary>
    /// Checks the catalog size, that exactly 30 originals have unique names and settings, the game
    /// and search filters, that selecting a preset or editing the draft does not apply it, that
    /// applying keeps the enabled flag and monitor targets, and that the custom preset persists
    /// across a restart.
    /// </summary>
    internal static void TestPresetLibrary(string directory)
    {
        using (MainForm form = new(false, directory))
        {
            form.Show(); Application.DoEvents();
            TabControl tabs = form.navigationTabs;
            tabs.SelectedIndex=2;form.ClientSize=new(1120,840);Application.DoEvents();
            if(form.crosshairWorkspace.GetCellPosition(form.editorPane).Column!=1 || form.editorPane.Left<=form.presetPane.Left) throw new Exception("presets wide layout");
            if(form.presetList.Items.Count!=41 || !((CrosshairPreset)form.presetList.Items[0]).IsCustom) throw new Exception("30 original presets added to catalog");
            HashSet<string> names=new(StringComparer.OrdinalIgnoreCase); HashSet<string> fingerprints=new();
            foreach(object item in form.presetList.Items)
            {
                CrosshairPreset preset=(CrosshairPreset)item; if(!preset.IsOriginal) continue;
                if(!names.Add(preset.Player)) throw new Exception("duplicate original preset name");
                string fingerprint=preset.Settings.Shape+":"+preset.Settings.Size+":"+preset.Settings.Thickness+":"+preset.Settings.Gap+":"+preset.Settings.Opacity+":"+preset.Settings.Color.ToArgb();
                if(!fingerprints.Add(fingerprint)) throw new Exception("duplicate original preset settings");
            }
            if(names.Count!=30 || fingerprints.Count!=30) throw new Exception("exactly 30 unique Calvino originals");
            if(form.presetSearch.Visible || form.presetGame.Visible || form.presetList.Height<240) throw new Exception("preset filter controls stay out of the card area");
            form.presetList.TestThreeColumns();
            form.presetList.TestScrolling();
            if(form.editorPane.Width>360) throw new Exception("compact right editor");
            string saved=File.ReadAllText(form.crosshairPath);
            // The filter keeps the custom entry first, so the first matching catalog preset
            // appears at index 1.
            form.presetGame.SelectedItem="CS2";if(form.presetList.Items.Count!=8 || !((CrosshairPreset)form.presetList.Items[0]).IsCustom || ((CrosshairPreset)form.presetList.Items[1]).Player!="donk") throw new Exception("game filter");
            form.presetGame.SelectedItem="Calvino";if(form.presetList.Items.Count!=31 || !((CrosshairPreset)form.presetList.Items[1]).IsOriginal) throw new Exception("original preset category filter");
            form.presetGame.SelectedItem="Все игры";
            form.presetSearch.Text="tEnZ";if(form.presetList.Items.Count!=1) throw new Exception("preset search");
            form.presetSearch.Text="not-found";if(form.presetList.Items.Count!=0) throw new Exception("preset empty search");
            form.presetSearch.Clear();
            if(File.ReadAllText(form.crosshairPath)!=saved) throw new Exception("search and filtering do not apply presets");
            form.allCrosshairMonitors.Checked=false;form.crosshairMonitors.SetItemChecked(0,true);
            string monitorsBefore=File.ReadAllText(form.crosshairPath);
            int beforeSize=form.crosshairSettings.Size,beforeOpacity=form.crosshairSettings.Opacity;bool beforeEnabled=form.crosshairSettings.Enabled,beforeAll=form.crosshairSettings.AllMonitors;
            form.presetList.SelectedIndex=1;if(form.crosshairSettings.Size!=beforeSize || form.crosshairSettings.Opacity!=beforeOpacity || form.crosshairSettings.Enabled!=beforeEnabled || File.ReadAllText(form.crosshairPath)!=monitorsBefore) throw new Exception("passive selection applied unexpectedly");
            form.presetList.TestThreeColumns();
            CrosshairSettings reloaded=CrosshairSettings.Load(form.crosshairPath); CrosshairSettings original=((CrosshairPreset)form.presetList.Items[1]).Settings;
            if(form.crosshairSettings.Shape!=original.Shape || form.crosshairSettings.Size!=original.Size || form.crosshairSettings.Thickness!=original.Thickness || form.crosshairSettings.Gap!=original.Gap || form.crosshairSettings.Opacity!=original.Opacity || form.crosshairSettings.Color.ToArgb()!=original.Color.ToArgb() || reloaded.Shape!=original.Shape || reloaded.Size!=original.Size || reloaded.Thickness!=original.Thickness || reloaded.Gap!=original.Gap || reloaded.Opacity!=original.Opacity || reloaded.Color.ToArgb()!=original.Color.ToArgb() || reloaded.Enabled!=beforeEnabled || reloaded.AllMonitors!=beforeAll || !reloaded.Monitors.Contains(((Screen)form.crosshairMonitors.Items[0]).DeviceName)) throw new Exception("click applies all preset settings and retains targets and enabled state");
            if(form.presetInfo.Text!="donk" || form.presetSource.Visible || form.crosshairMonitors.Visible || form.allCrosshairMonitors.Visible || form.crosshairStatus.Visible) throw new Exception("nickname-only preset display");
            form.crosshairSize.Value=50;form.crosshairOpacity.Value=60;
            Application.DoEvents();
            using(Bitmap frame=new(form.Width,form.Height)){form.DrawToBitmap(frame,new(Point.Empty,frame.Size));frame.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-presets-wide.png"));}
            if(form.crosshairSettings.Size!=((CrosshairPreset)form.presetList.Items[1]).Settings.Size) throw new Exception("editor draft edit applied unexpectedly");
            using (Bitmap preview=new(form.crosshairPreview.Width,form.crosshairPreview.Height))
            {
                form.crosshairPreview.DrawToBitmap(preview,new(Point.Empty,preview.Size));
                bool changed=false;
                for(int y=0;y<preview.Height;y++)
                    for(int x=0;x<preview.Width;x++)
                        if(preview.GetPixel(x,y).ToArgb()!=form.crosshairPreview.BackColor.ToArgb()) changed=true;
                if(!changed) throw new Exception("blank preview; bounds="+form.crosshairPreview.Bounds+"; visible="+form.crosshairPreview.Visible+"; size="+form.crosshairDraft.Size);
            }
            form.ApplyCrosshairDraft();CrosshairSettings draftSaved=CrosshairSettings.Load(form.crosshairPath);
            if(form.crosshairSettings.Size!=50 || form.crosshairSettings.Opacity!=60 || form.crosshairSettings.Enabled!=beforeEnabled || form.crosshairSettings.AllMonitors!=beforeAll) throw new Exception("editor changes apply");
            if(draftSaved.Size!=50 || draftSaved.AllMonitors || !draftSaved.Monitors.Contains(((Screen)form.crosshairMonitors.Items[0]).DeviceName)) throw new Exception("preset apply persistence");
            Application.DoEvents();
            using(Bitmap frame=new(form.Width,form.Height)){form.DrawToBitmap(frame,new(Point.Empty,frame.Size));frame.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-presets-wide.png"));}
            form.ClientSize=new(720,720);Application.DoEvents();
            if(form.crosshairWorkspace.GetCellPosition(form.editorPane).Column!=1 || form.editorPane.Left<=form.presetPane.Left) throw new Exception("presets narrow right layout");
            form.presetList.TestThreeColumns();
            form.presetList.SelectedIndex=0;int customSize=form.crosshairSettings.Size;
            form.crosshairSize.Value=38;form.crosshairGap.Value=14;
            if(form.crosshairSettings.Size!=customSize) throw new Exception("custom draft applied without command");
            form.ApplyCrosshairDraft();if(CrosshairSettings.Load(form.customCrosshairPath).Size!=38) throw new Exception("custom save");
            form.presetList.SelectedIndex=1;form.presetList.SelectedIndex=0;if(form.crosshairSize.Value!=38 || form.crosshairGap.Value!=14) throw new Exception("custom selection restores edits");
            using(Bitmap frame=new(form.Width,form.Height)){form.DrawToBitmap(frame,new(Point.Empty,frame.Size));frame.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-presets-narrow.png"));}
            form.Close();
        }
        using(MainForm reopened=new(false,directory)){reopened.presetList.SelectedIndex=0;if(!((CrosshairPreset)reopened.presetList.Items[0]).IsCustom || reopened.crosshairSize.Value!=38 || reopened.crosshairGap.Value!=14) throw new Exception("custom restart persistence");reopened.Close();}
    }

    /// <summary>
    /// Draws a 34×38 potato sticker from three Bézier segments that form a closed outline, filled,
    /// outlined and dotted with four small spots. The caller owns the returned bitmap.
    /// </summary>
    private static Bitmap CreatePotatoSticker()
    {
        Bitmap bitmap=new(34,38);
        using (Graphics graphics=Graphics.FromImage(bitmap)) using (GraphicsPath path=new()) using (SolidBrush fill=new(Color.FromArgb(215,172,103))) using (Pen pen=new(Color.FromArgb(255,236,198),2)) using (SolidBrush eye=new(Color.FromArgb(151,105,54)))
        {
            graphics.SmoothingMode=SmoothingMode.AntiAlias;
            path.AddBezier(8,8,15,-1,30,3,30,14);
            path.AddBezier(30,14,36,27,20,39,10,33);
            path.AddBezier(10,33,0,30,1,17,8,8);
            path.CloseFigure();
            graphics.FillPath(fill,path);
            graphics.DrawPath(pen,path);
            graphics.FillEllipse(eye,12,9,3,2);
            graphics.FillEllipse(eye,23,15,3,3);
            graphics.FillEllipse(eye,8,22,3,2);
            graphics.FillEllipse(eye,18,28,3,2);
        }
        return bitmap;
    }

    /// <summary>
    /// Builds the fourth tab with two large buttons that ask PotatoDriver.Change to apply its
    /// preset or restore driver defaults, and show its returned text. In test mode nothing is
    /// changed and only a notice is shown.
    /// </summary>
    private void InitializePotatoGraphics(TabControl tabs)
    {
        TabPage page=new("POTATO GRAPHICS"){Padding=new(18),AutoScroll=true};
        FlowLayoutPanel content=new(){Dock=DockStyle.Top,AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};
        Label result=new(){Text="ROB RUN / rob run.exe",AutoSize=true,MaximumSize=new(520,0),Margin=new(3,18,3,3),Font=AppTypography.Create(11)};
        Button apply=new(){Text="Включить potato graphics",AutoSize=true,MinimumSize=new(400,84),Padding=new(20,12,20,12),Font=AppTypography.Create(16,true),Margin=new(3,3,3,18)};
        Button reset=new(){Text="Сбросить по умолчанию",AutoSize=true,MinimumSize=new(400,84),Padding=new(20,12,20,12),Font=AppTypography.Create(16,true)};
        Action<bool> run=restore =>
        {
            if(testMode){result.Text="Тестовый режим: драйвер не изменён.";return;}
            // Each action asks for OK first; on restore, the prompt states that only the preset's
            // 21 parameters are reset.
            if(MessageBox.Show(this,restore?"Сбросить 21 параметр пресета ROB RUN к умолчаниям драйвера? Остальные параметры не изменятся.":"Применить potato graphics к ROB RUN? Закройте игру перед применением.","potato graphics",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK) return;
            // Both buttons are disabled and a wait cursor shown while the call runs on the UI
            // thread. The finally block re-enables them even when the call throws, and the error
            // is shown in the label and a warning box.
            apply.Enabled=reset.Enabled=false;UseWaitCursor=true;
            try{result.Text=PotatoDriver.Change(restore);}
            catch(Exception exception){result.Text="Не применено: "+exception.Message;MessageBox.Show(this,result.Text,"potato graphics",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
            finally{UseWaitCursor=false;apply.Enabled=reset.Enabled=true;}
        };
        apply.Click+=(_,_)=>run(false);reset.Click+=(_,_)=>run(true);
        FlowLayoutPanel actions=new(){AutoSize=true,FlowDirection=FlowDirection.LeftToRight,WrapContents=false,Margin=Padding.Empty};
        apply.Margin=new(3,3,18,3); reset.Margin=new(3);
        actions.Controls.Add(apply);actions.Controls.Add(reset);content.Controls.Add(actions);content.Controls.Add(result);
        page.Controls.Add(content); tabs.TabPages.Add(page);
    }

    /// <summary>
    /// Adds a subscription item to the tray menu and checks the licence every 30 seconds. On the
    /// first failed check the timer stops, both effects are turned off, the error is shown, and the
    /// app exits for real, with `exitRequested` set so the close is not diverted to the tray.
    /// </summary>
    private void InitializeSubscription()
    {
        ToolStripMenuItem item=new("Подписка");
        item.Click+=(_,_)=>{using Form form=Licensing.Window(false, null);form.ShowDialog(this);};
        tray.ContextMenuStrip!.Items.Insert(1,item);
        System.Windows.Forms.Timer timer=new(){Interval=30000};
        timer.Tick+=(_,_)=>{string error; if(Licensing.Load(out error)) return; timer.Stop(); enabled.Checked=false; crosshairEnabled.Checked=false; MessageBox.Show(this,error,"Подписка Calvino",MessageBoxButtons.OK,MessageBoxIcon.Warning); exitRequested=true; Close();};
        // The timer is disposed when the form closes, so no check can fire against a disposed
        // form.
        FormClosed+=(_,_)=>timer.Dispose();timer.Start();
    }
}
