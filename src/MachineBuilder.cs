/*
 * Plain data classes that describe a machine: its mesh parts with optional pivots and per-part
 * transforms, one overall transform, hand placement, seats, collision boxes, mass, collider choice
 * and named empty points.
 */
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI;

namespace ModernWarfare
{
    public class SeatSpec
    {
        public Vector3 Pos, Fwd = Vector3.forward;
        /// <summary>
        /// By default a seat keeps its rider's AI and the vehicle survives the rider's death.
        /// </summary>
        public bool KillVehicleIfRiderDies, KeepAI = true;
        public SeatSpec(Vector3 pos, Vector3 fwd) { Pos = pos; Fwd = fwd; }
    }
    public class MeshPart
    {
        public string Asset, Name;
        public bool Pivot;
        /// <summary>
        /// Null when no explicit pivot position is given.
        /// </summary>
        public Vector3? PivotAt;
        /// <summary>world transform baked at source scale; overrides the global matrix when set</summary>
        public Matrix4x4? Xf;
        /// <summary>Offset from the machine body to this part's pivot.</summary>
        public Vector3 LocalPos;
        public MeshPart(string asset, string name, bool pivot) { Asset = asset; Name = name; Pivot = pivot; }
    }
    public class EmptySpec
    {
        public string Name, Part;
        public Vector3 Pos, Fwd = Vector3.forward;
        public EmptySpec(string name, string part, Vector3 pos, Vector3 fwd) { Name = name; Part = part; Pos = pos; Fwd = fwd; }
    }
    public class MachineSpec
    {
        public string Key;
        public List<MeshPart> Meshes = new List<MeshPart>();
        /// <summary>
        /// The overall transform, used for every mesh part whose own Xf is null.
        /// </summary>
        public Matrix4x4 Xf = Matrix4x4.identity;
        public Vector3 HandRight = new Vector3(0.30f, 1.00f, 0.50f), HandLeft = new Vector3(-0.30f, 1.00f, 0.50f);
        public Quaternion HandRot = Quaternion.identity;
        public List<SeatSpec> Seats = new List<SeatSpec>();
        /// <summary>
        /// Box colliders as bounds; Mass defaults to 300.
        /// </summary>
        public List<Bounds> Boxes = new List<Bounds>();
        public float Mass = 300f;
        public bool MeshCollider;
        public List<EmptySpec> Empties = new List<EmptySpec>();
    }
}
