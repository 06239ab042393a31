using System.IO;
using System.Linq;
using Game;
using R2API;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

namespace HatKidSoulbound.Tests;

/// <summary>One test for each job of the plug-in, run in the stand-in game.</summary>
public class JobTests
{
    /// <summary>
    /// The sound event that is held back while Snatcher voice lines is on, and is posted as usual
    /// once that option is off.
    /// </summary>
    const string Scream = "Play_Champ_Reaper_Phase2Transistion";

    /// <summary>
    /// Takes the first ParticleSystem under the object, inactive ones included, and reads only the
    /// plain color field of its start colour. The stub's MinMaxGradient constructors leave that
    /// field default in every other mode, so these checks pass only for a start colour in Color
    /// mode.
    /// </summary>
    static Color Particles(GameObject go) => go.GetComponentInChildren<ParticleSystem>(true).main.startColor.color;
    /// <summary>
    /// Tint and Colour read the shared material of the object's own Renderer, not its children's,
    /// so a check passes only when that renderer's sharedMaterial carries the colour.
    /// </summary>
    static Color Tint(GameObject go) => go.GetComponent<Renderer>().sharedMaterial.GetColor("_TintColor");
    static Color Colour(GameObject go) => go.GetComponent<Renderer>().sharedMaterial.GetColor("_Color");
    static SkinnedMeshRenderer Part(Transform model, string path) => model.Find(path).GetComponent<SkinnedMeshRenderer>();

    [Fact]
    public void LoadReadsTheUsersSettingsAndWritesTheMissingOnes()
    {
        // The user's file turns two switches off and sets Voice volume to 7, above the slider's
        // top of 1. Keys it lacks take their defaults, and 7 comes back as 1.
        using var play = new Play("[General]\nReplace music = false\nRecoloured effects = false\n\n[Audio]\nVoice volume = 7\n");
        Assert.False(HatKidSoulboundPlugin.ReplaceMusic);
        Assert.True(HatKidSoulboundPlugin.ReplaceBossTitle);
        Assert.Equal(1f, HatKidSoulboundPlugin.VoiceVolume);
        // Recoloured effects is read once: off at start, the effects stay green whatever is set later.
        HatKidSoulboundPlugin.recolouredEffects.Value = true;
        // The entry now holds true, while the value read at load stays false.
        Assert.False(HatKidSoulboundPlugin.RecolouredEffects);
        Assert.True(Play.IsGreen(Particles(Play.Asset<GameObject>("RoR2/DLC4/ReaperBoss/ReaperBossSpawnEffect.prefab"))));
        var file = File.ReadAllText(play.ConfigFile);
        // Keys missing from the user's file are written back with their defaults, Voice volume is
        // written as 1 rather than 7, and the true set above is saved too.
        foreach (var line in new[] { "Replace music = false", "Replace boss title = true", "Recoloured effects = true", "Snatcher voice lines = true", "Voice volume = 1", "Music volume = 1" })
            Assert.Contains(line, file);
    }

    [Fact]
    public void TheSettingsPageListsTheOptionsAndSetsThem()
    {
        using var play = new Play();
        Assert.NotNull(ModSettingsManager.Description);
        var options = ModSettingsManager.Options;
        Assert.Equal(new[] { "Replace music", "Replace boss title", "Recoloured effects", "Snatcher voice lines", "Voice volume", "Music volume" },
            options.Select(o => o.Entry.Key));
        Assert.All(options.Take(4), o => Assert.IsType<CheckBoxOption>(o));
        // Only Recoloured effects asks for a restart, which matches the read-once behaviour
        // checked in the test above.
        Assert.Equal(new[] { false, false, true, false }, options.Take(4).Select(o => o.Config.restartRequired));
        // Both sliders run from 0 to 1 and show a percentage: with the format {0:0%}, 0.25 is
        // multiplied by 100 and shown as 25%, as checked below.
        Assert.All(options.Skip(4).Select(o => Assert.IsType<SliderOption>(o).Config).Cast<SliderConfig>(),
            c => Assert.Equal((0f, 1f, "{0:0%}"), (c.min, c.max, c.formatString)));
        play.Run("option Voice volume 0.25", "option Replace music false");
        Assert.Equal("25%", options[4].Shown);
        Assert.Equal(0.25f, HatKidSoulboundPlugin.VoiceVolume);
        Assert.False(HatKidSoulboundPlugin.ReplaceMusic);
    }

