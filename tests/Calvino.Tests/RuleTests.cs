// The rules and error paths the jobs rest on, related cases grouped.
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ObleTix;
using Xunit;

namespace Calvino.Tests;

/// <summary>
/// Each test feeds one piece of the program's logic a failing or boundary input and checks the
/// exact message or numbers it produces. The licence test builds envelopes by hand and writes a
/// DPAPI-protected file for the loader, deleting it afterwards. The colour test reads the 5 by 5
/// matrix by index.
/// </summary>
public class RuleTests
{
    [Fact]
    public void LicenceValidationRefusesOtherAlgorithmsForeignSignaturesAndUnreadableFiles()
    {
        // Another algorithm with an empty signature gets the general message, not the signature
        // one.
        Assert.Equal("Неверная лицензия.", Assert.Throws<Exception>(() => Licensing.Validate("{\"algorithm\":\"none\",\"payload\":\"e30=\",\"signature\":\"\"}")).Message);
        byte[] payload = Encoding.UTF8.GetBytes("{\"version\":1,\"product\":\"Calvino\"}");
        using (RSACryptoServiceProvider foreign = new(2048))
        {
            // A fresh key signs a well-formed payload, so only the signing key differs and
            // validation must report the bad signature.
            string signature = Convert.ToBase64String(foreign.SignData(payload, CryptoConfig.MapNameToOID("SHA256")));
            string envelope = "{\"algorithm\":\"RSA-SHA256\",\"payload\":\"" + Convert.ToBase64String(payload) + "\",\"signature\":\"" + signature + "\"}";
            Assert.Equal("Подпись лицензии недействительна.", Assert.Throws<Exception>(() => Licensing.Validate(envelope)).Message);
        }
        string file = Path.Combine(Directory.CreateDirectory(JobTests.LicenceFolder).FullName, "license.dat");
        // Protecting under the current user lets the loader read it, and it must return false with
        // the general message rather than throw.
        File.WriteAllBytes(file, ProtectedData.Protect(Encoding.UTF8.GetBytes("{\"algorithm\":\"none\"}"), null, DataProtectionScope.CurrentUser));
        try
        {
            Assert.False(Licensing.Load(out string error));
            Assert.Equal("Неверная лицензия.", error);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void ColourEffectScalesMixesWarmsAndStretchesAroundGrey()
    {
        float[] identity = Colors.Create(100, 100, 6500, 100).Values;
        // Values 100, 100, 6500, 100 give the identity: indices 0, 6, 12, 18, 24 are 1, all others
        // 0.
        for (int i = 0; i < 25; i++) Assert.Equal(i % 6 == 0 ? 1f : 0f, identity[i]);
        float[] grey = Colors.Create(100, 0, 6500, 100).Values;
        // A second argument of 0 gives each colour row equal red, green and blue weights, so every
        // output channel is the same grey.
        for (int row = 0; row < 3; row++) Assert.True(grey[row * 5] == grey[row * 5 + 1] && grey[row * 5 + 1] == grey[row * 5 + 2]);
        // Those weights sum to 1, so grey input keeps its level.
        Assert.Equal(1f, grey[0] + grey[5] + grey[10], 3);
        float[] warm = Colors.Create(100, 100, 3000, 100).Values, cool = Colors.Create(100, 100, 10000, 100).Values;
        // At 3000 the red gain (index 0) exceeds the blue gain (index 12); at 10000 it is
        // reversed.
        Assert.True(warm[0] > warm[12] && cool[12] > cool[0]);
        float[] stretched = Colors.Create(50, 100, 6500, 200).Values;
        // With 50 and 200 the diagonal stays 1, the offset row adds -0.5 to each colour channel
        // and the constant term stays 1.
        Assert.Equal(new[] { 1f, -0.5f, -0.5f, -0.5f, 1f }, new[] { stretched[0], stretched[20], stretched[21], stretched[22], stretched[24] });
    }

    [Fact]
    public void CrosshairAppearanceLeavesVisibilityAndScreensApart()
    {
        CrosshairSettings first = new() { Enabled = true, AllMonitors = false }, second = first.Copy();
        second.Monitors.Add("screen-2"); second.Enabled = false;
        Assert.Empty(first.Monitors);
        // Appearance ignores Enabled and the monitor list, but not colour.
        Assert.True(second.HasSameAppearance(first));
        second.Color = Color.Red;
        Assert.False(second.HasSameAppearance(first));
        // Only the colour moves; first keeps its Enabled value and monitors.
        first.CopyAppearanceFrom(second);
        Assert.True(first.Enabled && first.Color.ToArgb() == Color.Red.ToArgb() && !first.Monitors.Contains("screen-2"));
    }

    [Fact]
    public void PotatoResetWithoutTheGameProfileChangesNothing()
    {
        string store = Path.Combine(JobTests.Folder(), "store.txt");
        Environment.SetEnvironmentVariable("NVAPI_STORE", store);
        Assert.Equal("Профиль ROB RUN отсутствует. Сбрасывать нечего.", PotatoDriver.Change(true));
        // A reset with no profile must return before the store file is created.
        Assert.False(File.Exists(store));
    }
}
