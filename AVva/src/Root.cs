/*
 * Runs as a Media Center add-in that plays a capture card's video inside the Media Center session
 * and then puts the card back the way it was. Launch refuses to start if another instance is
 * already open, if a recording is running, or if the user declines a recording planned for the
 * next day. It then asks CapProxy for the card's current video source, opens the UI page and
 * starts a polling timer. The timer pauses Media Center playback and closes the page when a
 * recording starts or is about to start. Uninitialize then selects the saved source again,
 * reapplies picture settings from the registry, restores the window state and picks the matching
 * audio input.
 */
namespace AVva
{
   using System;
   using System.Collections.Generic;
   using System.Runtime.InteropServices;
   
   using Microsoft.MediaCenter;
   using Microsoft.MediaCenter.Hosting;
   using Microsoft.MediaCenter.UI;
   using Microsoft.MediaCenter.TV.Scheduling;
   using Microsoft.Win32;
   
   /// <summary>
   /// Initialize runs first and keeps the render window handle. Launch then sets up the session,
   /// timer and event handlers, and Uninitialize undoes that work. Several fields are static, so
   /// their values are shared by every Root instance.
   /// </summary>
   public class Root : IAddInModule, IAddInEntryPoint
   {
      private const int HWND_BROADCAST = 0xFFFF;
      private const int WM_SYSCOMMAND = 0x112;
      private const int SC_MINIMIZE = 0xF020;
      private const int SC_MAXIMIZE = 0xF030;
      private const int SC_RESTORE = 0xF120;
      private const int VK_CONTROL = 17;
      private const int T_KEY = 84;
      
      [DllImport ("USER32.DLL")]
      private static extern IntPtr FindWindow (string lpClassName, string lpWindowName);

      [DllImport("USER32.DLL")] 
      public static extern bool UpdateWindow(IntPtr hWnd);

      [DllImport("USER32.DLL")]
      public static extern bool SetForegroundWindow(IntPtr hWnd);

      [DllImport("USER32.DLL")]
      public static extern int PostMessage(IntPtr hWnd, uint Msg, Int32 wParam, Int32 lParam);

      [DllImport("USER32.DLL")]
      public static extern int SendMessage(IntPtr hWnd, uint Msg, Int32 wParam, Int32 lParam);
      
      // Internal data
      private String regkey_path = @"SOFTWARE\DorteRo\VC";
      /// <summary>
      /// Entry counts copied from Initialize's dictionaries.
      /// </summary>
      private int appInfoDictCnt;
      private int entInfoDictCnt;

      /// <summary>
      /// These three statics are set in Launch and are read by the timer, the handlers and
      /// Uninitialize.
      /// </summary>
      static MediaCenterEnvironment myMCEnv = null;
      static MediaExperience myExperience = null;
      static TVSchedule myTVSchedule = null;
      private EventSchedule myScheduler;
      /// <summary>
      /// Starts as an empty list so the Count checks still work when the first schedule query
      /// throws and leaves this value in place.
      /// </summary>
      private ICollection<ScheduleEvent> myScheduleEvents = new List<ScheduleEvent>();
      private Timer ui_timer;

      /// <summary>
      /// Counts timer ticks. Its parity decides when the render window is repainted.
      /// </summary>
      static int secs = 0;
      /// <summary>
      /// Handle of Media Center's render window, found by class name in Initialize. SendMessage and
      /// UpdateWindow use it.
      /// </summary>
      static IntPtr myHwnd = IntPtr.Zero;
      /// <summary>
      /// Set when Launch finds another instance's window and quits. Uninitialize then only clears
      /// the multi-instance flag.
      /// </summary>
      static bool re_enter = false;
      static HistoryOrientedPageSession s_session;

      /// <summary>
      /// Holds the card's source index as it was before this add-in took over, or -1 (or a negative
      /// CapProxy code) when Launch stopped early.
      /// </summary>
      int vmc_cur_video_src_idx = 0;
      /// <summary>
      /// Whether Media Center was full screen at launch, copied from CapProxy.vmcIsFull and used to
      /// choose maximize or restore on exit.
      /// </summary>
      bool vmc_was_fullscreen = false;
      AVerTVCid cur_tvcid;
      int aver_index;
      string aver_name;
      RegistryKey AVamp;
      
