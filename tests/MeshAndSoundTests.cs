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
    }
}