    [Fact]
    public void TheRevivableAcolyteWearsHatKidAndItsCopiesKeepHer()
    {
        using var play = new Play();
        var prefab = Play.Asset<GameObject>(Content.Revivable).transform.Find("mdlAcolyte");
        // The revivable model is scaled to 0.9, compared to three decimal places.
        Assert.Equal(0.9f, prefab.localScale.x, 3);
        Assert.Equal(("hatkid_body", "matHatKidBody"), (Part(prefab, "acolyte_geo").sharedMesh.name, Part(prefab, "acolyte_geo").sharedMaterial.name));
        Assert.Equal(("umbrella", "matHatKidUmbrella"), (Part(prefab, "Acolyte_Weapon_geo").sharedMesh.name, Part(prefab, "Acolyte_Weapon_geo").sharedMaterial.name));
        var face = Part(prefab, "acolyte_eyes");
        Assert.Equal("hatkid_face", face.sharedMesh.name);
        // The face needs both the cutout float at 1 and the CUTOUT keyword on; either one alone
        // fails this check.
        Assert.True(face.sharedMaterial.GetFloat("_EnableCutout") == 1f && face.sharedMaterial.IsKeywordEnabled("CUTOUT"));

        // The game's copy in the stage finds its parts again, and keeps them against the game's changes.
        play.Run("stage champrush");
        var copy = Play.Find("UnlockableAcolyteInteractable(Clone)").transform.Find("mdlAcolyte");
        var body = Part(copy, "acolyte_geo");
        // Each of these undoes part of the swap: the game's mesh, a second material slot, full
        // scale and a property block. In the stub that block counts as present even when it is
        // empty.
        body.sharedMesh = new Mesh { name = "acolyte" };
        body.sharedMaterials = new[] { body.sharedMaterial, body.sharedMaterial };
        copy.localScale = Vector3.one;
        Part(copy, "acolyte_eyes").SetPropertyBlock(new MaterialPropertyBlock());
        // A tenth of a second is all the plug-in gets to put every part back.
        play.Run("wait 0.1");
        Assert.Equal("hatkid_body", body.sharedMesh.name);
        Assert.Single(body.sharedMaterials);
        Assert.Equal(0.9f, copy.localScale.x, 3);
        // In the stub only SetPropertyBlock(null) makes HasPropertyBlock false, so the block set
        // above must have been taken off again.
        Assert.False(Part(copy, "acolyte_eyes").HasPropertyBlock());
    }

    [Fact]
    public void TheStagesChainedAcolytesWearHatKidAtFullSize()
    {
        using var play = new Play();
        play.Run("stage champrush");
        var chained = Play.Find("AcolyteChained (1)").transform.Find("mdlAcolyte");
        Assert.Equal("hatkid_body", Part(chained, "acolyte_geo").sharedMesh.name);
        // Unlike the revivable one, chained acolytes keep scale 1, and the exact compare needs it
        // unchanged.
        Assert.Equal(1f, chained.localScale.x);
        // One under a character is left as it is.
        Assert.Equal("acolyte_geo_mesh", Part(Play.Find("AcolyteBody").transform, "mdlAcolyte/acolyte_geo").sharedMesh.name);
        // Champrush has acolytes, so no miss is logged there. Content.Stage, loaded straight
        // through the host with an empty callback, has none, and the logged miss names that stage.
        Assert.False(Play.Logged("No Acolyte found"));
        Host.LoadScene(Content.Stage, () => { });
        Assert.True(Play.Logged("No Acolyte found in Soulbound Threshold"));
    }

