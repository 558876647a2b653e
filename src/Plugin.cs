/*
 * BepInEx entry point: Awake stores the logger and the plugin's folder, turns on dev output only
 * when a dev.flag file sits beside the plugin, and applies each group of Harmony patches inside
 * its own try, so a group that fails is logged and the others still load. It then creates a hidden
 * Runner object that persists across scenes.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ModernWarfare
{
    [BepInPlugin(GUID, "Modern Warfare Faction", VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.modernwarfare.tabs";
        public const string VERSION = "1.0.0";
        public static ManualLogSource Log;
        public static string Folder;               // where this plugin lives
        public static string DevDir;               // <Folder>/dev, created only when the dev marker exists
        /// <summary>
        /// Other classes read this flag; it is computed once in Awake.
        /// </summary>
        public static bool DevOutput;              // dev tools switch: set by the dev.flag marker beside the plugin
        public static Harmony H;

        void Awake()
        {
            Log = Logger;
            // Info.Location is the path of the plugin assembly, so Folder is the directory that
            // contains it.
            Folder = Path.GetDirectoryName(Info.Location);
            DevDir = Path.Combine(Folder, "dev");
            DevOutput = File.Exists(Path.Combine(Folder, "dev.flag"));
            // The dev folder is created only in dev mode; CreateDirectory does nothing when it
            // already exists.
            if (DevOutput) Directory.CreateDirectory(DevDir);
            H = new Harmony(GUID);
            try { Registry.Patch(H); } catch (Exception e) { Log.LogError("registry patches: " + e); }
            try { ArmorSystem.Patch(H); } catch (Exception e) { Log.LogError("armour patches: " + e); }
            try { PlacementFix.Patch(H); } catch (Exception e) { Log.LogError("placement patch: " + e); }
            try { WaterPlacement.Patch(H); } catch (Exception e) { Log.LogError("water placement patch: " + e); }
            try { MaskEyes.Patch(H); } catch (Exception e) { Log.LogError("mask eyes patch: " + e); }
            try { FireDiscipline.Patch(H); } catch (Exception e) { Log.LogError("fire discipline patch: " + e); }
            try { HEShell.Patch(H); } catch (Exception e) { Log.LogError("HE shell patch: " + e); }
            // the runner outlives scene loads
            var go = new GameObject("ModernWarfareRunner");
            DontDestroyOnLoad(go);
            // HideAndDontSave keeps the runner out of the scene hierarchy and out of saved scenes.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Runner>();
            Log.LogInfo("Modern Warfare " + VERSION + " loaded from " + Folder);
        }
    }
}
