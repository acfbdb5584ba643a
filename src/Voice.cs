using Steamworks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Torrara;

// Voice chat over Steam's voice API: hold the key (or keep it open) to talk, and each player heard gets an AudioSource placed at their head, with per-person volume and mute.
internal static class Voice
{
    public const byte VoiceMessage = 30;

    /// <summary>
    /// Steam is asked to decode at this rate, and each voice clip plays at it.
    /// </summary>
    private const int Rate = 48000;

    private static bool recording;    // whether the microphone is switched on
    private static bool transmitting; // whether we're actually sending
    private static bool failed;       // Steam's voice API turned out not to work here; stop quietly rather than every frame
    private const float Tail = 0.3f; // talk stays open this long after the key is released, so the last word isn't clipped

    public static bool Deafened; // hear nobody

    // The mic test: records without needing a match, and our own voice comes back through the speaker.
    public static bool TestingMic;

    // The speaker slot for our own voice during the mic test.
    private const int MeId = -77;
    private static GUIStyle style;

    // Who's talking right now, for the profile panel's speaking ring.
    public static bool IsSpeaking(int id) => speakers.TryGetValue(id, out var s) && Time.unscaledTime - s.HeardAt < 0.35f;

    // Whether we're talking right now, for the ring around your own profile.
    public static bool Talking => transmitting && Time.unscaledTime - sentAt < 0.4f;

    // Whether we're sending, whether or not anything has gone out yet.
    public static bool MicOpen => transmitting;

    public static IEnumerable<int> Speaking()
    {
        foreach (var kv in speakers)
            if (Time.unscaledTime - kv.Value.HeardAt < 0.35f) yield return kv.Key;
    }

    public static void Frame(bool typing)
    {
        if (failed) return;
        try { Record(typing); Place(); }
        catch (Exception e)
        {
            failed = true;
            Plugin.Log.LogWarning("voice: Steam's voice chat failed (" + e.Message + "); no voice chat this time");
        }
    }

    private static void Record(bool typing)
    {
        // The microphone is on only with Steam up, and either while connected with voice enabled
        // or during the mic test.
        bool live = ServerList.SteamUp && (KillNet.Connected || TestingMic) && (Plugin.VoiceMode.Value != 0 || TestingMic);

        bool wanted = live && !typing && (Plugin.VoiceMode.Value == 2 || TestingMic || KeyHeld());
        // Steam's recording flag is written only when it changes, not every frame.
        if (live != recording && ServerList.SteamUp)
        {
            SteamUser.VoiceRecord = live;
            recording = live;
        }
        if (!ServerList.SteamUp) { recording = transmitting = false; return; }
        // The release moment is stored so the Tail keeps sending for 0.3 s after it.
        if (transmitting && !wanted) releasedAt = Time.unscaledTime;
        transmitting = wanted; // the indicator and `Talking` mean sending, not the microphone being open
        bool open = wanted || Time.unscaledTime - releasedAt < Tail;

        if (recording && SteamUser.HasVoiceData)
        {
            // Pending voice is read even when talk is closed, so audio captured while silent is
            // dropped rather than sent on the next press.
            byte[] data = SteamUser.ReadVoiceDataBytes();
            if (!open) return;
            // Anything 20000 bytes or larger is skipped. This keeps the length within the ushort
            // prefix written below.
            if (data != null && data.Length > 0 && data.Length < 20000 && TestingMic)
                Hear(MeId, data); // the speaker too, so the microphone is actually tested
            if (data != null && data.Length > 0 && data.Length < 20000 && KillNet.Connected && Plugin.VoiceMode.Value != 0)
            {
                KillNet.Send(VoiceMessage, KillNet.ToEveryone, w =>
                {
                    w.Write((ushort)data.Length);
                    w.Write(data);
                    return;
                }, 0);
                sentAt = Time.unscaledTime;
            }
        }
    }

