/*
 * Launches the plug-in's Root on the test host and checks its effects: the AV-Amp capture view,
 * the dialogs and page lines that the stubs print, whether the host closed, and the card's input
 * and picture values after Uninitialize. The environment settings stand in for the card's devices
 * and faults, the schedule and the player state. Some tests pump the message loop so that the
 * plug-in's polling timer ticks. Private members are reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using AVva;
using AVva.View;
using Microsoft.MediaCenter;
using Microsoft.Win32;
using Xunit;

public class PluginTests : HostTest
{
    /// <summary>
    /// This is the line the stub's GoToPage prints for the plug-in's page. Its presence in the
    /// output shows that launch got as far as the page.
    /// </summary>
    const string Page = "Page: resx://AVva/AVva.Resources/NEWUI_Default";
    readonly Root root = new Root();

    /// <summary>Stops this test's polling timer, so that no later test sees its ticks.</summary>
    public override void Dispose()
    {
        ((IDisposable)typeof(Root).GetField("ui_timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(root))?.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Uses the same call order as the example host: Initialize first, then Launch on this test's
    /// host.
    /// </summary>
    void Launch()
    {
        root.Initialize(new Dictionary<string, object>(), new Dictionary<string, object>());
        root.Launch(Host);
    }

    static void Pump(int milliseconds)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < milliseconds)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(20);
        }
    }

    [Fact]
    public void LaunchShowsTheCaptureViewInSmallViewAndGoesToThePage()
    {
        // Input 3 is chosen on the card before launch, and the asserts expect the plug-in to open
        // on that input (SourceIndex 3).
        Card().VideoSource = Card().VideoSources[3];

        Launch();

        // A nonzero result is taken to mean that a window titled AV-Amp exists. The recording test
        // takes zero to mean that it does not.
        Assert.NotEqual(0, (long)Sticker.FindWindow(null, "AV-Amp"));
        Assert.True(Sticker.Visible);
        Assert.Equal(new[] { 1, 1, 3 }, new[] { Sticker.ViewSize, Sticker.myCap.ViewSize, CapProxy.SourceIndex });
        Assert.Equal(new[] { 3, 2 }, new[] { Card().VideoSources.CurrentSourceIdx, Card().AudioSources.CurrentSourceIdx });
        Assert.Contains(Page, Output.ToString());
        Assert.False(Host.ApplicationContext.Closed);
    }

    [Fact]
    public void BesideAnAvInWindowLaunchRefusesAndCloseOnlyClearsTheMultiInstanceKey()
    {
        Card().VideoSource = Card().VideoSources[1];
        // The AV-IN form is open only while Launch runs; using disposes it before the asserts.
        using (var other = new Form { Text = "AV-IN" })
        {
            other.Show();
            Launch();
        }

        Assert.Contains("Dialog [Warning] A copy of DorteRo Video Gaming Plug-in is running now", Output.ToString());
        Assert.True(CapProxy.IsMultiInstance);
        Assert.True(Host.ApplicationContext.Closed);

        // The input is moved after launch, and the asserts expect Uninitialize to leave it at 4
        // while clearing IsMultiInstance.
        Card().VideoSource = Card().VideoSources[4];
        root.Uninitialize();
        Assert.False(CapProxy.IsMultiInstance);
        Assert.Equal(4, Card().VideoSources.CurrentSourceIdx);
    }

    [Fact]
    public void WithoutCardLaunchSaysCantFindAndCloses()
    {
        // With no device names, Filters lists no cards.
        Environment.SetEnvironmentVariable("AVVC_DEVICES", null);

        Launch();

        Assert.Contains("Dialog [Warning] Can't find DorteRo TV Tuner Card", Output.ToString());
        Assert.True(Host.ApplicationContext.Closed);
        root.Uninitialize();
    }

    [Fact]
    public void RecordingUnderWayStopsThePlugIn()
    {
        Card().VideoSource = Card().VideoSources[2];
        // The recording started 5 minutes ago and lasts 60, so the stub schedule reports it as
        // occurring now. The "o" format gives an ISO 8601 UTC time that the stub parses.
        Environment.SetEnvironmentVariable("MCE_RECORDINGS", DateTime.UtcNow.AddMinutes(-5).ToString("o") + ",60");

        Launch();

        Assert.Contains("Dialog [Warning] Media Center is currently recording, Plug-in will stop.", Output.ToString());
        Assert.Contains("Page session closed", Output.ToString());
        Assert.DoesNotContain(Page, Output.ToString());
        Assert.True(Host.ApplicationContext.Closed);
        Assert.Equal(0, (long)Sticker.FindWindow(null, "AV-Amp"));

        Card().VideoSource = Card().VideoSources[4];
        root.Uninitialize();
        Assert.Equal(4, Card().VideoSources.CurrentSourceIdx);
    }

    [Fact]
    public void YesToARecordingStillToComeGoesOn()
    {
        // The recording starts two hours ahead, so it counts as one still to come. The stub dialog
        // answers with the lowest button flag offered, so Yes (4) wins over No (8).
        Environment.SetEnvironmentVariable("MCE_RECORDINGS", DateTime.UtcNow.AddHours(2).ToString("o") + ",60");

        Launch();

        Assert.Contains("Dialog [Warning] Media Center is going to record TV at ", Output.ToString());
        Assert.Contains(Page, Output.ToString());
        Assert.False(Host.ApplicationContext.Closed);
    }

    [Fact]
    public void AScheduleThatCannotBeReadHoldsNoRecording()
    {
        // Parsing "soon" throws inside the stub schedule, and the asserts expect launch to go on
        // as if nothing were recorded.
        Environment.SetEnvironmentVariable("MCE_RECORDINGS", "soon");

        Launch();

        Assert.Contains(Page, Output.ToString());
        Assert.False(Host.ApplicationContext.Closed);
    }

    [Fact]
    public void TimerStopsPlaybackAndBringsAPausedViewBack()
    {
        // Playing makes the stub transport start at rate 1; it is then raised to 2, with the view
        // hidden and paused. The asserts expect at least one timer tick within the 1.2 s of
        // pumping.
        Environment.SetEnvironmentVariable("MCE_PLAYSTATE", "Playing");
        Launch();
        MediaTransport transport = Host.MediaCenterEnvironment.MediaExperience.Transport;
        transport.PlayRate = 2;
        CapProxy.ViewSize = 0;
        CapProxy.ViewPause = true;

        Pump(1200);

        Assert.Equal(0, transport.PlayRate);
        Assert.False(CapProxy.ViewPause);
        Assert.Equal(1, Sticker.ViewSize);
        Assert.True(Sticker.Visible);
    }

    [Fact]
    public void TimerStopsForARecordingStartingWithinThirtySeconds()
    {
        Launch();
        // The recording is set after launch, so only the timer's checks can see it. It starts 20 s
        // ahead, inside the thirty-second window. The Single assert expects the warning to be
        // printed once.
        Environment.SetEnvironmentVariable("MCE_RECORDINGS", DateTime.UtcNow.AddSeconds(20).ToString("o") + ",30");

        Pump(1200);

        Assert.Single(System.Text.RegularExpressions.Regex.Matches(Output.ToString(), "will start TV recording in 30 seconds"));
        Assert.Contains("Page session closed", Output.ToString());
        Assert.True(Host.ApplicationContext.Closed);
    }

    [Theory]
    [InlineData("Snapshot", "DorteRo Snapshot filter not found, Plug-in will stop.")]
    [InlineData("signal", "TV Tuner has no signal.")]
    public void ACardFaultStopsLaunchAndCloseLeavesTheInputAsItWas(string fault, string dialog)
    {
        Card().VideoSource = Card().VideoSources[2];
        // The stub Cap throws on these faults while opening the view, and each fault has its own
        // warning text.
        Environment.SetEnvironmentVariable("AVVC_FAULT", fault);
        Launch();
        Assert.Contains("Dialog [Warning] " + dialog, Output.ToString());
        Assert.True(Host.ApplicationContext.Closed);

        Card().VideoSource = Card().VideoSources[4];
        root.Uninitialize();
        Assert.Equal(4, Card().VideoSources.CurrentSourceIdx);
    }

    [Fact]
    public void PowerSuspendAndResumeReachTheCaptureObject()
    {
        Launch();
        // The private static handler is called directly with a null sender, since a real power
        // change can't be raised here.
        MethodInfo handler = typeof(Root).GetMethod("SystemEvents_PowerModeChanged", BindingFlags.NonPublic | BindingFlags.Static);

        handler.Invoke(null, new object[] { null, new PowerModeChangedEventArgs(PowerModes.Suspend) });
        Assert.False(Sticker.myCap.Capturing);

        handler.Invoke(null, new object[] { null, new PowerModeChangedEventArgs(PowerModes.Resume) });
        Assert.True(Sticker.myCap.Capturing);
        Assert.False(Sticker.myCap.MuteVideo || Sticker.myCap.MuteAudio);
        Assert.False(CapProxy.ViewPause);
    }

    [Fact]
    public void ClosePutsBackTheStartInputTheSavedPictureAndItsAudio()
    {
        Card().VideoSource = Card().VideoSources[2];
        Card().ProcAmp.ResetAll = true;
        // Every picture value is saved as 10 while the card holds its defaults.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(VC + @"\" + M780 + @"\Amp"))
            foreach (string name in new[] { "Bri", "Con", "Hue", "Sat", "Sha" })
                key.SetValue(name, 10);
        Launch();
        CapProxy.SourceIndex = 4;
        CapProxy.CurIndex = 0;
        CapProxy.CurValueFFF = true;

        root.Uninitialize();

        // Uninitialize puts back the start input 2 with audio input 1, and the saved 10s replace
        // the unsaved +20 on Brightness.
        Assert.Equal(new[] { 2, 1 }, new[] { Card().VideoSources.CurrentSourceIdx, Card().AudioSources.CurrentSourceIdx });
        var amp = Card().ProcAmp;
        Assert.Equal(new[] { 10, 10, 10, 10, 10 }, new[] { amp.Brightness, amp.Contrast, amp.Hue, amp.Saturation, amp.Sharpness });
    }
}
