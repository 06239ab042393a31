using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using Game;
using HatKidSoulbound;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HatKidSoulbound.Tests;

/// <summary>
/// One start of the stand-in game with the plug-in, added the way the stand-in loader adds it, in a
/// game folder of its own; quitting at the end gives the plug-in its OnDestroy.
/// </summary>
sealed class Play : IDisposable
{
    public readonly Session Game = new(realTime: false);
    public readonly string Folder = Directory.CreateTempSubdirectory("hatkid").FullName;

    public Play(string config = null, Action beforePlugins = null)
    {
        Paths.GameRootPath = Folder;
        if (config != null)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigFile, config);
        }
        Loader.Begin();
        beforePlugins?.Invoke();
        Loader.LoadPlugins(new[] { typeof(HatKidSoulboundPlugin).Assembly });
        Loader.Finish();
    }

    public string ConfigFile => Path.Combine(Paths.ConfigPath, HatKidSoulboundPlugin.PluginGUID + ".cfg");

    public void Run(params string[] lines)
    {
        foreach (var line in lines) Game.Run(line);
    }

    public static bool Logged(string text)
    {
        lock (ManualLogSource.Lines) return ManualLogSource.Lines.Any(l => l.Contains(text));
    }

    public static GameObject Find(string name) =>
        UnityEngine.Object.FindObjectsOfType<Transform>(true).First(t => t.name == name).gameObject;

    public static T Asset<T>(string key) where T : UnityEngine.Object =>
        UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(key).WaitForCompletion();

    public static bool IsPurple(Color c) => Hue(c) > 0.77f && Hue(c) < 0.79f;
    public static bool IsGreen(Color c) => Hue(c) > 0.3f && Hue(c) < 0.4f;

    static float Hue(Color c)
    {
        Color.RGBToHSV(c, out var h, out _, out _);
        return h;
    }

    public void Dispose()
    {
        Loader.Quit();
        Assert.Empty(Host.Errors);
    }
}

/// <summary>The sound device's capture: each opened device writes a WAV file into a fresh folder.</summary>
static class Device
{
    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

    /// <summary>A fresh capture folder, set where the device reads it (the native environment).</summary>
    public static string Capture()
    {
        var folder = Directory.CreateTempSubdirectory("capture").FullName;
        setenv("WAVEOUT_CAPTURE", folder, 1);
        return folder;
    }

    public static string[] Files(string folder) => Directory.GetFiles(folder).OrderBy(f => f).ToArray();

    /// <summary>The 16-bit samples a captured file holds so far.</summary>
    public static short[] Samples(string file)
    {
        var bytes = File.ReadAllBytes(file);
        return Enumerable.Range(0, (bytes.Length - 44) / 2).Select(i => BitConverter.ToInt16(bytes, 44 + i * 2)).ToArray();
    }

    /// <summary>Waits in real time until the condition holds, for at most the given seconds.</summary>
    public static bool Until(Func<bool> done, float seconds = 3f)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end) Thread.Sleep(20);
        return done();
    }

    /// <summary>A PCM WAV: the chunks given, then a data chunk of the samples.</summary>
    public static byte[] Wav(short[] samples, params byte[][] chunks)
    {
        var data = samples.SelectMany(BitConverter.GetBytes).ToArray();
        var body = chunks.SelectMany(c => c).Concat(Chunk("data", data)).ToArray();
        return "RIFF"u8.ToArray().Concat(BitConverter.GetBytes(4 + body.Length)).Concat("WAVE"u8.ToArray()).Concat(body).ToArray();
    }

    public static byte[] Fmt(short channels, int rate = 44100)
    {
        var fmt = new List<byte>();
        fmt.AddRange(BitConverter.GetBytes((short)1));
        fmt.AddRange(BitConverter.GetBytes(channels));
        fmt.AddRange(BitConverter.GetBytes(rate));
        fmt.AddRange(BitConverter.GetBytes(rate * channels * 2));
        fmt.AddRange(BitConverter.GetBytes((short)(channels * 2)));
        fmt.AddRange(BitConverter.GetBytes((short)16));
        return Chunk("fmt ", fmt.ToArray());
    }

    /// <summary>A chunk padded to an even length.</summary>
    public static byte[] Chunk(string id, byte[] content) =>
        System.Text.Encoding.ASCII.GetBytes(id).Concat(BitConverter.GetBytes(content.Length)).Concat(content)
            .Concat(new byte[content.Length & 1]).ToArray();
}
