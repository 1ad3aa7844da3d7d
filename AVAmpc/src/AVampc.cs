/*
 * Looks for a DorteRo capture device among the video inputs listed by Filters. If it finds one, it
 * reads the device's video process amplifier levels and syncs them with per-device values stored
 * under the current user's registry. AVampProx.Initialize does the whole pass in one call and
 * keeps the chosen device, its card id and the five levels in static fields. Root.Launch runs it
 * when the add-in starts and turns a missing ProcAmp into a warning dialog.
 */
namespace AVAmpc
{
    using System;
    using System.Collections.Generic;
    using System.Resources;
    using AVvc.Dsx;
    using Microsoft.MediaCenter;
    using Microsoft.MediaCenter.Hosting;
    using Microsoft.MediaCenter.UI;
    using Microsoft.Win32;

    public static class AVampProx
    {
        /// <summary>
        /// Capture wrapper on the chosen device, set only once a listed DorteRo device is found.
        /// </summary>
        static MiniCap iCap = null;

        static Filters filters = null;

        static string[] AVerTVCidNames = { "Nocard", "M116/755/785", "A16D", "M780" };

        static string[] AVerVideoDeviceNames =
        {
            "No DorteRo Device",
            "DorteRo AVerTV Video Capture (AF2)",
            "DorteRo BDA Analog Capture",
            "DorteRo M780 PCIe Audio/Video Capture 1"
        };

        /// <summary>
        /// Card id taken from the device name's position in AVerVideoDeviceNames; it stays Nocard
        /// when no device is matched.
        /// </summary>
        static AVerTVCid tvcid = AVerTVCid.Nocard;

        static string tvcidname = AVerTVCidNames[0];

        static string tvvdname = AVerVideoDeviceNames[0];

        static bool got_aver = false;

        /// <summary>
        /// got_aver_idx indexes filters.VideoInputDevices for the chosen device; got_cid_idx
        /// indexes AVerVideoDeviceNames and becomes the card id.
        /// </summary>
        static int got_aver_idx = 0, got_cid_idx = 0;

        private static RegistryKey AVamp;

        static string regkey_path = @"SOFTWARE\DorteRo\VC";

        /// <summary>Brightness</summary>
        static int brightness;
        /// <summary>Contrast</summary>
        static int contrast;
        /// <summary>Hue</summary>
        static int hue;
        /// <summary>Saturation</summary>
        static int saturation;
        /// <summary>Sharpness</summary>
        static int sharpness;

        ///<summary>
		///Get default video process amplifier setting from registry 
		///</summary>
        
