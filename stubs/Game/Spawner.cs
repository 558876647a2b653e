// Stand-in for the game's unit spawning: a blueprint becomes a unit made of its base, with its
// weapons in the hands, its props on their bones, its extra children and its riders in their seats,
// resting on what lies under it.
using System.Collections.Generic;
using UnityEngine;

namespace Landfall.TABS
{
    internal static class Layers { public const int Ground = 8, Unit = 9; }

    internal static class Spawner
    {
        internal static GameObject[] Spawn(UnitBlueprint bp, Vector3 position, Quaternion rotation, Team team, float size)
        {
            if (bp.UnitBase == null) { Debug.LogError("Unit blueprint " + bp.name + " has no unit base"); return new GameObject[0]; }
            GameObject go = Object.Instantiate(bp.UnitBase, position, rotation);
            go.name = bp.name;
            float s = size * bp.sizeMultiplier * Random.Range(bp.minSizeRandom, bp.maxSizeRandom);
            go.transform.localScale = go.transform.localScale * s;
            Unit unit = go.GetComponent<Unit>() ?? go.AddComponent<Unit>();
            unit.Team = team;
            unit.unitBlueprint = bp;
            DataHandler data = go.GetComponentInChildren<DataHandler>(true);
            if (data == null) data = go.AddComponent<DataHandler>();
            unit.data = data;
            data.unit = unit;
            data.health = data.maxHealth = bp.health * bp.healthMultiplier;
            data.Dead = false;
            if (data.healthHandler == null) data.healthHandler = go.GetComponentInChildren<HealthHandler>(true);
            if (data.weaponHandler == null) data.weaponHandler = go.GetComponentInChildren<WeaponHandler>(true);
            if (data.mainRig == null) data.mainRig = go.GetComponentInChildren<Rigidbody>(true);
            var rigs = new List<Rigidbody>(go.GetComponentsInChildren<Rigidbody>(true));
            data.allRigs.AllRigs = rigs.ToArray();

            UnitRig rig = go.GetComponent<UnitRig>();
            if (data.weaponHandler != null)
            {
                data.weaponHandler.rightWeapon = Hold(bp.RightWeapon, go.GetComponentInChildren<HandRight>(true)?.transform ?? rig?.m_wristRight ?? go.transform);
                data.weaponHandler.leftWeapon = Hold(bp.LeftWeapon, go.GetComponentInChildren<HandLeft>(true)?.transform ?? rig?.m_wristLeft ?? go.transform);
                // the holding handler holds what the right hand was given
                HoldingHandler hh = go.GetComponentInChildren<HoldingHandler>(true);
                if (hh != null)
                {
                    hh.rightObject = data.weaponHandler.rightWeapon != null ? data.weaponHandler.rightWeapon.GetComponent<Holdable>() : null;
                }
            }
            foreach (GameObject prop in bp.m_props ?? new GameObject[0])
            {
                if (prop == null) continue;
                CharacterItem ci = prop.GetComponent<CharacterItem>();
                Transform bone = rig != null && ci != null ? rig.BoneFor(ci.GearT) : null;
                Object.Instantiate(prop, bone ?? go.transform, false);
            }
            foreach (GameObject child in bp.objectsToSpawnAsChildren ?? new GameObject[0])
                if (child != null) Object.Instantiate(child, go.transform, false);
            Settle(go);

            var result = new List<GameObject> { go };
            UnitBlueprint[] riders = bp.UnitRiders ?? new UnitBlueprint[0];
            for (int i = 0; i < riders.Length; i++)
            {
                if (riders[i] == null) continue;
                GameObject[] r = riders[i].Spawn(position, rotation, team, size);
                if (r.Length == 0) continue;
                Mount m = r[0].GetComponent<Mount>() ?? r[0].AddComponent<Mount>();
                m.EnterMount(bp, unit, i);
                result.AddRange(r);
            }
            return result.ToArray();
        }

        // the game's gravity drops a placed unit onto what lies under it: the unit comes to rest with
        // its lowest collider on the first surface below (there is no gravity step to do it later)
        static void Settle(GameObject go)
        {
            float low = float.PositiveInfinity;
            foreach (Collider c in go.GetComponentsInChildren<Collider>())
                if (c.enabled && !c.isTrigger) low = Mathf.Min(low, c.bounds.min.y);
            if (float.IsInfinity(low)) return;
            Vector3 p = go.transform.position;
            float top = float.NegativeInfinity;
            foreach (RaycastHit h in Physics.RaycastAll(new Vector3(p.x, low, p.z), Vector3.down, float.PositiveInfinity, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                if (!h.collider.transform.IsChildOf(go.transform)) top = Mathf.Max(top, h.point.y);
            if (!float.IsInfinity(top)) go.transform.position = p + Vector3.up * (top - low);
        }

        static Weapon Hold(GameObject prefab, Transform hand)
        {
            if (prefab == null) return null;
            GameObject w = Object.Instantiate(prefab, hand, false);
            return w.GetComponent<Weapon>();
        }
    }
}
