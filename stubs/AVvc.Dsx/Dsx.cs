// Stand-in for the card maker's capture library and the card behind it (a device that can't be had
// here). The cards are the names in AVVC_DEVICES (split by ';'; none when unset). Each card has one
// state, shared by every MiniCap and Cap opened on it: 5 video inputs, 3 audio inputs, the current
// input indexes, the mute flags and the picture values. AVVC_FAULT makes a card fail as a real one
// can: "ProcAmp" (no proc-amp), "Snapshot" or "signal" (opening the view fails). No video is drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AVvc.Dsx
{
    public class Filter
    {
        internal Filter(string name) { Name = name; }

        public string Name { get; }

        internal Card Card { get { return Card.Of(Name); } }
    }

    public class Filters
    {
        public Filters()
        {
            string names = Environment.GetEnvironmentVariable("AVVC_DEVICES") ?? "";
            foreach (string name in names.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                VideoInputDevices.Add(new Filter(name));
        }

        public List<Filter> VideoInputDevices { get; } = new List<Filter>();
    }

    /// <summary>One input: its streams.</summary>
    public class DSStream
    {
        internal DSStream(int index) { Index = index; }

        internal int Index { get; }
    }

    /// <summary>The inputs of one kind; an input is the array of its streams.</summary>
    public class Sources
    {
        readonly DSStream[][] inputs;
        readonly Func<int> current;

        internal Sources(DSStream[][] inputs, Func<int> current)
        {
            this.inputs = inputs;
            this.current = current;
        }

        public int Count { get { return inputs.Length; } }
        public DSStream[] this[int index] { get { return inputs[index]; } }
        public int CurrentSourceIdx { get { return current(); } }
    }

    internal class Card
    {
        static readonly Dictionary<string, Card> cards = new Dictionary<string, Card>();

        internal static Card Of(string name)
        {
            Card card;
            if (!cards.TryGetValue(name, out card))
                cards[name] = card = new Card();
            return card;
        }

        internal readonly DSStream[][] Video = Inputs(5), Audio = Inputs(3);
        internal int VideoIdx, AudioIdx;
        internal bool MuteAudio, MuteVideo;
        internal readonly ProcAmps ProcAmp = new ProcAmps();

        static DSStream[][] Inputs(int count)
        {
            var inputs = new DSStream[count][];
            for (int i = 0; i < count; i++)
                inputs[i] = new[] { new DSStream(i) };
            return inputs;
        }

        internal static string Fault { get { return Environment.GetEnvironmentVariable("AVVC_FAULT") ?? ""; } }
    }

    public class MiniCap
    {
        internal readonly Card card;

        public MiniCap(Filter videoDevice, Filter audioDevice)
        {
            VideoDevice = videoDevice;
            card = videoDevice.Card;
            VideoSources = new Sources(card.Video, () => card.VideoIdx);
            AudioSources = new Sources(card.Audio, () => card.AudioIdx);
        }

        public Filter VideoDevice { get; }
        public Sources VideoSources { get; }
        public Sources AudioSources { get; }
        public ProcAmps ProcAmp { get { return Card.Fault == "ProcAmp" ? null : card.ProcAmp; } }

        public DSStream[] VideoSource
        {
            get { return card.Video[card.VideoIdx]; }
            set { card.VideoIdx = value[0].Index; }
        }

        public DSStream[] AudioSource
        {
            get { return card.Audio[card.AudioIdx]; }
            set { card.AudioIdx = value[0].Index; }
        }
    }

    public class Cap : MiniCap
    {
        /// <summary>Opens the view on input src, drawing into panelHwnd over the host window renderHwnd.</summary>
        public Cap(Filter videoDevice, int src, int tvcid, IntPtr renderHwnd, IntPtr panelHwnd)
            : base(videoDevice, null)
        {
            if (Card.Fault == "Snapshot")
                throw new InvalidOperationException("Snapshot filter not found.");
            if (Card.Fault == "signal")
                throw new InvalidOperationException("Tuner signal is not present.");
            VideoSource = VideoSources[src];
            Capturing = true;
        }

        public int ViewSize { get; set; }
        public Control ViewWindow { get; set; }
        public bool Capturing { get; private set; }
        public bool MuteAudio { get { return card.MuteAudio; } set { card.MuteAudio = value; } }
        public bool MuteVideo { get { return card.MuteVideo; } set { card.MuteVideo = value; } }
        public double FrameRate { get { return IsPal ? 25 : 29.97; } }
        public Size FrameSize { get { return new Size(720, IsPal ? 576 : 480); } }
        public bool IsPal { get { return false; } }

        public void PowerSuspend() { Capturing = false; }
        public void PowerResume() { Capturing = true; }
    }

    /// <summary>The card's picture values, each clamped into its range. CurIndex picks the one that the
    /// Finger members act on.</summary>
    public class ProcAmps
    {
        // Brightness, Contrast, Hue, Saturation, Sharpness.
        static readonly int[] Min = { 0, 0, -128, 0, 0 }, Max = { 255, 255, 127, 255, 15 }, Default = { 128, 128, 0, 128, 8 };
        readonly int[] values = (int[])Default.Clone();

        int this[int i]
        {
            get { return values[i]; }
            set { values[i] = Math.Max(Min[i], Math.Min(Max[i], value)); }
        }

        public int Brightness { get { return this[0]; } set { this[0] = value; } }
        public int Contrast { get { return this[1]; } set { this[1] = value; } }
        public int Hue { get { return this[2]; } set { this[2] = value; } }
        public int Saturation { get { return this[3]; } set { this[3] = value; } }
        public int Sharpness { get { return this[4]; } set { this[4] = value; } }

        public int CurIndex { get; set; }
        public int FingerVal { get { return this[CurIndex]; } }
        public bool FingerPlusOne { set { this[CurIndex] += 1; } }
        public bool FingerMinusOne { set { this[CurIndex] -= 1; } }
        public bool FingerFF { set { this[CurIndex] += 5; } }
        public bool FingerBB { set { this[CurIndex] -= 5; } }
        public bool FingerFFF { set { this[CurIndex] += 20; } }
        public bool FingerBBB { set { this[CurIndex] -= 20; } }
        public bool FingerReset { set { this[CurIndex] = Default[CurIndex]; } }
        public bool ResetAll { set { Array.Copy(Default, values, values.Length); } }
    }
}
