using System;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace HatKidSoulbound;

/// <summary>
/// Streams .snm tracks through winmm's waveOut on its own thread, outside Unity's audio path.
/// 
/// The waveOut device is opened when a track is wanted and closed again once the music has faded out.
/// 
/// An .snm holds a 32-byte header followed by four IMA ADPCM streams, one nibble per frame each:
/// the intro's left and right channels, played once, then the loop's left and right channels, played forever.
/// The mixer turns that into 16-bit stereo samples and keeps the device's buffers topped up.
/// </summary>
internal static class MusicPlayer
{
    /// <summary>
    /// At 44100 Hz, 2205 frames is 50 ms per buffer, and the 8 buffers queue 400 ms in total.
    /// </summary>
    const int BufferFrames = 2205;
    const int BufferCount = 8;
    // waveOutOpen arguments, which Windows.h spells as macros.
    const int WAVE_MAPPER = -1;
    const int CALLBACK_EVENT = 0x00050000;
    const int WHDR_DONE = 1;
    static readonly int headerSize = Marshal.SizeOf(typeof(WaveHeader));
    /// <summary>
    /// The flags are read straight from unmanaged memory, so WHDR_DONE can be polled without
    /// marshalling the whole header.
    /// </summary>
    static readonly int flagsOffset = (int)Marshal.OffsetOf(typeof(WaveHeader), nameof(WaveHeader.dwFlags));

    /// <summary>Set by the music code; while set, the thread plays the track in <see cref="WantedTrack"/>.</summary>
    public static volatile bool Wanted;
    public static volatile bool Paused;
    public static volatile int WantedTrack;
    /// <summary>Playback volume, 0–1.</summary>
    public static volatile float Volume;

    public static volatile bool Playing;
    public static long FramesWritten;
    public static volatile int LastPeak;
    /// <summary>The last winmm error from waveOutOpen, surfaced so a dead track says why instead of silence.</summary>
    public static volatile int OpenError;

    static readonly Track[] tracks = new Track[4];
    static int rate = 44100;
    static Thread thread;
    static volatile bool quit;

    /// <summary>An IMA ADPCM decoder for one channel.</summary>
    class Channel
    {
        public int start, value, index, startValue, startIndex;

        public void Reset() { value = startValue; index = startIndex; }

        /// <summary>One sample: the high nibble of the byte at <paramref name="start"/>+frame/2 for even frames, the low one for odd.</summary>
        public short Next(byte[] data, int frame)
        {
            // Two frames share each byte. Frame 5 reads the low nibble of the byte at start + 2.
            int b = data[start + (frame >> 1)];
            int nibble = (frame & 1) == 0 ? b >> 4 : b & 0x0F;

            int step = Steps[index];
            // Keeping the index between 0 and 88 keeps it inside the 89 entries of Steps.
            index = Math.Min(88, Math.Max(0, index + IndexStep[nibble]));

            // The delta is step/8 plus a fraction of step for each magnitude bit. With step 16 and
            // nibble 0101, that is 2 + 16 + 4 = 22.
            int delta = step >> 3;
            if ((nibble & 4) != 0) delta += step;
            if ((nibble & 2) != 0) delta += step >> 1;
            if ((nibble & 1) != 0) delta += step >> 2;
            value = (nibble & 8) != 0 ? value - delta : value + delta;

            value = Math.Max(short.MinValue, Math.Min(short.MaxValue, value));
            return (short)value;
        }
    }

    class Track
    {
        public byte[] data;
        public int headFrames, loopFrames;
        public Channel headL, headR, loopL, loopR;
    }

    static readonly short[] Steps =
    {
        7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66,
        73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408,
        449, 494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066,
        2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484, 7132, 7845, 8630,
        9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767,
    };
    static readonly sbyte[] IndexStep = { -1, -1, -1, -1, 2, 4, 6, 8, -1, -1, -1, -1, 2, 4, 6, 8 };

    /// <summary>Parses one file into <paramref name="slot"/>: the intro's and loop's lengths in frames, their left and
    /// right streams, and the decoder state each loop stream starts from.</summary>
    public static bool Load(int slot, byte[] snm)
    {
        if (snm == null || snm.Length < 32 || snm[0] != 'S' || snm[1] != 'N' || snm[2] != 'M' || snm[3] != '4')
            return false;
        // The rate is shared by every track, so the last file loaded decides it.
        rate = BitConverter.ToInt32(snm, 4);
        // Only two-channel files are accepted.
        if (BitConverter.ToInt16(snm, 8) != 2) return false;
        int headBytes = BitConverter.ToInt32(snm, 18);
        int loopBytes = BitConverter.ToInt32(snm, 22);
        // The file must contain both streams of the intro and both streams of the loop.
        if (loopBytes <= 0 || snm.Length < 32 + 2 * headBytes + 2 * loopBytes) return false;

        tracks[slot] = new Track
        {
            data = snm,
            headFrames = Math.Min(BitConverter.ToInt32(snm, 10), headBytes * 2),
            loopFrames = Math.Min(BitConverter.ToInt32(snm, 14), loopBytes * 2),
            headL = new Channel { start = 32 },
            headR = new Channel { start = 32 + headBytes },
            loopL = new Channel { start = 32 + 2 * headBytes, startValue = BitConverter.ToInt16(snm, 26), startIndex = (sbyte)snm[28] },
            loopR = new Channel { start = 32 + 2 * headBytes + loopBytes, startValue = BitConverter.ToInt16(snm, 29), startIndex = (sbyte)snm[31] },
        };
        return true;
    }