    [Fact]
    public void TheBossWearsTheSnatcherAgainstTheGamesOwnUpdates()
    {
        using var play = new Play();
        // Only the Malachite phase's prefab carries a BossSnatcher; the Soul body has none.
        Assert.NotNull(BodyCatalog.allBodyPrefabs.First(p => p.name == "ReaperBossMalachiteBody").GetComponentInChildren<BossSnatcher>(true));
        Assert.Null(BodyCatalog.allBodyPrefabs.First(p => p.name == "ReaperBossSoulBody").GetComponentInChildren<BossSnatcher>(true));
        // The main body is spawned as an elite under the key boss. After a tenth of a second its
        // mesh is overwritten, to check that the swap holds against it.
        play.Run("stage champrush", "spawn ReaperBossBody boss elite", "wait 0.1");
        var boss = play.Game.Spawned["boss"].transform;
        var model = boss.Find("ModelBase/mdlReaperBoss");
        var body = Part(model, "Harvester_Body");
        body.sharedMesh = new Mesh { name = "Harvester" };
        play.Run("wait 0.1");

        Assert.Equal("snatcher", body.sharedMesh.name);
        var material = body.sharedMaterial;
        Assert.Equal("matSnatcher", material.name);
        Assert.Equal("snatcher_glow", material.GetTexture("_EmTex").name);
        // The last pixel of the fresnel ramp is its top-right corner, since rows run from the
        // bottom, and it must be purple.
        Assert.True(Play.IsPurple(((Texture2D)material.GetTexture("_FresnelRamp")).GetPixels32().Last()));
        Assert.Equal("HatKidSoulboundEmpty", Part(model, "horns").sharedMesh.name);
        var block = new MaterialPropertyBlock();
        body.GetPropertyBlock(block);
        // The body was spawned as an elite, yet its block reads 0. GetFloat also gives 0 for a
        // float that was never set, so this holds whether the index is zeroed or left out.
        Assert.Equal(0f, block.GetFloat("_EliteIndex"));
        Assert.True(Play.IsPurple(Particles(boss.Find("GlowVFX").gameObject)));
        Assert.True(Play.IsPurple(boss.Find("BodyLight").GetComponent<Light>().color));
    }

    [Fact]
    public void TheBossIsTitledTheSnatcherWhileTheOptionIsOn()
    {
        using var play = new Play();
        play.Run("stage champrush", "spawn ReaperBossBody boss");
        var body = play.Game.Spawned["boss"].GetComponent<CharacterBody>();
        // Both tokens must resolve through LanguageAPI while the option is on.
        Assert.True(LanguageAPI.TryGet(body.baseNameToken, out var title));
        Assert.True(LanguageAPI.TryGet(body.subtitleNameToken, out var subtitle));
        Assert.Equal(("The Snatcher", "The Soulbound Contractor"), (title, subtitle));
        // Turning the option off puts the game's own tokens back within a tenth of a second.
        play.Run("option Replace boss title false", "wait 0.1");
        Assert.Equal(("REAPERBOSS_BODY_NAME", "REAPERBOSS_BODY_SUBTITLE"), (body.baseNameToken, body.subtitleNameToken));
    }

    [Fact]
    public void TheMainBodysSpawnPlaysItsLineAtVoiceTimesMasterTimesSfx()
    {
        var capture = Device.Capture();
        using var play = new Play("[General]\nReplace music = false\n");
        // The line is a constant run of 2205 samples, each 10000, so every captured sample should
        // carry the same volume product.
        BossFight.spawnVoice = Device.Wav(Enumerable.Repeat((short)10000, 2205).ToArray(), Device.Fmt(1, 22050));
        // The final phase's spawn comes first, with master at 50, sfx at 80 and the voice option
        // at 0.5.
        play.Run("convar volume_master 50", "convar volume_sfx 80", "option Voice volume 0.5", "stage champrush", "spawn ReaperBossMalachiteBody final");
        // The Malachite spawn plays no line; only the main body's spawn does.
        Assert.Empty(Device.Files(capture));
        play.Run("spawn ReaperBossBody boss");
        var line = Assert.Single(Device.Files(capture));
        // Waits until the whole line has reached the file. Traced: 10000 x 0.5 is 5000, x 1.035 is
        // 5175, x 0.5 is 2587.5, and x 0.8 is 2070; the range also accepts 2069 to allow for
        // rounding.
        Assert.True(Device.Until(() => Device.Samples(line).Length == 2205));
        // 10000 x 0.5 x 1.035 x 0.5 x 0.8
        Assert.All(Device.Samples(line), s => Assert.InRange(s, 2069, 2070));
    }

