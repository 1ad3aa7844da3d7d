// Stand-in for Windows Media Center's add-in API (a host program that can't be had here): the
// environment, dialogs and player. A dialog prints its caption and text and answers with the first
// button it offers. The player's state comes from MCE_PLAYSTATE (a PlayState name); while it is
// unset, nothing has been played and MediaExperience is null.
using System;
using Microsoft.MediaCenter.TV.Scheduling;
using Microsoft.MediaCenter.UI;

namespace Microsoft.MediaCenter
{
    [Flags]
    public enum DialogButtons { Ok = 1, Cancel = 2, Yes = 4, No = 8 }

    public enum DialogResult { None = 0, Ok = 1, Cancel = 2, Yes = 4, No = 8 }

    public enum PlayState { Undefined, Stopped, Paused, Playing, Finished, Buffering }

    public class MediaCenterEnvironment : IPropertyObject
    {
        MediaExperience experience;

        /// <summary>Null until the setting names a player state.</summary>
        public MediaExperience MediaExperience
        {
            get
            {
                PlayState state;
                if (experience == null && Enum.TryParse(Environment.GetEnvironmentVariable("MCE_PLAYSTATE"), out state))
                    experience = new MediaExperience(state);
                return experience;
            }
        }

        public TVSchedule TVSchedule { get; } = new TVSchedule();
        public event PropertyChangedEventHandler PropertyChanged;

        public DialogResult Dialog(string text, string caption, DialogButtons buttons, int timeout, bool isModal)
        {
            Console.WriteLine("Dialog [" + caption + "] " + text.Trim());
            return (DialogResult)((int)buttons & -(int)buttons);
        }
    }

    public class MediaExperience
    {
        internal MediaExperience(PlayState state)
        {
            Transport = new MediaTransport { PlayState = state, PlayRate = state == PlayState.Playing ? 1 : 0 };
        }

        public MediaTransport Transport { get; }
    }

    public class MediaTransport
    {
        public PlayState PlayState { get; internal set; }
        public float PlayRate { get; set; }
    }
}
