/*
 * Builds a custom sound category inside the game's sound bank, fills it with weapon, vehicle,
 * explosion and impact effects, and plays them by name. Init must run first: it finds the sound
 * player and bank, borrows mixer groups and an M16 effect as a settings template, and installs a
 * fresh empty category. BuildAll then registers each effect, preferring extracted WAV recordings
 * under AssetLib.Dir, then game recordings reshaped by Synth, then fully synthesized clips; each
 * registration ends in AddFx, which replaces any effect of the same name. Play resolves names
 * through cached path data, and the counters and Registered record where each sound came from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TFBGames;
using UnityEngine;
using UnityEngine.Audio;

namespace ModernWarfare
{
    public static class Sounds
    {
        /// <summary>
        /// Category name for every effect added here; Ref and Path build references from it.
        /// </summary>
        public const string CAT = "Modern Warfare";

        /// <summary>
        /// Set by Init and used unchecked by FindCat, so FindCat, GameClips and AddFx need Init to
        /// have run first.
        /// </summary>
        private static SoundBank bank;
        /// <summary>
        /// The category that AddFx writes into; it stays null until Init runs.
        /// </summary>
        private static SoundBankCategory cat;
        private static SoundPlayer player;
        /// <summary>
        /// The game's M16 effect; AddFx copies priority, instance and reverb settings from it when
        /// it was found.
        /// </summary>
        private static SoundEffectInstance template;

        /// <summary>
        /// WeaponMixer comes from the game's attack category; EffectsMixer falls back to it when
        /// there is no Effects category, and both can be null if neither exists.
        /// </summary>
        public static AudioMixerGroup EffectsMixer, WeaponMixer;
        /// <summary>
        /// Looping clips filled at the end of BuildAll; they are kept here only and never added to
        /// the bank.
        /// </summary>
        public static readonly Dictionary<string, AudioClip> Loops = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Path data per effect name, set by AddFx and created on demand by Path.
        /// </summary>
        private static readonly Dictionary<string, AudioPathData> paths = new Dictionary<string, AudioPathData>();

        /// <summary>
        /// Counters used only for the summary log line in BuildAll.
        /// </summary>
        public static int ShapedFromGame, Fallbacks, ArmaGuns, ArmaClips;
        /// <summary>
        /// Names that got extracted recordings, from ArmaGun or LoadArma; BuildAll checks it to
        /// decide how PKP is built.
        /// </summary>
        public static readonly HashSet<string> Registered = new HashSet<string>();

        public static void Init()
        {
            // Both player and bank come from the game's service locator; if the player is missing,
            // the next line throws.
            player = ServiceLocator.GetService<SoundPlayer>();
            bank = player.soundBank;
            var rifle = FindCat("TABG Attacks");
            var fx = FindCat("Effects");
            template = FindFx("TABG Attacks", "M16");
            WeaponMixer = rifle?.categoryMixerGroup;
            // If the Effects category is missing, effects share the weapon mixer instead of having
            // no group.
            EffectsMixer = fx != null ? fx.categoryMixerGroup : WeaponMixer;

            // Unit multipliers leave each effect's own volume, pitch and distance settings
            // unchanged.
            cat = new SoundBankCategory();
            cat.categoryName = CAT;
            cat.soundEffects = new SoundEffectInstance[0];
            cat.categoryMixerGroup = WeaponMixer;
            cat.volumeMultiplier = 1f;
            cat.pitchMultiplier = 1f;
            cat.minDistanceMultiplier = 1f;
            cat.maxDistanceMultiplier = 1f;

            var cats = bank.Categories.ToList();
            // Any earlier category with this name is removed first, so calling Init again replaces
            // it instead of adding a duplicate; null entries are kept.
            cats.RemoveAll(c => c != null && c.categoryName == CAT);
            cats.Add(cat);
            bank.Categories = cats.ToArray();
        }

        private static SoundBankCategory FindCat(string name)
        {
            // Returns the first category with a matching name, or null when none matches.
            foreach (var c in bank.Categories) if (c != null && c.categoryName == name) return c;
            return null;
        }

        private static SoundEffectInstance FindFx(string category, string effect)
        {
            var cat = FindCat(category);
            if (cat == null) return null;
            // Matches on soundRef and returns the first hit; a missing category or effect both
            // give null.
            foreach (var fx in cat.soundEffects) if (fx != null && fx.soundRef == effect) return fx;
            return null;
        }

        /// <summary>Every game clip behind an effect - for analysis and as fallback.</summary>
        public static AudioClip[] GameClips(string category, string effect)
        {
            // An unknown effect, or one without clip types, gives an empty array rather than null,
            // so callers can test Length.
            var fx = FindFx(category, effect);
            if (fx == null || fx.clipTypes == null) return new AudioClip[0];
            var list = new List<AudioClip>();
            // Flattens every material variation into one list, skipping null variations and null
            // clips.
            foreach (var v in fx.clipTypes)
                if (v != null && v.clips != null)
                    foreach (var clip in v.clips)
                        if (clip != null) list.Add(clip);
            return list.ToArray();
        }

        /// <summary>Add one effect with its own tuned falloff and volume range.</summary>
        public static void AddFx(string name, AudioClip[] clips, float vol, float pitchMin, float pitchMax, float maxDist, int maxInst)
        {
            // A new instance is built each call, so the template's own settings are only read,
            // never changed.
            var fx = new SoundEffectInstance();
            if (template != null)
            {
                fx.priority = template.priority;
                fx.maxInstanceBehaviour = template.maxInstanceBehaviour;
                fx.reverbZoneMix = template.reverbZoneMix;
                fx.lengthInMeasures = template.lengthInMeasures;
                fx.transitionMeasures = template.transitionMeasures;
            }
            fx.soundRef = name;
            var v = new SoundEffectVariations();
            v.materialType = SoundEffectVariations.MaterialType.None;
            v.clips = clips;
            fx.clipTypes = new[] { v };
            // Playback volume is picked within a narrow band under vol, e.g. vol 0.9 gives 0.828
            // to 0.9.
            fx.volume = new Vector2(vol * 0.92f, vol);
            fx.pitch = new Vector2(pitchMin, pitchMax);
            fx.maxInstances = maxInst;
            fx.cooldown = 0f;
            // A spatial blend of 1 makes the sound fully 3D, so distance falloff applies.
            fx.spatialBlend = 1f;
            // heavy weapons carry much further than small arms: wide minimum radius
            fx.minDistance = maxDist >= 400f ? Mathf.Min(40f, maxDist * 0.07f) : 2f;
            fx.maxDistance = maxDist;
            var fxs = cat.soundEffects.ToList();
            // Removing any effect of the same name first means registering a name again replaces
            // it.
            fxs.RemoveAll(x => x.soundRef == name);
            fxs.Add(fx);
            cat.soundEffects = fxs.ToArray();
            // The path entry is reset so Play always points at the newest registration.
            paths[name] = new AudioPathData(CAT, name, 1f, 1f);
        }

        public static void Gun(string name, string tabgEffect, float pitch, float lowDb, float highDb, float thumpHz, float thumpGain, float echo, float vol, float maxDist)
        {
            // Game recordings of the named attack effect are the source; an unknown effect gives
            // an empty array and leads to the synthesized branch.
            var rec = GameClips("TABG Attacks", tabgEffect);
            var list = new List<AudioClip>();
            // Stops after 4 shaped clips or when recordings run out; recordings Synth cannot read
            // are skipped.
            for (int k = 0; k < rec.Length && list.Count < 4; k++)
            {
                var d = Synth.Read(rec[k], out int sr);
                if (d == null) continue;
                // several shots to pick from: varying pitch and envelope so the sound does not repeat
                float p = pitch * (1f + (k - 1.5f) * 0.012f);
                var s = Synth.ShapeRecording(d, sr, p, lowDb, highDb, thumpHz, thumpGain, echo, k);
                list.Add(Synth.Clip("mw_" + name + "_" + k, s));
            }
            if (list.Count > 0)
            {
                ShapedFromGame++;
                // Pitch is already shaped into these clips, so the playback range is a narrow 0.97
                // to 1.03.
                AddFx(name, list.ToArray(), vol, 0.97f, 1.03f, maxDist, 40);
            }
            else if (rec.Length > 0)
            {
                Fallbacks++;
                // The raw game recordings are used unchanged, so pitch is applied at playback
                // instead, e.g. pitch 0.82 gives 0.7954 to 0.8446.
                AddFx(name, rec, vol, pitch * 0.97f, pitch * 1.03f, maxDist, 40);
            }
            else
            {
                Fallbacks++;
                // Both the raw and the synthesized branch count as fallbacks; lower pitch raises
                // the two derived values, e.g. pitch 0.5 gives 840 and 140, and the seed is the
                // name's hash.
                var s = Synth.Gunshot(2200f, 420f / pitch, 70f / pitch, 0.04f, 0.6f, name.GetHashCode());
                AddFx(name, new[] { Synth.Clip("mw_" + name + "_syn", s) }, vol, 0.96f, 1.04f, maxDist, 40);
            }
        }

        /// <summary>Use the extracted Arma 3 recordings when present; game-recording fallback otherwise.</summary>
        public static void ArmaGun(string name, string tabgFallback, float pitch, float lowDb, float highDb, float thumpHz, float thumpGain, float echo, float vol, float maxDist)
        {
            var list = new List<AudioClip>();
            // Without an asset directory the method goes straight to the Gun fallback.
            if (AssetLib.Dir != null)
            {
                string sfx = System.IO.Path.Combine(AssetLib.Dir, "sfx");
                // Reads name_0.wav up to name_7.wav in order.
                for (int i = 0; i < 8; i++)
                {
                    string f = System.IO.Path.Combine(sfx, name + "_" + i + ".wav");
                    // The first missing index ends the search, so without name_0.wav no recording
                    // is used at all.
                    if (!File.Exists(f)) break;
                    var clip = Wav.Load(f, "mw_armagun_" + name + "_" + i);
                    // A file that fails to load is skipped, but later indices are still tried.
                    if (clip == null) continue;
                    var d = Synth.Read(clip, out int sr);
                    // When Synth cannot read the samples, the loaded clip is used unshaped.
                    if (d == null) { list.Add(clip); continue; }
                    // Per-clip pitch offset (i - 1) * 0.01: i = 0, 1, 2 give 0.99, 1.00 and 1.01
                    // times pitch.
                    list.Add(Synth.Clip("mw_gun_" + name + "_" + i, Synth.ShapeRecording(
                        d, sr, pitch * (1f + (i - 1f) * 0.01f), lowDb, highDb, thumpHz, thumpGain, echo, i)));
                }
            }
            if (list.Count > 0)
            {
                AddFx(name, list.ToArray(), vol, 0.97f, 1.03f, maxDist, 40);
                // These counters move only on this path; when falling back, Gun updates
                // ShapedFromGame or Fallbacks instead.
                ArmaClips += list.Count; Registered.Add(name); ArmaGuns++;
            }
            else
                Gun(name, tabgFallback, pitch, lowDb, highDb, thumpHz, thumpGain, echo, vol, maxDist);
        }

        /// <summary>Clips already registered under one of our own effects.</summary>
        private static AudioClip[] OwnClipsOf(string name)
        {
            // Returns the clips of the first variation of the first matching effect, or an empty
            // array.
            foreach (var fx in cat.soundEffects)
                if (fx != null && fx.soundRef == name && fx.clipTypes != null && fx.clipTypes.Length > 0)
                    return fx.clipTypes[0].clips;
            return new AudioClip[0];
        }

        public static bool LoadArma(string name, float vol, float maxDist, int maxInst)
        {
            // Default playback pitch range of 0.94 to 1.06.
            return LoadArma(name, vol, maxDist, maxInst, 0.94f, 1.06f);
        }

        /// <summary>Register an effect from extracted Arma 3 recordings, if present.</summary>
        public static bool LoadArma(string name, float vol, float maxDist, int maxInst, float pitchMin, float pitchMax)
        {
            // False tells BuildAll to register a synthesized or game-recording fallback instead.
            if (AssetLib.Dir == null) return false;
            string sfx = System.IO.Path.Combine(AssetLib.Dir, "sfx");
            if (!Directory.Exists(sfx)) return false;
            var clips = new List<AudioClip>();
            // Up to 32 files, stopping at the first missing index; unlike ArmaGun, clips are not
            // reshaped and ArmaGuns is not counted.
            for (int i = 0; i < 32; i++)
            {
                string f = System.IO.Path.Combine(sfx, name + "_" + i + ".wav");
                if (!File.Exists(f)) break;
                var c = Wav.Load(f, "mw_arma_" + name + "_" + i);
                if (c != null) clips.Add(c);
            }
            // Files that exist but all fail to load also give false.
            if (clips.Count == 0) return false;
            AddFx(name, clips.ToArray(), vol, pitchMin, pitchMax, maxDist, maxInst);
            ArmaClips += clips.Count; Registered.Add(name);
            return true;
        }

        // single raw recording per name, cached (also when missing)
        private static readonly Dictionary<string, AudioClip> rawClips = new Dictionary<string, AudioClip>();
        public static AudioClip ArmaClip(string name)
        {
            // A cached null is returned too, so a missing file is looked up only once and a file
            // added later is not seen.
            if (rawClips.TryGetValue(name, out var c)) return c;
            c = null;
            if (AssetLib.Dir != null)
            {
                // Only the first recording, name_0.wav, is used.
                string f = System.IO.Path.Combine(System.IO.Path.Combine(AssetLib.Dir, "sfx"), name + "_0.wav");
                if (File.Exists(f)) c = Wav.Load(f, "mw_loop_" + name);
            }
            rawClips[name] = c;
            return c;
        }

        public static void Synthetic(string name, float[][] variants, float vol, float maxDist, int maxInst)
        {
            // One clip per variant array, named mw_name_0, mw_name_1 and so on.
            var clips = new AudioClip[variants.Length];
            for (int i = 0; i < variants.Length; i++)
                clips[i] = Synth.Clip("mw_" + name + "_" + i, variants[i]);
            // All synthesized effects share a playback pitch range of 0.96 to 1.04.
            AddFx(name, clips, vol, 0.96f, 1.04f, maxDist, maxInst);
        }

        public static AudioPathData Path(string name)
        {
            // Unknown names get path data created and cached here, so Play never fails its lookup;
            // the bank then receives a name it may not contain.
            if (!paths.TryGetValue(name, out var d))
            {
                d = new AudioPathData(CAT, name, 1f, 1f);
                paths[name] = d;
            }
            return d;
        }

        /// <summary>Reference form "category/effect".</summary>
        public static string Ref(string name) => CAT + "/" + name;

        // ------------------------------------------------------- playback
        public static void Play(string name, Vector3 pos, float vol, float pitch)
        {
            // Before Init this does nothing; playback errors are logged as warnings instead of
            // being thrown.
            if (player == null) return;
            try { player.PlaySoundEffectNonAlloc(Path(name), vol, pos, SoundEffectVariations.MaterialType.None, null, pitch); }
            catch (Exception ex) { Plugin.Log.LogWarning($"sound {name}: {ex.Message}"); }
        }

        /// <summary>Native game sounds.</summary>
        public static void PlayGame(string category, string effect, Vector3 pos, float vol, float pitch)
        {
            if (player == null) return;
            // Unlike Play, path data is built anew each call and errors are dropped without
            // logging.
            try { player.PlaySoundEffectNonAlloc(new AudioPathData(category, effect, 1f, 1f), vol, pos, SoundEffectVariations.MaterialType.None, null, pitch); }
            catch { }
        }

        // ----------------------------------------------------- the events
        public static void BuildAll()
        {
            // Needs Init first, since every registration writes into cat; t0 times the whole build
            // for the log line.
            float t0 = Time.realtimeSinceStartup;

            // small arms: real Arma 3 recordings per effect
            ArmaGun("M4A1", "M16", 1.00f, 1.5f, 0f, 0, 0, 0.26f, 0.90f, 280);
            // Arguments after the name are game fallback effect, pitch, low and high dB, thump Hz
            // and gain, echo, volume and max distance.
            ArmaGun("HK416", "Scar", 1.00f, 1.5f, 0.5f, 0, 0, 0.26f, 0.90f, 280);
            ArmaGun("M249", "M16", 0.97f, 3.0f, 0f, 60, 0.30f, 0.32f, 0.95f, 300);
            ArmaGun("M110", "M14", 1.00f, 2.0f, 0f, 0, 0, 0.36f, 0.95f, 340);
            // maxDist 480 crosses the 400 threshold, so this gun gets a 33.6 minimum radius.
            ArmaGun("M107", "Barrett", 1.00f, 5.0f, 0.5f, 42, 0.55f, 0.55f, 1.00f, 480);
            ArmaGun("LRR338", "Barrett", 1.00f, 2.0f, 0f, 0, 0, 0.42f, 1.00f, 400);
            ArmaGun("M17", "M1911", 1.00f, 0f, 0f, 0, 0, 0.18f, 0.75f, 190);
            ArmaGun("Shotgun", "Mossberg", 1.00f, 2f, 0f, 0, 0, 0.25f, 0.95f, 230);
            // Uses Gun directly, so this effect comes only from game recordings or synthesis.
            Gun("M1014", "Mossberg", 1.00f, 2f, 0f, 0, 0, 0.25f, 0.90f, 220);
            ArmaGun("AK74M", "AKS-74U", 1.00f, 1.5f, 0f, 0, 0, 0.26f, 0.90f, 280);
            ArmaGun("AK12", "AK-47", 1.00f, 1.5f, 0f, 0, 0, 0.26f, 0.90f, 280);
            ArmaGun("PKM", "AK-47", 1.03f, 3.0f, 0f, 55, 0.30f, 0.32f, 0.95f, 320);
            // PKP reuses the PKM clips played lower (0.93 to 0.97) when PKM got extracted
            // recordings; otherwise it is shaped from the game's Mg-42.
            if (Registered.Contains("PKM"))
                AddFx("PKP", OwnClipsOf("PKM"), 0.95f, 0.93f, 0.97f, 320f, 40);
            else
                Gun("PKP", "Mg-42", 0.82f, 5.0f, -1.0f, 50, 0.45f, 0.32f, 0.95f, 300);
            ArmaGun("SVD", "M14", 1.00f, 2.0f, 0f, 0, 0, 0.36f, 0.95f, 340);
            ArmaGun("VSS", "Vss", 1.00f, 0, 0, 0, 0, 0.06f, 0.60f, 120);
            ArmaGun("PL15", "Glock18", 1.00f, 0, 0, 0, 0, 0.18f, 0.75f, 190);
            ArmaGun("SMG", "Glock18", 1.00f, 0, 0, 0, 0, 0.20f, 0.80f, 210);
            ArmaGun("M2HB", "M2 Browning", 1.00f, 3.0f, 0f, 50, 0.30f, 0.38f, 1.00f, 420);
            ArmaGun("Kord", "M2 Browning", 1.00f, 3.0f, 0f, 48, 0.30f, 0.38f, 1.00f, 420);
            Gun("Coax", "Mg-42", 0.90f, 3.0f, 0f, 0, 0, 0.28f, 0.90f, 300);
            Gun("YakB", "Minigun", 0.62f, 5.0f, 0f, 60, 0.30f, 0.30f, 1.00f, 360);
            Gun("RPGLaunch", "Rocket Launcher", 0.92f, 3.0f, 0f, 50, 0.40f, 0.35f, 1.00f, 320);
            // Seeds differ per variant so the two grenade shots are not identical.
            Synthetic("GL", new[] { Synth.Gunshot(900f, 180f, 60, 0.03f, 0.25f, 11), Synth.Gunshot(880f, 170f, 58, 0.03f, 0.25f, 12) }, 0.75f, 200f, 12);

            // Tank120 and Cannon120 synthesize with the same calibre and seeds, but Cannon120 can
            // be replaced by a recording.
            Synthetic("Tank120", new[] { Synth.Cannon(120f, 21), Synth.Cannon(120f, 22) }, 1.00f, 500f, 8);
            Synthetic("Tank125", new[] { Synth.Cannon(125f, 23), Synth.Cannon(125f, 24) }, 1.00f, 500f, 8);
            // Each explosion prefers recordings and otherwise uses synthesized variants with their
            // own volume and distance.
            if (!LoadArma("ExplS", 0.9f, 380f, 16)) Synthetic("ExplS", new[] { Synth.Explosion(0.15f, 31), Synth.Explosion(0.18f, 32), Synth.Explosion(0.20f, 33) }, 0.85f, 320f, 16);
            if (!LoadArma("ExplM", 1.0f, 480f, 12)) Synthetic("ExplM", new[] { Synth.Explosion(0.45f, 41), Synth.Explosion(0.50f, 42) }, 1.00f, 420f, 12);
            if (!LoadArma("ExplL", 1.0f, 600f, 8)) Synthetic("ExplL", new[] { Synth.Explosion(0.90f, 51), Synth.Explosion(1.00f, 52) }, 1.00f, 520f, 8);
            if (!LoadArma("ExplXL", 1.0f, 800f, 6)) Synthetic("ExplXL", new[] { Synth.Explosion(1.50f, 61) }, 1.00f, 650f, 4);

            // reloads, per weapon class
            LoadArma("ReloadRifle", 0.6f, 45f, 24);
            // Reloads have no fallback: when the files are missing the effect is simply not
            // registered.
            LoadArma("ReloadAK", 0.6f, 45f, 24);
            LoadArma("ReloadMG", 0.65f, 50f, 12);
            LoadArma("ReloadSniper", 0.6f, 45f, 12);
            LoadArma("ReloadLauncher", 0.65f, 50f, 12);

            if (!LoadArma("M134", 1.0f, 420f, 12)) Gun("M134", "Minigun", 1.00f, 3f, 0, 0, 0f, 0.30f, 1.00f, 360);
            // No fallback; HeliStart exists only when its recordings are present.
            LoadArma("HeliStart", 0.9f, 250f, 4);
            // The recording is played low (0.78 to 0.84); the fallback shapes the game's M16 at
            // pitch 0.72.
            if (!LoadArma("M240", 1f, 320f, 30, 0.78f, 0.84f)) Gun("M240", "M16", 0.72f, 5f, -1.5f, 55, 0.5f, 0.30f, 0.95f, 300);
            if (!LoadArma("Cannon30", 1.0f, 500f, 16, 0.92f, 1.00f)) Synthetic("Cannon30", new[] { Synth.Cannon(30f, 25) }, 1.00f, 460f, 12);
            if (!LoadArma("Cannon25", 1.0f, 480f, 16, 1.08f, 1.16f)) Synthetic("Cannon25", new[] { Synth.Cannon(25f, 26) }, 1.00f, 440f, 12);
            if (!LoadArma("Cannon120", 1.0f, 900f, 8, 0.93f, 1.02f)) Synthetic("Cannon120", new[] { Synth.Cannon(120f, 21), Synth.Cannon(120f, 22) }, 1.00f, 700f, 8);
            if (!LoadArma("Shell30", 1.0f, 420f, 16)) Synthetic("Shell30", new[] { Synth.Explosion(0.25f, 34) }, 0.90f, 380f, 16);
            if (!LoadArma("Mortar", 1.0f, 520f, 10)) Synthetic("Mortar", new[] { Synth.Cannon(81f, 27) }, 1.00f, 480f, 8);
            if (!LoadArma("Howitzer", 1.0f, 700f, 8, 0.9f, 1.00f)) Synthetic("Howitzer", new[] { Synth.Cannon(105f, 28) }, 1.00f, 600f, 6);
            if (!LoadArma("ExplArty", 1.0f, 800f, 10)) Synthetic("ExplArty", new[] { Synth.Explosion(1.20f, 62) }, 1.00f, 700f, 8);
            LoadArma("Incoming", 0.9f, 160f, 10);
            if (!LoadArma("TOWLaunch", 1.0f, 480f, 6)) Synthetic("TOWLaunch", new[] { Synth.RocketLaunch(0.9f, 1.7f, 86) }, 1.00f, 480f, 6);

            // Single-variant buzz effects with only 4 instances allowed at once.
            Synthetic("BRRRT", new[] { Synth.Buzz(1.50f, 65.0f, 70f, 0.6f, 71) }, 1.00f, 700, 4);
            Synthetic("GSh302", new[] { Synth.Buzz(0.90f, 50.0f, 75f, 0.7f, 72) }, 1.00f, 600, 4);
            Synthetic("M230", new[] { Synth.Bursts(6, 0.096f, 240f, 60f, 73), Synth.Bursts(5, 0.096f, 250f, 62f, 74) }, 1.00f, 520f, 6);
            if (!LoadArma("Rocket", 1.0f, 480f, 16, 0.92f, 1.08f)) Synthetic("Rocket", new[] { Synth.RocketLaunch(0.6f, 1.1f, 81), Synth.RocketLaunch(0.55f, 1.0f, 82), Synth.RocketLaunch(0.65f, 1.2f, 83) }, 0.95f, 450f, 16);
            // No fallback; GAU8 exists only when its recordings are present.
            LoadArma("GAU8", 1.0f, 900f, 4, 0.97f, 1.03f);
            // Always synthesized, unlike TOWLaunch, which tries recordings first.
            Synthetic("ATGM", new[] { Synth.RocketLaunch(0.9f, 1.7f, 84) }, 1.00f, 480f, 6);
            if (!LoadArma("SoftLaunch", 1.0f, 420f, 6)) Synthetic("SoftLaunch", new[] { Synth.RocketLaunch(0.35f, 1.6f, 85) }, 1.00f, 400f, 6);

            // Three pitches give the impact ping some variety.
            Synthetic("Ping", new[] { Synth.Ping(3400f, 91), Synth.Ping(2900f, 92), Synth.Ping(4100f, 93) }, 0.55f, 120f, 12);
            Synthetic("Clang", new[] { Synth.Clang(310f, 94), Synth.Clang(260f, 95) }, 0.90f, 300f, 8);
            Synthetic("Thunk", new[] { Synth.Thunk(96), Synth.Thunk(97) }, 0.70f, 90f, 12);
            Synthetic("Flare", new[] { Synth.FlarePop(98) }, 0.75f, 260f, 12);

            // Loops are kept in the Loops dictionary by key rather than as bank effects.
            Loops["JetA10"] = Synth.Clip("mw_loop_a10", Synth.JetLoop(4900f, 2600f, 1.3f, 101));
            Loops["JetSu25"] = Synth.Clip("mw_loop_su25", Synth.JetLoop(2700f, 3400f, 0.7f, 102));
            Loops["RotorApache"] = Synth.Clip("mw_loop_ah64", Synth.RotorLoop(19.3f, 6200f, 103));
            Loops["RotorHind"] = Synth.Clip("mw_loop_mi24", Synth.RotorLoop(20.0f, 5200f, 104));
            Loops["Turbine"] = Synth.Clip("mw_loop_agt1500", Synth.TurbineTankLoop(105));
            Loops["Diesel"] = Synth.Clip("mw_loop_v92", Synth.DieselLoop(62f, 106));

            // The summary lists every name that got extracted recordings.
            Plugin.Log.LogInfo($"Sounds built in {Time.realtimeSinceStartup - t0:0.00}s ({ShapedFromGame} guns from game recordings, {Fallbacks} fallbacks, {ArmaClips} Arma 3 clips: {string.Join(",", Registered.ToArray())})");
        }
    }
}
