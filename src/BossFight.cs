using System;
using System.IO;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using R2API;
using RoR2;

namespace HatKidSoulbound
{
    // The boss fight: the boss's title, a voice line as it spawns, and the mod's own music in place of the
    // game's, with a riff when the boss is defeated.
    internal static class BossFight
    {
        private const string NameToken = "TELLATO_HATKIDSOULBOUND_BOSS_NAME";
        private const string SubtitleToken = "TELLATO_HATKIDSOULBOUND_BOSS_SUBTITLE";

        // The game's music volume RTPC.
        private const string MusicRtpc = "Volume_MSX";

        /// <summary>
        /// Slot numbers passed to MusicPlayer.Load and WantedTrack.
        /// </summary>
        private const int BossTrack = 0;
        private const int TimePieceTrack = 1;

        // How long after a boss was last seen alive the fight's music keeps playing between rounds.
        private const float PhaseGap = 30f;

        /// <summary>
        /// Seconds the death riff plays before the time piece track starts.
        /// </summary>
        private const float RiffLength = 7.2f;
        // Fade-out of the music after the boss is defeated, and otherwise.
        private const float BossFadeOut = 0.4f;
        private const float SongFadeOut = 3f;

        // Played when the boss spawns.
        internal static byte[] spawnVoice;

        // Played when the boss is defeated.
        internal static byte[] deathRiff;

        public static void Setup(Harmony harmony)
        {
            LanguageAPI.Add(NameToken, "The Snatcher");
            LanguageAPI.Add(SubtitleToken, "The Soulbound Contractor");
            RoR2.CharacterBody.onBodyStartGlobal += OnBodyStart;

            // Phase state resets with each scene.
            SceneManager.activeSceneChanged += (from, to) => { lastBossSeen = -999f; killedAt = -1f; finalPhaseSeen = finalPhaseAlive = false; };

            // The & evaluates both loads, so each failure is logged; the player starts only when
            // both tracks loaded.
            if (LoadTrack(BossTrack, "your_contract_has_expired.snm") & LoadTrack(TimePieceTrack, "timepiece_released.snm"))
                MusicPlayer.Start();

            // While a song plays, calls that set the game's music volume are caught and muted.
            var hook = new HarmonyMethod(typeof(BossFight).GetMethod("SetRtpcPrefix", BindingFlags.Static | BindingFlags.NonPublic));
            int hooked = 0;
            foreach (var m in typeof(AkSoundEngine).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (m.Name != "SetRTPCValue") continue;
                var ps = m.GetParameters();
                // Only overloads whose second parameter is a float called in_value are patched,
                // because the prefix binds to that name by ref.
                if (ps.Length < 2 || ps[1].Name != "in_value" || ps[1].ParameterType != typeof(float)) continue;
                try { harmony.Patch(m, prefix: hook); hooked++; }
                catch (Exception e) { HatKidSoulboundPlugin.Log.LogWarning("Couldn't hook a music volume call: " + e.Message); }
            }
            HatKidSoulboundPlugin.Log.LogInfo($"Music: hooked {hooked} music volume calls");
        }

        private static bool LoadTrack(int slot, string resource)
        {
            // A missing resource gives a null stream, and CopyTo on it throws rather than
            // returning false.
            using (var stream = typeof(Assets).Assembly.GetManifestResourceStream(resource))
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                if (MusicPlayer.Load(slot, ms.ToArray())) return true;
            }
            HatKidSoulboundPlugin.Log.LogError("Couldn't read " + resource);
            return false;
        }

        public static void Shutdown()
        {
            MusicPlayer.Wanted = false;
            MusicPlayer.Stop();
            RestoreGameMusic();
        }

        internal static bool IsBoss(CharacterBody b)
        {
            // The boss's bodies, leaving out its soul.
            return b && b.name.StartsWith("ReaperBoss") && !b.name.StartsWith("ReaperBossSoul");
        }

        private static void OnBodyStart(CharacterBody body)
        {
            if (!IsBoss(body)) return;

            Title(body);

            // The voice plays only for the main body, and never for the other boss bodies.
            if (body.name.StartsWith("ReaperBossBody") && HatKidSoulboundPlugin.SnatcherVoice)
                Voice.Play(spawnVoice, HatKidSoulboundPlugin.VoiceVolume * BossRuntime.VoiceGain);
        }

        private static void Title(CharacterBody body)
        {
            string key = body.name.Replace("(Clone)", "");
            // The first title seen per body name is kept as the original, so turning the option
            // off later puts it back.
            if (!originalTokens.TryGetValue(key, out var original))
            {
                // A body whose token is already ours has no original to save, so nothing is stored
                // and it is left as it is.
                if (body.baseNameToken == NameToken) return;
                originalTokens[key] = original = (body.baseNameToken, body.subtitleNameToken);
            }

            bool replace = HatKidSoulboundPlugin.ReplaceBossTitle;
            body.baseNameToken = replace ? NameToken : original.Item1;
            body.subtitleNameToken = replace ? SubtitleToken : original.Item2;
        }