    private static bool KeyHeld()
    {
        // The input system's keyboard and mouse; the key is parsed from its setting's name once and cached.
        var kb = Keyboard.current;
        var mouse = Mouse.current;
        string want = Plugin.VoiceKey.Value ?? "";
        if (want != keyName)
        {
            keyName = want;
            // A name that doesn't parse becomes Key.None, which never counts as pressed.
            if (!Enum.TryParse(want, true, out key)) key = Key.None;
        }
        if (mouse != null)
        {
            // Mouse4 and Mouse5 are checked by name first, because they aren't keyboard keys.
            if (want.Equals("Mouse4", StringComparison.OrdinalIgnoreCase)) return mouse.backButton.isPressed;
            if (want.Equals("Mouse5", StringComparison.OrdinalIgnoreCase)) return mouse.forwardButton.isPressed;
        }
        return kb != null && key != Key.None && kb[key].isPressed;
    }

    public static void Handle(int from, BinaryReader r)
    {
        // The payload is always read, even when it is dropped, so the reader moves past this
        // message.
        int n = r.ReadUInt16();
        var data = r.ReadBytes(n);
        if (failed || !ServerList.SteamUp || Plugin.VoiceMode.Value == 0 || Deafened || Profiles.Of(from).Muted) return;
        Hear(from, data);
    }

    private static void Hear(int from, byte[] data)
    {
        pcm.SetLength(0);
        int bytes;
        try
        {
            // The rate is forced to 48000 so the decoded PCM matches the clip that plays it.
            if (SteamUser.SampleRate != Rate) SteamUser.SampleRate = Rate;
            bytes = SteamUser.DecompressVoice(data, pcm);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning(string.Format("voice: couldn't decode player {0}'s voice ({1})", from, e.Message));
            return;
        }
        if (bytes <= 0) return;

        Speaker s = SpeakerOf(from);
        byte[] buf = pcm.GetBuffer();
        // Two bytes per sample, since the output is 16-bit mono.
        int samples = bytes / 2;
        float peak = 0f;
        lock (s.Lock)
        {
            for (int i = 0; i < samples; i++)
            {
                // This reads a little-endian signed 16-bit sample scaled to [-1, 1). Bytes 0x00,
                // 0x40 give 16384 / 32768 = 0.5.
                float v = (short)(buf[2 * i] | buf[2 * i + 1] << 8) / 32768f;
                peak = Mathf.Max(peak, Mathf.Abs(v));
                if (s.Count == s.Ring.Length) { s.Read = (s.Read + 1) % s.Ring.Length; s.Count--; } // full: drop the oldest
                s.Ring[s.Write] = v;
                s.Write = (s.Write + 1) % s.Ring.Length;
                s.Count++;
            }
            // never more than half a second behind
            while (s.Count > 24000) { s.Read = (s.Read + 1) % s.Ring.Length; s.Count--; }
        }
        // Quiet noise below 0.02 doesn't light the speaking indicator.
        if (peak > 0.02f) s.HeardAt = Time.unscaledTime;
    }

    private static Speaker SpeakerOf(int id)
    {
        // A speaker whose GameObject was destroyed is rebuilt from scratch.
        if (speakers.TryGetValue(id, out var s) && s.Go != null) return s;

        s = new Speaker();
        s.Go = new GameObject(string.Format("Torrara voice {0}", id));
        UnityEngine.Object.DontDestroyOnLoad(s.Go);
        s.Go.hideFlags = HideFlags.HideAndDontSave;
        s.Source = s.Go.AddComponent<AudioSource>();
        // This is a one-second streamed, looping clip, so Unity keeps calling OnRead to pull from
        // the ring.
        s.Source.clip = AudioClip.Create(string.Format("voice {0}", id), Rate, 1, Rate, true, s.OnRead);
        s.Source.loop = true;
        // Voices stay audible while the listener is paused.
        s.Source.ignoreListenerPause = true;
        s.Source.ignoreListenerVolume = false;
        s.Source.dopplerLevel = 0f;
        s.Source.rolloffMode = AudioRolloffMode.Linear;
        s.Muffle = s.Go.AddComponent<AudioLowPassFilter>();
        // At 22000 Hz the low-pass is effectively open until Effects lowers it.
        s.Muffle.cutoffFrequency = 22000f;
        s.Echo = s.Go.AddComponent<AudioReverbFilter>();
        s.Echo.reverbPreset = AudioReverbPreset.Off;
        s.Source.Play();
        speakers[id] = s;
        return s;
    }

