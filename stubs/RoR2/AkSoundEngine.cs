// Stand-in for the game's sound engine (Wwise's AkSoundEngine): it keeps the events that reach it and
// each RTPC's value, and prints both; nothing is heard. Harmony patches these members, so none is inlined.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class AkSoundEngine
{
    /// <summary>The events that reached the engine, in order.</summary>
    public static readonly List<string> Posted = new();
    static readonly Dictionary<uint, float> rtpcs = new();
    static uint lastPlayingId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID) => Post(in_pszEventName);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static uint PostEvent(string in_pszEventName, ulong in_gameObjectID) => Post(in_pszEventName);

    static uint Post(string name)
    {
        Posted.Add(name);
        System.Console.WriteLine("[Sound  : AkSoundEngine] event " + name);
        return ++lastPlayingId;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int SetRTPCValue(string in_pszRtpcName, float in_value) => Set(GetIDFromString(in_pszRtpcName), in_pszRtpcName, in_value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int SetRTPCValue(uint in_rtpcID, float in_value) => Set(in_rtpcID, "RTPC " + in_rtpcID, in_value);

    static int Set(uint id, string name, float value)
    {
        if (!rtpcs.TryGetValue(id, out var old) || old != value)
            System.Console.WriteLine($"[Sound  : AkSoundEngine] {name} = {value:0.##}");
        rtpcs[id] = value;
        return 1;
    }

    /// <summary>Host call: an RTPC's current value (100 until something sets it).</summary>
    public static float GetRTPCValue(string name) => rtpcs.GetValueOrDefault(GetIDFromString(name), 100f);

    /// <summary>A name's id: the 32-bit FNV-1 hash of the lower-case name.</summary>
    public static uint GetIDFromString(string in_pszString)
    {
        var hash = 2166136261;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(in_pszString.ToLowerInvariant()))
            hash = (hash * 16777619) ^ b;
        return hash;
    }

    internal static void Reset()
    {
        Posted.Clear();
        rtpcs.Clear();
    }
}