        public static void Update()
        {
            bool soulbound = BossRuntime.InSoulbound;
            bool bossLive = false;
            bool finalLive = false;
            if (soulbound)
            {
                foreach (var b in CharacterBody.readOnlyInstancesList)
                {
                    if (!IsBoss(b) || !b.healthComponent || !b.healthComponent.alive) continue;
                    bossLive = true;
                    // The final phase is the body with "Malachite" in its name.
                    if (b.name.Contains("Malachite")) { finalPhaseSeen = true; finalLive = true; }
                    Title(b);
                }
            }
            if (bossLive) lastBossSeen = Time.time;

            // The kill is spotted as the final phase's body leaving while it was alive.
            if (finalPhaseAlive && !finalLive && killedAt < 0f)
            {
                killedAt = Time.time;
                HatKidSoulboundPlugin.Log.LogInfo("Snatcher defeated: boss-death riff");
                if (HatKidSoulboundPlugin.ReplaceMusic) Voice.PlayAt(deathRiff, MusicVolume());
            }
            finalPhaseAlive = finalLive;

            // The boss track plays while a boss is alive, or between rounds until the final phase; after the
            // kill, the riff plays first and the time piece track follows.
            bool inFight = soulbound && killedAt < 0f &&
                           (bossLive || (!finalPhaseSeen && Time.time - lastBossSeen < PhaseGap));
            bool ending = soulbound && killedAt >= 0f;
            bool onSwitch = HatKidSoulboundPlugin.ReplaceMusic;
            // With killedAt = 50, the time piece track is wanted from 57.2 on; before that only
            // the riff plays.
            bool wanted = onSwitch && (inFight || ending && Time.time >= killedAt + RiffLength);
            int track = ending ? TimePieceTrack : BossTrack;

            if (wanted != MusicPlayer.Wanted || (wanted && track != MusicPlayer.WantedTrack))
            {
                HatKidSoulboundPlugin.Log.LogInfo(!wanted ? "Music: stopping"
                    : track == BossTrack ? "Music: Your Contract Has Expired" : "Music: Time Piece");
                if (wanted)
                {
                    reportAt = Time.unscaledTime + 5f;
                    framesAtStart = MusicPlayer.FramesWritten;
                }
            }
            if (reportAt > 0f && Time.unscaledTime >= reportAt)
            {
                reportAt = -1f;
                // 44100 frames equal one second, which assumes a 44.1 kHz stream.
                HatKidSoulboundPlugin.Log.LogInfo($"Music: {(MusicPlayer.FramesWritten - framesAtStart) / 44100f:0.0} s streamed, " +
                                   $"peak {MusicPlayer.LastPeak}, volume {MusicPlayer.Volume:0.00} (music setting {HatKidSoulboundPlugin.MusicVolume:0.00}, " +
                                   $"master {Voice.GameVolume("volume_master"):0.00}, game music {gameMusicVolume:0.00}, " +
                                   $"dimmed {dim:0.00})");
            }

            MusicPlayer.FadeOutSeconds = ending ? BossFadeOut : SongFadeOut;
            MusicPlayer.WantedTrack = track;
            MusicPlayer.Wanted = wanted;
            MusicPlayer.Paused = PauseManager.isPaused;

            // The game's music is muted while a song plays; its volume is read while it is not.
            if (!mutedGameMusic) gameMusicVolume = Voice.GameVolume("volume_music");
            MusicPlayer.Volume = MusicVolume() * dim;

            // During the riff nothing is wanted yet, so the ending check keeps the game's music
            // muted until the song starts.
            if (MusicPlayer.Wanted || MusicPlayer.Playing || (onSwitch && ending))
            {
                // dim is reset only when the mute begins, so what was asked for during the mute is
                // kept.
                if (!mutedGameMusic) dim = 1f;
                mutedGameMusic = true;
                SetMusicRtpc(0f);
            }
            else RestoreGameMusic();
        }

        // The song's volume: the mod's setting times the game's master and music volumes.
        private static float MusicVolume()
            => HatKidSoulboundPlugin.MusicVolume * Voice.GameVolume("volume_master") * gameMusicVolume;

        private static bool mutedGameMusic;
        private static float gameMusicVolume = 1f;

        // The fraction of the game's music volume last asked for while the game's music is muted.
        private static float dim = 1f;

        private static void RestoreGameMusic()
        {
            if (!mutedGameMusic) return;
            mutedGameMusic = false;
            // The RTPC runs from 0 to 100, while gameMusicVolume is a fraction; the level last asked
            // for during the mute is the one given back.
            SetMusicRtpc(gameMusicVolume * dim * 100f);
            dim = 1f;
        }

        private static void SetMusicRtpc(float value)
        {
            // Marks our own call, so the prefix does not block it.
            ownCall = true;
            try { AkSoundEngine.SetRTPCValue(MusicRtpc, value); }
            finally { ownCall = false; }
        }

        private static bool ownCall;

        // Holds the game's music volume at zero while it is muted, remembering the level that was asked for.
        private static void SetRtpcPrefix(object[] __args, ref float in_value)
        {
            if (ownCall || !mutedGameMusic) return;
            string rtpc = __args[0] as string;
            // Calls that pass the RTPC as an id are matched by hashing its name, which is done
            // once and then cached.
            if (rtpc == null && __args[0] is uint id) { if (musicRtpcId == 0) musicRtpcId = AkSoundEngine.GetIDFromString(MusicRtpc); rtpc = id == musicRtpcId ? MusicRtpc : null; }
            if (rtpc != MusicRtpc) return;

            // What came in, as a fraction of the game's music volume.
            float asked = gameMusicVolume > 0.001f ? Mathf.Clamp01(in_value / (gameMusicVolume * 100f)) : 1f;
            if (Mathf.Abs(asked - dim) > 0.01f)
                HatKidSoulboundPlugin.Log.LogInfo($"Music: another mod set the game's music to {in_value:0}; kept muted, song at {asked:0%}");
            dim = asked;
            // The game's music stays at zero whatever the caller sent; Harmony writes __args back
            // over in_value, so both are set.
            __args[1] = in_value = 0f;
        }

        private static uint musicRtpcId;

        private static readonly Dictionary<string, (string, string)> originalTokens = new Dictionary<string, (string, string)>();
        private static long framesAtStart;
        private static float lastBossSeen = -999f;
        private static float killedAt = -1f;
        private static float reportAt = -1f;
        private static bool finalPhaseSeen;
        private static bool finalPhaseAlive;
    }
}