    public static void Start()
    {
        if (thread != null) return;
        quit = false;
        thread = new Thread(Run) { IsBackground = true, Name = "HatKidSoulboundMusic" };
        thread.Start();
    }

    public static void Stop()
    {
        quit = true;
        // Waits up to 500 ms for the thread, then clears the reference whether or not it has
        // ended.
        thread?.Join(500);
        thread = null;
    }

    static void Run()
    {
        var done = new AutoResetEvent(false);
        var headers = new IntPtr[BufferCount];
        var buffers = new IntPtr[BufferCount];
        var queued = new bool[BufferCount];
        var pcm = new byte[BufferFrames * 4];
        for (int b = 0; b < BufferCount; b++)
        {
            headers[b] = Marshal.AllocHGlobal(headerSize);
            buffers[b] = Marshal.AllocHGlobal(pcm.Length);
        }

        // The waveOut handle, the track being played, and whether playback has reached its loop.
        IntPtr handle = IntPtr.Zero;
        Track armed = null;
        bool paused = false;
        bool looping = false;
        int frame = 0;
        float fade = 0f, fadedVolume = 0f;

        try
        {
            // A thread that Stop has let go ends here too, even when a later Start has cleared quit.
            while (!quit && thread == Thread.CurrentThread)
            {
                // Wakes when the device signals a finished buffer, or every 20 ms at most.
                done.WaitOne(20);
                var track = Wanted ? tracks[Math.Max(0, Math.Min(tracks.Length - 1, WantedTrack))] : null;
                // While the device is open, a change of track counts as not wanted. The current
                // track fades out, the device closes, and the next loop opens it with the new
                // track.
                bool wanted = track != null && (handle == IntPtr.Zero || track == armed);

                if (handle == IntPtr.Zero)
                {
                    if (!wanted) { Playing = false; continue; }
                    armed = track;
                    var fmt = new WaveFormat
                    {
                        wFormatTag = 1, nChannels = 2, nSamplesPerSec = rate,
                        wBitsPerSample = 16, nBlockAlign = 4, nAvgBytesPerSec = rate * 4,
                    };
                    int opened = waveOutOpen(out handle, WAVE_MAPPER, ref fmt, done.SafeWaitHandle.DangerousGetHandle(),
                        IntPtr.Zero, CALLBACK_EVENT);
                    if (opened != 0)
                    {
                        // Logs only when the error code changes, then retries every second.
                        if (OpenError != opened) HatKidSoulboundPlugin.Log.LogWarning("Music: couldn't open the audio device (waveOut error " + opened + ")");
                        OpenError = opened;
                        handle = IntPtr.Zero;
                        Thread.Sleep(1000);
                        continue;
                    }
                    for (int b = 0; b < BufferCount; b++)
                    {
                        Marshal.StructureToPtr(new WaveHeader { lpData = buffers[b], dwBufferLength = pcm.Length },
                            headers[b], false);
                        waveOutPrepareHeader(handle, headers[b], headerSize);
                        queued[b] = false;
                    }
                    frame = 0;
                    // A track with no intro begins directly in its loop.
                    looping = armed.headFrames <= 0;
                    armed.headL.Reset(); armed.headR.Reset(); armed.loopL.Reset(); armed.loopR.Reset();
                    fade = fadedVolume = 0f;
                    paused = false;
                    Playing = true;
                }

                if (Paused != paused)
                {
                    paused = Paused;
                    if (paused) waveOutPause(handle); else waveOutRestart(handle);
                }

                bool any = false;
                for (int b = 0; b < BufferCount; b++)
                {
                    // This buffer is still with the device. Setting any keeps the device from
                    // being closed under it.
                    if (queued[b] && (Marshal.ReadInt32(headers[b], flagsOffset) & WHDR_DONE) == 0) { any = true; continue; }
                    queued[b] = false;
                    // Once faded out, finished buffers are no longer refilled.
                    if (!wanted && fade <= 0f) continue;

                    float bufferSeconds = BufferFrames / (float)rate;
                    // Each buffer advances the fade by 0.05 s, so a 0.5 s fade-in takes 10 buffers
                    // and a 3 s fade-out takes 60. The 0.01 floor avoids division by zero.
                    fade = wanted ? Math.Min(1f, fade + bufferSeconds / Math.Max(0.01f, FadeInSeconds))
                                  : Math.Max(0f, fade - bufferSeconds / Math.Max(0.01f, FadeOutSeconds));
                    // Squaring the fade makes the volume change less abruptly at low levels.
                    float vol = Volume * fade * fade;

                    for (int i = 0; i < BufferFrames; i++)
                    {
                        // Ramp linearly from the last buffer's volume to this one's.
                        float v = fadedVolume + (vol - fadedVolume) * (i + 1) / BufferFrames;
                        int l, r;
                        if (!looping)
                        {
                            l = (int)(armed.headL.Next(armed.data, frame) * v);
                            r = (int)(armed.headR.Next(armed.data, frame) * v);
                            if (++frame >= armed.headFrames) { frame = 0; looping = true; }
                        }
                        else
                        {
                            l = (int)(armed.loopL.Next(armed.data, frame) * v);
                            r = (int)(armed.loopR.Next(armed.data, frame) * v);
                            if (++frame >= armed.loopFrames)
                            {
                                frame = 0;
                                // Restart the loop from its saved decoder state.
                                armed.loopL.Reset(); armed.loopR.Reset();
                            }
                        }
                        // Clamped because the scaled sample can leave the 16-bit range if Volume
                        // is greater than 1.
                        l = Math.Max(short.MinValue, Math.Min(short.MaxValue, l));
                        r = Math.Max(short.MinValue, Math.Min(short.MaxValue, r));
                        pcm[i * 4] = (byte)l; pcm[i * 4 + 1] = (byte)(l >> 8);
                        pcm[i * 4 + 2] = (byte)r; pcm[i * 4 + 3] = (byte)(r >> 8);
                    }
                    fadedVolume = vol;

                    int peak = 0;
                    // Takes the peak over every 16-bit sample, across both channels.
                    for (int i = 0; i < pcm.Length; i += 2)
                        peak = Math.Max(peak, Math.Abs((int)(short)(pcm[i] | (pcm[i + 1] << 8))));
                    LastPeak = peak;
                    FramesWritten += BufferFrames;
                    Marshal.Copy(pcm, 0, buffers[b], pcm.Length);
                    waveOutWrite(handle, headers[b], headerSize);
                    queued[b] = any = true;
                }

                // Faded out, and it's the game that has stopped wanting music: let the device go,
                // so "music off" is silent and the mixer idle.
                if (!wanted && fade <= 0f && !any) Close(ref handle, headers);
            }
        }
        catch (Exception e)
        {
            HatKidSoulboundPlugin.Log.LogWarning("Music stream stopped: " + e);
        }
        finally
        {
            // Runs on every exit, including exceptions, so the device is closed and the unmanaged
            // buffers are freed.
            Close(ref handle, headers);
            for (int b = 0; b < BufferCount; b++)
            {
                Marshal.FreeHGlobal(headers[b]);
                Marshal.FreeHGlobal(buffers[b]);
            }
            done.Close();
            Playing = false;
        }
    }

