using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using ModernWarfare;
using UnityEngine;
using Xunit;

namespace ModernWarfare.Tests
{
    /// <summary>
    /// One game per test process, started as the host starts it: the game stand-in boots, the
    /// loader loads the plug-in from the test folder, and frames run until the content is built.
    /// Everything it prints is kept in Log.
    /// </summary>
    public sealed class Game
    {
        static readonly StringBuilder log = new StringBuilder();
        public static string Folder => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        public static string Log { get { lock (log) return log.ToString(); } }

        public Game()
        {
            Console.SetOut(new Tee());
            Program.Start(Folder);
            Frames(600, () => Content.Built);
        }

        /// <summary>Runs frames until done() or the limit; true if done() came true.</summary>
        public static bool Frames(int max, Func<bool> done = null)
        {
            for (int i = 0; i < max; i++)
            {
                if (done != null && done()) return true;
                EngineLoop.Frame();
            }
            return done != null && done();
        }

        sealed class Tee : TextWriter
        {
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char c) { lock (log) log.Append(c); }
            public override void Write(string s) { lock (log) log.Append(s); }
            public override void WriteLine(string s) { lock (log) log.Append(s).Append('\n'); }
        }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<Game> { }

    /// <summary>A host run in its own process on a copy of the plug-in folder, as a user starts it.</summary>
    public static class HostRun
    {
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "mw-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string from = Program.DefaultFolder();
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(dir, Path.GetRelativePath(from, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            return dir;
        }

        /// <summary>A run on a new folder holding the flag file (empty).</summary>
        public static string RunWith(string flag, out string output, int frames = Program.DefaultFrames)
        {
            string dir = NewFolder();
            File.WriteAllText(Path.Combine(dir, flag), "");
            output = Run(dir, frames);
            return dir;
        }

        /// <summary>The run ended with the game quitting, no error logged and the flag it took gone.</summary>
        public static void QuitCleanly(string dir, string flag, string output)
        {
            Assert.Contains(", quit", output);
            Assert.DoesNotContain(output.Split('\n'), l => l.StartsWith("[Error") || l.StartsWith("[Exception"));
            Assert.False(File.Exists(Path.Combine(dir, flag)));
        }

        public static string Run(string folder, int frames = Program.DefaultFrames)
        {
            var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" \"{folder}\" --frames {frames}")
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            using Process p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return output + err.Result;
        }
    }
}