      public Root ()
      {
      }
      
      public void Initialize (Dictionary<string, object> appInfo, Dictionary<string, object> entryPointInfo)
      {
         // The counts are stored here but not read anywhere else in this class.
         appInfoDictCnt = appInfo.Count;
         entInfoDictCnt = entryPointInfo.Count;
         // Lookup by window class only. If no such window exists the handle is IntPtr.Zero.
         myHwnd = FindWindow ("eHome Render Window", null);
      }
      
      public void Uninitialize ()
      {
         GC.Collect();

         // The re-entry path skips all teardown because that Launch returned before any handlers
         // or the timer were set up.
         if (re_enter) {
            CapProxy.IsMultiInstance = false;
         }
         else
         {
           // Runs for every non-re-entry exit, including early Launch returns. It relies on
           // myTVSchedule having been assigned.
           myTVSchedule.TVRecordStateChanged -= new EventHandler<TVRecordStateChangedEventArgs>(AVvcTVEventHandler);
           // A negative index means Launch stopped before the timer was created, so the restore
           // steps are skipped.
           if (vmc_cur_video_src_idx >= 0) {
                
               ui_timer.Stop();
               ui_timer.Tick -= new EventHandler(UiTimerEventHandler);
               SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
               if (ui_timer is IDisposable) {
                  (ui_timer as IDisposable).Dispose();
               }

               // Builds a fresh capture object on the same device index CapProxy reported, so the
               // original source can be selected again.
               AVvc.Dsx.Filters Dsx_filters = new AVvc.Dsx.Filters();
               AVvc.Dsx.MiniCap Dsx_capobj = new AVvc.Dsx.MiniCap(Dsx_filters.VideoInputDevices[aver_index], null);
               
               // To source original source
               Dsx_capobj.VideoSource = Dsx_capobj.VideoSources[vmc_cur_video_src_idx];
               AVvc.Dsx.ProcAmps proc = Dsx_capobj.ProcAmp;
               // The registry restore, window restore and audio selection all sit inside this
               // block, so a card with no ProcAmp gets none of them.
               if (proc != null) {
                          
                  // Per-card key under the current user, for example regkey_path + "\\" +
                  // aver_name + "\\Amp".
                  string amp_path = regkey_path + "\\" + aver_name + "\\Amp";
                  AVamp = Registry.CurrentUser.OpenSubKey(amp_path, true);
                  
                  if (AVamp != null) {
                     Object str = AVamp.GetValue("Bri");
                     int num = 0;
                     // When TryParse fails, num is set to 0, so an unreadable value applies 0 to
                     // that property.
                     int.TryParse (str.ToString (), out num);
                     proc.Brightness = num;
                     
                     str = AVamp.GetValue("Con");
                     int.TryParse (str.ToString (), out num);
                     proc.Contrast = num;
                     
                     str = AVamp.GetValue("Hue");
                     int.TryParse (str.ToString (), out num);
                     proc.Hue = num;
                     
                     str = AVamp.GetValue("Sat");
                     int.TryParse (str.ToString (), out num);
                     proc.Saturation = num;
                     
                     str = AVamp.GetValue("Sha");
                     int.TryParse (str.ToString (), out num);
                     proc.Sharpness = num;
                              
                     AVamp.Close();
                  }
                  
                  // Mediacenter was fullscreen at Plugin start, restore Mediacenter to fullscreen
                  if (vmc_was_fullscreen) {
                     // SendMessage returns only after the window has handled the size change.
                     SendMessage(myHwnd, WM_SYSCOMMAND, SC_MAXIMIZE, 0);
                  } else {
                     SendMessage(myHwnd, WM_SYSCOMMAND, SC_RESTORE, 0);
                  }

                  // Maps the saved video source to an audio input: 1 or 2 uses audio 1, 3 or 4
                  // uses audio 2, and 0 or any other value uses audio 0.
                  switch (vmc_cur_video_src_idx) {
                     case 0:
                     default:
                     // Composite selected
                     Dsx_capobj.AudioSource = Dsx_capobj.AudioSources[0];
                     break;
                        
                  case 1:
                  case 2:
                     // S-Video selected
                     Dsx_capobj.AudioSource = Dsx_capobj.AudioSources[1];
                     break;
                        
                  case 3:
                  case 4:
                     // TVTuner selected
                     Dsx_capobj.AudioSource = Dsx_capobj.AudioSources[2];
                     break;
                  }
               }
            }
         }
         // Cleared on every exit so the next launch starts without the re-entry flag.
         re_enter = false;
         GC.Collect();
      } // End of Uninitialize
      
