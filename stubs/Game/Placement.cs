// Stand-in for the game's unit placement (brush, cursor masks and the placement check) and its
// water volumes (a trigger that drowns units staying in it).
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;

namespace Landfall.TABS.UnitPlacement
{
    public class PlacementCursor
    {
        public LayerMask PrimaryActionMask = 1 << Layers.Ground;
        public LayerMask InvalidUnitPlacementMask = 1 << 4;
        // units, and whatever else stands on the map's default layer
        public LayerMask UnitMask = (1 << 0) | (1 << Layers.Unit);
    }

    // the brush in hand: the held unit and the cursor. The frame loop calls its Update each frame;
    // nothing here reads the game's placement check there, so the body is empty.
    public class UnitPlacementBrush : MonoBehaviour
    {
        public PlacementCursor Cursor = new PlacementCursor();
        public UnitBlueprint UnitToSpawn;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update() { }
    }

    public class BrushBehaviourBase
    {
        UnitPlacementBrush m_unitPlacementBrush;
        GameObject m_collisionCheckGameObject;
        public BrushBehaviourBase(UnitPlacementBrush brush, GameObject collisionCheck) { m_unitPlacementBrush = brush; m_collisionCheckGameObject = collisionCheck; }

        // refused when anything on the unit layers overlaps the unit's footprint
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanPlace(UnitBlueprint unitToSpawn, ref Vector3 position, Quaternion rotation)
        {
            if (unitToSpawn == null || unitToSpawn.UnitBase == null) return false;
            Unit u = unitToSpawn.UnitBase.GetComponent<Unit>();
            Vector3 size = u != null ? u.PlacementSquare.Size : Vector3.one;
            foreach (Collider c in Physics.OverlapBox(position + Vector3.up * size.y * 0.5f, size * 0.5f, rotation, m_unitPlacementBrush.Cursor.UnitMask))
            {
                if (m_collisionCheckGameObject != null && c.transform.IsChildOf(m_collisionCheckGameObject.transform)) continue;
                return false;
            }
            return true;
        }
    }
}

// a body of water: a unit staying in it drowns, losing health each physics step
public class Water : MonoBehaviour
{
    public float drownDamagePerSecond = 20f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnTriggerStay(Collider other)
    {
        Unit u = other.GetComponentInParent<Unit>();
        if (u == null || u.data == null || u.data.Dead || u.data.healthHandler == null) return;
        u.data.healthHandler.TakeDamage(drownDamagePerSecond * Time.fixedDeltaTime, Vector3.down, null, default(DamageType));
    }
}