    // Each frame: put every voice at its player's head, set its volume, and drop the ones whose object is gone.
    private static void Place()
    {
        // The voice volume is clamped to 0 to 3, then scaled by the game's overall volume. If that
        // lookup throws, the voice setting alone applies.
        float master = Mathf.Clamp(Plugin.VoiceVolume.Value, 0f, 3f);
        try { master *= MonoSingleton<PrefsManager>.Instance.GetFloat("allVolume", 1f); }
        catch { }

        List<int> gone = null;
        foreach (var kv in speakers)
        {
            Speaker s = kv.Value;
            // Dead entries are collected and removed after the loop, because the dictionary can't
            // change while it is being enumerated.
            if (s.Go == null) { (gone ??= new List<int>()).Add(kv.Key); continue; }

            Vector3 head = Vector3.zero;
            // Our own test voice is never placed. Anyone without a known head position plays flat
            // (2D).
            bool near = kv.Key != MeId && Plugin.VoiceProximity.Value && RemotePlayers.HeadOf(kv.Key, out head);
            if (near)
            {
                s.Go.transform.position = head;
                s.Source.spatialBlend = 0.85f;
                s.Source.minDistance = 6f * Coords.U;
                s.Source.maxDistance = 90f * Coords.U;
            }
            else s.Source.spatialBlend = 0f;

            // Our own slot is heard only during the mic test. Other players get 0 to 2, or 0 when
            // deafened or muted.
            float own = kv.Key == MeId ? (TestingMic ? 1f : 0f)
                      : Deafened || Profiles.Of(kv.Key).Muted ? 0f
                      : Mathf.Clamp(Profiles.Of(kv.Key).Volume, 0f, 2f);
            s.Source.volume = master * own;
            Effects(kv.Key, s, near);
        }
        if (gone != null)
            foreach (int id in gone) speakers.Remove(id);
    }

    // Muffled underwater, and an echo sized to the space around a nearby speaker.
    private static void Effects(int id, Speaker s, bool near)
    {
        if (s.Muffle == null || s.Echo == null) return;
        bool on = Plugin.VoiceEffects.Value && id != MeId;
        bool muffled = false;
        if (on)
        {
            try
            {
                UnderwaterController water = MonoSingleton<UnderwaterController>.Instance;
                muffled = water != null && water.inWater;
            }
            catch { }
            muffled |= near && (Profiles.Of(id).Flags & Profiles.FlagUnderwater) != 0;
        }
        // At 60000 Hz per second, a full swing from 22000 to 700 takes about 0.36 s, so muffling
        // eases in rather than snapping.
        s.Muffle.cutoffFrequency = Mathf.MoveTowards(s.Muffle.cutoffFrequency, muffled ? 700f : 22000f, Time.unscaledDeltaTime * 60000f);

        // Walls are re-measured at most every 0.5 s per speaker, because raycasts are costly.
        if (on && near && Time.unscaledTime - s.RoomAt > 0.5f)
        {
            s.RoomAt = Time.unscaledTime;
            s.Room = RoomSize(s.Go.transform.position);
        }
        AudioReverbPreset preset = !on || !near ? AudioReverbPreset.Off
                                 : s.Room > 45f * Coords.U ? AudioReverbPreset.Arena
                                 : s.Room > 22f * Coords.U ? AudioReverbPreset.Hallway
                                 : s.Room > 9f * Coords.U ? AudioReverbPreset.Room
                                 : AudioReverbPreset.Off;
        if (s.Echo.reverbPreset != preset) s.Echo.reverbPreset = preset;
    }

