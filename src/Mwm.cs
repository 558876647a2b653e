/*
 * Holds one loaded mesh: vertex positions, normals and UVs, index groups tagged with a texture and
 * a mode string, and named points looked up with a fallback the caller supplies.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ModernWarfare
{
    public class MwmGroup { public string Tex, Mode; public int[] Idx; }
    public class Mwm
    {
        public string Key;
        public Vector3[] P, N;
        public Vector2[] UV;
        public readonly List<MwmGroup> G = new List<MwmGroup>();
        public readonly Dictionary<string, Vector3> Pts = new Dictionary<string, Vector3>();

        public Vector3 Pt(string name, Vector3 fallback)
        {
            Vector3 v;
            return Pts.TryGetValue(name, out v) ? v : fallback;
        }
        public bool HasPt(string name) { return Pts.ContainsKey(name); }
    }
}
