/*
 * Builds a plain-text report of the loaded game content and writes it to one file in a single
 * pass. DumpAll collects scenes, factions, unit blueprints, five prefab dictionaries read by
 * reflection from ld, the sound bank, maps and voice bundles into one StringBuilder, then writes
 * it and logs its length. Prefab sections go through Hier, which walks each transform tree down to
 * a limit set per section. Component and field values go through Fields and Fmt, which call each
 * other and raise a depth counter that caps how far objects are expanded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.UI.ConstructorSystems;
using UnityEngine;

namespace ModernWarfare
{
    // Writes a text dump of the running content database, transform hierarchies included.
    public static class Dumper
    {
        /// <summary>
        /// DeclaredOnly makes each GetFields or GetField call see only the members declared on that
        /// exact type, so Fields and Get climb BaseType themselves to reach inherited fields.
        /// </summary>
        const BindingFlags DF = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator in every number, whatever the
        /// machine's locale.
        /// </summary>
        static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Hier dumps fields only for component types from this assembly, the one that defines
        /// Unit; engine components such as Transform are skipped.
        /// </summary>
        static Assembly gameAsm = typeof(Unit).Assembly;

        /// <summary>
        /// Looks up a private or public instance field by name on the owner's runtime type and
        /// casts its value; a misspelt name leaves f null and the GetValue call throws, and a wrong
        /// T throws on the cast.
        /// </summary>
        public static Dictionary<DatabaseID, T> Dict<T>(object owner, string field)
        {
            FieldInfo f = owner.GetType().GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return (Dictionary<DatabaseID, T>)f.GetValue(owner);
        }

        /// <summary>
        /// Any exception outside the per-blueprint try stops the method before File.WriteAllText,
        /// so no file is written at all.
        /// </summary>
        public static void DumpAll(string path)
        {
            StringBuilder sb = new StringBuilder();
            var db = DM.ContentDatabase.Instance();
            var ld = db.LandfallContentDatabase;
            sb.AppendLine("##### SCENES");
            for (int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCountInBuildSettings; i++)
                sb.AppendLine(i + ": " + UnityEngine.SceneManagement.SceneUtility.GetScenePathByBuildIndex(i));
            sb.AppendLine("active scene: " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);

            sb.AppendLine("##### FACTIONS");
            foreach (Faction f in db.GetFactionsOrderedByIndex())
            {
                // Null entries in the ordered faction list are skipped and not printed.
                if (f == null) continue;
                sb.AppendLine("FACTION '" + f.Entity.Name + "' id=" + f.Entity.GUID + " index=" + f.index + " display=" + f.m_displayFaction +
                    " secret=" + f.IsSecret + " cat=" + f.m_FactionCatagory + " color=" + f.m_FactionColor + " modID=" + f.modID +
                    " icon=" + Nm(f.Entity.SpriteIcon) + " unlock=" + f.Entity.UnlockKey);
                // Unity's bool conversion is false both for null and for destroyed objects, so
                // such slots print "null" with an empty id.
                foreach (UnitBlueprint u in f.Units) sb.AppendLine("   unit '" + (u ? u.Name : "null") + "' " + (u ? u.Entity.GUID.ToString() : ""));
            }
            sb.AppendLine("default hotbar: " + string.Join(", ", db.GetDefaultHotbarFactions().Where(x => x != null).Select(x => x.Entity.Name).ToArray()));

            var bases = Dict<GameObject>(ld, "m_unitBases");
            var weapons = Dict<GameObject>(ld, "m_weapons");
            var moves = Dict<GameObject>(ld, "m_combatMoves");
            var props = Dict<GameObject>(ld, "m_characterProps");
            var projs = Dict<GameObject>(ld, "m_projectiles");

            // reverse lookup: which id each prefab is registered under
            Dictionary<GameObject, DatabaseID> ids = new Dictionary<GameObject, DatabaseID>();
            // Reverse lookup in which the first registration wins: the ContainsKey check stops
            // overwrites, so a prefab listed under both weapons and projectiles carries its
            // weapons id.
            foreach (var dd in new[] { bases, weapons, moves, props, projs })
                foreach (var kv in dd) if (kv.Value != null && !ids.ContainsKey(kv.Value)) ids[kv.Value] = kv.Key;
            // Prints a prefab as its quoted name followed by '#' and its database id when
            // registered, for example 'Rifle'#id; the == here is Unity's, so destroyed objects
            // also print "null".
            Func<GameObject, string> N = g => g == null ? "null" : "'" + g.name + "'" + (ids.ContainsKey(g) ? "#" + ids[g] : "");

            sb.AppendLine("##### BLUEPRINTS");
            // Null blueprints are dropped and the rest are sorted by Name, so the section order
            // does not depend on dictionary order.
            foreach (UnitBlueprint b in ld.GetUnitBlueprints().Where(x => x != null).OrderBy(x => x.Name))
            {
                // When one blueprint throws, the text already appended stays on its line, " !! "
                // and the message end that line, and the loop moves on to the next blueprint.
                try
                {
                    sb.Append("BP '" + b.Name + "' id=" + b.Entity.GUID + " so=" + b.name);
                    sb.Append(" base=" + N(b.UnitBase) + " R=" + N(b.RightWeapon) + " L=" + N(b.LeftWeapon) + " twoHand=" + b.holdinigWithTwoHands);
                    sb.Append(" hp=" + F(b.health) + " mass=" + F(b.massMultiplier) + " size=" + F(b.sizeMultiplier) + " rnd=" + F(b.minSizeRandom) + ".." + F(b.maxSizeRandom) +
                        " speed=" + F(b.movementSpeedMuiltiplier) + " anim=" + F(b.animationMultiplier) + " step=" + F(b.stepMultiplier) + " bal=" + F(b.balanceMultiplier) + "/" + F(b.balanceForceMultiplier) + " drag=" + F(b.dragMultiplier));
                    sb.Append(" cost=" + b.GetUnitCost(true) + " secret=" + b.IsSecret + " dmgM=" + F(b.damageMultiplier) + " atkSpdM=" + F(b.attackSpeedMultiplier) + " rangeM=" + F(b.rangeMultiplier) + " hpM=" + F(b.healthMultiplier));
                    // Get reads these fields by name through the class hierarchy and prints "?"
                    // when no class declares them.
                    sb.Append(" vocal=" + Get(b, "vocalRef") + " death=" + Get(b, "deathRef") + " foot=" + Get(b, "footRef") + " voice=" + Nm(b.voiceBundle) + " pitch=" + F(b.VoicePitch));
                    sb.Append(" turn=" + F(b.turnSpeed) + " nav=" + b.NavmeshType + " tgt=" + (b.TargetingComponent == null ? "null" : b.TargetingComponent.GetType().Name) + " tgtPrio=" + F(b.targetingPriorityMultiplier));
                    // Each movement component prints as its type name with its fields at depth 2,
                    // so reference-typed field values inside it fall through to ToString instead
                    // of being expanded.
                    sb.Append(" moves=" + (b.MovementComponents == null ? "null" : string.Join("|", b.MovementComponents.Select(m => m == null ? "null" : m.GetType().Name + "{" + Fields(m, 2) + "}").ToArray())));
                    // Null arrays are replaced by empty ones, so the section prints as [] rather
                    // than throwing in Select.
                    sb.Append(" props=[" + string.Join(", ", (b.m_props ?? new GameObject[0]).Select(p => N(p)).ToArray()) + "]");
                    sb.Append(" children=[" + string.Join(", ", (b.objectsToSpawnAsChildren ?? new GameObject[0]).Select(p => N(p)).ToArray()) + "]");
                    sb.Append(" riders=[" + string.Join(", ", (b.UnitRiders ?? new UnitBlueprint[0]).Select(p => p ? p.Name : "null").ToArray()) + "] mount=" + (b.Mount ? b.Mount.Name : "null"));
                    sb.Append(" sep=" + F(b.weaponSeparation) + " arm=" + F(b.ArmLimitMultiplier) + " neck=" + F(b.neckLimitMultiplier) + " fist=" + N(b.fistRef) + " scaleW=" + b.scaleWeapons + " noMiss=" + b.removeCloseRangeMiss);
                    // The curve prints as its keys in time:value form, for example [0:1 10:0.5].
                    sb.AppendLine(" atkCurve=" + Fmt(b.attackDistanceCurve, 0) + " desc=" + Get(b, "unitDescription"));
                }
                catch (Exception e) { sb.AppendLine(" !! " + e.Message); }
            }

            sb.AppendLine("##### UNIT BASES");
            // Depth limits differ by section: bases 7, weapons 4, projectiles 3 and combat moves
            // 2, all with field dumps of game components.
            foreach (var kv in bases) { sb.AppendLine("BASE " + N(kv.Value)); if (kv.Value) Hier(sb, kv.Value.transform, "  ", 0, 7, true); }
            sb.AppendLine("##### WEAPONS");
            foreach (var kv in weapons) { sb.AppendLine("WEAPON " + N(kv.Value)); if (kv.Value) Hier(sb, kv.Value.transform, "  ", 0, 4, true); }
            sb.AppendLine("##### PROJECTILES");
            foreach (var kv in projs) { sb.AppendLine("PROJ " + N(kv.Value)); if (kv.Value) Hier(sb, kv.Value.transform, "  ", 0, 3, true); }
            sb.AppendLine("##### COMBAT MOVES");
            foreach (var kv in moves) { sb.AppendLine("MOVE " + N(kv.Value)); if (kv.Value) Hier(sb, kv.Value.transform, "  ", 0, 2, true); }
            sb.AppendLine("##### PROPS");
            foreach (var kv in props)
            {
                GameObject pr = kv.Value;
                // Null or destroyed props are skipped, without even the PROP header line.
                if (!pr) continue;
                var ci = pr.GetComponent<CharacterItem>();
                // Props without a CharacterItem print "?" for type, gear and show and an empty
                // name.
                sb.AppendLine("PROP " + N(pr) + " type=" + (ci ? ci.GetType().Name : "?") + " gear=" + (ci ? ci.GearT.ToString() : "?") + " show=" + (ci ? ci.ShowInEditor.ToString() : "?") + " name=" + (ci ? ci.Entity.Name : ""));
                // Props use a wider indent and fields=false, so only the mesh, renderer, rigidbody
                // and collider details of two levels of children are printed.
                Hier(sb, pr.transform, "    ", 0, 2, false);
            }

            sb.AppendLine("##### SOUNDBANK");
            // SoundPlayer is the game's audio service
            var sp = ServiceLocator.GetService<SoundPlayer>();
            // When the audio service or its bank is absent, the SOUNDBANK header is followed by
            // nothing.
            if (sp != null && sp.soundBank != null)
            {
                foreach (SoundBankCategory bc in sp.soundBank.Categories)
                {
                    sb.AppendLine("CAT '" + bc.categoryName + "' mixer=" + Nm(bc.categoryMixerGroup) + " vol=" + F(bc.volumeMultiplier) + " pitch=" + F(bc.pitchMultiplier) + " min=" + F(bc.minDistanceMultiplier) + " max=" + F(bc.maxDistanceMultiplier));
                    foreach (SoundEffectInstance s in bc.soundEffects)
                    {
                        int n = 0;
                        string first = "";
                        // Totals clips over every variation group; first keeps the name of the
                        // earliest non-null leading clip, so a group whose first clip is null
                        // passes the choice on to the next group.
                        if (s.clipTypes != null) foreach (SoundEffectVariations v in s.clipTypes) if (v != null && v.clips != null) { n += v.clips.Length; if (first == "" && v.clips.Length > 0 && v.clips[0]) first = v.clips[0].name; }
                        sb.AppendLine("   '" + s.soundRef + "' clips=" + n + " first=" + first + " vol=" + s.volume + " pitch=" + s.pitch + " max=" + s.maxInstances + "/" + s.maxInstanceBehaviour + " cd=" + F(s.cooldown) + " blend=" + F(s.spatialBlend) + " dist=" + F(s.minDistance) + ".." + F(s.maxDistance) + " prio=" + s.priority + " mixer=" + Nm(s.overrideMixerGroup));
                    }
                }
            }

            // MAPS: map type, scene reference and song category of each map
            sb.AppendLine("##### MAPS");
            // Null or destroyed map assets are skipped.
            foreach (MapAsset ma in db.GetAllMapAssetsOrdered())
            {
                if (!ma) continue;
                sb.AppendLine("MAP '" + ma.Entity.Name + "' id=" + ma.Entity.GUID + " type=" + ma.m_MapType + " mapName=" + ma.MapName + " idx=" + ma.m_mapIndex + " secret=" + ma.m_isSecret +
                              " scene=" + Fmt(ma.SceneReference, 0) + " song=" + ma.SongCategoryName);
            }

            sb.AppendLine("##### VOICES");
            // Voice bundles are dumped at depth 1, so objects held in their fields are expanded
            // one level before falling back to ToString.
            foreach (VoiceBundle vb in db.GetAllVoiceBundles()) if (vb) sb.AppendLine("VOICE '" + vb.name + "' " + Fields(vb, 1));

            // WriteAllText replaces any file already at path.
            File.WriteAllText(path, sb.ToString());
            Plugin.Log.LogInfo("wrote dump " + path + " (" + sb.Length + " chars)");
        }

        // hierarchy with every component explained far enough to decode: renderer materials, mesh sizes and bounds, collider geometry + layer, rigidbody mass/drag
        static void Hier(StringBuilder sb, Transform t, string ind, int depth, int maxDepth, bool fields)
        {
            // Header line for the node: name, "(off)" when the object itself is inactive, local
            // position, Euler rotation and scale, then the type names of its components.
            sb.Append(ind + t.name + (t.gameObject.activeSelf ? "" : "(off)") + " lp=" + V3(t.localPosition) + " lr=" + V3(t.localEulerAngles) + " ls=" + V3(t.localScale) + " :");
            Component[] cs = t.GetComponents<Component>();
            // A null entry in the component list prints as <missing> here and is skipped in the
            // detail pass below.
            foreach (Component c in cs) sb.Append(" " + (c == null ? "<missing>" : c.GetType().Name));
            sb.AppendLine();
            foreach (Component c in cs)
            {
                if (c == null) continue;
                Type ct = c.GetType();
                // The else-if order matters: SkinnedMeshRenderer is also a Renderer, so it is
                // tested first, and a component gets at most one detail line; the three collider
                // types print the layer of the owning GameObject.
                if (c is MeshFilter) { Mesh m = ((MeshFilter)c).sharedMesh; sb.AppendLine(ind + "   mesh=" + (m ? m.name + " v=" + m.vertexCount + " b=" + m.bounds.size.ToString("F2") : "null")); }
                else if (c is SkinnedMeshRenderer) { Mesh m = ((SkinnedMeshRenderer)c).sharedMesh; sb.AppendLine(ind + "   smesh=" + (m ? m.name + " v=" + m.vertexCount : "null") + " mats=" + Mats((Renderer)c)); }
                else if (c is Renderer) sb.AppendLine(ind + "   mats=" + Mats((Renderer)c));
                else if (c is Rigidbody) { Rigidbody r = (Rigidbody)c; sb.AppendLine(ind + "   rb mass=" + F(r.mass) + " drag=" + F(r.drag) + "/" + F(r.angularDrag) + " kin=" + r.isKinematic + " grav=" + r.useGravity); }
                else if (c is BoxCollider) { BoxCollider q = (BoxCollider)c; sb.AppendLine(ind + "   box c=" + V3(q.center) + " s=" + V3(q.size) + " trig=" + q.isTrigger + " layer=" + LayerMask.LayerToName(t.gameObject.layer)); }
                else if (c is CapsuleCollider) { CapsuleCollider q = (CapsuleCollider)c; sb.AppendLine(ind + "   capsule r=" + F(q.radius) + " h=" + F(q.height) + " dir=" + q.direction + " layer=" + LayerMask.LayerToName(t.gameObject.layer)); }
                else if (c is SphereCollider) { SphereCollider q = (SphereCollider)c; sb.AppendLine(ind + "   sphere r=" + F(q.radius) + " layer=" + LayerMask.LayerToName(t.gameObject.layer)); }
                else if (fields && ct.Assembly == gameAsm) sb.AppendLine(ind + "   {" + ct.Name + "} " + Fields(c, 0));
            }
            // The root is depth 0, so maxDepth 2 prints the root and two levels below it; a node
            // at the limit with children prints only their count, for example "...3 children".
            if (depth >= maxDepth) { if (t.childCount > 0) sb.AppendLine(ind + "  ..." + t.childCount + " children"); return; }
            // Each level adds two spaces to the indent.
            for (int i = 0; i < t.childCount; i++) Hier(sb, t.GetChild(i), ind + "  ", depth + 1, maxDepth, fields);
        }

        /// <summary>
        /// Each shared material slot prints as name|shader, with "?" for a missing shader and
        /// "null" for an empty slot.
        /// </summary>
        static string Mats(Renderer r) { return string.Join(",", r.sharedMaterials.Select(m => m == null ? "null" : m.name + "|" + (m.shader ? m.shader.name : "?")).ToArray()); }

        // declared instance fields of each class up the hierarchy, down to the Unity base classes
        public static string Fields(object o, int depth)
        {
            StringBuilder sb = new StringBuilder();
            // The walk stops at the Unity base classes, object and ValueType, so only fields
            // declared by game or mod classes are listed.
            for (Type t = o.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(ScriptableObject) && t != typeof(UnityEngine.Object) && t != typeof(object) && t != typeof(System.ValueType); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(DF))
                {
                    // Delegate fields such as events and callbacks are left out.
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    // A field whose read throws is skipped without any mark in the output.
                    object v; try { v = f.GetValue(o); } catch { continue; }
                    // A value that throws while being formatted prints as "!" plus the exception
                    // type name, and the remaining fields still print.
                    string s; try { s = Fmt(v, depth + 1); } catch (Exception e) { s = "!" + e.GetType().Name; }
                    // Auto-property backing fields named <Speed>k__BackingField print as Speed.
                    string n = f.Name; if (n.StartsWith("<")) n = n.Substring(1, n.IndexOf('>') - 1);
                    sb.Append(n).Append('=').Append(s).Append(' ');
                }
            return sb.ToString();
        }
        /// <summary>
        /// Climbs BaseType because DF is DeclaredOnly; depth 3 means any non-collection object in
        /// the value prints through ToString, and "?" means no class in the chain declares the
        /// field.
        /// </summary>
        static string Get(object o, string field) { for (Type t = o.GetType(); t != null; t = t.BaseType) { FieldInfo f = t.GetField(field, DF); if (f != null) return Fmt(f.GetValue(o), 3); } return "?"; }
        public static string Nm(UnityEngine.Object o) { return o ? o.name : "null"; }
        /// <summary>
        /// At most three decimals with trailing zeros dropped: 2f gives "2", 1.5f gives "1.5",
        /// 0.12345f gives "0.123".
        /// </summary>
        public static string F(float f) { return f.ToString("0.###", IC); }
        public static string V3(Vector3 v) { return "(" + F(v.x) + "," + F(v.y) + "," + F(v.z) + ")"; }
        static string Key(Keyframe k) { return F(k.time) + ":" + F(k.value); }
        /// <summary>
        /// One value for the dump: engine objects by name, floats and vectors in the short forms
        /// above, a curve by its keys, arrays and lists item by item, and other objects by their
        /// fields until depth reaches 3, after which they print through ToString.
        /// </summary>
        static string Fmt(object v, int depth)
        {
            if (v == null) return "null";
            // Engine objects print by name only, which also keeps the recursion out of their
            // internals.
            if (v is UnityEngine.Object) return Nm((UnityEngine.Object)v);
            if (v is float) return F((float)v);
            if (v is Vector3) return V3((Vector3)v);
            if (v is AnimationCurve) return "[" + string.Join(" ", ((AnimationCurve)v).keys.Select(k => Key(k)).ToArray()) + "]";
            // Strings are tested before IEnumerable because a string is enumerable and would
            // otherwise print as a list of characters.
            if (v is string) return (string)v;
            if (v is System.Collections.IEnumerable)
            {
                var items = new List<string>();
                // Items are formatted at depth + 1, so the elements of a collection reach the
                // ToString cutoff one level sooner than the collection itself.
                foreach (object x in (System.Collections.IEnumerable)v) items.Add(Fmt(x, depth + 1));
                return "[" + string.Join(", ", items.ToArray()) + "]";
            }
            // Ints, enums, bools and structs other than Vector3 print with ToString; a reference
            // object does too once depth reaches 3.
            if (v.GetType().IsValueType || depth >= 3) return v.ToString();
            // Fields passes depth + 1 to each field value, so each nested object adds one level:
            // Fields(vb, 1), then a field object at 2, then its fields at 3, which print through
            // ToString.
            return "{" + Fields(v, depth) + "}";
        }
    }
}