    // The average distance to the walls, or 0 when too many rays find nothing.
    private static float RoomSize(Vector3 at)
    {
        float reach = 80f * Coords.U;
        float sum = 0f;
        int hits = 0;
        int mask = (int)LayerMaskDefaults.Get(LMD.Environment);
        foreach (Vector3 dir in Rays)
        {
            if (Physics.Raycast(at, dir, out RaycastHit hit, reach, mask, QueryTriggerInteraction.Ignore))
            {
                sum += hit.distance;
                hits++;
            }
        }
        // Of the 7 rays, at least 6 must hit within reach. Otherwise the result is 0, which leaves
        // the echo off.
        if (hits < Rays.Length - 1) return 0f;
        return sum / hits;
    }

    // The on-screen line: our mic while sending, and who's talking.
    public static void Gui()
    {
        if (failed) return;
        string line = "";
        // In mode 1, MIC shows as soon as we start sending, even before any packet has gone out.
        if (Talking || transmitting && Plugin.VoiceMode.Value == 1) line = "<color=#ff3030>● MIC</color>";
        foreach (int id in Speaking())
            if (id != MeId) line = line + (line.Length > 0 ? "   " : "") + "<color=#ffffff>♪ " + Profiles.NameOf(id) + "</color>";
        if (line.Length == 0) return;

        if (style == null) style = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, richText = true };
        var at = new Rect(14f, Screen.height - 140f, 600f, 26f);
        GUI.color = new Color(0f, 0f, 0f, 0.8f);
        // A shadow is drawn 1 px offset with the tags stripped, so it stays black under the
        // coloured text.
        GUI.Label(new Rect(at.x + 1f, at.y + 1f, at.width, at.height), Regex.Replace(line, "<.*?>", ""), style);
        GUI.color = Color.white;
        GUI.Label(at, line, style);
    }

    private static readonly Dictionary<int, Speaker> speakers = new();
    private static float sentAt = -100f;
    private static float releasedAt = -100f;

    // The push-to-talk key, cached from the setting's name.
    private static Key key = Key.None;
    private static string keyName = "";

    // Steam decompresses into this as 16-bit mono PCM.
    private static readonly MemoryStream pcm = new();

    // Directions sampled to judge how big the space around a speaker is.
    private static readonly Vector3[] Rays = { Vector3.up, Vector3.left, Vector3.right, Vector3.forward, Vector3.back, new Vector3(1, 0, 1).normalized, new Vector3(-1, 0, -1).normalized };

    // One voice's audio: the network side fills the ring, Unity's audio thread drains it in `OnRead`.
    private sealed class Speaker
    {
        public GameObject Go;
        public AudioSource Source;
        public readonly object Lock = new();
        /// <summary>
        /// 96000 samples, which is two seconds at 48000 Hz.
        /// </summary>
        public float[] Ring = new float[Rate * 2]; // two seconds
        public int Read, Write, Count;
        public bool Started;
        public float HeardAt = -100f;

        public AudioLowPassFilter Muffle;
        public AudioReverbFilter Echo;
        public float Level;
        public float Room;     // how far the walls are, refreshed every half second
        public float RoomAt = -100f;

        /// <summary>
        /// This runs on Unity's audio thread, hence the lock shared with Hear.
        /// </summary>
        public void OnRead(float[] data)
        {
            lock (Lock)
            {
                // 4800 samples is 100 ms at 48000 Hz.
                if (!Started && Count >= 4800) Started = true; // ~100 ms of buffering to ride out jitter
                for (int i = 0; i < data.Length; i++)
                {
                    if (Started && Count > 0) { data[i] = Ring[Read]; Read = (Read + 1) % Ring.Length; Count--; }
                    else { data[i] = 0f; Started = false; } // underran: wait for more rather than click
                }
            }
        }
    }
}