      public void Launch (AddInHost host)
      {
         // A session is created before the checks because even the early-exit paths close it.
         s_session = new HistoryOrientedPageSession();

         // A window titled "AV-IN" means the other plug-in is open. The dialog blocks until OK is
         // pressed or it times out, then the app closes.
         IntPtr hWnd = FindWindow (null, "AV-IN");
         if (hWnd != IntPtr.Zero) {
            // Terminate myself
            re_enter = true;
            CapProxy.IsMultiInstance = true;
            host.MediaCenterEnvironment.Dialog("A copy of DorteRo Video Gaming Plug-in is running now, Video Quality Enhancement Plug-in can not co-exist with it, please press OK now to exit, then press BACK button several times to navigate back.\n\n", "Warning", DialogButtons.Ok, 12, true);
            s_session.Close();
            host.ApplicationContext.CloseApplication();
            return;
         }

         // A window titled "AV-Amp" means this plug-in is already open, so the same exit is taken.
         hWnd = FindWindow (null, "AV-Amp");
         if (hWnd != IntPtr.Zero) {
            // Terminate myself
            re_enter = true;
            CapProxy.IsMultiInstance = true;
            host.MediaCenterEnvironment.Dialog("Video Quality Enhancement Plug-in is already running, please press OK now to close this video, then press Back button several times to navigate back.\n\n", "Warning", DialogButtons.Ok, 12, true);
            s_session.Close();
            host.ApplicationContext.CloseApplication();
            return;
         }
    
         host.PropertyChanged += new PropertyChangedEventHandler(hostPropertyChangedEventHandler);
         myMCEnv = host.MediaCenterEnvironment;
         myMCEnv.PropertyChanged += new PropertyChangedEventHandler(myMCEnv_PropertyChanged);
         myExperience = host.MediaCenterEnvironment.MediaExperience;
         myTVSchedule = myMCEnv.TVSchedule;

         // Check recorder activity
         try {
            myScheduler = new EventSchedule();
         }
         catch (Exception) {
            myMCEnv.Dialog("Media Center is now in schedule event, Plug-in will stop.", "Warning", DialogButtons.Ok, 10, true);
            host.ApplicationContext.CloseApplication();
            vmc_cur_video_src_idx = -1;
            return;
         }

         // The query window runs from 24 hours before to 24 hours after the current local time.
         TimeSpan tspan = TimeSpan.FromDays(1);
         DateTime now = System.DateTime.Now;
         DateTime startTime = now.Subtract(tspan);
         DateTime endTime = now.AddDays(1);

         try {
            myScheduleEvents = myScheduler.GetScheduleEvents(startTime, endTime, ScheduleEventStates.IsOccurring);   // Launched by VMC recorder
         }
         catch (Exception) {
         }

         // Any recording in progress stops the launch and navigates back before closing.
         if (myScheduleEvents.Count > 0 ) {
            myMCEnv.Dialog("Media Center is currently recording, Plug-in will stop.", "Warning", DialogButtons.Ok, 10, true);
            s_session.BackPage();
            s_session.Close();
            vmc_cur_video_src_idx = -1;
            return;
         }

         try {
            myScheduleEvents = myScheduler.GetScheduleEvents(startTime, endTime, ScheduleEventStates.WillOccur);   // Scheduled, waiting to start
         }
         catch (Exception) {
         }

         // Asks once per upcoming event. The first answer other than Yes, including a timeout,
         // ends the launch.
         if (myScheduleEvents.Count > 0 ) {
            DialogResult mydecision;
            foreach (ScheduleEvent sev in myScheduleEvents) {
               ScheduleEvent schevent = myScheduler.GetScheduleEventWithId(sev.Id);                   
               mydecision = myMCEnv.Dialog("Media Center is going to record TV at " + sev.StartTime.ToLocalTime().ToString() + ", it may stop Plug-in, Continue?", "Warning", DialogButtons.Yes | DialogButtons.No, 10 /* time out seconds */, true);
               if (mydecision != DialogResult.Yes) {
                  s_session.Close();
                  vmc_cur_video_src_idx = -1;
                  return;
               }
            }
         }

         // Subscribed before CapProxy runs, so the unsubscribe in Uninitialize holds on every
         // later exit path.
         myTVSchedule.TVRecordStateChanged += new EventHandler<TVRecordStateChangedEventArgs>(AVvcTVEventHandler);

         // Prepare video source
         try {
            // Assume source 0 is Reset to original source (Snapshot->Original Source)
            vmc_cur_video_src_idx = CapProxy.Initialize();
         }
         catch (Exception e) {
            
            // Exceptions are sorted by words in their message, and each case shows its own dialog.
            // Every case sets the index to -1 so nothing is restored later.
            if (e.Message.Contains("ProcAmp")) {
               myMCEnv.Dialog("TV Tuner got video process amplifier problem. Restart machine may solve this problem.\n" +
                  "If this problem still occur, contact customer service.", "Warning", DialogButtons.Ok, 15, true);
               host.ApplicationContext.CloseApplication();
               vmc_cur_video_src_idx = -1;
               return;
            }
            else if (e.Message.Contains("signal")) {
               myMCEnv.Dialog("TV Tuner has no signal. Check your Media Center TV signal setup please.\n" +
                  "If it was set to S-Video or Composite video, it's normal to see blank TV.",
                  "Warning", DialogButtons.Ok, 15, true);
               host.ApplicationContext.CloseApplication();
               vmc_cur_video_src_idx = -1;
               return;
            }
            else if (e.Message.Contains("Snapshot")) {
               myMCEnv.Dialog("DorteRo Snapshot filter not found, Plug-in will stop.", "Warning", DialogButtons.Ok, 10, true);
               host.ApplicationContext.CloseApplication();
               vmc_cur_video_src_idx = -1;
               return;
            }
            else {
               myMCEnv.Dialog("Unknown error, Plug-in will stop.", "Warning", DialogButtons.Ok, 10, true);
               host.ApplicationContext.CloseApplication();
               vmc_cur_video_src_idx = -1;
               return;
            }
         }

         aver_index = CapProxy.AverIndex;
         aver_name = CapProxy.AverName;
         
         // CapProxy adds 100 to a successful index. For example, 102 becomes source 2. Values from
         // 0 to 99 pass through unchanged.
         if (vmc_cur_video_src_idx >= 100) {
            // Get video source success
            vmc_cur_video_src_idx -= 100;
         }
         else if (vmc_cur_video_src_idx < 0) { 
            // Get error code

            switch (vmc_cur_video_src_idx) {
               case -1:         // Can't find tuner card
                  myMCEnv.Dialog("Can't find DorteRo TV Tuner Card, Plug-in will stop.", "Warning", DialogButtons.Ok, 10, true);
                  break;
               
               case -2:         // Can't find Snapshot filter
                  myMCEnv.Dialog("Can't find DorteRo Snapshot filter, Plug-in will stop.", "Warning", DialogButtons.Ok, 10, true);
                  break;
               
               case -4:         // Not support card
                  myMCEnv.Dialog("Not supported DorteRo card, Plug-in will stop.", "Warning", DialogButtons.Ok, 10, true);
                  break;

               case -5:         // Can't load assembly
                  myMCEnv.Dialog("Could not load file or assembly, please try re-install application.", "Warning", DialogButtons.Ok, 10, true);
                  break;
            }

            host.ApplicationContext.CloseApplication();
            return;
         }

         // Choose video source and start playing
         CapProxy.SourceIndex = vmc_cur_video_src_idx;

         s_session.GoToPage("resx://AVva/AVva.Resources/NEWUI_Default");

         // These values are read only after SourceIndex is set.
         cur_tvcid = (AVerTVCid)CapProxy.TVCId;
         vmc_was_fullscreen = CapProxy.vmcIsFull;
         ui_timer = new Microsoft.MediaCenter.UI.Timer();
         // The tick count, not wall time, drives the repaint cadence in the handler.
         ui_timer.Interval = 500;
         ui_timer.Tick += new EventHandler (UiTimerEventHandler);
         ui_timer.Start();

         // Register eventhandler for restart VMR after resume
         SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
         
      } // End of Launch
      
