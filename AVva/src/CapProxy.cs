/*
 * Links a Media Center add-in to a video capture card and its on-screen viewer through one static
 * class. Initialize must run first: it measures the Media Center render window, pauses any playing
 * media, picks a capture device from the enumerated filters, reads its picture settings and opens
 * the viewer. Most other members use iCap, procAmp or StickerView, and only Initialize sets them.
 * Source switching and view size go through StickerView, and picture adjustments go through
 * procAmp. The r_ fields hold the values that Abort and Back restore, while Save writes the
 * current values to the current user's registry and closes the application.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using Microsoft.Win32;

using AVvc.Dsx;
using System.Threading;

namespace AVva
{
    /// <summary>
    /// All state is static, so the process shares one device selection and one viewer, and a
    /// repeated Initialize replaces iCap, filters and StickerView.
    /// </summary>
    public static class CapProxy
    {
        # region DLL functions wrapper
        /// <summary>
        /// Finds the Media Center render window by class name and returns IntPtr.Zero when there is
        /// none.
        /// </summary>
        [DllImport("USER32.DLL")]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [Serializable]
        public struct ioRECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }
        [DllImport("USER32.DLL")]
        static extern bool GetWindowRect(IntPtr hWnd, out ioRECT lpRect);
        /// <summary>
        /// A client rectangle always starts at 0,0, so right and bottom are the width and height.
        /// </summary>
        [DllImport("USER32.DLL")]
        static extern bool GetClientRect(IntPtr hWnd, out ioRECT lpRect);

        [DllImport("USER32.DLL")]
        static extern int SendMessage(
                   IntPtr hWnd,
                   uint Msg,
                   int wParam,
                   int lParam
               );
        #endregion
        #region Constants & defines
        private const int PAUSE_SIZE_SMALL = -101;

        // System command messages
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_RESTORE = 0xF120;
        // Keyboard message flags
        private const int WM_KEYDOWN = 0x0100;  // key down
        private const int WM_KEYUP = 0x0101;    // key up
        // HWND_BROADCAST message
        private const int HWND_BROADCAST = 0xffff;
        // Virtual keys
        private const int VK_BACK = 0x08;       // BackSpace key

        // Aspect Ratios
        private const double AR_720x576 = 5.0 / 4.0;
        private const double AR_1280x1024 = 5.0 / 4.0;
        private const double AR_4x3 = 4.0 / 3.0;
        private const double AR_720x480 = 3.0 / 2.0;
        /// <summary>
        /// Initialize compares the render window's width/height with this value: 1920x1200 gives
        /// 1.6 and counts as wide, while 1024x768 gives about 1.33 and does not.
        /// </summary>
        private const double AR_16x10 = 16.0 / 10.0;
        private const double AR_16x9 = 16.0 / 9.0;
        #endregion
        #region Variables

        #region DorteRo
        /// <summary>
        /// Capture object for the chosen device, created in Initialize.
        /// </summary>
        private static MiniCap iCap = null;
        private static Filters filters = null;
        /// <summary>
        /// Cached count of video sources; SourceIndex refills it only when it is zero and clamps
        /// requests to its range.
        /// </summary>
        private static int sources_count = 0;
        /// <summary>
        /// Source that was selected when Initialize ran; Initialize returns it.
        /// </summary>
        private static int org_video_src_idx = 0;
        private static int cur_video_src_idx = 0;

        /// <summary>
        /// SourceIndex redirects a request for index 0 to this source. Example: if the device
        /// started on source 3, a later SourceIndex = 0 selects source 3.
        /// </summary>
        private static int VMC_TV_signal_routed_to = 0;
        /// <summary>
        /// Source stored when ViewPause is set to true and restored when it is set back to false.
        /// </summary>
        private static int video_src_idx_paused = 0;
        #endregion

        #region MCE
        private static Microsoft.MediaCenter.MediaCenterEnvironment mce = null;
        /// <summary>
        /// Media Center play rate seen before Initialize paused playback; any value above zero
        /// makes Initialize add 100 to its result.
        /// </summary>
        private static float vmc_was_playing = 0;
        private static bool vmc_wide = false;
        private static bool vmc_full = false;
        #endregion

        // Common
        private static ProcAmps procAmp = null;

        /// <summary>
        /// Per-device settings key, opened and closed inside Save.
        /// </summary>
        private static Microsoft.Win32.RegistryKey AVamp;
        /// <summary>
        /// Key whose presence IsMultiInstance reports.
        /// </summary>
        private static Microsoft.Win32.RegistryKey AVampOop;
        private static string regpath;
        private static string REGKEY_PATH = "SOFTWARE\\DorteRo\\VC";

        /// <summary>
        /// Restore copies: set in Initialize and Save, and written back to the device by
        /// SetToFinal.
        /// </summary>
        private static int r_brightness;
        private static int r_contrast;
        private static int r_hue;
        private static int r_saturation;
        private static int r_sharpness;

        /// <summary>
        /// Values last read from procAmp in Initialize or Save; they feed the registry write and
        /// the restore copies.
        /// </summary>
        private static int brightness;
        private static int contrast;
        private static int hue;
        private static int saturation;
        private static int sharpness;

        /// <summary>
        /// Last selector passed to CurIndex, kept in 0..4.
        /// </summary>
        private static int cur_index = 0;

        /// <summary>
        /// Client and window rectangles of the render window, filled in Initialize when the window
        /// is found.
        /// </summary>
        private static ioRECT myCRect;
        private static ioRECT myRectBound;

        // Lazy Mode
        private static View.Sticker StickerView = null;

        // Media Center render window handle
        private static IntPtr myHwnd = IntPtr.Zero;
        #endregion
        #region Aver TV models
        /// <summary>
        /// Initialize indexes this array with the position found in AVerVideoDeviceNames, so the
        /// two arrays are paired by position.
        /// </summary>
        private static String[] AVerTVCidNames = { "Nocard", "M116/755/785", "A16D", "M780", "AVerCard" };
        private static String[] AVerVideoDeviceNames = { "No DorteRo Device",
                                  "DorteRo AVerTV Video Capture (AF2)",
                                  "DorteRo BDA Analog Capture",
                                  "DorteRo M780 PCIe Audio/Video Capture 1",
                                  "DorteRo TV Tuner Card"};
        /// <summary>
        /// Defaults that stay in place until Initialize finds a device.
        /// </summary>
        private static AVerTVCid tvcid = AVerTVCid.Nocard;
        private static String tvcidname = AVerTVCidNames[0];
        private static String tvvdname = AVerVideoDeviceNames[0];
        private static bool got_aver = false;
        private static int got_aver_idx = 0;
        private static int got_cid_idx = 0;
        #endregion

        /// <returns>
        /// -1: No AverTV in the computer
        /// -5: Lost of AVvc.Filter
        /// 
        /// Positive values are output 
        /// 
        /// >=0: Normal value returned (source index, plus 100 if playback was paused).
        /// </returns>
        static public int Initialize()
        {

            // The window is looked up on every call; if it is not found, vmc_wide and vmc_full
            // keep their earlier values.
            myHwnd = FindWindow("eHome Render Window", null);

            if (myHwnd != IntPtr.Zero)
            {
                GetClientRect(myHwnd, out myCRect);

                // Width over height: 1280x720 gives about 1.78, which is at least 1.6, so vmc_wide
                // becomes true.
                double ratio = (double)myCRect.right / myCRect.bottom;

                vmc_wide = (ratio >= AR_16x10);

                GetWindowRect(myHwnd, out myRectBound);

                // Counts as full screen when the outer rectangle starts at the screen origin and
                // is exactly as wide as its client area.
                if (myRectBound.left == 0 && myRectBound.top == 0 && myRectBound.right == myCRect.right)
                    vmc_full = true;
                else
                    vmc_full = false;
            }
            // The environment lookup and the pause check run only on the first call, so
            // vmc_was_playing keeps its first value across later calls.
            if (mce == null)
            {
                mce = Microsoft.MediaCenter.Hosting.AddInHost.Current.MediaCenterEnvironment;
                // When we get pwr on and vmc is at full screen, MCE player is running, need to pause it
                if (mce.MediaExperience != null && mce.MediaExperience.Transport.PlayState > 0 &&
                    mce.MediaExperience.Transport.PlayRate > 0)
                {
                    vmc_was_playing = mce.MediaExperience.Transport.PlayRate;
                    // A rate of 0 pauses playback; the old rate is reported only through the +100
                    // result.
                    mce.MediaExperience.Transport.PlayRate = 0;
                }
            }

            #region AVer
            try
            {
                // Building the filter list is the first use of the capture library, so a load
                // failure shows up here.
                filters = new AVvc.Dsx.Filters();
            }
            catch (Exception e)
            {
                // A missing assembly is told apart from other failures by the exception type or
                // text. It returns -5; anything else returns -1.
                if (e is System.IO.FileNotFoundException || e is System.IO.FileLoadException ||
                    e.Message.Contains("Could not load file or assembly"))
                {
                    return -5;
                }
                else
                {
                    return -1;
                }
            }

            // Having no video input devices at all returns -1, the same as having no matching
            // card.
            if (filters.VideoInputDevices.Count < 1)
            {
                return -1;
            }

            // Reset so that a repeated Initialize scans from scratch.
            got_aver = false;
            got_aver_idx = 0;
            got_cid_idx = 0;

            int nOfCaptures = 0, bdaPos = 0;
            // Picks the capture device index. The first device containing "DorteRo 716x BDA
            // Analog Capture" is skipped and the second one is taken. Any other "DorteRo" device
            // is taken at once. For [X, BDA, BDA] the index ends at 2; for [X, BDA] or [BDA, X]
            // the loop ends at 2 and the correction below brings it back to the one BDA.
            foreach (Filter f in filters.VideoInputDevices)
            {
                // Names are matched by substring, so longer device names that contain this text
                // also match.
                if (f.Name.Contains("DorteRo 716x BDA Analog Capture"))
                {
                    got_aver = true;
                    tvvdname = f.Name;
                    nOfCaptures++;
                    // Second one of BDA Capture Preview is picked up
                    if (nOfCaptures < 2)
                    {
                        // bdaPos stores the first BDA device's index for the single-BDA correction
                        // below.
                        bdaPos = got_aver_idx;
                        got_aver_idx++;
                        continue;
                    }
                    break;
                }
                else if (f.Name.Contains("DorteRo"))
                {
                    got_aver = true;
                    tvvdname = f.Name;
                    break;
                }
                // The index advances only past devices that did not match.
                got_aver_idx++;
            }

            // We found 1 BDA, than DorteRo does't wants this index
            if (nOfCaptures == 1 && got_aver_idx == filters.VideoInputDevices.Count) got_aver_idx = bdaPos;

            // got_aver is true only if some device name contained one of the two searched strings.
            if (got_aver == false) return -1;

            // got_cid_idx is the position of an exact name match in AVerVideoDeviceNames. It
            // reaches Cnt when nothing matches.
            foreach (String p in AVerVideoDeviceNames)
            {
                if (p == tvvdname) break;
                got_cid_idx++;
            }
            // With no exact match, tvcid falls back to AVerTVCid.AVerCard and tvcidname is empty,
            // while tvvdname still holds the device's own name.
            if (got_cid_idx == (int)AVerTVCid.Cnt)
            {
                // AVerTVcard does not use the AVvc, AVerCard is just a hack here
                got_cid_idx = (int)AVerTVCid.AVerCard;
                tvcid = (AVerTVCid)got_cid_idx;
                tvcidname = "";
            }
            else
            {
                tvcid = (AVerTVCid)got_cid_idx;
                // An exact match at position i gives tvcid i and the i-th model name.
                tvcidname = AVerTVCidNames[(int)tvcid];
            }

            // got_aver_idx indexes the same VideoInputDevices list that was scanned above.
            iCap = new AVvc.Dsx.MiniCap(filters.VideoInputDevices[got_aver_idx], null);

            sources_count = iCap.VideoSources.Count;

            // Procamps
            procAmp = iCap.ProcAmp;

            // A device without picture controls ends Initialize with an exception rather than an
            // error code, after iCap has already been created.
            if (procAmp == null)
            {
                throw new ArgumentException("Exception when getting ProcAmp.");
            }

            // The current and restore copies start equal, so Abort or Back right after start
            // writes back the values found at start.
            r_brightness = brightness = procAmp.Brightness;
            r_contrast = contrast = procAmp.Contrast;
            r_hue = hue = procAmp.Hue;
            r_saturation = saturation = procAmp.Saturation;
            r_sharpness = sharpness = procAmp.Sharpness;

            // Starts the property selector at 0, the lower end of the 0..4 range that CurIndex
            // allows.
            procAmp.CurIndex = 0;

            // VC will route Source to 0(TV) position after designated Render is finished
            org_video_src_idx = iCap.VideoSources.CurrentSourceIdx;

            // Only the 1st vc apllies a different behavior
            cur_video_src_idx = org_video_src_idx;
            // Starting on source 0 leaves the redirect target at whatever an earlier call set.
            if (cur_video_src_idx > 0) VMC_TV_signal_routed_to = cur_video_src_idx;

            // Applies the starting source explicitly on the capture object.
            iCap.VideoSource = iCap.VideoSources[cur_video_src_idx];

            #endregion
            #region AVerView
            // The viewer is rebuilt on each Initialize and receives the source, the wide flag, the
            // device index and the model number.
            StickerView = new View.Sticker();
            try
            {
                StickerView.AVvc_View(cur_video_src_idx, vmc_wide, got_aver_idx, (int)tvcid);
            }
            catch (Exception e)
            {
                // Failures are sorted by message text: a message naming the snapshot filter or the
                // signal becomes an ArgumentException with a fixed message, and any other failure
                // is rethrown unchanged with its stack trace.
                if (e.Message.Contains("Snapshot"))
                {
                    throw new ArgumentException("Initialize() invoke AVvc_View(): DorteRo Snapshot filter not found.");
                }
                else if (e.Message.Contains("signal"))
                {
                    throw new ArgumentException("Initialize() invoke AVvc_View(): Tuner signal is not present.");
                }
                else
                {
                    throw;
                }
            }

            // A copy started beside another running one uses mini view; the first one uses small.
            if (IsMultiInstance)
            {
                // The check reads the registry each time; Initialize itself never sets the flag.
                StickerView.ViewSize = (int)VideoSize.MINI;
            }
            else
            {
                StickerView.ViewSize = (int)VideoSize.SMALL;
            }
            #endregion

            #region MCE
            // Example: source 2 with Media Center playing gives 102, and result % 100 recovers the
            // index.
            if (vmc_was_playing > 0)
                return org_video_src_idx+100;
            #endregion

            return org_video_src_idx;
        }

        /// <summary>
        /// Position of the chosen device in the video input device list.
        /// </summary>
        static public int AverIndex
        {
            get { return got_aver_idx; }
        }

        static public String AverName
        {
            get { return tvvdname; }
        }

        /// <summary>
        /// The getter only tests whether the Amp key exists under the base path in
        /// HKEY_CURRENT_USER; the Multi value written by the setter is not read.
        /// </summary>
        static public bool IsMultiInstance
        {
            get
            {
                // This also overwrites the shared regpath field.
                regpath = REGKEY_PATH + "\\Amp";
                try
                {
                    AVampOop = Registry.CurrentUser.OpenSubKey(regpath);
                }
                catch { }

                // An existing key is closed at once, because only its presence matters.
                if (AVampOop == null)
                {
                    return false;
                }
                else
                {
                    AVampOop.Close();
                    return true;
                }
            }
            set
            {
                regpath = REGKEY_PATH + "\\Amp";
                // true opens or creates the key and stores Multi = 1; false deletes the key
                // together with everything under it.
                if (value == true)
                {
                    try
                    {
                        AVampOop = Registry.CurrentUser.OpenSubKey(regpath, true);
                    }
                    catch
                    { }
                    if (AVampOop == null)
                    {
                        try
                        {
                            AVampOop = Registry.CurrentUser.CreateSubKey(regpath);
                        }
                        catch
                        { }
                    }
                    try
                    {
                        AVampOop.SetValue("Multi", 1);
                    }
                    catch { }
                    AVampOop.Close();
                }
                else
                {
                    try
                    {
                        // Errors, such as the key being absent, are ignored.
                        Registry.CurrentUser.DeleteSubKeyTree(regpath);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// True when the render window was at least 16:10 at Initialize.
        /// </summary>
        static public bool mcIsWide
        {
            get { return vmc_wide; }
        }

        /// <summary>
        /// True when Initialize found the render window placed at the origin without side borders.
        /// </summary>
        static public bool vmcIsFull
        {
            get { return vmc_full; }
        }
        /// <summary>
        /// The viewer takes one code: the source index plus 200 for mini, plus 100 for small, or
        /// the plain index for large. For example, source 3 at small gives 103. Other sizes are
        /// ignored.
        /// </summary>
        static public int ViewSize
        {
            set
            {
                switch (value)
                {
                    case (int)VideoSize.MINI:
                        StickerView.ViewIt = cur_video_src_idx + 200; break;
                    case (int)VideoSize.SMALL:
                        StickerView.ViewIt = cur_video_src_idx + 100; break;
                    case (int)VideoSize.LARGE:
                        StickerView.ViewIt = cur_video_src_idx; break;
                    default: break;
                }
            }
        }
        /// <summary>
        /// Changes only the viewer's size value, without building a source code as ViewSize does.
        /// </summary>
        static public int ViewSizeOnly
        {
            set { StickerView.ViewSize = value; }
        }
        static public bool ViewPause
        {
            get { return StickerView.ViewPaused; }
            set
            {
                // Setting the state the viewer already has does nothing.
                if (value == StickerView.ViewPaused) return;

                if (!value)
                {
                    // Resuming builds the same code as ViewSize, from the size stored at pause
                    // time and the source stored at pause time.
                    switch (StickerView.ViewSizePaused)
                    {
                        case (int)VideoSize.MINI:
                            StickerView.ViewIt = video_src_idx_paused + 200; break;
                        case (int)VideoSize.SMALL:
                            StickerView.ViewIt = video_src_idx_paused + 100; break;
                        case (int)VideoSize.LARGE:
                            StickerView.ViewIt = video_src_idx_paused; break;
                        default: break;
                    }
                    cur_video_src_idx = video_src_idx_paused;
                    return;
                }
                else
                {
                    video_src_idx_paused = cur_video_src_idx;
                    // Pausing sends a negative code: for a size value s the viewer receives
                    // -s-200, so s = 1 gives -201.
                    StickerView.ViewIt = -StickerView.ViewSize - 200;
                    return;
                }
            }
        }
       
        /// <summary>
        /// Reads the count again from the capture object and refreshes the cache that SourceIndex
        /// clamps with.
        /// </summary>
        static public int SourceCnt
        {
            get
            {
                sources_count = iCap.VideoSources.Count;
                return sources_count;
            }
        }

        static public int SourceIndex
        {
            get { return cur_video_src_idx; }
            set
            {
                // Out-of-range requests are clamped: with 4 sources, 7 becomes 3 and -2 becomes 0.
                if (sources_count == 0) sources_count = iCap.VideoSources.Count;

                if (value < 0) value = 0;
                if (value > (sources_count - 1)) value = sources_count - 1;

                // The switch acts on the viewer's own capture object rather than iCap, muting
                // audio and video until a 700 ms wait has passed; the wait blocks the calling
                // thread.
                StickerView.myCap.MuteAudio = true;
                StickerView.myCap.MuteVideo = true;

                // Index 0 is redirected to VMC_TV_signal_routed_to, so cur_video_src_idx can end
                // up nonzero.
                if (value == 0)
                {
                    StickerView.myCap.VideoSource = StickerView.myCap.VideoSources[VMC_TV_signal_routed_to];
                    cur_video_src_idx = VMC_TV_signal_routed_to;
                }
                else
                {
                    StickerView.myCap.VideoSource = StickerView.myCap.VideoSources[value];
                    cur_video_src_idx = value;
                }

                // The audio input follows the final source: 0 takes audio 0, 1-2 take audio 1, and
                // 3-4 take audio 2 or else 1. A choice is skipped when that input does not exist,
                // which leaves the previous audio source selected.
                switch (cur_video_src_idx)
                {
                    case 0: // TV
                        if (StickerView.myCap.AudioSources.Count > 0)   // DSHOW_TV
                            StickerView.myCap.AudioSource = StickerView.myCap.AudioSources[0];
                        break;
                    case 1: // Video1
                    case 2: // Video2
                        if (StickerView.myCap.AudioSources.Count > 1)   // DSHOW_S_Video
                            StickerView.myCap.AudioSource = StickerView.myCap.AudioSources[1];
                        break;
                    case 3: // S-Video
                    case 4: // HDMI Video
                        if (StickerView.myCap.AudioSources.Count > 2)
                        {
                            StickerView.myCap.AudioSource = StickerView.myCap.AudioSources[2];
                        }
                        else if (StickerView.myCap.AudioSources.Count > 1)
                        {
                            StickerView.myCap.AudioSource = StickerView.myCap.AudioSources[1];
                        }
                        break;
                    default: break;
                }

                // Gives the new input time to settle before it is unmuted.
                Thread.Sleep(700);

                StickerView.myCap.MuteVideo = false;
                StickerView.myCap.MuteAudio = false;

            }
        }
        static public int TVCId
        {
            get { return (int)tvcid; }
        }
        static public String TVCIdName
        {
            get { return tvcidname; }
        }
        static public String TVVDName
        {
            get { return tvvdname; }
        }

        /// <summary>
        /// Passes straight through to the viewer and needs Initialize first.
        /// </summary>
        static public void PowerSuspend()
        {
            StickerView.PowerSuspend();
        }

        static public void PowerResume()
        {
            StickerView.PowerResume();
        }

        /// <summary>
        /// Clamped to 0..4 before it reaches procAmp: 7 becomes 4 and -1 becomes 0.
        /// </summary>
        static public int CurIndex
        {
            set
            {
                if (value > 4) value = 4;
                if (value < 0) value = 0;
                cur_index = value;
                procAmp.CurIndex = value;
            }
        }

        // If MCE window is not AVer Context, becase
        // It may send Fingerxxx to AVerTV Overlay instead of MCE Preview.
        static public String CurValue
        {
            // Pads the procAmp value with three leading spaces and ends it with an apostrophe, so
            // 50 shows as "   50'".
            get { return "   " + procAmp.FingerVal + "'"; }
        }

        /// <summary>
        /// Each of these setters ignores the value assigned and always sets its procAmp flag to
        /// true, so assigning false acts the same as assigning true.
        /// </summary>
        static public bool CurValueFFF { set { procAmp.FingerFFF = true; } }

        static public bool CurValueFF { set { procAmp.FingerFF = true; } }

        static public bool CurValueUpOne { set { procAmp.FingerPlusOne = true; } }

        static public bool CurValueDefault { set { procAmp.FingerReset = true; } }

        static public bool CurValueDownOne { set { procAmp.FingerMinusOne = true; } }

        static public bool CurValueBB { set { procAmp.FingerBB = true; } }

        static public bool CurValueBBB { set { procAmp.FingerBBB = true; } }

        static public bool DefaultAll { set { procAmp.ResetAll = true; } }

        #region Save/Abort/Back interface for CS
        /// <summary>
        /// Makes the current values the new restore point, so a later Abort or Back returns to what
        /// Save stored.
        /// </summary>
        static private void RefreshRestoreMemory()
        {
            r_brightness = brightness;
            r_contrast = contrast;
            r_hue = hue;
            r_saturation = saturation;
            r_sharpness = sharpness;
        }
        static public void Save()
        {
            Microsoft.MediaCenter.Hosting.AddInHost.Current.MediaCenterEnvironment.Dialog("Saving all properties and then exit...\n\n\n", "", Microsoft.MediaCenter.DialogButtons.Ok, 4, true);
            // Update procAmp members
            string regpath = REGKEY_PATH + "\\" + tvvdname + "\\Amp";
            // Settings are stored per device name under the base path, so each card keeps its own
            // values; the key is created if it is absent.
            AVamp = Registry.CurrentUser.OpenSubKey(regpath, true);
            if (AVamp == null)
            {
                AVamp = Registry.CurrentUser.CreateSubKey(regpath);
            }

            // Reads the live values from procAmp, because Finger* changes do not update the cached
            // fields.
            brightness = procAmp.Brightness;
            contrast = procAmp.Contrast;
            hue = procAmp.Hue;
            saturation = procAmp.Saturation;
            sharpness = procAmp.Sharpness;

            RefreshRestoreMemory();

            // Write to registry
            AVamp.SetValue("Bri", brightness);
            AVamp.SetValue("Con", contrast);
            AVamp.SetValue("Hue", hue);
            AVamp.SetValue("Sat", saturation);
            AVamp.SetValue("Sha", sharpness);
            AVamp.Close();

            // Exit MCE
            Microsoft.MediaCenter.Hosting.AddInHost.Current.ApplicationContext.CloseApplication();
        }
        
        /// <summary>
        /// Writes the restore copies back to the device. The first exception silently skips the
        /// remaining writes, so a failure on contrast leaves hue, saturation and sharpness
        /// unchanged.
        /// </summary>
        static public void SetToFinal()
        {
            try
            {
                procAmp.Brightness = r_brightness;
                procAmp.Contrast = r_contrast;
                procAmp.Hue = r_hue;
                procAmp.Saturation = r_saturation;
                procAmp.Sharpness = r_sharpness;
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Restores the values, shows the dialog, then closes the application; unlike Save, it
        /// writes nothing to the registry.
        /// </summary>
        static public void Abort()
        {
            SetToFinal();

            Microsoft.MediaCenter.Hosting.AddInHost.Current.MediaCenterEnvironment.Dialog("Abort Plug-in.\nRestoring all properties...\n\n\n", "", Microsoft.MediaCenter.DialogButtons.Ok, 4, true);
            Microsoft.MediaCenter.Hosting.AddInHost.Current.ApplicationContext.CloseApplication();
        }

        /// <summary>
        /// Restores the values but keeps the application open.
        /// </summary>
        static public void Back()
        {
            SetToFinal();
        }
        #endregion
    }
}