    [Fact]
    public void ThePhaseTwoScreamBecomesTheLineFiveSecondsLater()
    {
        var capture = Device.Capture();
        using var play = new Play("[General]\nReplace music = false\n");
        // The scream is posted together with an ordinary slash sound. After 4.9 s the scream has
        // been held back, the slash has gone through, and no line has been captured yet.
        play.Run("stage champrush", "sound " + Scream, "sound Play_Reaper_Slash", "wait 4.9");
        Assert.DoesNotContain(Scream, AkSoundEngine.Posted);
        Assert.Contains("Play_Reaper_Slash", AkSoundEngine.Posted);
        Assert.Empty(Device.Files(capture));
        // At 5.1 s the line has played once.
        play.Run("wait 0.2");
        Assert.Single(Device.Files(capture));
        // With the option off, the scream reaches the sound engine unchanged.
        play.Run("option Snatcher voice lines false", "sound " + Scream);
        Assert.Contains(Scream, AkSoundEngine.Posted);
    }

    [Fact]
    public void TheFightPlaysItsMusicInPlaceOfTheGames()
    {
        var capture = Device.Capture();
        // Not under using, because the test disposes it itself to check what it leaves behind.
        var play = new Play();
        play.Run("stage champrush", "spawn ReaperBossBody boss");
        // The boss's spawn asks for track 0.
        Assert.True(MusicPlayer.Wanted && MusicPlayer.WantedTrack == 0);
        play.Run("rtpc Volume_MSX 100");
        // The game's music volume is held at 0 while this music plays, whatever the game sets. The
        // 100 set here comes back once the music stops.
        Assert.Equal(0f, AkSoundEngine.GetRTPCValue("Volume_MSX"));
        Assert.True(Device.Until(() => MusicPlayer.FramesWritten > 0 && Device.Files(capture).Length > 0));
        play.Run("pause on");
        Assert.True(MusicPlayer.Paused);
        // A music convar of 50 gives a player volume of 0.5, compared to two decimals.
        play.Run("pause off", "convar volume_music 50", "wait 0.1");
        Assert.Equal(0.5f, MusicPlayer.Volume, 2);

        // Between phases it plays on; the final phase's kill plays the riff, then the Time Piece track.
        play.Run("convar volume_music 100", "kill boss", "wait 20");
        Assert.True(MusicPlayer.Wanted);
        // The final phase's kill logs the riff and stops wanting music for 7 s; 0.3 s later it
        // wants track 1.
        play.Run("spawn ReaperBossMalachiteBody final", "kill final", "wait 7");
        Assert.True(Play.Logged("boss-death riff"));
        Assert.False(MusicPlayer.Wanted);
        play.Run("wait 0.3");
        Assert.True(MusicPlayer.Wanted && MusicPlayer.WantedTrack == 1);

        // Off, it fades out and the game gets its music back; on again, then the stage is left.
        play.Run("option Replace music false", "wait 0.1");
        Assert.True(Device.Until(() => !MusicPlayer.Playing, 5));
        play.Run("wait 0.1");
        // Once playback has stopped, the game's music volume is back to the 100 it set earlier.
        Assert.Equal(100f, AkSoundEngine.GetRTPCValue("Volume_MSX"));
        play.Run("option Replace music true", "wait 0.1");
        Assert.True(MusicPlayer.Wanted);
        // Leaving champrush drops the wish for music, even with the option on.
        play.Run("stage blackbeach");
        Assert.False(MusicPlayer.Wanted);

        // Disposing stops playback and leaves the game's music volume at its own 100.
        play.Dispose();
        Assert.False(MusicPlayer.Playing);
        Assert.Equal(100f, AkSoundEngine.GetRTPCValue("Volume_MSX"));
    }

