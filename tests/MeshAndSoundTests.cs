using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ModernWarfare;
using UnityEngine;
using Xunit;

namespace ModernWarfare.Tests
{
    public class MeshAndSoundTests
    {
        [Fact]
        public void BoxDrawnByMBBakesIntoMeshWithItsBounds()
        {
            Mesh m = new MB().Box(new Vector3(1f, 2f, 3f), new Vector3(0.5f, 1f, 2f)).ToMesh("box");
            Assert.Equal(24, m.vertexCount);
            Assert.Equal(36, m.triangles.Length);
            Assert.Equal(new Vector3(1f, 2f, 3f), m.bounds.center);
            Assert.Equal(new Vector3(0.5f, 1f, 2f), m.bounds.size);
        }

        [Fact]
        public void SynthClipReadsBackThroughAudioClip()
        {
            float[] shot = Synth.Gunshot(2400f, 700f, 90f, 0.05f, 0.3f, 7);
            AudioClip clip = Synth.Clip("shot", shot);
            float[] back = Synth.Read(clip, out int freq);
            Assert.Equal(shot, back);
            Assert.Equal(clip.frequency, freq);
        }

        [Fact]
        public void PipeBoreFacesItsOpenEnd()
        {
            // a pipe along +z, open at z = 1, seen from there: the bore's walls face its axis and
            // its closed end faces the opening, in winding and in normals
            Mesh m = new MB().Tube(Vector3.zero, Vector3.forward, 0.1f, 0.06f, 8).ToMesh("pipe");
            Vector3[] v = m.vertices, n = m.normals;
            int[] t = m.triangles;
            int walls = 0, ends = 0;
            for (int i = 0; i < t.Length; i += 3)
            {
                Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
                // the bore's triangles have every corner on the inner radius
                if (!new[] { a, b, c }.All(p => Mathf.Abs(new Vector2(p.x, p.y).magnitude - 0.06f) < 1e-4f)) continue;
                bool end = Mathf.Abs(a.z - b.z) < 1e-4f && Mathf.Abs(a.z - c.z) < 1e-4f;
                Vector3 toViewer = end ? Vector3.forward : -new Vector3(a.x + b.x + c.x, a.y + b.y + c.y, 0f);
                if (end) ends++; else walls++;
                Assert.True(Vector3.Dot(Vector3.Cross(b - a, c - a), toViewer) > 0f);
                Assert.True(Vector3.Dot(n[t[i]], toViewer) > 0f);
            }
            Assert.Equal(16, walls);
            Assert.Equal(6, ends);
        }

        [Fact]
        public void RocketMotorBurnsPastTheFirstSixthOfItsDuration()
        {
            // The TOW launch: 1.7 s of burn from 0.02 s; the launch report is over by 0.6 s.
            float[] y = Synth.RocketLaunch(0.9f, 1.7f, 86);
            float peak = 0f;
            for (int i = Synth.N(0.6f); i < Synth.N(1.5f); i++) peak = Mathf.Max(peak, Mathf.Abs(y[i]));
            Assert.True(peak > 0.1f, "burn peak from 0.6 s to 1.5 s: " + peak);
        }

        [Fact]
        public void WavWithANegativeChunkSizeLoadsToNothing()
        {
            // A dropped sound file: RIFF header, then a chunk whose size field reads -8, then zeros.
            byte[] b = new byte[48];
            Encoding.ASCII.GetBytes("RIFF").CopyTo(b, 0);
            BitConverter.GetBytes(40).CopyTo(b, 4);
            Encoding.ASCII.GetBytes("WAVELIST").CopyTo(b, 8);
            BitConverter.GetBytes(-8).CopyTo(b, 16);
            string f = Path.Combine(Path.GetTempPath(), "mw-" + Guid.NewGuid().ToString("N") + ".wav");
            File.WriteAllBytes(f, b);
            try
            {
                Task<AudioClip> load = Task.Run(() => Wav.Load(f, "mw_arma_broken_0"));
                Assert.True(load.Wait(5000), "Wav.Load did not return within 5 s");
                Assert.Null(load.Result);
            }
            finally { File.Delete(f); }
        }
    }
}
