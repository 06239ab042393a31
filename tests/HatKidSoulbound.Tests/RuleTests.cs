/*
 * xUnit tests for the rules behind the Hat Kid Soulbound jobs: purple recolouring, texture and
 * material copies, WAV voices and SNM music heard through a capture device, music timing around
 * the boss phases, scream timing, setup failures that stay separate, skinned mesh caching and the
 * skybox. Most tests build a disposable Play, drive it with Run commands, then check logged lines,
 * captured audio files or Unity state. Device.Capture is called before the Play whose output it
 * should record. MusicPlayer settings are static and shared between tests, so a test that changes
 * them sets them back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using Xunit;

namespace HatKidSoulbound.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// The event name sent twice through the "sound" command in the scream test.
    /// </summary>
    const string Scream = "Play_Champ_Reaper_Phase2Transistion";

    /// <summary>
    /// Unpacks Unity's out parameters into a tuple so that hue, saturation and value can be
    /// asserted one by one.
    /// </summary>
    static (float h, float s, float v) Hsv(Color c)
    {
        Color.RGBToHSV(c, out var h, out var s, out var v);
        return (h, s, v);
    }

    [Fact]
    public void PurpleColourRules()
    {
        // Grey has no saturation, so it never counts as coloured.
        Assert.False(Purple.IsColoured(new Color(0.5f, 0.5f, 0.5f)));
        Assert.False(Purple.IsColoured(new Color(0.02f, 0f, 0f)));
        // A colour already at hue 0.78, the hue Shift produces, is not counted again.
        Assert.False(Purple.IsColoured(Color.HSVToRGB(0.78f, 1f, 1f)));
        Assert.True(Purple.IsColoured(Content.Green));

        // Shift keeps saturation, value (above 1 too) and alpha.
        var glow = new Color(0.6f, 2.7f, 0.9f, 0.4f);
        var shifted = Purple.Shift(glow);
        // For the glow, value is its largest channel, 2.7, and saturation is (2.7 - 0.6) / 2.7 ≈
        // 0.778; both must survive the hue change.
        Assert.Equal(0.78f, Hsv(shifted).h, 3);
        Assert.Equal(Hsv(glow).s, Hsv(shifted).s, 3);
        Assert.Equal(2.7f, Hsv(shifted).v, 3);
        Assert.Equal(0.4f, shifted.a);

        // Force leaves what is below its threshold, and lifts saturation to its minimum.
        var pale = Color.HSVToRGB(0.3f, 0.02f, 0.8f);
        // Force's third argument is the threshold and its second the minimum: saturation 0.02 is
        // under 0.04, so the colour comes back unchanged.
        Assert.Equal(pale, Purple.Force(pale, 0.3f, 0.04f));
        // Saturation 0.1 is over the 0.04 threshold, so the hue goes to 0.78 and saturation rises
        // to the 0.3 minimum.
        var lifted = Hsv(Purple.Force(Color.HSVToRGB(0.3f, 0.1f, 0.8f), 0.3f, 0.04f));
        Assert.Equal((0.78f, 0.3f), (MathF.Round(lifted.h, 3), MathF.Round(lifted.s, 3)));

        // Only the green family counts inside the scope; a nested scope puts back the outer one.
        using (Purple.GreenFamily())
        {
            using (Purple.GreenFamily()) Assert.False(Purple.IsColoured(Content.Red));
            Assert.False(Purple.IsColoured(Content.Red));
            Assert.True(Purple.IsColoured(Content.Green));
        }
        // Once the outer scope is disposed, red counts as coloured again.
        Assert.True(Purple.IsColoured(Content.Red));
    }

    [Fact]
    public void ATextureIsCopiedPastHalfAPercentAndAPlainMaterialIsKept()
    {
        using var play = new Play();
        // Builds a 64×64 texture (4096 pixels) whose first green pixels are green and whose others
        // are white.
        Texture2D Dotted(int green)
        {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "dots" + green };
            t.SetPixels32(Enumerable.Range(0, 4096).Select(i => (Color32)(i < green ? Content.Green : Color.white)).ToArray());
            return t;
        }

        // The caller's render target is bound again after the read.
        var bound = RenderTexture.active = new RenderTexture(4, 4, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // Half a percent of 4096 is 20.48, so 20 green pixels (0.49%) keep the original texture
        // and 21 (0.51%) get a copy.
        var few = Dotted(20);
        Assert.Same(few, Purple.Texture(few));
        Assert.Same(bound, RenderTexture.active);
        var copy = (Texture2D)Purple.Texture(Dotted(21));
        // The copy takes the source name plus a _Purple suffix.
        Assert.Equal("dots21_Purple", copy.name);
        Assert.True(Play.IsPurple(copy.GetPixels32()[0]));
        // Only coloured pixels change; white pixel 100 stays white.
        Assert.Equal(Color.white, (Color)copy.GetPixels32()[100]);

        // The material's colour is white and its texture has too little green, so nothing on it
        // needs changing and the same instance comes back.
        var shader = new Shader("Plain", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture));
        var plain = new Material(shader) { name = "plain" };
        plain.SetColor("_Color", Color.white);
        plain.SetTexture("_MainTex", few);
        Assert.Same(plain, Purple.Material(plain));
    }

    [Fact]
    public void VoiceReadsItsWavScalesEachChannelAndCapsTheVoices()
    {
        // The capture is started before the Play so that each voice played afterwards shows up as
        // a file in Device.Files.
        var capture = Device.Capture();
        using var play = new Play("[General]\nReplace music = false\n");
        // An odd-length chunk before fmt is padded; full left gain 2 saturates, the right is silent.
        Voice.PlayAt(Device.Wav(new short[] { 20000, 1000, -20000, -1000 }, Device.Chunk("LIST", new byte[17]), Device.Fmt(2, 11025)), 2f, -1f);
        // Without a fmt chunk it is 16-bit stereo at 44.1 kHz.
        Voice.PlayAt(Device.Wav(new short[] { 300, 400 }, Device.Chunk("junk", new byte[12])), 1f);
        // Near silent: dropped.
        Voice.PlayAt(Device.Wav(new short[] { 300, 400 }), 0.0005f);
        var files = Device.Files(capture);
        // Only two files appear: the third voice, at gain 0.0005, produced none.
        Assert.Equal(2, files.Length);
        Assert.True(Device.Until(() => Device.Samples(files[0]).Length == 4 && Device.Samples(files[1]).Length == 2));
        // Left 20000 × 2 = 40000 clamps to 32767 and -40000 clamps to -32768; pan -1 leaves the
        // right channel at 0.
        Assert.Equal(new short[] { 32767, 0, -32768, 0 }, Device.Samples(files[0]));
        // Bytes 24 to 27 of a WAV header hold the sample rate, taken from the fmt chunk.
        Assert.Equal(11025, BitConverter.ToInt32(System.IO.File.ReadAllBytes(files[0]), 24));
        // Bytes 22 and 23 hold the channel count, here taken from the default.
        Assert.Equal((44100, 2), (BitConverter.ToInt32(System.IO.File.ReadAllBytes(files[1]), 24), (int)BitConverter.ToInt16(System.IO.File.ReadAllBytes(files[1]), 22)));
        // The centre pan's gain is a hair under 1.
        Assert.Equal(new short[] { 299, 399 }, Device.Samples(files[1]));

        // Eight voices at most: a ninth cuts the oldest short.
        var second = Device.Wav(Enumerable.Repeat((short)1, 22050).ToArray(), Device.Fmt(1, 22050));
        // Each voice is 22050 mono frames at 22050 Hz, one second long, so nine are still playing
        // when the ninth starts.
        for (var i = 0; i < 9; i++) Voice.PlayAt(second, 1f);
        // The first two files belong to the voices above.
        var lines = Device.Files(capture).Skip(2).ToArray();
        Assert.True(Device.Until(() => Device.Samples(lines[8]).Length == 22050, 3));
        Assert.True(Device.Samples(lines[0]).Length < 22050);
        Assert.Equal(22050, Device.Samples(lines[1]).Length);
    }

    /// <summary>
    /// Builds a 32-byte SNM header: magic, rate 44100, channels, zero, data size loopBytes × 2,
    /// zero, loop size, then six zero bytes. The loopBytes bytes of left data come next, followed
    /// by the right data. With the defaults that is 4 bytes, or 8 nibbles, so 8 frames per channel.
    /// </summary>
    static byte[] Snm(string magic = "SNM4", short channels = 2, int loopBytes = 4, byte left = 0x77, byte right = 0xFF)
    {
        var header = System.Text.Encoding.ASCII.GetBytes(magic).Concat(BitConverter.GetBytes(44100)).Concat(BitConverter.GetBytes(channels))
            .Concat(BitConverter.GetBytes(0)).Concat(BitConverter.GetBytes(loopBytes * 2)).Concat(BitConverter.GetBytes(0))
            .Concat(BitConverter.GetBytes(loopBytes)).Concat(new byte[6]);
        return header.Concat(Enumerable.Repeat(left, loopBytes)).Concat(Enumerable.Repeat(right, loopBytes)).ToArray();
    }

    [Fact]
    public void MusicFilesAreCheckedAndTheirAdpcmIsHeardAsWritten()
    {
        // Rejected in turn: the wrong magic, a single channel, an empty loop, and data one byte
        // short.
        Assert.False(MusicPlayer.Load(2, Snm("SNM3")));
        Assert.False(MusicPlayer.Load(2, Snm(channels: 1)));
        Assert.False(MusicPlayer.Load(2, Snm(loopBytes: 0)));
        Assert.False(MusicPlayer.Load(2, Snm()[..^1]));

        var capture = Device.Capture();
        using var play = new Play("[General]\nReplace music = false\n");
        Assert.True(MusicPlayer.Load(2, Snm()));
        // These are static settings, so the finally block restores them whether or not the wait
        // succeeds.
        try
        {
            (MusicPlayer.FadeInSeconds, MusicPlayer.Volume, MusicPlayer.WantedTrack, MusicPlayer.Wanted) = (0.01f, 1f, 2, true);
            // A 0.01 s fade is 441 frames at 44100 Hz, so frames from 2205 on are past the
            // fade-in.
            Assert.True(Device.Until(() => Device.Files(capture).Length == 1 && Device.Samples(Device.Files(capture)[0]).Length > 2 * 2205 * 2));
        }
        finally
        {
            (MusicPlayer.Wanted, MusicPlayer.WantedTrack, MusicPlayer.FadeInSeconds) = (false, 0, 0.5f);
        }
        // Nibble 7 from step 7 adds 11, and each step after rises by 8 indexes: 11, 41, 104, ...; nibble F
        // subtracts the same. The 8-frame loop starts again from its saved state; frame 2205 is loop frame 5.
        var loop = new short[] { 11, 41, 104, 240, 533, 1164, 2521, 5431 };
        // Skipping 2205 stereo frames means skipping 4410 samples; 16 samples are 8 frames.
        var heard = Device.Samples(Device.Files(capture)[0]).Skip(2205 * 2).Take(16).ToArray();
        // 2205 % 8 = 5, so the first frame expected is (1164, -1164).
        var expected = Enumerable.Range(2205, 8).SelectMany(f => new[] { loop[f % 8], (short)-loop[f % 8] }).ToArray();
        Assert.Equal(expected, heard);
    }

    [Fact]
    public void TheMusicKeepsToThePhaseGapAndHoldsTheGamesMusicAtTheLevelAskedFor()
    {
        using var play = new Play();
        // 29.5 s after the kill the music is still wanted; one second later it is not.
        play.Run("stage champrush", "spawn ReaperBossBody boss", "kill boss", "wait 29.5");
        Assert.True(MusicPlayer.Wanted);
        play.Run("wait 1");
        Assert.False(MusicPlayer.Wanted);
        Assert.False(Play.Logged("boss-death riff"));

        play.Run("spawn ReaperBossBody again", "rtpc Volume_MSX 50");
        // While the replacement is playing, the game's music RTPC stays at 0, whether set by
        // command or directly.
        Assert.Equal(0f, AkSoundEngine.GetRTPCValue("Volume_MSX"));
        AkSoundEngine.SetRTPCValue(AkSoundEngine.GetIDFromString("Volume_MSX"), 50f);
        Assert.Equal(0f, AkSoundEngine.GetRTPCValue("Volume_MSX"));
        play.Run("wait 0.1");
        // The level the game asked for, 50, becomes the replacement's volume 0.5.
        Assert.Equal(0.5f, MusicPlayer.Volume, 2);
        play.Run("option Replace music false", "wait 0.1");
        Assert.True(Device.Until(() => !MusicPlayer.Playing, 5));
        play.Run("wait 0.1");
        // Once the replacement has stopped, the game's level of 50 is applied again.
        Assert.Equal(50f, AkSoundEngine.GetRTPCValue("Volume_MSX"));
    }

    [Fact]
    public void ASecondScreamPushesTheLineBack()
    {
        using var play = new Play("[General]\nReplace music = false\n");
        // 5.5 s after the first scream the line has still not played; it plays only by 5.5 s after
        // the second scream.
        play.Run("stage champrush", "sound " + Scream, "wait 3", "sound " + Scream, "wait 2.5");
        Assert.False(Play.Logged("Phase 2: FOOOOOOOOL"));
        play.Run("wait 3");
        Assert.True(Play.Logged("Phase 2: FOOOOOOOOL"));
    }

    [Fact]
    public void AFailingSetupStepLogsItsErrorWhileTheOthersLoad()
    {
        // A null asset registered before the plugins load makes the NPC setup step fail.
        using var play = new Play(beforePlugins: () => Addressables.Register(Content.Revivable, null));
        Assert.True(Play.Logged("Hat Kid NPC setup failed"));
        foreach (var step in new[] { "Purple boss effects", "Scream replacement: hooked 2", "Music: hooked 2", "Snatcher boss: ReaperBossBody" })
            Assert.True(Play.Logged(step), step);
    }

    [Fact]
    public void SkinnedMeshesAreBuiltForEachBoneLayoutWithBindposesByName()
    {
        using var play = new Play();
        // Makes a renderer whose bones are named transforms in the given order.
        SkinnedMeshRenderer Target(params string[] bones)
        {
            var r = Host.Asset("target").AddComponent<SkinnedMeshRenderer>();
            r.bones = bones.Select(b => Host.Asset(b).transform).ToArray();
            return r;
        }
        var spine = Matrix4x4.identity;
        // The Spine bindpose is moved 2 along x so that it can be told apart from identity.
        spine[0, 3] = 2f;
        var poses = new Dictionary<string, Matrix4x4> { ["Spine"] = spine };
        var mesh = Assets.ReadSkinnedMesh("snatcher.hkm", Target("Hips", "Spine"), poses);
        // The same bone order returns the cached mesh, while a reversed order builds a new one.
        Assert.Same(mesh, Assets.ReadSkinnedMesh("snatcher.hkm", Target("Hips", "Spine"), poses));
        Assert.NotSame(mesh, Assets.ReadSkinnedMesh("snatcher.hkm", Target("Spine", "Hips"), poses));
        // Bindposes follow bone names: Hips has no entry and gets identity, with translation 0 and
        // [1,1] = 1, while Spine gets 2.
        Assert.Equal(new[] { 0f, 2f }, mesh.bindposes.Select(m => m[0, 3]));
        Assert.Equal(1f, mesh.bindposes[0][1, 1]);
    }

    [Fact]
    public void TheSkyIsPutBackOnlyWhileThePurpleOneIsInPlace()
    {
        using var play = new Play();
        play.Run("stage champrush");
        var other = new Material(RenderSettings.skybox) { name = "someone else's sky" };
        RenderSettings.skybox = other;
        // Destroying the stage object leaves alone a sky that someone else has set since.
        UnityEngine.Object.Destroy(Play.Find("HatKidSoulboundStagePurple"));
        Assert.Same(other, RenderSettings.skybox);
    }
}
