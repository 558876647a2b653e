/*
 * At startup, waits for the sound service, builds content, then either writes a dump and quits or
 * runs a self-test named by a flag file.
 */
using System.Collections;
using System.IO;
using BepInEx;
using UnityEngine;

namespace ModernWarfare {
    public class Runner : MonoBehaviour {
        private IEnumerator Start() {
            while (ServiceLocator.GetService<SoundPlayer>() == null) yield return null;
            yield return null;
            // A build failure is only logged, so the flag checks still run.
            try { Content.Build(); } catch (System.Exception e) {
                Plugin.Log.LogError("Content build failed: " + e);
            }
            string flag = Path.Combine(Plugin.Folder, "dump.flag");
            if (File.Exists(flag)) {
                try { Dumper.DumpAll(Path.Combine(Plugin.Folder, "dump.txt")); }
                catch (System.Exception e) { Plugin.Log.LogError("dump failed: " + e); }
                // The dump flag is removed even if the dump throws, so the next launch does not
                // dump again.
                File.Delete(flag);
                yield return new WaitForSeconds(0.5f);
                Application.Quit();
                yield break;
            }
            // playable test: selftest.flag holds the test argument, e.g. "infantry"
            string st = Path.Combine(Plugin.Folder, "selftest.flag");
            if (File.Exists(st)) {
                string arg = File.ReadAllText(st).Trim();
                File.Delete(st);
                // An empty flag file falls back to the infantry test.
                if (arg.Length == 0) arg = "infantry";
                yield return StartCoroutine(SelfTest.Run(arg, this));
            }
        }
    }
}
