/*
 * Plays WAV byte arrays on the default output device through winmm, with the volume and left/right
 * balance applied to the samples in managed code before the audio is handed to native memory. Play
 * folds in the game's master and sfx volume settings, then calls PlayAt. PlayAt first lets Cleanup
 * free finished lines, then parses the RIFF header, scales the samples, opens a device and queues
 * a single buffer. Every open line lives in the shared playing list until Stop releases its handle
 * and both unmanaged blocks, either through Cleanup, through StopAll or by being the oldest line
 * when the cap is reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using RoR2;
using UnityEngine;

namespace HatKidSoulbound
{
    /// <summary>
    /// Plays the Snatcher's voice lines and the boss-death riff through winmm, straight to the default device.
    /// winmm plays from native code and reports when a line has finished.
    /// </summary>
    internal static class Voice
    {
        /// <summary>
        /// Copies the rest of the stream into a byte array; the caller keeps ownership of the
        /// stream.
        /// </summary>
        public static byte[] Load(Stream s)
        {
            using (var m = new MemoryStream())
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        public static void Play(byte[] wav, float baseVolume, float pan = 0f)
        {
            // For example, a base of 0.8 with master at 50 and sfx at 100 gives 0.4.
            PlayAt(wav, baseVolume * GameVolume("volume_master") * GameVolume("volume_sfx"), pan);
        }

        public static void PlayAt(byte[] wav, float volume, float pan = 0f)
        {
            if (wav == null || volume <= 0.001f) return;
            try
            {
                Cleanup();
                // cap the number of voices; the oldest is cut
                if (playing.Count >= MaxVoices) Stop(playing[0]);
                ReadFormat(wav, out var fmt, out var dataStart, out var dataLength);
                // balance, so left and right are independent; mono takes the average of them
                var angle = (Math.Max(-1f, Math.Min(1f, pan)) + 1f) * (float)Math.PI / 4f;
                var l = Math.Min(1f, (float)Math.Cos(angle) * 1.4142135f);
                var r = Math.Min(1f, (float)Math.Sin(angle) * 1.4142135f);
                var data = Scaled(wav, dataStart, dataLength, fmt.nChannels, volume * l, volume * r);

                var p = new Playing();
                // A failed open returns before any unmanaged memory is allocated.
                if (waveOutOpen(out p.handle, WAVE_MAPPER, ref fmt, IntPtr.Zero, IntPtr.Zero, 0) != 0) return;
                // winmm reads the buffer after this call returns, so the samples are copied to
                // unmanaged memory, where they stay until Stop frees them.
                p.data = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, p.data, data.Length);
                p.header = Marshal.AllocHGlobal(headerSize);
                Marshal.StructureToPtr(new WaveHeader { lpData = p.data, dwBufferLength = data.Length }, p.header, false);
                waveOutPrepareHeader(p.handle, p.header, headerSize);
                waveOutWrite(p.handle, p.header, headerSize);
                playing.Add(p);
            }
            catch (Exception e)
            {
                HatKidSoulboundPlugin.Log.LogWarning($"Couldn't play a voice line: {e.Message}");
            }
        }

        // WaveHeader's flags word
        private const int WHDR_DONE = 1;

        /// <summary>
        /// Polls the done flag that winmm sets in each header. The loop walks backwards because
        /// Stop removes entries from the list.
        /// </summary>
        public static void Cleanup()
        {
            for (int i = playing.Count - 1; i >= 0; i--)
            {
                if ((Marshal.ReadInt32(playing[i].header, flagsOffset) & WHDR_DONE) != 0) Stop(playing[i]);
            }
        }

        public static void StopAll()
        {
            for (int i = playing.Count - 1; i >= 0; i--) Stop(playing[i]);
        }

        private static void Stop(Playing p)
        {
            // Reset halts playback and hands the buffer back, so the header can be unprepared and
            // the device closed before the memory is freed.
            waveOutReset(p.handle);
            waveOutUnprepareHeader(p.handle, p.header, headerSize);
            waveOutClose(p.handle);
            Marshal.FreeHGlobal(p.header);
            Marshal.FreeHGlobal(p.data);
            playing.Remove(p);
        }

        internal static float GameVolume(string name)
        {
            try
            {
                // The convar is read as a percentage: "50" gives 0.5, and the result is clamped to
                // 0..1. A missing console, a missing convar or an unparsable value all give 1.
                var v = RoR2.Console.instance ? RoR2.Console.instance.FindConVar(name) : null;
                if (v != null && float.TryParse(v.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n))
                    return Math.Max(0f, Math.Min(1f, n / 100f));
            }
            catch { }
            return 1f;
        }

        private static void ReadFormat(byte[] b, out WaveFormat format, out int dataStart, out int dataLength)
        {
            // Defaults describe 16-bit stereo at 44100 Hz with a 44-byte header, and they are used
            // if no fmt or data chunk is found.
            format = new WaveFormat { wFormatTag = 1, nChannels = 2, nSamplesPerSec = 44100, wBitsPerSample = 16 };
            dataStart = 44; dataLength = b.Length - 44;
            // Chunks start after the 12-byte RIFF header. Each chunk has a 4-byte id and a 4-byte
            // size, and an odd size is followed by one pad byte.
            int i = 12;
            while (i + 8 <= b.Length)
            {
                int size = BitConverter.ToInt32(b, i + 4);
                if (b[i] == 'f' && b[i + 1] == 'm' && b[i + 2] == 't')
                {
                    format.wFormatTag = BitConverter.ToInt16(b, i + 8);
                    format.nChannels = BitConverter.ToInt16(b, i + 10);
                    format.nSamplesPerSec = BitConverter.ToInt32(b, i + 12);
                    format.wBitsPerSample = BitConverter.ToInt16(b, i + 22);
                }
                else if (b[i] == 'd' && b[i + 1] == 'a' && b[i + 2] == 't' && b[i + 3] == 'a')
                {
                    // The data length is capped to the bytes actually present.
                    dataStart = i + 8; dataLength = Math.Min(size, b.Length - dataStart); break;
                }
                i += 8 + size + (size & 1);
            }
            // For example, stereo 16-bit gives a block of 4 bytes and 176400 bytes per second at
            // 44100 Hz.
            format.nBlockAlign = (short)(format.nChannels * format.wBitsPerSample / 8);
            format.nAvgBytesPerSec = format.nSamplesPerSec * format.nBlockAlign;
        }

        // Scales each channel by its gain before playback.
        private static byte[] Scaled(byte[] wav, int start, int length, int channels, float left, float right)
        {
            var o = new byte[length];
            for (int i = 0; i + 1 < length; i += 2)
            {
                // In stereo the samples alternate left and right, so odd sample indices take the
                // right gain.
                var g = channels == 2 && (i / 2) % 2 == 1 ? right : channels == 2 ? left : (left + right) * .5f;
                var v = (int)(BitConverter.ToInt16(wav, start + i) * g);
                // The sample is clamped to the 16-bit range and written back little-endian.
                v = Math.Max(short.MinValue, Math.Min(short.MaxValue, v));
                o[i] = (byte)v; o[i + 1] = (byte)(v >> 8);
            }
            return o;
        }

        /// <summary>
        /// The field order matches winmm's WAVEFORMATEX, and cbSize stays 0.
        /// </summary>
        private struct WaveFormat
        {
            public short wFormatTag, nChannels;
            public int nSamplesPerSec, nAvgBytesPerSec;
            public short nBlockAlign, wBitsPerSample, cbSize;
        }

        /// <summary>
        /// The field order matches WAVEHDR. The IntPtr fields make the layout follow the process
        /// bitness, which is why the size and flag offset are measured at run time.
        /// </summary>
        private struct WaveHeader
        {
            public IntPtr lpData;
            public int dwBufferLength, dwBytesRecorded;
            public IntPtr dwUser;
            public int dwFlags, dwLoops;
            public IntPtr lpNext, reserved;
        }

        /// <summary>
        /// Holds the device handle together with the header and sample blocks that Stop must
        /// release.
        /// </summary>
        private class Playing
        {
            public IntPtr handle, header, data;
        }

        private const int MaxVoices = 8;
        /// <summary>
        /// -1 asks winmm for the default output device.
        /// </summary>
        private const int WAVE_MAPPER = -1;
        private static readonly List<Playing> playing = new List<Playing>();
        private static readonly int headerSize = Marshal.SizeOf(typeof(WaveHeader));
        private static readonly int flagsOffset = (int)Marshal.OffsetOf(typeof(WaveHeader), "dwFlags");

        [DllImport("winmm.dll")] private static extern int waveOutOpen(out IntPtr handle, int deviceId, ref WaveFormat format, IntPtr callback, IntPtr instance, int flags);
        [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(IntPtr handle, IntPtr header, int size);
        [DllImport("winmm.dll")] private static extern int waveOutWrite(IntPtr handle, IntPtr header, int size);
        [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(IntPtr handle, IntPtr header, int size);
        [DllImport("winmm.dll")] private static extern int waveOutReset(IntPtr handle);
        [DllImport("winmm.dll")] private static extern int waveOutClose(IntPtr handle);
    }
}