        public static void Initialize()
        {
			try{
				filters = new Filters();
			}catch(Exception e){
					return;
			}
			// With no inputs there is nothing to match, so every field keeps its default.
			if(filters.VideoInputDevices.Count <1){
				return;
			}
			got_aver = false;

            got_aver_idx = 0;
            got_cid_idx = 0;
            int aver_cnt = 0, aver_pos = 0;
            // The scan stops at the first other DorteRo device or at a second 716x match, leaving
            // got_aver_idx on that device. A first 716x match is remembered in aver_pos and the
            // scan goes on in case another DorteRo input follows. Example: for [Webcam, 716x,
            // Other] the index moves 0, 1, 2, 3, and since 3 equals the count it is reset to 1.
            foreach (Filter iVideoInputDevice in filters.VideoInputDevices)
            {
                if (iVideoInputDevice.Name.Contains("DorteRo 716x BDA Analog Capture"))
                {
                    got_aver = true;
                    tvvdname = iVideoInputDevice.Name;
                    aver_cnt++ ;
                    if(aver_cnt>1)
                        break;
                    aver_pos = got_aver_idx;
                    got_aver_idx++;
                    continue;
                }
                if (iVideoInputDevice.Name.Contains("DorteRo"))
                {
                    got_aver = true;
                    tvvdname = iVideoInputDevice.Name;
                    break;
                }
                got_aver_idx++;
            }
            // A scan that ran to the end with exactly one "716x BDA Analog Capture" match took that
            // device, so the index goes back to where it was found.
            if (aver_cnt == 1 && got_aver_idx == filters.VideoInputDevices.Count)
                got_aver_idx = aver_pos;

            if (!got_aver)
            {
                return;
            }
            // The position of the first exact name match becomes the card id, so "DorteRo M780
            // PCIe Audio/Video Capture 1" gives 3, M780. A name matching no entry leaves the count
            // at 4, the Cnt value.
            foreach (string iCVideoDeviceName in AVerVideoDeviceNames)
            {
                if (iCVideoDeviceName == tvvdname)
                {
                    break;
                }
                got_cid_idx++;
            }
            // Index 0 means the name equals the "No DorteRo Device" entry, so no capture is
            // opened.
            if (got_cid_idx == 0)
            {
                return;
            }
            tvcid = (AVerTVCid)got_cid_idx;
            tvcidname = tvvdname;
            iCap = new MiniCap(filters.VideoInputDevices[got_aver_idx], null);
            ProcAmps procAmp = iCap.ProcAmp;
            // Launch looks for "ProcAmp" in this message to decide whether to show its warning
            // dialog.
            if (procAmp == null) 
            {
              throw new ArgumentException("Exception when getting ProcAmp.");
            }
            // These current device levels are what gets written to the registry when a stored
            // value is missing or can't be applied.
            brightness = procAmp.Brightness;
            contrast = procAmp.Contrast;
            hue = procAmp.Hue;
            saturation = procAmp.Saturation;
            sharpness = procAmp.Sharpness;
            // The key is HKCU\SOFTWARE\DorteRo\VC\<device name>\Amp, so each device name keeps its
            // own settings.
            string amp_path = regkey_path + @"\" + tvvdname+ @"\Amp";
            AVamp = Registry.CurrentUser.OpenSubKey(amp_path, true);
            if (AVamp != null)
            {
				Object iVal;
				int iValue;
				iVal = AVamp.GetValue("Bri");
				// A missing value makes GetValue return null and ToString throw, so the catch
				// stores the device's level instead. A non-numeric value fails TryParse and leaves
				// 0, which is then applied. The level is read back from the device before saving,
				// so the registry holds what the device reports. The other four values follow the
				// same pattern.
				try{ 
					Int32.TryParse(iVal.ToString(), out iValue);
					procAmp.Brightness = iValue;
					brightness = procAmp.Brightness;
					AVamp.SetValue("Bri", brightness);
				}catch{
					AVamp.SetValue("Bri", brightness);
				}
				iVal = AVamp.GetValue("Con");
				try{
					Int32.TryParse(iVal.ToString(), out iValue);
					procAmp.Contrast = iValue;
					contrast = procAmp.Contrast;
					AVamp.SetValue("Con", contrast);
				}catch{
					AVamp.SetValue("Con", contrast);
				}
				iVal = AVamp.GetValue("Hue");
				try{
					Int32.TryParse(iVal.ToString(), out iValue);
					procAmp.Hue = iValue;
					hue = procAmp.Hue;
					AVamp.SetValue("Hue", hue);
				}catch{
					AVamp.SetValue("Hue", hue);
				}
				iVal = AVamp.GetValue("Sat");
				try{
					Int32.TryParse(iVal.ToString(), out iValue);
					procAmp.Saturation = iValue;
					saturation = procAmp.Saturation;
					AVamp.SetValue("Sat", saturation);
				}catch{
					AVamp.SetValue("Sat", saturation);
				}
				iVal = AVamp.GetValue("Sha");
				try{
					Int32.TryParse(iVal.ToString(), out iValue);
					procAmp.Sharpness = iValue;
					sharpness = procAmp.Sharpness;
					AVamp.SetValue("Sha", sharpness);
				}catch{
					AVamp.SetValue("Sha", sharpness);
				}
                AVamp.Close();
                return;
            }
            // With no stored key yet, it is created and seeded with the device's current levels.
            AVamp = Registry.CurrentUser.CreateSubKey(amp_path);
            AVamp.SetValue("Bri", brightness);
            AVamp.SetValue("Con", contrast);
            AVamp.SetValue("Hue", hue);
            AVamp.SetValue("Sat", saturation);
            AVamp.SetValue("Sha", sharpness);
            AVamp.Close();
         }
    }
}

namespace AVAmpc
{
    using System;
    using System.Collections.Generic;
    using System.Resources;
    using AVvc.Dsx;
    using Microsoft.MediaCenter;
    using Microsoft.MediaCenter.Hosting;
    using Microsoft.MediaCenter.UI;
	using Microsoft.Win32;

    /// <summary>
    /// Adds support for the AVampProx
    /// </summary>
    public class Root: IAddInModule, IAddInEntryPoint
    {

        /// <summary>
        /// Host setup hook; nothing is prepared here, and all the work happens in Launch.
        /// </summary>
        public void Initialize(Dictionary<String, Object> appInfo, Dictionary<String, Object> entryPointInfo)
        {
        }


        public void Uninitialize()
        {
        }

        public void Launch(AddInHost host)
        {
            try
            {
                // Any exception from the pass is caught here. Only a message containing "ProcAmp"
                // reaches the user; any other exception ends the launch silently.
                AVampProx.Initialize();
            }
            catch (Exception e)
            {
                if (e.Message.Contains("ProcAmp"))
                {
                    host.MediaCenterEnvironment.Dialog("TV Tuner got video process amplifier problem. Restart machine may solve this problem.\nIf this problem still occur, contact customer service.\n\n", "Warning", DialogButtons.Ok, 15, true);
                }
            }
        }
    }
}