      void myMCEnv_PropertyChanged(IPropertyObject sender, string property) {
      }
      
      public void hostPropertyChangedEventHandler(IPropertyObject sender, string property) {
      }

      private void UiTimerEventHandler(object sender, EventArgs e) {
         // Ticks with no event arguments are ignored and do not advance the counter.
         if( e == null ) {
            return;
         }
         
         secs++;
         
         try {
            // Playback of other Media Center media is held at rate 0 for as long as its play state
            // is defined.
            if (myMCEnv.MediaExperience != null) {
               if (myMCEnv.MediaExperience.Transport.PlayState != PlayState.Undefined) {
                  if (myMCEnv.MediaExperience.Transport.PlayRate > 0) {
                     myMCEnv.MediaExperience.Transport.PlayRate = 0;
                  }
               }
            }

            // See if a record has started
            TimeSpan tspan = TimeSpan.FromDays(1);
            DateTime now = System.DateTime.Now;
            DateTime startTime = now.Subtract(tspan);
            DateTime endTime = now.AddDays(1);

            try {
               // Same day-wide local-time window as in Launch. A failed query leaves the previous
               // result in the list.
               myScheduleEvents = myScheduler.GetScheduleEvents(startTime, endTime, ScheduleEventStates.IsOccurring);  // Launched by VMC recorder
            }
            catch (Exception) {
            }

            if (myScheduleEvents.Count > 0 ) {
               myMCEnv.Dialog("Media Center is currently recording, Plug-in will stop.", "Warning", DialogButtons.Ok, 10, true);
               ui_timer.Stop();
               s_session.BackPage();
               s_session.Close();
            }
            
            // See if a recording just about to start
            try {
               DateTime now_gmt = DateTime.UtcNow;
               // This check uses UTC and a window from 30 seconds before now to 30 seconds after.
               startTime = now_gmt.AddSeconds(-30);    // Check time window from 30 seconds ago to 30 seconds later
               endTime = DateTime.UtcNow.AddSeconds(30);
               
               myScheduleEvents = myScheduler.GetScheduleEvents(startTime, endTime, ScheduleEventStates.WillOccur);
            }
            catch (Exception) {
            }

            if (myScheduleEvents.Count > 0) {
               myMCEnv.Dialog("Media Center will start TV recording in 30 seconds, Plug-in will stop.", "Warning", DialogButtons.Ok, 6, true);
               ui_timer.Stop();
               s_session.BackPage();
               s_session.Close();
            }

            // The first successful tick after a failure clears the pause and sets the view size.
            // MINI is used when another instance was detected, SMALL otherwise.
            if (CapProxy.ViewPause) {
               CapProxy.ViewPause = false;
               if (CapProxy.IsMultiInstance) {
                  CapProxy.ViewSizeOnly = (int)VideoSize.MINI;
               }
               else {
                  CapProxy.ViewSizeOnly = (int)VideoSize.SMALL;
               }
            }
         }
         catch {
            // Any exception in the checks above pauses the view, and a later successful tick
            // resumes it.
            if (!CapProxy.ViewPause) {
               CapProxy.ViewPause = true;
            }
         }
         
         // Odd counter values only, so the window is repainted on every second counted tick.
         if ((secs % 2) == 1) { // every other tick
            UpdateWindow(myHwnd);
         }
      }

      private void AVvcTVEventHandler(object sender, TVRecordStateChangedEventArgs e) { 
         if (e.Started) {
         }
      }
      
      /// <summary>
      /// Static, so it uses only CapProxy's shared state.
      /// </summary>
      static void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e) {
         if (e.Mode == PowerModes.Resume) {
            // The view is paused and then unpaused before the capture path is resumed after
            // waking.
            CapProxy.ViewPause = true;
            CapProxy.ViewPause = false;
            CapProxy.PowerResume();
         }
         else if (e.Mode == PowerModes.Suspend) {
            CapProxy.PowerSuspend();
         }
      }
   } // end of class Root
} // end of namespace AVva
