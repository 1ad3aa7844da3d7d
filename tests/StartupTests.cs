using System;
using AVvc.Dsx;
using Microsoft.MediaCenter.Hosting;
using Microsoft.Win32;
using Xunit;

public class StartupTests : CardTest
{
    static void Launch()
    {
        new AVAmpc.Root().Launch(new AddInHost());
    }

    /// <summary>
    /// Takes the values as name, value pairs, so an even count is needed. For example, "Bri", 40
    /// becomes the value Bri = 40.
    /// </summary>
    static void Save(string card, params object[] values)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(VC + @"\" + card + @"\Amp"))
            for (int i = 0; i < values.Length; i += 2)
                key.SetValue((string)values[i], values[i + 1]);
    }

    [Fact]
    public void SavedValuesReachTheCardAndWhatItAcceptedIsStoredBack()
    {
        Card().ProcAmp.ResetAll = true;
        // Contrast 300 is above the card's maximum of 255, so the card clamps it to 255, and 255
        // is what gets stored back. Hue -5 lies within -128..127 and is kept.
        Save(M780, "Bri", 40, "Con", 300, "Hue", -5, "Sat", 90, "Sha", 3);

        Launch();

        ProcAmps amp = Card().ProcAmp;
        Assert.Equal(new[] { 40, 255, -5, 90, 3 }, new[] { amp.Brightness, amp.Contrast, amp.Hue, amp.Saturation, amp.Sharpness });
        using (RegistryKey key = Saved())
            Assert.Equal(255, key.GetValue("Con"));
    }

    [Fact]
    public void WithoutSavedKeyTheCardsValuesAreStored()
    {
        ProcAmps amp = Card().ProcAmp;
        amp.ResetAll = true;
        // With no saved key, the card's own values are stored: 77 for Brightness and the defaults
        // for the rest.
        amp.Brightness = 77;

        Launch();

        using (RegistryKey key = Saved())
            Assert.Equal(new object[] { 77, 128, 0, 128, 8 },
                new[] { key.GetValue("Bri"), key.GetValue("Con"), key.GetValue("Hue"), key.GetValue("Sat"), key.GetValue("Sha") });
    }

    [Fact]
    public void UnparsableValueIsAppliedAsZeroAndMissingValueKeepsTheCards()
    {
        ProcAmps amp = Card().ProcAmp;
        amp.ResetAll = true;
        amp.Hue = 20;
        amp.Saturation = 90;
        // The strings "bright" and "x" are applied as 0. Saturation is missing, so the card's 90
        // stays and is stored; Sharpness keeps 8.
        Save(M780, "Bri", "bright", "Con", 60, "Hue", "x");

        Launch();

        Assert.Equal(new[] { 0, 60, 0, 90, 8 }, new[] { amp.Brightness, amp.Contrast, amp.Hue, amp.Saturation, amp.Sharpness });
        using (RegistryKey key = Saved())
        {
            Assert.Equal(0, key.GetValue("Hue"));
            Assert.Equal(90, key.GetValue("Sat"));
        }
    }

    [Fact]
    public void NoVendorCardWritesNothing()
    {
        // A device list with only a non-vendor name leads to no VC key at all.
        Environment.SetEnvironmentVariable("AVVC_DEVICES", "USB2.0 Webcam");

        Launch();

        Assert.Null(Registry.CurrentUser.OpenSubKey(VC));
    }

    [Fact]
    public void TwoBdaCapturesPickTheSecond()
    {
        const string first = "DorteRo 716x BDA Analog Capture", second = "DorteRo 716x BDA Analog Capture #2";
        // The second BDA capture (index 2) is configured; the first keeps 128 and gets no key.
        Environment.SetEnvironmentVariable("AVVC_DEVICES", "USB2.0 Webcam;" + first + ";" + second);
        Card(1).ProcAmp.ResetAll = true;
        Card(2).ProcAmp.ResetAll = true;
        Save(second, "Bri", 10);

        Launch();

        Assert.Equal(128, Card(1).ProcAmp.Brightness);
        Assert.Equal(10, Card(2).ProcAmp.Brightness);
        Assert.Null(Saved(first));
    }

    [Fact]
    public void OneBdaCaptureBeforeAnotherDeviceIsTheOneConfigured()
    {
        const string bda = "DorteRo 716x BDA Analog Capture";
        // With a single BDA capture, it is picked even though it comes before another device.
        Environment.SetEnvironmentVariable("AVVC_DEVICES", bda + ";USB2.0 Webcam");
        Card(0).ProcAmp.ResetAll = true;
        Card(1).ProcAmp.ResetAll = true;
        Save(bda, "Bri", 10);

        Launch();

        Assert.Equal(new[] { 10, 128 }, new[] { Card(0).ProcAmp.Brightness, Card(1).ProcAmp.Brightness });
    }

    [Fact]
    public void NoProcAmpShowsTheWarning()
    {
        // With this fault, MiniCap.ProcAmp returns null, and the asserts expect a warning and no
        // saved key.
        Environment.SetEnvironmentVariable("AVVC_FAULT", "ProcAmp");

        Launch();

        Assert.Contains("Dialog [Warning] TV Tuner got video process amplifier problem", Output.ToString());
        Assert.Null(Saved());
    }
}
