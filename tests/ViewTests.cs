/*
 * Tests that drive the static CapProxy properties and the Sticker view, then check the capture
 * card's routed inputs, the view state and the host render window's rectangle. Card(), Host,
 * Sticker and CapProxy come from HostTest. Most tests call CapProxy.Initialize first, after
 * setting up the card, the environment or the host window it reads.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using AVva;
using AVva.View;
using Microsoft.MediaCenter.Hosting;
using Xunit;

public class ViewTests : HostTest
{
    [Fact]
    public void SourceIndexClampsToTheLastInputAndPairsTheAudio()
    {
        // The start-up video input is set before Initialize, so that SourceIndex 0 can later
        // return to input 2.
        Card().VideoSource = Card().VideoSources[2];
        CapProxy.Initialize();

        CapProxy.SourceIndex = 7;
        // Asking for 7 yields 4, the last input, and video 4 is paired with audio 2.
        Assert.Equal(4, CapProxy.SourceIndex);
        Assert.Equal(new[] { 4, 2 }, new[] { Card().VideoSources.CurrentSourceIdx, Card().AudioSources.CurrentSourceIdx });

        // 0 is TV: it goes to the input that was routed at start-up.
        CapProxy.SourceIndex = 0;
        Assert.Equal(new[] { 2, 1 }, new[] { Card().VideoSources.CurrentSourceIdx, Card().AudioSources.CurrentSourceIdx });
        Assert.False(Sticker.myCap.MuteVideo);
    }

    [Fact]
    public void OneBdaCaptureBeforeAWebcamIsTheDeviceOpened()
    {
        // Two devices, separated by a semicolon: the BDA analog capture listed first must win,
        // giving AverIndex 0.
        System.Environment.SetEnvironmentVariable("AVVC_DEVICES", "DorteRo 716x BDA Analog Capture;USB2.0 Webcam");
        CapProxy.Initialize();

        Assert.Equal(0, CapProxy.AverIndex);
        Assert.Equal("DorteRo 716x BDA Analog Capture", Sticker.myCap.VideoDevice.Name);
    }

    [Fact]
    public void AFailedStartPassesItsCauseOnAndCanBeStartedAgain()
    {
        using (var view = new Sticker())
        {
            // A third argument of 1 must surface as ArgumentOutOfRangeException, and a second call
            // with 0 must still succeed and return 0.
            Assert.Throws<System.ArgumentOutOfRangeException>(() => view.AVvc_View(0, false, 1, 3));
            Assert.Equal(0, view.AVvc_View(0, false, 0, 3));
        }
    }

    [Fact]
    public void ViewSizeGivesLargeSmallMiniAndPauseComesBackAsItWas()
    {
        CapProxy.Initialize();
        CapProxy.SourceIndex = 3;

        foreach (int size in new[] { 2, 0, 1 })
        {
            CapProxy.ViewSize = size;
            // Each size reaches both the view and the capture object, while ViewIt stays at source
            // 3.
            Assert.Equal(new[] { size, size, 3 }, new[] { Sticker.ViewSize, Sticker.myCap.ViewSize, Sticker.ViewIt });
            Assert.True(Sticker.Visible);
        }

        CapProxy.ViewPause = true;
        Assert.True(CapProxy.ViewPause);
        Assert.False(Sticker.Visible);
        Assert.Null(Sticker.myCap.ViewWindow);

        // A source change made while paused is dropped. Unpausing brings back source 3 and the
        // last size, 1.
        CapProxy.SourceIndex = 1;
        CapProxy.ViewPause = false;
        Assert.Equal(new[] { 1, 3, 3 }, new[] { Sticker.ViewSize, Sticker.ViewIt, CapProxy.SourceIndex });
        Assert.True(Sticker.Visible);
        Assert.NotNull(Sticker.myCap.ViewWindow);
    }

    [Fact]
    public void ExitKeyInLargeViewRestoresTheStretchedHostAndGoesToMiniView()
    {
        CapProxy.Initialize();
        CapProxy.SourceIndex = 2;
        Rectangle screen = Screen.PrimaryScreen.Bounds;
        Host.RenderWindow.FormBorderStyle = FormBorderStyle.None;
        Host.RenderWindow.Bounds = screen;
        Application.DoEvents();

        CapProxy.ViewSize = 2;
        Sticker.RECT stretched = RenderRect();
        Assert.Equal(new[] { -8, -28 }, new[] { stretched.left, stretched.top });
        // The stretched window is 16 wider than the screen, which puts it 8 past each side given
        // left -8.
        Assert.Equal(screen.Width + 16, stretched.right - stretched.left);

        // OnKeyDown is protected on Control, so reflection is needed to feed Escape into the view.
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(Sticker, new object[] { new KeyEventArgs(Keys.Escape) });

        // Mini view leaves a 1024x768 window at 40,40.
        Assert.Equal(new[] { 40, 40, 1064, 808 }, Rect(RenderRect()));
        Assert.Equal(new[] { 0, 2 }, new[] { Sticker.ViewSize, Sticker.ViewIt });
    }

    [Fact]
    public void HostIsWideFromRatioOneSixAndFullScreenAtTheOriginWithoutFrame()
    {
        // 1280/800 is 1.6, so it counts as wide. The later 1024x768 (about 1.33) does not, but
        // being borderless at the origin makes it full.
        Host.RenderWindow.ClientSize = new Size(1280, 800);
        Application.DoEvents();
        CapProxy.Initialize();
        Assert.True(CapProxy.mcIsWide);
        Assert.False(CapProxy.vmcIsFull);

        Host.RenderWindow.FormBorderStyle = FormBorderStyle.None;
        Host.RenderWindow.Bounds = new Rectangle(0, 0, 1024, 768);
        Application.DoEvents();
        CapProxy.Initialize();
        Assert.False(CapProxy.mcIsWide);
        Assert.True(CapProxy.vmcIsFull);
    }

    static Sticker.RECT RenderRect()
    {
        Sticker.RECT r;
        // Reads the host render window's rectangle through Sticker's own FindWindow and
        // GetWindowRect.
        Sticker.GetWindowRect(Sticker.FindWindow("eHome Render Window", null), out r);
        return r;
    }

    static int[] Rect(Sticker.RECT r)
    {
        // Flattened in left, top, right, bottom order so one Assert.Equal checks all four edges.
        return new[] { r.left, r.top, r.right, r.bottom };
    }
}
