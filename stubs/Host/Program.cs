// The start: does the loader's and the game's part. It boots the game stand-in, loads the plug-in
// from its folder through the loader stand-in, then runs frames until the game quits or the frame
// limit is reached.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class Program
{
    public const int DefaultFrames = 30000;

    /// <summary>Usage: Host [plug-in folder] [--frames N]</summary>
    public static int Main(string[] args)
    {
        int frames = DefaultFrames;
        string folder = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--frames" && i + 1 < args.Length) frames = int.Parse(args[++i]);
            else folder = args[i];
        }
        folder = Path.GetFullPath(folder ?? DefaultFolder());
        Start(folder);
        int ran = Run(frames);
        Console.WriteLine("host: " + ran + " frames, " + Time.time.ToString("0.00") + " s" + (EngineLoop.QuitRequested ? ", quit" : ", frame limit"));
        return 0;
    }

    public static string DefaultFolder() => typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "PluginFolder").Value;

    /// <summary>Boots the game and loads the plug-in DLL from the folder.</summary>
    public static void Start(string folder)
    {
        GameBoot.Boot();
        BepInEx.Bootstrap.Chainloader.Start(AppContext.BaseDirectory, folder, Path.Combine(folder, "ModernWarfare.dll"));
    }

    /// <summary>Runs frames until the game quits or the limit is reached; returns how many ran.</summary>
    public static int Run(int frames)
    {
        int n = 0;
        while (n < frames && !EngineLoop.QuitRequested) { EngineLoop.Frame(); n++; }
        return n;
    }
}
