/*
 * Builds the police and SWAT content. It registers imported head, torso and hip props, creates two
 * uniforms, defines guns, and makes shield and baton weapons by fitting imported models onto
 * vanilla templates. It then assembles unit blueprints from those parts and collects them in All,
 * with one extra unit kept in Blitz. Reskin hides the template's renderers and measures their
 * combined box in the clone's own space. It then rotates, scales and moves an imported mesh into
 * that box. Optional firearms are each gated on their asset, and a try block keeps a failure there
 * from undoing the core units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ModernWarfare
{
    public static class Police
    {
        /// <summary>
        /// Filled by Build in creation order; null results from unit creation are stripped once all
        /// listed units are made, and Blitz is never added here.
        /// </summary>
        public static readonly List<Landfall.TABS.UnitBlueprint> All = new List<Landfall.TABS.UnitBlueprint>();
        /// <summary>
        /// Stays null when the ballistic shield reskin fails, since the unit needs it in the left
        /// hand.
        /// </summary>
        public static Landfall.TABS.UnitBlueprint Blitz; // shield + full-auto pistol

        /// <summary>
        /// Looks up a prop registered under key k and gives null when none was imported, so callers
        /// can both choose between premium and fallback keys and drop missing entries.
        /// </summary>
        static GameObject P(string k)
        {
            GameObject g; return Gear.Props.TryGetValue(k, out g) ? g : null;
        }
        // One-sided shield reskin from an imported round-shield model. flat = shield, thin = baton.
        // flip turns the model's face around by 180 degrees.
        static GameObject Reskin(GameObject src, string key, string display, string asset, bool flat, float scaleMul)
        { return Reskin(src, key, display, asset, flat, scaleMul, false, null); }
        /// <summary>
        /// Returns null without cloning when the template is null or the asset is absent. When
        /// dropTex is given, every submesh whose material's main texture name contains it
        /// (case-insensitive) gets an empty triangle list and so draws nothing.
        /// </summary>
        static GameObject Reskin(GameObject src, string key, string display, string asset,
                                 bool flat, float scaleMul, bool flip, string dropTex /* skip submeshes with this diffuse */)
        {
            if (src == null || !AssetLib.Has(asset)) return null;
            GameObject w = Prefabs.Clone(src, "MW_W_" + key);
            Bounds vb = new Bounds(); bool any = false;
            // Includes inactive children, so the box covers every visual the template has, and
            // each one is hidden so only the new model shows; particle, trail and line renderers
            // are left alone so effects neither stretch the box nor vanish.
            foreach (Renderer r in w.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                Bounds b = r.bounds;
                for (int i = 0; i < 8; i++)   // world corners -> clone local
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i = 5 (binary 101)
                    // gives the corner center + (+ex, -ey, +ez).
                    var c = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1,
                                     (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var lp = w.transform.InverseTransformPoint(c);
                    // The first corner seeds a zero-size box at that point; growing a default
                    // Bounds instead would always include the origin.
                    if (!any) { vb = new Bounds(lp, Vector3.zero); any = true; }
                    else vb.Encapsulate(lp);
                }
                r.enabled = false;
            }
            Mwm m = AssetLib.Load(asset);
            // This first build uses the identity matrix only to read the model's native bounds;
            // the mesh is then passed to Prefabs.Kill, and the materials it returns are replaced
            // by the second build.
            Material[] mats; Mesh mi = AssetLib.Build(m, Matrix4x4.identity, out mats);
            var mb = mi.bounds;
            Prefabs.Kill(mi);
            // With no measurable template renderers, a box of the model's own size at the origin
            // is used, so the fit keeps the longest side at about its own length times scaleMul.
            if (!any) vb = new Bounds(Vector3.zero, mb.size);
            // Returns the unit axis of the smallest component when thin is true, else the largest;
            // strict comparison keeps the earlier axis on ties. For size (0.6, 1.2, 0.05) thin
            // gives forward and not-thin gives up.
            Func<Vector3, bool, Vector3> pickAxis = (s, thin) =>
            {
                int a = 0; for (int k = 1; k < 3; k++) if (thin ? s[k] < s[a] : s[k] > s[a]) a = k;
                return a == 0 ? Vector3.right : a == 1 ? Vector3.up : Vector3.forward;
            };
            // A flat shield aligns the model's thinnest axis (its face normal) to the template's
            // thinnest; a baton aligns longest axis to longest axis.
            Quaternion q = Quaternion.FromToRotation(pickAxis(mb.size, flat), pickAxis(vb.size, flat));
            if (flat) // roll so the face plane cuts both bounds equally
            {
                // Aligning the normal still leaves the model free to spin about it, so the longest
                // axis of each box is projected into the template's face plane and the model's is
                // turned onto the template's.
                var nrm = pickAxis(vb.size, true);
                var r0 = q * pickAxis(mb.size, false);
                var r1 = pickAxis(vb.size, false);
                r0 -= nrm * Vector3.Dot(r0, nrm); r1 -= nrm * Vector3.Dot(r1, nrm);
                // A projected axis with squared length under 1e-4 lies almost along the normal and
                // has no usable direction, so the roll is skipped.
                if (r0.sqrMagnitude > 1e-4f && r1.sqrMagnitude > 1e-4f)
                {
                    r0.Normalize(); r1.Normalize();
                    // The longest axis carries no sign, so the target is taken on the side
                    // pointing upward, which keeps the result from being upside down.
                    if (Vector3.Dot(r1, Vector3.up) < 0f) r1 = -r1;
                    q = Quaternion.FromToRotation(r0, r1) * q;
                    // The half turn is about the in-plane long axis r1, which keeps the face in
                    // the same plane while showing its other side.
                    if (flip) q = Quaternion.AngleAxis(180f, r1) * q;
                }
            }
            // Box of the model's rotated corners, used only to measure the rotated size for
            // scaling.
            var br0 = new Bounds(q * mb.center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                br0.Encapsulate(q * (mb.center + Vector3.Scale(mb.extents, new Vector3(
                    (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            float vanillaLong = Mathf.Max(vb.size.x, vb.size.y, vb.size.z);
            // Maps the rotated model's longest side onto the template's longest side; the 0.01
            // floor avoids dividing by a degenerate size. Example: template 1.0, rotated model
            // 2.5, scaleMul 0.9 gives 0.36.
            float scale = vanillaLong / Mathf.Max(0.01f, Mathf.Max(br0.size.x, br0.size.y, br0.size.z))
                          * scaleMul;
            // Applied right to left: move the model's center to the origin, rotate, scale, then
            // move it to the template box center, so the model sits where the old visuals were.
            Matrix4x4 xf = Matrix4x4.Translate(vb.center) * Matrix4x4.Scale(Vector3.one * scale)
                         * Matrix4x4.Rotate(q) * Matrix4x4.Translate(-mb.center);
            // Parented without keeping world position, so the node has an identity local transform
            // and the mesh's coordinates, already in clone space, land in place.
            GameObject node = new GameObject("MW_Model");
            node.transform.SetParent(w.transform, false);
            Mesh mesh = AssetLib.Build(m, xf, out mats);
            if (!String.IsNullOrEmpty(dropTex))
                for (int i = 0; i < mats.Length && i < mesh.subMeshCount; i++)
                    if (mats[i] != null && mats[i].mainTexture != null
                        && mats[i].mainTexture.name.IndexOf(dropTex, StringComparison.OrdinalIgnoreCase) >= 0)
                        mesh.SetTriangles(new int[0], i);
            node.AddComponent<MeshFilter>().sharedMesh = mesh;
            node.AddComponent<MeshRenderer>().sharedMaterials = mats;
            // Records on the clone whether it is a shield, along with the template box center the
            // model was fitted around.
            HeldFit f = w.AddComponent<HeldFit>(); f.shield = flat; f.vanillaCenter = vb.center;
            Weapons.Register(w, key, display, AssetLib.Icon(asset));
            return w;
        }

        public static void Build()
        {
            // Without the base pistol asset nothing at all is registered and All stays empty.
            if (!AssetLib.Has("P07")) { Plugin.Log.LogWarning("police: assets missing"); return; }
            var bullets = Content.Bullets;

            // ---------------- imported gear ----------------
            var vRight = Landfall.TABS.UnitRig.GearType.Right_HandSlot;
            var vTorso = Landfall.TABS.UnitRig.GearType.Torso;
            // Each call registers a prop under its first key, which P later finds; head items
            // share HeadFit(1.04f) and body items ChestFit(1.0f).
            Gear.ImportedProp("policecap", "Police Cap", vRight, "head", "h_policecap", Gear.HeadFit(1.04f));
            Gear.ImportedProp("swathelmet", "SWAT Helmet (Black)", vRight, "head", "h_swat", Gear.HeadFit(1.04f));
            Gear.ImportedProp("riothelmet", "Riot Helmet (Visor Down)", vRight, "head", "h_riot", Gear.HeadFit(1.04f));
            Gear.ImportedProp("altynvisor", "Altyn (Visor Down)", vRight, "head", "h_altynv", Gear.HeadFit(1.04f));
            Gear.ImportedProp("policebelt", "Police Duty Belt", Landfall.TABS.UnitRig.GearType.Right_ThighSlot, "hip", "v_policeholster_hip", Gear.ChestFit(1.0f));
            Gear.ImportedProp("policevest", "Tactical Vest (POLICE)", vTorso, "torso", "v_tacpolice", Gear.ChestFit(1.0f));
            Gear.ImportedProp("swatvest", "Plate Carrier (Black)", vTorso, "torso", "v_pcblk", Gear.ChestFit(1.0f));
            Gear.ImportedProp("swatbelt", "Plate Carrier Belt (Black)", Landfall.TABS.UnitRig.GearType.Right_ThighSlot, "hip", "v_pcblk_hip", Gear.ChestFit(1.0f));
            // Both uniform materials are near-black and differ only in tint; the shirt and trouser
            // regions below are shared, so police and SWAT clothing differ only by material.
            var navy = Mats.Std("mw_police_navy", new Color(0.06f, 0.07f, 0.12f), null, 0.15f, 0f);
            var blackOps = Mats.Std("mw_swat_black", new Color(0.07f, 0.07f, 0.075f), null, 0.15f, 0f);
            var shirt = new Uniforms.Region(1.22f, 1.712f, 0.86f, 0.016f, 0.36f);
            var pants = new Uniforms.Region(0.10f, 1.31f, 0.50f, 0.011f, 0.36f);
            Uniforms.Make("police_shirt", "Police Uniform Shirt", "CP_Western_torso011", navy, shirt);
            Uniforms.Make("police_pants", "Police Uniform Trousers", "CP_Western_pants002", navy, pants);
            Uniforms.Make("swat_shirt", "SWAT Shirt (Black)", "CP_Western_torso011", blackOps, shirt);
            Uniforms.Make("swat_pants", "SWAT Trousers (Black)", "CP_Western_pants002", blackOps, pants);

            // ---------------- police weapons ----------------
            var Pistol = Weapons.Gun(new GunSpec {
                Key = "P07", Display = "P07 Pistol", Pistol = true, Sound = "M17", Projectile = bullets["9mm"],
                Burst = 2, BurstDelay = 0.15f, Cooldown = 0.6f, Mag = 15, Reload = 1.6f,
                Spread = 1.4f, Range = 32f, ShootRecoil = 1.5f, TorsoRecoil = 0.6f, Mass = 2f, Cost = 100 });
            var SPAR16 = Weapons.Gun(new GunSpec {
                Key = "SPAR16", Display = "SPAR-16 (Holo, Light)", Sound = "HK416", Projectile = bullets["556"],
                Burst = 3, BurstDelay = 0.07f, Cooldown = 0.5f, Mag = 10, Reload = 2.2f,
                Spread = 0.9f, Range = 50f, ShootRecoil = 2f, TorsoRecoil = 1.2f, Cost = 300 });
            var Protector = Weapons.Gun(new GunSpec {
                Key = "MP5P", Display = "Protector 9mm SMG (Holo, Light)", Sound = "SMG", Projectile = bullets["9mm"],
                Burst = 5, BurstDelay = 0.065f, Cooldown = 0.5f, Mag = 15, Reload = 2f,
                Spread = 1.3f, Range = 38f, ShootRecoil = 1f, TorsoRecoil = 0.8f, Cost = 250 });
            // Used only by the Blitz unit at the end of Build.
            var Glock18 = Weapons.Gun(new GunSpec {
                Key = "Glock18", Display = "Glock 18 (Full Auto)", Pistol = true, Sound = "PL15", Projectile = bullets["9mm"],
                Burst = 6, BurstDelay = 0.05f, Cooldown = 0.7f, Mag = 18, Reload = 1.6f,
                Spread = 2f, Range = 28f, ShootRecoil = 1.2f, TorsoRecoil = 0.6f, Mass = 2f, Cost = 150 });

            // ---------------- vanilla shields & clubs to reskin ----------------
            var shieldPool = Registry.FindWeapons(g => g.name.IndexOf("shield", StringComparison.OrdinalIgnoreCase) >= 0);
            // Candidate clubs must carry a MeleeWeapon and have a name containing club, bat or
            // mace in any case.
            var clubPool = Registry.FindWeapons(g => g.GetComponent<MeleeWeapon>() != null
                && (g.name.IndexOf("club", StringComparison.OrdinalIgnoreCase) >= 0
                    || g.name.IndexOf("bat", StringComparison.OrdinalIgnoreCase) >= 0
                    || g.name.IndexOf("mace", StringComparison.OrdinalIgnoreCase) >= 0));
            Plugin.Log.LogInfo("police: vanilla shields [" + string.Join(", ", shieldPool.Select(x => x.name).ToArray())
                + "] clubs [" + string.Join(", ", clubPool.Select(x => x.name).ToArray()) + "]");
            // Tries each prefix in order and returns the first match; with no match it falls back
            // to the first entry, and with an empty list it gives null, which makes Reskin return
            // null.
            Func<List<GameObject>, string[], GameObject> pick = (list, names) =>
            {
                foreach (var n in names) { var g = list.FirstOrDefault(x => x.name.StartsWith(n, StringComparison.OrdinalIgnoreCase)); if (g != null) return g; }
                return list.FirstOrDefault();
            };
            var shieldHost = pick(shieldPool, new[] { "Shield_Tower", "KnightShieldNew", "KnightShield", "CenturionShield" });
            // Matching is case-insensitive, so the "Club" and "club" prefixes hit the same names.
            var clubHost = pick(clubPool, new[] { "Club", "club", "Bat", "Mace" });
            Plugin.Log.LogInfo("police: shield template " + (shieldHost != null ? shieldHost.name : "none")
                + ", club template " + (clubHost != null ? clubHost.name : "none"));
            // With the newer riot shield asset the model is flipped and submeshes textured with
            // the belt texture are dropped; otherwise the older asset is fitted unflipped.
            var Riot = AssetLib.Has("w_riotshield2")
                ? Reskin(shieldHost, "RiotShield", "Riot Shield (Max Police)", "w_riotshield2", true, 1.0f, true, "new_police_belt")
                : Reskin(shieldHost, "RiotShield", "Riot Shield", "w_riotshield", true, 1.0f);
            var ShieldVis = Reskin(shieldHost, "BallisticShield", "Ballistic Shield", "w_ballshield_s", true, 1.0f);
            // Not flat, so the longest axis is aligned with the club's length, and the result is
            // shrunk to 0.9 of the template's longest side.
            var Baton = Reskin(clubHost, "Baton", "Police Baton (Max Police)",
                                AssetLib.Has("w_baton2") ? "w_baton2" : "BatonM", false, 0.9f);

            // ---------------- premium gear ----------------
            Gear.ImportedProp("copcap", "Police Patrol Cap", vRight, "head", "h_copcap", Gear.HeadFit(1.04f));
            Gear.ImportedProp("riothelmet2", "Riot Helmet (Max Police)", vRight, "head", "h_riot2", Gear.HeadFit(1.04f));
            Gear.ImportedProp("swathelmet2", "SWAT Helmet (Max SWAT)", vRight, "head", "h_ronfast", Gear.HeadFit(1.04f));
            Gear.ImportedProp("copvest", "Police Vest (Max Police)", vTorso, "torso", "v_copvest", Gear.ChestFit(1.0f));
            Gear.ImportedProp("copbelt", "Police Duty Belt (Max Police)", Landfall.TABS.UnitRig.GearType.Right_ThighSlot, "hip", "v_copbelt_hip", Gear.ChestFit(1.0f));
            Gear.ImportedProp("ronavs", "AVS Plate Carrier (Black)", vTorso, "torso", "v_ronavs", Gear.ChestFit(1.0f));
            Gear.ImportedProp("ronbelt", "Battle Belt (Black)", Landfall.TABS.UnitRig.GearType.Right_ThighSlot, "hip", "v_ronbelt_hip", Gear.ChestFit(1.0f));
            // Armor presets: limbs is set only on bunk and riot, and shieldBlock is set below only
            // on the two presets given to shield-carrying units.
            var rig = new ArmorSpec { helmet = 0f, helmetCover = 0f, plates = 2.2f, plateCover = 0.55f, soft = 1.4f, blast = 1f };
            var swat = new ArmorSpec { helmet = 1.8f, helmetCover = 0.75f, plates = 3.6f, plateCover = 0.68f, soft = 1.6f, blast = 0.85f };
            var bunk = new ArmorSpec { helmet = 2.2f, helmetCover = 0.85f, plates = 4.5f, plateCover = 0.9f, soft = 3.0f, limbs = 2.5f, blast = 0.7f };
            var riot = new ArmorSpec { helmet = 1.4f, helmetCover = 0.9f, plates = 1.8f, plateCover = 0.85f, soft = 1.6f, limbs = 1.5f, blast = 0.8f };
            riot.shieldBlock = 0.75f; bunk.shieldBlock = 0.65f;

            // Builds one unit blueprint; a null left hand makes the unit two-handed.
            Func<string, string, string, GameObject, GameObject, string[], ArmorSpec, float, int, Landfall.TABS.UnitBlueprint> U =
                (k, d, desc, right, left, props, arm, hp, cost) =>
                {
                    // Props that were never imported are silently left out instead of failing the
                    // unit.
                    var ps = new List<GameObject>(); foreach (var pn in props) { GameObject pg = P(pn); if (pg != null) ps.Add(pg); }
                    // The icon id is "BatonM" for the baton whichever baton asset was used, the
                    // weapon name minus the clone prefix for other weapons, and "P07" when there
                    // is no right-hand weapon.
                    string gid = right == Baton ? "BatonM" : right != null ? right.name.Replace("MW_W_", "") : "P07";
                    // Any failure while loading the icon is swallowed and the unit simply gets no
                    // icon.
                    Sprite icon = null; try { icon = AssetLib.Icon(gid); } catch { }
                    return Units.Make(new UnitSpec {
                        Key = k, Display = d, Desc = desc, Right = right, Left = left,
                        TwoHanded = left == null, Props = ps, Armor = arm, Health = hp, Cost = cost, Icon = icon
                    });
                };
            // ---------------- factions ----------------
            string[] PO = { "police_shirt", "police_pants", "boots_us",
                (P("copcap") != null ? "copcap" : "policecap"),
                (P("copvest") != null ? "copvest" : "policevest"),
                (P("copbelt") != null ? "copbelt" : "policebelt"), "gloves" };
            // Each slot takes the premium prop when it was imported and the older one otherwise;
            // index 4 is the vest and 5 the belt in both arrays, and later units reuse PO[4] and
            // PO[5] by position.
            string[] SW = { "swat_shirt", "swat_pants", "boots_us",
                (P("swathelmet2") != null ? "swathelmet2" : "swathelmet"),
                (P("ronavs") != null ? "ronavs" : "swatvest"),
                (P("ronbelt") != null ? "ronbelt" : "swatbelt"), "gloves" };
            All.Add(U("PoliceOfficer", "Police Officer", "Patrol officer: P07 pistol, duty belt, POLICE vest.", Pistol, null, PO, rig, 100f, 120));
            All.Add(U("PoliceRifle", "Police Patrol Rifle", "Patrol officer with a SPAR-16 (holo sight, weapon light).", SPAR16, null, PO, rig, 100f, 220));
            All.Add(U("SWATOperator", "SWAT Operator", "Tactical team: Protector SMG with holo and light, black plate carrier, ballistic helmet.", Protector, null, SW, swat, 115f, 350));
            All.Add(U("SWATRifle", "SWAT Rifleman", "Tactical team rifleman: SPAR-16 with holo and light.", SPAR16, null, SW, swat, 115f, 400));
            // The shield units are only built when their reskins succeeded; riot police need both
            // the shield and the baton.
            if (ShieldVis != null)
                All.Add(U("SWATShield", "SWAT Shield", "Point man behind a ballistic shield with his P07: rounds hitting the shield stop dead.", Pistol, ShieldVis, SW, bunk, 120f, 450));
            if (Riot != null && Baton != null)
                All.Add(U("RiotPolice", "Riot Police", "Riot gear: visor helmet, riot shield and baton.", Baton, Riot,
                    new[] { "police_shirt", "police_pants", "boots_us", (P("riothelmet2") != null ? "riothelmet2" : "riothelmet"), PO[4], PO[5], "gloves" }, riot, 120f, 160));

            // ---------------- premium firearms ----------------
            try
            {
                // Each firearm below depends on its own asset; an exception anywhere in this block
                // is logged and skips the rest of the block, while units already added stay in
                // All.
                if (AssetLib.Has("M1014"))
                {
                    var M1014 = Weapons.Gun(new GunSpec {
                        Key = "M1014", Display = "M1014 Entry Shotgun", Sound = "Shotgun", Projectile = bullets["12ga"],
                        Burst = 8, BurstDelay = 0f, Cooldown = 0.85f, Mag = 7, Reload = 3.0f,
                        Spread = 4.5f, Range = 22f, ShootRecoil = 4f, TorsoRecoil = 2.5f, Mass = 3.8f, LeftHandZ = 0.30f, Cost = 200 });
                    All.Add(U("PoliceSergeant", "Police Sergeant (Shotgun)", "Patrol sergeant with the M1014 semi-auto shotgun: devastating up close.", M1014, null, PO, rig, 110f, 180));
                    All.Add(U("SWATBreacher", "SWAT Breacher", "Entry man: M1014 with a short barrel and grip - first through the door.", M1014, null, SW, swat, 120f, 380));
                }
                if (AssetLib.Has("R700"))
                {
                    var R700 = Weapons.Gun(new GunSpec {
                        Key = "R700", Display = "Remington 700 (Scoped)", Sound = "M110", Projectile = bullets["762N"],
                        Burst = 1, Cooldown = 1.8f, Mag = 5, Reload = 3.5f,
                        Spread = 0.12f, Range = 95f, ShootRecoil = 7f, TorsoRecoil = 3f, Mass = 4.5f, LeftHandZ = 0.32f, Cost = 300 });
                    All.Add(U("PoliceMarksman", "Police Marksman", "Patrol marksman with a scoped Remington 700: picks threats off from a distance.", R700, null, PO, rig, 100f, 320));
                }
                if (AssetLib.Has("M24P"))
                {
                    var M24 = Weapons.Gun(new GunSpec {
                        Key = "M24P", Display = "M24 SWS (Black)", Sound = "M110", Projectile = bullets["762N"],
                        Burst = 1, Cooldown = 1.6f, Mag = 5, Reload = 3.5f,
                        Spread = 0.08f, Range = 115f, ShootRecoil = 7f, TorsoRecoil = 3f, Mass = 6.0f, LeftHandZ = 0.34f, Cost = 450 });
                    // Adds a Bipod to the sniper rifle with its leg position and length and its
                    // spread and recoil multipliers.
                    var bp = M24.AddComponent<Bipod>(); bp.legZ = 0.5f; bp.legLen = 0.28f; bp.spreadMul = 0.5f; bp.recoilMul = 0.4f;
                    All.Add(U("SWATSniper", "SWAT Sniper", "Overwatch: M24 in black with a Leupold Mk 4 - settles on the bipod and covers the team.", M24, null, SW, swat, 110f, 600));
                }
                // ---------------- tear-gas gun ----------------
                if (AssetLib.Has("M79") && Content.Ord.ContainsKey("ChemCanister"))
                {
                    // Builds the gas round's ordinance prefab from a small two-colour rocket model
                    // and sets its damage, gas, gravity and lifetime fields in the callback.
                    var gasOrd = Content.OrdPrefab("TearGas",
                        Content.RocketModel(0.12f, 0.02f, new Color(0.30f, 0.30f, 0.30f), new Color(0.9f, 0.9f, 0.9f), false),
                        o =>
                        {
                            o.directDamage = 15f; o.vehicleDamage = 0f; o.gas = true; o.tear = true;
                            o.gravity = 9.8f; o.life = 6f;
                        });
                    var GLspec = new GunSpec { Key = "M79", Display = "M79 (CS Gas)", Sound = "GL", Projectile = bullets["9mm"],
                        Burst = 1, Cooldown = 5f, Mag = 1, Reload = 0f, Spread = 1.5f, Range = 45f, ShootRecoil = 3f, TorsoRecoil = 1.5f, Mass = 3f, LeftHandZ = 0.25f, Cost = 200 };
                    // The launcher shows the gas prefab as its projectile and lobs it at speed 26
                    // under gravity 9.8, with no backblast and a minimum range of 8.
                    var GL = Weapons.LauncherWeapon(GLspec, new LauncherCfg {
                        Visual = gasOrd, Speed = 26f, Gravity = 9.8f, Lob = true, Sound = "GL", Backblast = 0f, MinRange = 8f });
                    All.Add(U("TearGasOfficer", "Riot Gas Grenadier",
                        "Lobs CS gas from an M79: the cloud leaves rioters (and soldiers) coughing, half-blind and stumbling. Non-lethal unless they stay in it.",
                        GL, null, new[] { "police_shirt", "police_pants", "boots_us", (P("riothelmet2") != null ? "riothelmet2" : "riothelmet"), PO[4], PO[5], "gloves" }, riot, 115f, 260));
                }
                // ---------------- imported handguns: revolver ----------------
                if (AssetLib.Has("SW327"))
                {
                    var Rev357 = Weapons.Gun(new GunSpec {
                        Key = "SW327", Display = "S&W M&P R8 Revolver", Sound = "PL15", Pistol = true, Projectile = bullets["9mm"],
                        Burst = 1, Cooldown = 0.55f, Mag = 8, Reload = 2.8f,
                        Spread = 1.0f, Range = 30f, ShootRecoil = 2.5f, TorsoRecoil = 1.0f, Mass = 2f, Cost = 100 });
                    // Wears the black shirt with police trousers and the duty belt, with no cap or
                    // vest.
                    All.Add(U("Detective", "Detective", "Plain-clothes detective with a .357 revolver and a badge on his belt.",
                        Rev357, null, new[] { "swat_shirt", "police_pants", "boots_us", PO[5] }, rig, 100f, 140));
                }
            }
            catch (Exception ex) { Plugin.Log.LogError("extra police failed: " + ex); }

            // Strips any null blueprints before the count is logged; Blitz is built after this and
            // never enters the list.
            All.RemoveAll(x => x == null);
            // ---------------- Spetsnaz full-auto + shield ----------------
            if (ShieldVis != null)
                Blitz = U("BlitzShield", "Blitz Shield (Spetsnaz)", "Assault point man: Altyn with the visor down, 6B45, ballistic shield and a full-auto Glock 18.",
                    Glock18, ShieldVis, new[] { "emr_shirt", "emr_pants", "boots_ru", "altynvisor", "6b45", "gloves" }, bunk, 130f, 600);
            // Logs the final unit count and whether Blitz was made.
            Plugin.Log.LogInfo("police: " + All.Count + " units, blitz " + (Blitz != null));
        }

    }
}