    [Fact]
    public void TheBossEffectsArePurpleFromTheStart()
    {
        using var play = new Play();
        // These effects must be purple right after load, before any stage is entered.
        foreach (var key in new[] { "RoR2/DLC4/ReaperBoss/ReaperBossSpawnEffect.prefab", "RoR2/DLC4/MalachiteSpikeEffect.prefab", Content.ScreamKey })
            Assert.True(Play.IsPurple(Particles(Play.Asset<GameObject>(key))), key);
        var config = Play.Asset<EntityStateConfiguration>("RoR2/DLC4/ReaperBoss/EntityStates.ReaperBoss.SlashAttack.asset");
        // The slash attack's effect is reached through the first serialized field of its entity
        // state configuration, whose object value is the effect prefab.
        Assert.True(Play.IsPurple(Particles((GameObject)config.serializedFieldsCollection.serializedFields[0].fieldValue.objectValue)));

        var soul = Play.Asset<GameObject>("RoR2/DLC4/ReaperBoss/ReaperBossSoulBody.prefab");
        Assert.True(Play.IsPurple(Particles(soul)));
        // The soul body's ColorParticlesWithBodyColor is switched off, and its model's first
        // default material is purple.
        Assert.False(soul.GetComponentInChildren<ColorParticlesWithBodyColor>(true).enabled);
        Assert.True(Play.IsPurple(soul.GetComponentInChildren<CharacterModel>(true).baseRendererInfos[0].defaultMaterial.GetColor("_Color")));
        Assert.True(Play.IsPurple(Colour(Play.Asset<GameObject>("RoR2/DLC4/champrush/ChampRushRitualCircle.prefab"))));
        // The decoration prefab of the same stage stays green.
        Assert.True(Play.IsGreen(Colour(Play.Asset<GameObject>("RoR2/DLC4/champrush/ChamprushDecoration.prefab"))));

        // The shared impact effect and ghost stay green; the boss's projectile gets purple copies.
        var wight = Play.Asset<GameObject>("RoR2/Junk_DLC4/WightProjectile/WightProjectileReaper.prefab");
        Assert.True(Play.IsPurple(Tint(wight)));
        var impact = wight.GetComponent<ProjectileImpactExplosion>().impactEffect;
        // The impact is a new effect registered in ContentAddition.Effects, not the shared one,
        // which is checked to stay green below.
        Assert.Equal("OmniImpactVFXHatKidPurple", impact.name);
        Assert.True(Play.IsPurple(Particles(impact)));
        Assert.Contains(impact, ContentAddition.Effects);
        Assert.True(Play.IsPurple(Tint(wight.GetComponent<ProjectileController>().ghostPrefab)));
        Assert.True(Play.IsGreen(Particles(Play.Asset<GameObject>(Content.SharedImpact))));
    }

    [Fact]
    public void SharedProjectilesArePurpleOnlyOnTheBossesSide()
    {
        using var play = new Play();
        // Three shots: a poison stake with no owner, one fired by the boss, and an urchin shot by
        // the boss. The zip below expects them in that order: green, purple, purple.
        play.Run("stage champrush", "spawn ReaperBossBody boss", "fire PoisonStakeProjectile", "fire PoisonStakeProjectile boss", "fire UrchinSeekingProjectile boss");
        var shots = play.Game.Spawned.Where(s => s.Key.StartsWith("shot")).Select(s => s.Value.GetComponent<ProjectileController>()).ToList();
        foreach (var (shot, purple) in shots.Zip(new[] { false, true, true }))
        {
            var impact = shot.GetComponent<ProjectileImpactExplosion>().impactEffect;
            // Each shot is checked on its projectile, its ghost instance and its impact effect's
            // particles.
            foreach (var colour in new[] { Tint(shot.gameObject), Tint(shot.ghost), Particles(impact) })
                Assert.Equal(purple, Play.IsPurple(colour));
        }
        var prefab = ProjectileCatalog.GetProjectilePrefab(shots[0].catalogIndex).GetComponent<ProjectileController>();
        // The catalog prefab of the stake keeps a green ghost, so the purple goes only on the
        // fired instances.
        Assert.True(Play.IsGreen(Tint(prefab.ghostPrefab)));
    }

