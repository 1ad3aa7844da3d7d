/*
 * Drives CapProxy's static members as the plug-in's page does and checks the card's picture
 * values, the saved registry key and whether the host closed. The page test also loads the page
 * markup from the plug-in's resources and checks the CapProxy names in it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AVva;
using AVvc.Dsx;
using Microsoft.MediaCenter.Hosting;
using Microsoft.Win32;
using Xunit;

public class PageTests : HostTest
{
    public PageTests()
    {
        Card().ProcAmp.ResetAll = true;
        CapProxy.Initialize();
    }

    [Fact]
    public void CurIndexPicksAValueThatTheStepsMoveAndTheDefaultsReset()
    {
        ProcAmps amp = Card().ProcAmp;
        // Index 1 is Contrast: 128 + 20 + 20 + 5 + 1 - 1 - 5 - 20 = 148. The down-one step counts
        // even though false is assigned.
        CapProxy.CurIndex = 1;
        CapProxy.CurValueFFF = true;
        CapProxy.CurValueFFF = true;
        CapProxy.CurValueFF = true;
        CapProxy.CurValueUpOne = true;
        CapProxy.CurValueDownOne = false;
        CapProxy.CurValueBB = true;
        CapProxy.CurValueBBB = true;
        Assert.Equal("   148'", CapProxy.CurValue);
        Assert.Equal(new[] { 128, 148 }, new[] { amp.Brightness, amp.Contrast });

        CapProxy.CurValueDefault = true;
        Assert.Equal(128, amp.Contrast);

        amp.Hue = 30;
        amp.Sharpness = 2;
        // Out-of-range indexes are held to the ends: 9 reads Sharpness (2 here), and -3 moves
        // Brightness from 128 to 129.
        CapProxy.CurIndex = 9;
        Assert.Equal("   2'", CapProxy.CurValue);
        CapProxy.CurIndex = -3;
        CapProxy.CurValueUpOne = true;
        Assert.Equal(129, amp.Brightness);

        // Unlike CurValueDefault, this resets every value: Brightness 129 to 128, Hue 30 to 0,
        // Sharpness 2 to 8.
        CapProxy.DefaultAll = true;
        Assert.Equal(new[] { 128, 0, 8 }, new[] { amp.Brightness, amp.Hue, amp.Sharpness });
    }

    [Fact]
    public void SaveWritesTheKeyAndClosesAndBecomesTheRestorePoint()
    {
        CapProxy.CurIndex = 0;
        CapProxy.CurValueFF = true;

        // Brightness is 128 + 5 = 133 at this point; Save stores it beside the other four defaults
        // and closes the application.
        CapProxy.Save();

        Assert.True(Host.ApplicationContext.Closed);
        using (RegistryKey key = Saved())
            Assert.Equal(new object[] { 133, 128, 0, 128, 8 },
                new[] { key.GetValue("Bri"), key.GetValue("Con"), key.GetValue("Hue"), key.GetValue("Sat"), key.GetValue("Sha") });
        CapProxy.CurValueFF = true;
        // After another +5 (138), Back returns to the saved 133, not to the card default.
        CapProxy.Back();
        Assert.Equal(133, Card().ProcAmp.Brightness);
    }

    [Fact]
    public void AbortRestoresAndClosesWhileBackRestoresAndStays()
    {
        CapProxy.CurIndex = 3;
        CapProxy.CurValueBBB = true;

        CapProxy.Back();
        Assert.Equal(128, Card().ProcAmp.Saturation);
        Assert.False(Host.ApplicationContext.Closed);

        CapProxy.CurValueBBB = true;
        // Abort restores Saturation the way Back does (108 back to 128), but it also closes the
        // application and stores no key.
        CapProxy.Abort();
        Assert.Equal(128, Card().ProcAmp.Saturation);
        Assert.True(Host.ApplicationContext.Closed);
        Assert.Null(Saved());
    }

    [Fact]
    public void LaunchPageResolvesAndNamesOnlyCapProxyMembers()
    {
        const string uri = "resx://AVva/AVva.Resources/NEWUI_Default";
        var session = new HistoryOrientedPageSession();
        // The stub's GoToPage throws when the resource is missing, so a CurrentPage value shows
        // that the page resolved.
        session.GoToPage(uri);
        Assert.Equal(uri, session.CurrentPage);

        var page = (byte[])new ResourceManager("AVva.Resources", typeof(CapProxy).Assembly).GetObject("NEWUI_Default");
        string markup = XDocument.Load(new MemoryStream(page)).ToString();
        var named = new HashSet<string>(Regex.Matches(markup, @"av:CapProxy\.(\w+)").Cast<Match>().Select(m => m.Groups[1].Value));
        Assert.All(named, member => Assert.NotEmpty(typeof(CapProxy).GetMember(member)));
        // Because the markup's names are passed as the superset, every name in this list must
        // occur in the page.
        Assert.Subset(named, new HashSet<string> { "CurIndex", "CurValue", "CurValueFFF", "CurValueFF", "CurValueUpOne",
            "CurValueDefault", "CurValueDownOne", "CurValueBB", "CurValueBBB", "DefaultAll", "Save", "Abort", "Back",
            "SourceIndex", "SourceCnt", "ViewSize", "TVCIdName", "TVVDName" });
    }
}