    static void Close(ref IntPtr handle, IntPtr[] headers)
    {
        if (handle == IntPtr.Zero) return;
        // waveOutReset hands back every queued buffer so the headers can be unprepared.
        waveOutReset(handle);
        // Headers must be unprepared before the handle is closed.
        foreach (var h in headers) waveOutUnprepareHeader(handle, h, headerSize);
        waveOutClose(handle);
        handle = IntPtr.Zero;
        Playing = false;
    }

    // How long the track takes to reach full volume after it's wanted, and to fall silent once not wanted.
    public static volatile float FadeInSeconds = 0.5f;
    public static volatile float FadeOutSeconds = 3f;

    [DllImport("winmm.dll")]
    static extern int waveOutOpen(out IntPtr handle, int deviceId, ref WaveFormat format,
        IntPtr callback, IntPtr instance, int flags);
    [DllImport("winmm.dll")]
    static extern int waveOutPrepareHeader(IntPtr handle, IntPtr header, int size);
    [DllImport("winmm.dll")]
    static extern int waveOutWrite(IntPtr handle, IntPtr header, int size);
    [DllImport("winmm.dll")]
    static extern int waveOutUnprepareHeader(IntPtr handle, IntPtr header, int size);
    [DllImport("winmm.dll")]
    static extern int waveOutPause(IntPtr handle);
    [DllImport("winmm.dll")]
    static extern int waveOutRestart(IntPtr handle);
    [DllImport("winmm.dll")]
    static extern int waveOutReset(IntPtr handle);
    [DllImport("winmm.dll")]
    static extern int waveOutClose(IntPtr handle);

    [StructLayout(LayoutKind.Sequential)]
    struct WaveFormat
    {
        public short wFormatTag, nChannels;
        public int nSamplesPerSec, nAvgBytesPerSec;
        public short nBlockAlign, wBitsPerSample, cbSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WaveHeader
    {
        public IntPtr lpData;
        public int dwBufferLength, dwBytesRecorded;
        public IntPtr dwUser;
        public int dwFlags, dwLoops;
        public IntPtr lpNext, reserved;
    }
}