    [Fact]
    public void UrchinsMadeWhileTheBossLivesInTheStageBecomeHisPurpleMinions()
    {
        using var play = new Play();
        // One urchin is spawned before the boss and one after, then 0.6 s is given for the change
        // to apply.
        play.Run("stage champrush", "spawn UrchinTurretBody before", "spawn ReaperBossBody boss", "spawn UrchinTurretBody during", "wait 0.6");
        Assert.Null(play.Game.Spawned["before"].GetComponent<PurpleMinion>());
        var minion = play.Game.Spawned["during"];
        Assert.NotNull(minion.GetComponent<PurpleMinion>());
        Assert.True(Play.IsPurple(minion.GetComponentInChildren<MeshRenderer>().sharedMaterial.GetColor("_TintColor")));
        Assert.True(Play.IsPurple(Colour(minion.transform.Find("ModelBase/mdlUrchinTurret/UrchinMesh").gameObject)));
        // On blackbeach, an urchin spawned while a boss lives stays plain, so only champrush
        // counts.
        play.Run("stage blackbeach", "spawn ReaperBossBody boss2", "spawn UrchinTurretBody elsewhere");
        Assert.Null(play.Game.Spawned["elsewhere"].GetComponent<PurpleMinion>());
    }

    [Fact]
    public void TheStageTurnsPurple()
    {
        using var play = new Play();
        play.Run("stage champrush");
        var sky = RenderSettings.skybox;
        Assert.Equal("matSkychamprush_Purple", sky.name);
        Assert.True(Play.IsPurple(((Cubemap)sky.GetTexture("_Tex")).GetPixels(CubemapFace.NegativeZ)[0]));
        // The stage's post-process volume must hold exactly one RampFog, with all three fog
        // colours purple.
        var fog = Play.Find("PP Volume").GetComponent<PostProcessVolume>().profile.settings.OfType<RampFog>().Single();
        Assert.True(new[] { fog.fogColorStart, fog.fogColorMid, fog.fogColorEnd }.All(p => Play.IsPurple(p.value)));
        foreach (var name in new[] { "Switch", "RUSH_LavaStreamA (1)", "Rock" })
            Assert.True(Play.IsPurple(Colour(Play.Find(name))), name);
        foreach (var name in new[] { "CR_Ritual", "HOLDER: Cloud Floor" })
            Assert.True(Play.IsPurple(Tint(Play.Find(name))), name);
        Assert.True(Play.IsPurple(Play.Find("Point Light (3)").GetComponent<Light>().color));
        Assert.True(Play.IsPurple(Play.Find("Point Light (7)").GetComponent<Light>().color));
        // Not at the pit, not green, or under a character: left alone.
        Assert.Equal(Content.Red, Colour(Play.Find("RUSH_LavaStreamA (2)")));
        Assert.Equal(Content.Red, Colour(Play.Find("Red Rock")));
        Assert.Equal(Content.Red, Play.Find("Point Light (8)").GetComponent<Light>().color);
        Assert.True(Play.IsGreen(Colour(Play.Find("AcolyteBody").transform.Find("mdlAcolyte/acolyte_geo").gameObject)));

        // A renderer added after the stage has loaded borrows the acolyte body's material, which
        // was green above. After 1.1 s it must read purple.
        var late = new GameObject("Late");
        late.transform.parent = Play.Find("HOLDER: MissionObjects").transform;
        late.AddComponent<MeshRenderer>().sharedMaterial = Play.Find("AcolyteBody").GetComponentInChildren<Renderer>().sharedMaterial;
        play.Run("wait 1.1");
        Assert.True(Play.IsPurple(Colour(late)));

        // Destroying the object named HatKidSoulboundStagePurple puts the original skybox back at
        // once, with no wait.
        Object.Destroy(Play.Find("HatKidSoulboundStagePurple"));
        Assert.Equal("matSkychamprush", RenderSettings.skybox.name);
    }
}
