// One test a job, each through the program's own classes as MainForm joins them. The README's test
// command runs them under Mono and Xvfb with the stand-ins from stubs/ found and the stand-in
// licence server started.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using ObleTix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calvino.Tests;

public class JobTests
{
    internal static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calvino-" + Guid.NewGuid().ToString("N"))).FullName;
    internal static T Get<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;
    internal static void Set(object owner, string name, object value) => owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(owner, value);
    internal static string LicenceFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObleTix");

    internal static void WaitFor(Func<bool> done)
    {
        for (DateTime end = DateTime.UtcNow.AddSeconds(30); !done() && DateTime.UtcNow < end;) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
    }

    [Fact]
    public void StartGateRefusesWithoutLicenceAndActivationReachesTheRefusingService()
    {
        File.Delete(Path.Combine(LicenceFolder, "license.dat"));
        Assert.False(Licensing.Load(out string error));
        Assert.Equal("Введите ключ доступа, полученный в Telegram-боте Calvino.", error);
        Assert.Null(Licensing.Current);

        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            if (key.GetValue("MachineGuid") is null) key.SetValue("MachineGuid", Guid.NewGuid().ToString());
        using Form window = Licensing.Window(true, error);
        window.Show(); Application.DoEvents();
        TextBox keyBox = window.Controls[0].Controls.OfType<TextBox>().Single();
        Button action = (Button)window.AcceptButton;
        Label info = window.Controls[0].Controls.OfType<Label>().First(label => label.Text == error);
        keyBox.Text = "CALVINO-123"; action.PerformClick();
        Assert.Equal("Проверьте формат ключа CALVINO-.", info.Text);
        keyBox.Text = "CALVINO-0000000A-0000000B-0000000C-0000000D-0000000E"; action.PerformClick();
        WaitFor(() => action.Enabled);
        Assert.Equal("Ключ не найден.", info.Text);
        Assert.Equal(DialogResult.None, window.DialogResult);
        Assert.False(File.Exists(Path.Combine(LicenceFolder, "license.dat")));
    }

    [Fact]
    public void ColourSlidersReachTheScreenEffectAndTheTrayOffersTheSubscription()
    {
        using MainForm form = new(false);
        form.Show(); Application.DoEvents();
        ObleTix.ColorMatrix effect = default;
        Get<BlueSlider>(form, "brightness").Value = 50;
        Get<BlueSlider>(form, "temperature").Value = 3000;
        Assert.True(Native.MagGetFullscreenColorEffect(ref effect));
        Assert.Equal(Colors.Create(50, 100, 3000, 100).Values, effect.Values);
        Assert.True(Get<StatusIconButton>(form, "topColorButton").Active);
        Get<StatusIconButton>(form, "topColorButton").PerformClick();
        Native.MagGetFullscreenColorEffect(ref effect);
        Assert.Equal(Colors.Create(100, 100, 6500, 100).Values, effect.Values);
        ToolStripItem subscription = Get<NotifyIcon>(form, "tray").ContextMenuStrip!.Items[1];
        Assert.Equal("Подписка", subscription.Text);
        Set(form, "exitRequested", true); form.Close();
    }

    [Fact]
    public void ProfilesCreateSaveRenameDeleteApplyAndPersist()
    {
        string folder = Folder();
        MainForm.TestProfiles(folder);
        MainForm.TestEnabledRestart(Folder());
    }

    [Fact]
    public void CrosshairOverlayTogglesOnScreensAndPersists()
    {
        // TestCrosshair runs its picker, persistence and overlay checks, then stops in the live
        // window check, which reads the window through user32; the overlay job's remaining part is tested below.
        Exception? stop = Record.Exception(() => MainForm.TestCrosshair(Folder()));
        Assert.Contains("CrosshairOverlay.TestLiveWindow", stop?.StackTrace ?? "no stop");
        string folder = Folder();
        using (MainForm form = new(false, folder))
        {
            form.Show(); Application.DoEvents();
            Get<StatusIconButton>(form, "topCrosshairButton").PerformClick();
            Assert.Equal(Screen.AllScreens.Length, Get<CrosshairController>(form, "crosshairController").Count);
            Get<BlueChoice>(form, "crosshairShape").SelectedIndex = 1;
            Set(form, "exitRequested", true); form.Close();
        }
        CrosshairSettings saved = CrosshairSettings.Load(Path.Combine(folder, "crosshair.txt"));
        Assert.True(saved.Enabled && saved.AllMonitors);
        using (MainForm restarted = new(false, folder))
            Assert.True(Get<CheckBox>(restarted, "crosshairEnabled").Checked);
    }

