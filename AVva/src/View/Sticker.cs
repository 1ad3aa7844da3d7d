/*
 * Shows a capture card's video in a borderless, taskbar-less form whose panel is sized to the
 * Media Center render window, which it finds by the class name "eHome Render Window". AVvc_View
 * must run first: it builds the form, records the render window's windowed bounds and aspect
 * ratio, creates the filter list and capture object, then selects the small view. The ViewIt
 * setter takes one integer that carries both the view size and the input index (0-99 large,
 * 100-199 small, 200 and up mini, negative paused). It switches video and audio sources and starts
 * a 250 ms WinForms timer. On each tick the timer either stretches a full-screen render window
 * past the screen edges or resizes the panel to the window's client area. Some keys undo that
 * stretch and switch to the mini view.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;

using System.Text.RegularExpressions;
using System.Timers;
using System.Security;


using Microsoft.MediaCenter;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;

namespace AVva.View
{
    public class Sticker : System.Windows.Forms.Form
    {
        #region private
    	
    	/// <summary>
    	/// Current size as a VideoSize number, set by ViewSize and by every non-negative ViewIt
    	/// band.
    	/// </summary>
    	int view_size = (int)VideoSize.SMALL;
    	
    	/// <summary>
    	/// Written only by the paused branch of ViewIt, as -(value + 200).
    	/// </summary>
    	int view_size_paused = (int)VideoSize.SMALL;
    	
    	/// <summary>
    	/// Bare input index after the band offset is removed, or the raw negative value while
    	/// paused; -1 before the first ViewIt.
    	/// </summary>
    	int view_it = -1;
    	
        /// <summary>
        /// Created once by AVvc_View. ViewSize, the non-negative ViewIt branches and the power
        /// methods use it without a null check, so AVvc_View must have succeeded first.
        /// </summary>
        public AVvc.Dsx.Cap myCap = null;
        /// <summary>
        /// Device enumeration; its VideoInputDevices list is indexed by AVvc_View's got_aver_idx.
        /// </summary>
        AVvc.Dsx.Filters filters = null;

        /// <summary>
        /// Picks the audio source mapping in ViewIt; only M116 and A16D have one, and other ids
        /// leave the audio source as it is.
        /// </summary>
        AVerTVCid cur_tvcid;

        bool view_paused = false;

        bool mce_is_wide = false;

        /// <summary>
        /// Makes InitializeComponent run once. The visible ViewIt branches change the form and
        /// view_it only when it is set.
        /// </summary>
        bool form_ready = false;

        /// <summary>
        /// Read from Handle in AVvc_View; the panel's handle is passed to the capture object.
        /// </summary>
        IntPtr myWHandle = System.IntPtr.Zero;
        IntPtr pvWHandle = System.IntPtr.Zero;

        /// <summary>
        /// Result of FindWindow, so it is zero when no render window exists.
        /// </summary>
        IntPtr vmcRenderWHandle = System.IntPtr.Zero;

        /// <summary>
        /// ShowWindow show-state values.
        /// </summary>
        const int SW_SHOWNORMAL = 1;
        const int SW_SHOWMINIMIZED = 2;
        const int SW_SHOWMAXIMIZED = 3;
        const int SW_RESTORE = 9;

        /// <summary>
        /// SetWindowPos insert-after values; HWND_TOP is passed to put the render window on top.
        /// </summary>
        const int HWND_TOP = 0;
        const int HWND_TOPMOST = -1;

        const int WM_PAINT = 0x000F;

        /// <summary>
        /// System-command message and its maximize, restore and close codes, sent to the render
        /// window.
        /// </summary>
        const int WM_SYSCOMMAND = 0x0112;
        const int SC_MAXIMIZE = 0xF030;
        const int SC_RESTORE = 0xF120;
        const int SC_CLOSE = 0xF060;

        const int WM_USER = 0x0400;

        const int WM_KEYDOWN = 0x0100;
        const int WM_KEYUP = 0x0101;
        const int WM_SYSKEYDOWN = 0x0104;
        const int WM_SYSKEYUP = 0x0105;
        
        /// <summary>
        /// Timer period in milliseconds, so four ticks per second.
        /// </summary>
        const int rect_timer_interval = 250;


        private System.Windows.Forms.Panel panelVideo;
        private System.Windows.Forms.Timer rect_timer;

        /// <summary>
        /// Gate for RectTimerEventHandler. The visible ViewIt branches set it and the paused branch
        /// clears it.
        /// </summary>
        volatile bool rect_timer_go = false;
        /// <summary>
        /// Set for the length of a handler run, so a call that arrives while a run is in progress
        /// returns without work.
        /// </summary>
        volatile bool rect_timer_ing = false;

        /// <summary>
        /// Counts every handler call, including those that return early.
        /// </summary>
        ulong rect_timer_accu = 0;

        /// <summary>
        /// Last result of chkMcFullScreen; cleared after the timer has stretched the window.
        /// </summary>
        bool vmc_full_scrn = false;
        /// <summary>
        /// True once the timer has stretched the render window. my_KeyDown then moves the window
        /// back to vmcRectBoundOrig and clears it.
        /// </summary>
        bool alt_full_scrn = false;

        /// <summary>
        /// Filled by DoRefresh; cap_frame_rate holds FrameRate times 1000, e.g. 29.97 becomes
        /// 29970.
        /// </summary>
        private System.Drawing.Size cap_frame_size;
        private int cap_frame_rate;
        private bool Is_Pal;

        /// <summary>
        /// Same layout as the Win32 RECT. right and bottom are the far edges, so width is right -
        /// left.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential)]
            public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;

            public RECT(int left, int top, int right, int bottom)
            {
                this.left = left;
                this.top = top;
                this.right = right;
                this.bottom = bottom;
            }
        }

        /// <summary>
        /// A null window name matches any title, so only the class name is used.
        /// </summary>
        [DllImport("USER32.DLL")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("USER32.DLL")]
        public static extern IntPtr GetTopWindow(IntPtr hWnd);

        /// <summary>
        /// Client coordinates, so left and top are 0 and right and bottom give the client width and
        /// height.
        /// </summary>
        [DllImport("USER32.DLL")]
        public static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// Screen coordinates of the outer window, frame included.
        /// </summary>
        [DllImport("USER32.DLL")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// Static, so shared by all instances: whether the render window looked full screen when
        /// AVvc_View started.
        /// </summary>
        static bool vmcFullScreenOrig;
        /// <summary>
        /// Render window bounds after any restore in AVvc_View; my_KeyDown moves the window back to
        /// these.
        /// </summary>
        static RECT vmcRectBoundOrig;
        /// <summary>
        /// Width over height of vmcRectBoundOrig; e.g. 1280 by 720 gives 1.777. The timer derives
        /// its stretched height from it.
        /// </summary>
        static double vmcRectBoundOrigRatio;

        /// <summary>
        /// Bounds saved just before the timer restores the window; the stretched width is based on
        /// them.
        /// </summary>
        static RECT vmcRectBoundBackup;
        /// <summary>
        /// Scratch results written by chkMcFullScreen and the code that follows it.
        /// </summary>
        static RECT vmcRectBound;
        static RECT vmcRectClient;

        /// <summary>
        /// Panel size kept one pixel smaller than the client area in each direction.
        /// </summary>
        System.Drawing.Size vmcClientSize;

        /// <summary>
        /// Treats the render window as full screen when its outer rect starts at 0,0 and its right
        /// edge equals the client width, i.e. no side frame; height is not checked. E.g. bounds
        /// (0,0,1920,1080) with client right 1920 gives true; a framed window at 100,50 gives
        /// false. It also refreshes vmcRectBound, vmcRectClient and vmc_full_scrn.
        /// </summary>
        bool chkMcFullScreen()
        {
            GetWindowRect(vmcRenderWHandle, out vmcRectBound);
            GetClientRect(vmcRenderWHandle, out vmcRectClient);

            vmc_full_scrn =
                (vmcRectBound.left == 0 &&
                 vmcRectBound.top == 0 &&
                 vmcRectBound.right == vmcRectClient.right);

            return vmc_full_scrn;
        }

        [DllImport("USER32.DLL")]
        public static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        /// <summary>
        /// With uFlags 0, position, size and z-order are all applied.
        /// </summary>
        [DllImport("USER32.DLL")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);


        /// <summary>
        /// Same layout as the Win32 POINT.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential)]
            public struct POINT
        {
            public int x;
            public int y;

            public POINT(int x, int y)
            {
                this.x = x;
                this.y = y;
            }
        }

        /// <summary>
        /// Same layout as the Win32 WINDOWPLACEMENT; length must hold the struct size before the
        /// placement calls use it.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential)]
            public struct WINDOWPLACEMENT
        {
            public uint length;
            public uint flags;
            public uint showCmd;
            public POINT minPosition;
            public POINT maxPosition;
            public RECT normalPosition;
        }
        
        [DllImport("USER32.DLL")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, out WINDOWPLACEMENT lpwndpl);

        /// <summary>
        /// Sends WM_PAINT right away if the window has a non-empty update region.
        /// </summary>
        [DllImport("USER32.DLL")]
        public static extern bool UpdateWindow(IntPtr hWnd);

        /// <summary>
        /// Synchronous: returns after the target window has processed the message.
        /// </summary>
        [DllImport("USER32.DLL")]
        public static extern int SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        /// <summary>
        /// Starts the view once. Returns 1 if the view is already started or being started, -2 if
        /// the filter list can't be built, and 0 on success. Throws ArgumentException for three
        /// known capture failures and passes any other on.
        /// </summary>
        public int AVvc_View(int src, bool iswide, int got_aver_idx, int tvcid)
        {
            // Both flags make repeated or overlapping calls return 1. Each early failure below
            // clears avvc_view_initializing before it leaves.
            if (avvc_view_initialized)
            {
                return 1;
            }
            if (avvc_view_initializing) {
                return 1;
            };
            avvc_view_initializing = true;

    		vmc_TV_signal_routed_to = src;
    		
            mce_is_wide = iswide;
 
            cur_tvcid = (AVerTVCid)tvcid;

    		// Creates panelVideo, which the lines below size.
    		if (!form_ready) {
                InitializeComponent();
     			form_ready = true;
    		}

            vmcRenderWHandle = FindWindow("eHome Render Window", null);
            // A full-screen window is restored first so that the bounds recorded next are the
            // windowed ones; it is maximized again at the end.
            vmcFullScreenOrig = chkMcFullScreen();

            if (vmcFullScreenOrig) {
    		    SendMessage(vmcRenderWHandle, WM_SYSCOMMAND, SC_RESTORE, 0);
    		}

            GetWindowRect(vmcRenderWHandle, out vmcRectBoundOrig);
            // Division in double, so a zero height gives Infinity or NaN rather than an exception.
            vmcRectBoundOrigRatio =
                (double)(vmcRectBoundOrig.right - vmcRectBoundOrig.left) /
                (vmcRectBoundOrig.bottom - vmcRectBoundOrig.top);

            GetClientRect(vmcRenderWHandle, out vmcRectClient);
            // Panel becomes one pixel short of the client area, e.g. client 1280 by 720 gives 1279
            // by 719. Width is stored as right - 1 and compared here with right, so this runs on
            // every call; the timer compares Width + 1 and resizes only on a real change.
            if (vmcClientSize.Width != vmcRectClient.right) {
                vmcClientSize.Width = vmcRectClient.right - 1;
                vmcClientSize.Height = vmcRectClient.bottom - 1;
                panelVideo.Size = vmcClientSize;
                panelVideo.Capture = false;
            }
            
            // Reading Handle creates the native windows if they do not exist yet.
            myWHandle = this.Handle;
            pvWHandle = panelVideo.Handle;
      
            // filters and myCap are built only when null, so a later call reuses whatever an
            // earlier call already built.
            if (filters == null) {
                try { 
                    filters = new AVvc.Dsx.Filters(); 
                }
                catch (Exception) { 
                    avvc_view_initializing = false;
                    return -2;
                }
            }
            
            if (myCap == null) {
                try {
                    myCap = new AVvc.Dsx.Cap(filters.VideoInputDevices[got_aver_idx],
                      vmc_TV_signal_routed_to, tvcid,
                      vmcRenderWHandle, pvWHandle);
                }
                catch (Exception e) {
                    avvc_view_initializing = false;
                    // These three message texts are rethrown as ArgumentException. Any other
                    // failure is rethrown as it is.
                    if (e.Message.Contains("Snapshot")) {
                        throw new System.ArgumentException("AVvc_View: DorteRo Snapshot filter not found.");
                    }
                    if (e.Message.Contains("signal")) {
                        throw new System.ArgumentException("AVvc_View: Tuner signal is not present.");
                    }
                    if (e.Message.Contains("Set VideoStandard Error")) {
                        throw new System.ArgumentException("createGraph: Set VideoStandard Error.");
                    }
                    throw;
                }
            }

    		// Opacity 0 makes the form fully transparent.
    		this.Opacity = 0;
    		panelVideo.Size = vmcClientSize;

            // Detaches the preview; ViewIt attaches panelVideo whenever ViewWindow is null.
            myCap.ViewWindow = null;

            // The timer is created stopped; the ViewIt setter starts it.
            rect_timer = new System.Windows.Forms.Timer();
            rect_timer.Interval = rect_timer_interval;
            rect_timer.Tick += new System.EventHandler(this.RectTimerEventHandler);

            rect_timer.Stop();

    		// Errors while reading capture properties are ignored.
    		try {
                DoRefresh();
            }
            catch {}
    
    		avvc_view_initializing = false;
    		avvc_view_initialized = true;
    		
    		// ViewSmall(src) sets ViewIt to 100 + src, e.g. src 2 gives 102, the small view on
    		// video source 2.
    		this.ViewSmall(src);
            
    		if (vmcFullScreenOrig) {
    		    SendMessage(vmcRenderWHandle, WM_SYSCOMMAND, SC_MAXIMIZE, 0);
    		}
           return 0;
        }
        
        /// <summary>
        /// Encode the index into the mini band (200 + src) and the small band (100 + src).
        /// </summary>
        void ViewMini(int src)  { this.ViewIt = 200 + src; }
        void ViewSmall(int src) { this.ViewIt = 100 + src; }
        
        /// <summary>
        /// Keeps only frame rate, frame size and PAL flag; the other reads go into locals. If myCap
        /// is null, each guarded read fails quietly and IsPal throws NullReferenceException to the
        /// caller.
        /// </summary>
        void DoRefresh() 
        {
            object cur_video_device;
            if (myCap != null) {
               cur_video_device = myCap.VideoDevice;
            }

            try {
                AVvc.Dsx.DSStream[] cur_video_source = myCap.VideoSource;
            }
            catch {}
    
            try {
                AVvc.Dsx.DSStream[] cur_audio_source = myCap.AudioSource;
            }
            catch {}

            try {
                this.cap_frame_rate = (int)(myCap.FrameRate * 1000);
            }
            catch {}
    
            try {
                this.cap_frame_size = myCap.FrameSize;
            }
            catch {}

            this.Is_Pal = myCap.IsPal;
        }
        
        protected override void Dispose( bool disposing )
        {
            // Disposes the timer only when disposing is true, then lets the base form dispose
            // itself and its controls.
            if (disposing && rect_timer != null) rect_timer.Dispose();
            base.Dispose(disposing);
        }

#region public properties
        
        /// <summary>
        /// The setter mirrors the size to the capture object; any value other than 0, 1 or 2
        /// becomes MINI, e.g. 7 gives MINI.
        /// </summary>
        public int ViewSize
        {
            get { 
                return view_size;  
            }
            set
            {
                switch (value)
                {
                case (int)VideoSize.MINI:
                    view_size = (int)VideoSize.MINI;
                    myCap.ViewSize = (int)VideoSize.MINI;
                    break;
                case (int)VideoSize.SMALL:
                    view_size = (int)VideoSize.SMALL;
                    myCap.ViewSize = (int)VideoSize.SMALL;
                    break;
                case (int)VideoSize.LARGE:
                    view_size = (int)VideoSize.LARGE;
                    myCap.ViewSize = (int)VideoSize.LARGE;
                    break;
                default:
                    view_size = (int)VideoSize.MINI;
                    myCap.ViewSize =(int)VideoSize.MINI;
                    break;
                }                    
          } 
        }
        
        public bool ViewPaused {
            get { return view_paused; }
        }
        
        /// <summary>
        /// Meaningful only after a negative ViewIt.
        /// </summary>
        public int ViewSizePaused {
            get {return view_size_paused;}
        }
        
        /// <summary>
        /// Value bands: 0-99 large on source value, 100-199 small on value - 100, 200 and up mini
        /// on value - 200 with no upper limit, negative pauses.
        /// </summary>
        public int ViewIt {
            get { return view_it;  }
            
            set 
            {
                System.GC.Collect();

    		    // Opens the gate and runs the handler once, with sender this and null args, so the
    		    // render window and panel are checked before the view changes.
    		    this.rect_timer_go = true;
                RectTimerEventHandler(this, null);

    		    if (0 <= value && value < 100) {
                    
                    view_size = (int)VideoSize.LARGE;
                    myCap.ViewSize = (int)VideoSize.LARGE;
                    view_paused = false;

    			    // Without a ready form only the size and pause flags change, and view_it stays
    			    // as it was.
    			    if (this.form_ready) {

                        this.Show();
                        this.Activate();
                        
                        if (myCap != null) {
                            // The index must be inside VideoSources.
                            myCap.VideoSource = myCap.VideoSources[value];
                            // M116: input 0 uses audio 0, inputs 1-2 use audio 1, inputs 3-4 use
                            // audio 2. A16D: input 0 uses audio 0, inputs 1-2 use audio 1. Other
                            // inputs keep the current audio source.
                            if (cur_tvcid == AVerTVCid.M116) {
                                switch (value) {
                                    case 0:
                                        myCap.AudioSource = myCap.AudioSources[0];
                                        break;
                                    case 1:
                                    case 2:
                                        myCap.AudioSource = myCap.AudioSources[1];
                                        break;
                                    case 3:
                                    case 4:
                                        myCap.AudioSource = myCap.AudioSources[2];
                                        break;
                                }
                            }
                            else if (cur_tvcid == AVerTVCid.A16D) {
                                switch (value) {
                                    case 0:
                                        myCap.AudioSource = myCap.AudioSources[0];
                                        break;
                                    case 1:
                                        myCap.AudioSource = myCap.AudioSources[1];
                                        break;
                                    case 2:
                                        myCap.AudioSource = myCap.AudioSources[1];
                                        break;
                                }
                            }

                            // Both branches attach panelVideo only when no view window is
                            // attached.
                            if (myCap.Capturing) {
                                if (myCap.ViewWindow == null) {
                                    myCap.ViewWindow = panelVideo;
                                }
                            }
                            else
                            {
                                if (myCap.ViewWindow == null) {
                                    myCap.ViewWindow = panelVideo;
                                }
                            }    
                        }

    					// A timer created here is not started; an existing one is gated on and
    					// started.
    					if (rect_timer == null) {
                            rect_timer = new System.Windows.Forms.Timer();
                            rect_timer.Interval = rect_timer_interval;
                            rect_timer.Tick += new System.EventHandler(this.RectTimerEventHandler);
    					}
    					else {
                            rect_timer_go = true;
    						rect_timer.Start();
    					}

        			    // Stores the bare index, so ViewMini(view_it) later reselects the same
        			    // source.
        			    view_it = value;
    			    }
                }
    		    else if (100 <= value && value < 200) {
                
                    // Gives the render window the foreground and clears TopMost before showing
                    // this form.
                    view_size = (int)VideoSize.SMALL;
                    myCap.ViewSize = (int)VideoSize.SMALL;
                    view_paused = false;
                    SetForegroundWindow(vmcRenderWHandle);
    	            TopMost = false;
    	            SetForegroundWindow(vmcRenderWHandle);

    			    if (form_ready) {
                        SetForegroundWindow(vmcRenderWHandle);

                        Show();
                        Activate();

                        if (myCap != null) {
                            // E.g. 103 selects video source 3.
                            myCap.VideoSource = myCap.VideoSources[value - 100];
                            if (cur_tvcid == AVerTVCid.M116) {
                                switch (value - 100) {
                                    case 0:
                                        myCap.AudioSource = myCap.AudioSources[0];
                                        break;
                                    case 1:
                                    case 2:
                                        myCap.AudioSource = myCap.AudioSources[1];
                                        break;
                                    case 3:
                                    case 4:
                                        myCap.AudioSource = myCap.AudioSources[2];
                                        break;
                                }
                            }
                            else if (cur_tvcid == AVerTVCid.A16D) {
                                switch (value - 100) {
                                    case 0:
                                        myCap.AudioSource = myCap.AudioSources[0];
                                        break;
                                    case 1:
                                        myCap.AudioSource = myCap.AudioSources[1];
                                        break;
                                    case 2:
                                        myCap.AudioSource = myCap.AudioSources[1];
                                        break;
                                }
                            }

                            if (myCap.ViewWindow == null) {
                                myCap.ViewWindow = panelVideo;
                            }
                        }
                        
                        // Repaints the render window at once if it has pending invalid regions.
                        UpdateWindow(vmcRenderWHandle);

    					if (rect_timer == null) {
                            rect_timer = new System.Windows.Forms.Timer();
                            rect_timer.Interval = rect_timer_interval;
                            rect_timer.Tick += new System.EventHandler(this.RectTimerEventHandler);
    					}
    					else {
                            rect_timer_go = true;
    						rect_timer.Start();
    					}

        			    view_it = value - 100;
    			    }
                }
    		    else if (200 <= value) {
                
                    // Same steps as the small band, at MINI size with offset 200; e.g. 350 selects
                    // video source 150.
                    view_size = (int)VideoSize.MINI;
                    myCap.ViewSize = (int)VideoSize.MINI;
                    view_paused = false;
                    SetForegroundWindow(vmcRenderWHandle);
    	            TopMost = false;
    	            SetForegroundWindow(vmcRenderWHandle);

    			    if (this.form_ready) {
                        SetForegroundWindow(vmcRenderWHandle);

                        Show();
                        Activate();

                        if (myCap != null) {
                            myCap.VideoSource = myCap.VideoSources[value - 200];
                            if (cur_tvcid == AVerTVCid.M116) {
                                switch (value - 200) {
                                    case 0:
                                        myCap.AudioSource = myCap.AudioSources[0];
                                        break;
                                    case 1:
                                    case 2:
                                        myCap.AudioSource = myCap.AudioSources[1];
                                        break;
                                    case 3:
                                    case 4:
                                        myCap.AudioSource = myCap.AudioSources[2];
                                        break;
                                }
                            }
                            else if (cur_tvcid == AVerTVCid.A16D) {
                                switch (value - 200) {
                                    case 0:
                                        myCap.AudioSource = myCap.AudioSources[0];
                                        break;
                                    case 1:
                                        myCap.AudioSource = myCap.AudioSources[1];
                                        break;
                                    case 2:
                                        myCap.AudioSource = myCap.AudioSources[1];
                                        break;
                                }
                            }

                            if (myCap.ViewWindow == null) {
                                myCap.ViewWindow = panelVideo;
                            }
                        }
                        
                        UpdateWindow(vmcRenderWHandle);

    					if (rect_timer == null) {
                            rect_timer = new System.Windows.Forms.Timer();
                            rect_timer.Interval = rect_timer_interval;
                            rect_timer.Tick += new System.EventHandler(this.RectTimerEventHandler);
    					}
    					else {
                            rect_timer_go = true;
    						rect_timer.Start();
    					}
        			    this.view_it = value - 200;
    			    }
                }
    		    else if (value < 0) {
    			    // -(value + 200) gives a size number, e.g. -201 gives 1 (SMALL), -202 gives 2
    			    // (LARGE) and -200 gives 0 (MINI).
    			    this.view_paused = true;
    			    this.view_size_paused = -(value + 200);
    			
                    // Detaches the preview, gates and stops the timer, and hides the form;
                    // myCap.ViewSize is left as it was.
                    if (myCap != null) {
    					myCap.ViewWindow = null;
    				}
    			    if (rect_timer != null) {
                        rect_timer_go = false;
    					rect_timer.Stop();
    				}
    			    this.TopMost = false;
    			    this.Visible = false;
    			    this.view_it = value;
                    
                    SetForegroundWindow(vmcRenderWHandle);
    		    }    
            }
        }
        #endregion

        /// <summary>
        /// Called by each timer tick and directly by the ViewIt setter. It either stretches a
        /// full-screen render window or keeps the panel matched to the client area.
        /// </summary>
        private void RectTimerEventHandler(Object sender, EventArgs e)
        {
            rect_timer_accu++;

            if (!rect_timer_go) {
                return;
            }
            
            if (rect_timer_ing) {
                return;
            }
            rect_timer_ing = true;

            if (chkMcFullScreen()) {
                
                // Saved before the restore below changes the window's bounds.
                vmcRectBoundBackup = vmcRectBound;
                SendMessage(vmcRenderWHandle, WM_SYSCOMMAND, SC_RESTORE, 0);
    
                // The window is placed at (-wexta, -hclip). Its width is the full-screen width
                // plus 2 * wexta, and its height comes from the original ratio plus hclip + hexta.
                // E.g. not wide, 1920 wide, ratio 16:9: width 1936, height 1089, placed at
                // (-8,-28) with size 1936 by 1121. Wide: width 1944, height 1093, size 1944 by
                // 1139.
                int hclip, wexta, hexta;
                int width, height;

                if (mce_is_wide) {
                    hclip = 28;
                    wexta = 12;
                    hexta = 18;
                    
                    width = vmcRectBoundBackup.right -
                                vmcRectBoundBackup.left + wexta * 2;
                    height = (int)(width / vmcRectBoundOrigRatio);

                    SetWindowPos(vmcRenderWHandle, (System.IntPtr)HWND_TOP, -wexta, -hclip,
                              width, height + hclip + hexta, 0);
                }
                else {
                    hclip = 28;
                    wexta = 8;
                    hexta = 4;

                    width = vmcRectBoundBackup.right -
                                vmcRectBoundBackup.left + wexta * 2;
                    height = (int)(width / vmcRectBoundOrigRatio);

                    SetWindowPos(vmcRenderWHandle, (System.IntPtr)HWND_TOP, -wexta, -hclip,
                              width, height + hclip + hexta, 0);
                }

                // The window now starts at a negative left, so later chkMcFullScreen calls return
                // false and take the else branch.
                vmc_full_scrn = false;
                alt_full_scrn = true;
            }
            else {            
                GetClientRect(vmcRenderWHandle, out vmcRectClient);
                // Width is stored as right - 1, so the + 1 makes this true only when the client
                // width has actually changed.
                if (vmcClientSize.Width + 1 != vmcRectClient.right) {
                    vmcClientSize.Width = vmcRectClient.right - 1;
        	        vmcClientSize.Height = vmcRectClient.bottom - 1;
            	    panelVideo.Size = vmcClientSize;
                }
    
                // In large view each tick pulls the foreground to this form unless
                // sema_keyfocus_yield is set.
                if (view_size == (int)VideoSize.LARGE && sema_keyfocus_yield == false) {
                    SetForegroundWindow(this.Handle);
                }
            }

            rect_timer_ing = false;
        }

        /// <summary>
        /// When true, the timer stops taking the foreground in large view.
        /// </summary>
        volatile bool sema_keyfocus_yield = false;
        
        /// <summary>
        /// Input index passed to the capture object; -1 before AVvc_View.
        /// </summary>
        int vmc_TV_signal_routed_to = -1;
        
        bool avvc_view_initialized = false;
        bool avvc_view_initializing = false;

        /// <summary>
        /// KeyPreview is on, so the form sees keys before the panel does. The listed keys, and F4
        /// with Alt, move a stretched render window back to its original bounds and call ViewMini
        /// with the current index. F4 without Alt stays unhandled.
        /// </summary>
        private void my_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            switch (e.KeyCode) {

                case Keys.End:
                case Keys.Pause:
                case Keys.MediaStop:
                case Keys.Escape:
                case Keys.Back:
                case Keys.Home:
                case Keys.Left:

                    if (alt_full_scrn) {
                        alt_full_scrn = false;
      				    SetWindowPos(vmcRenderWHandle, (System.IntPtr)HWND_TOP, vmcRectBoundOrig.left, vmcRectBoundOrig.top,
      				      		        vmcRectBoundOrig.right - vmcRectBoundOrig.left,
      				       		        vmcRectBoundOrig.bottom - vmcRectBoundOrig.top,
      				      		        0);
                    }
                    // view_it holds a bare index, so this reselects the same source at mini size.
                    ViewMini(view_it);
                    
                    e.Handled = true;
                    break;

                case Keys.F4:
                    if (e.Alt) {
                        if (alt_full_scrn) {
                            alt_full_scrn = false;
          				    SetWindowPos(vmcRenderWHandle, (System.IntPtr)HWND_TOP, vmcRectBoundOrig.left, vmcRectBoundOrig.top,
          				      		        vmcRectBoundOrig.right - vmcRectBoundOrig.left,
          				       		        vmcRectBoundOrig.bottom - vmcRectBoundOrig.top,
          				      		        0);
                        }
                        ViewMini(view_it);
                    
                        e.Handled = true;
                    }
                    break;

                default:
                    e.Handled = false;
                    break;
            }
          
        }
        
        /// <summary>
        /// Builds the borderless form with no control box and no taskbar entry, and adds the panel
        /// with a 720 by 480 start size that AVvc_View later replaces.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelVideo = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // panelVideo
            // 
            this.panelVideo.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.panelVideo.CausesValidation = false;
            this.panelVideo.Location = new System.Drawing.Point(0, 0);
            this.panelVideo.Margin = new System.Windows.Forms.Padding(0);
            this.panelVideo.Name = "panelVideo";
            this.panelVideo.Size = new System.Drawing.Size(720, 480);
            this.panelVideo.TabIndex = 6;
            // 
            // Sticker
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.AutoValidate = System.Windows.Forms.AutoValidate.Disable;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.ClientSize = new System.Drawing.Size(656, 493);
            this.ControlBox = false;
            this.Controls.Add(this.panelVideo);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.KeyPreview = true;
            this.Name = "Sticker2";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "AV-Amp";
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.my_KeyDown);
            this.ResumeLayout(false);
            
        }

        #endregion
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
        }

        public void PowerSuspend()
        {
            myCap.PowerSuspend();
        }

        /// <summary>
        /// Mutes video and audio around the resume and blocks the calling thread for 300 ms before
        /// unmuting audio, then video.
        /// </summary>
        public void PowerResume()
        {
            myCap.MuteVideo = true;
            myCap.MuteAudio = true;
            myCap.PowerResume();
            System.Threading.Thread.Sleep(300);
            myCap.MuteAudio = false;
            myCap.MuteVideo = false;
        }
    }
}
