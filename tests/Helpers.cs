using System;
using System.IO;
using AVvc.Dsx;
using Microsoft.Win32;
using Xunit;

/// <summary>Every test touches the same registry keys and stand-in card, so none runs beside another.</summary>
[CollectionDefinition("card", DisableParallelization = true)]
public class CardCollection { }

[Collection("card")]
public abstract class CardTest : IDisposable
{
    public const string M780 = "DorteRo M780 PCIe Audio/Video Capture 1";
    public const string VC = @"SOFTWARE\DorteRo\VC";

    protected readonly StringWriter Output = new StringWriter();
    readonly TextWriter stdout = Console.Out;

    protected CardTest()
    {
        Registry.CurrentUser.DeleteSubKeyTree(VC, false);
        Environment.SetEnvironmentVariable("AVVC_DEVICES", M780);
        Console.SetOut(Output);
    }

    public virtual void Dispose()
    {
        Console.SetOut(stdout);
        Registry.CurrentUser.DeleteSubKeyTree(VC, false);
        foreach (string name in new[] { "AVVC_DEVICES", "AVVC_FAULT", "MCE_PLAYSTATE", "MCE_RECORDINGS" })
            Environment.SetEnvironmentVariable(name, null);
    }

    /// <summary>A fresh handle on the stand-in card at index i, as the add-ins open it.</summary>
    protected static MiniCap Card(int i = 0)
    {
        return new MiniCap(new Filters().VideoInputDevices[i], null);
    }

    protected static RegistryKey Saved(string card = M780)
    {
        return Registry.CurrentUser.OpenSubKey(VC + @"\" + card + @"\Amp");
    }
}

/// <summary>A test with Media Center's stand-in host: its render window is closed afterwards, and so
/// is every capture view that CapProxy opened.</summary>
public abstract class HostTest : CardTest
{
    protected readonly Microsoft.MediaCenter.Hosting.AddInHost Host = new Microsoft.MediaCenter.Hosting.AddInHost();

    protected static AVva.View.Sticker Sticker
    {
        get
        {
            return (AVva.View.Sticker)typeof(AVva.CapProxy).GetField("StickerView",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        }
    }

    public override void Dispose()
    {
        foreach (System.Windows.Forms.Form form in new System.Collections.Generic.List<System.Windows.Forms.Form>(
            System.Linq.Enumerable.OfType<System.Windows.Forms.Form>(System.Windows.Forms.Application.OpenForms)))
            form.Dispose();
        Sticker?.Dispose();
        Host.RenderWindow.Dispose();
        System.Windows.Forms.Application.DoEvents();
        base.Dispose();
    }
}