    [Fact]
    public void CrosshairEditorPickerAndPreviewChangeTheCrosshairOnlyOnApply()
    {
        string folder = Folder();
        using MainForm form = new(false, folder);
        form.Show(); Application.DoEvents();
        BlueNumber size = Get<BlueNumber>(form, "crosshairSize");
        size.Value = 40;
        typeof(BlueNumber).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(size, new object[] { new MouseEventArgs(MouseButtons.Left, 1, size.Width - 10, 5, 0) });
        using (CrosshairColorPicker picker = new(Color.Red)) { picker.Show(); picker.Hex.Text = "#8ACCEE"; picker.ApplyButton.PerformClick(); Assert.Equal(DialogResult.OK, picker.DialogResult); }
        CrosshairSettings draft = Get<CrosshairSettings>(form, "crosshairDraft");
        Assert.Equal(41, draft.Size);
        Assert.NotEqual(41, Get<CrosshairSettings>(form, "crosshairSettings").Size);
        CrosshairPreview preview = Get<CrosshairPreview>(form, "crosshairPreview");
        Assert.Same(draft, preview.Settings);
        form.GetType().GetMethod("ApplyCrosshairDraft", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, null);
        Assert.Equal(41, CrosshairSettings.Load(Path.Combine(folder, "crosshair.txt")).Size);
        form.Close();
    }

    [Fact]
    public void PresetLibrarySearchesFiltersSelectsAndKeepsTheCustomPreset()
    {
        string folder = Folder();
        new CrosshairSettings().Save(Path.Combine(folder, "crosshair.txt"));
        MainForm.TestPresetLibrary(folder);

        using MainForm form = new(false, folder);
        form.Show(); Get<TabControl>(form, "navigationTabs").SelectedIndex = 2; form.ClientSize = new(1120, 840); Application.DoEvents();
        PresetScrollBar bar = Get<PresetScrollBar>(Get<PresetGrid>(form, "presetList"), "scrollBar");
        bar.Refresh();
        Assert.True(bar.Maximum > 0 && bar.Region.IsVisible(bar.Width / 2, bar.Height - 10), "a press on the track below the thumb must reach the bar");
    }

    [Fact]
    public void SettingsWindowSetsMonitorsStartupAndCloseToTray() => MainForm.TestSettingsWindow(Folder());

    [Fact]
    public void TopButtonsTrayAndSubscriptionWindowWithoutLicence()
    {
        MainForm.TestTopButtons(Folder());
        Licensing.Load(out _);
        using Form subscription = Licensing.Window(false, "Лицензия не найдена.");
        subscription.Show(); Application.DoEvents();
        Assert.Equal("Calvino - Подписка", subscription.Text);
        Assert.Empty(subscription.Controls.Find("SubscriptionCountdown", true));
    }

    [Fact]
    public void PotatoGraphicsWritesAndRestoresTheDriverProfile()
    {
        string store = Path.Combine(Folder(), "store.txt");
        Environment.SetEnvironmentVariable("NVAPI_STORE", store);
        Assert.Equal("Применено параметров ROB RUN: 21 из 21. Перезапустите игру.", PotatoDriver.Change(false));
        string[] written = File.ReadAllLines(store);
        Assert.Equal(new[] { "profile\tROB RUN", "app\trob run.exe" }, written.Take(2));
        Assert.Contains("setting\t0x00738E8F\t48", written);
        Assert.Equal(21, written.Count(line => line.StartsWith("setting")));
        Assert.Equal("Сброшено параметров ROB RUN: 21 из 21. Перезапустите игру.", PotatoDriver.Change(true));
        Assert.DoesNotContain(File.ReadAllLines(store), line => line.StartsWith("setting"));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(LicenceFolder, "NvidiaBackups"), "before-*.txt"));
    }
}
