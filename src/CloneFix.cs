/*
 * Copies field values from template components on registered prefabs onto the matching components
 * of their clones. RegisterAll must run first: it indexes each child of Prefabs.Holder by name,
 * and each of that child's own-assembly components by a key built from prefab name, child path,
 * type and index. Fix, called from a component's Awake, walks up to the nearest ancestor whose
 * stripped name matches a registered prefab and rebuilds the same key against that ancestor. Copy
 * then writes each eligible field across, passing object references through Remap so links into
 * the prefab point at the matching objects inside the clone.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ModernWarfare {
	// Restores component fields on clones of registered prefabs from the
	// matching template component on the prefab, with references into the
	// prefab's hierarchy remapped into the clone's own hierarchy.
	public static class CloneFix {
		/// <summary>
		/// Keyed by the prefab's name as stored under Prefabs.Holder; Fix looks entries up by a
		/// clone's stripped name.
		/// </summary>
		private static readonly Dictionary<string, Transform> roots = new Dictionary<string, Transform>();
		/// <summary>
		/// Keys come from Key(); when two components produce the same key, the first one seen is
		/// kept.
		/// </summary>
		private static readonly Dictionary<string, Component> templates = new Dictionary<string, Component>();
		private static readonly Assembly Ours = typeof(CloneFix).Assembly;

		// Fields declared on types outside this assembly that are copied as well.
		private static readonly HashSet<string> GameFields = new HashSet<string>() {
			"maxRange", "internalCooldown", "randomCooldown", "maxAngle", "spread",
			"magSize", "reloadTime", "shootRecoil", "torsoRecoil",
			"numberOfObjects", "delayPerSpawn", "isRange"
		};
		/// <summary>
		/// Restored counts components whose fields were copied, and Missed counts those with no
		/// matching clone ancestor and template; an exception inside Fix counts as neither.
		/// </summary>
		public static int Restored, Missed;

		/// <summary>
		/// Rebuilds both maps from scratch and includes inactive children. Only types from this
		/// assembly are indexed, so Fix on any other component finds no template and counts as
		/// Missed.
		/// </summary>
		public static void RegisterAll() {
			roots.Clear(); templates.Clear();
			Transform h = Prefabs.Holder;
			for (int i = 0; i < h.childCount; i++) {
				Transform root = h.GetChild(i);
				roots[root.name] = root;
				foreach (Component c in root.GetComponentsInChildren<Component>(true)) {
					if (c == null || c.GetType().Assembly != Ours) continue;
					string key = Key(root, c);
					if (!templates.ContainsKey(key)) templates[key] = c;
				}
			}
			Plugin.Log.LogInfo("CloneFix: " + templates.Count + " component templates on " + roots.Count + " prefabs");
		}

		/// <summary>
		/// Removes every trailing "(Clone)" (7 characters) along with the spaces before it, e.g.
		/// "Tank (Clone)(Clone)" becomes "Tank (Clone)" and then "Tank".
		/// </summary>
		private static string Strip(string n) {
			while (n.EndsWith("(Clone)")) n = n.Substring(0, n.Length - 7).TrimEnd();
			return n;
		}

		/// <summary>
		/// Joins the stripped names from just below root down to t with slashes; the result is
		/// empty when t is root itself, and if root is not an ancestor the walk runs up to the
		/// scene root.
		/// </summary>
		private static string Path(Transform root, Transform t) {
			List<string> parts = new List<string>();
			for (Transform cur = t; cur != null && cur != root; cur = cur.parent) parts.Add(Strip(cur.name));
			parts.Reverse();
			return string.Join("/", parts.ToArray());
		}

		/// <summary>
		/// The trailing index tells apart several components of the same type on one GameObject,
		/// e.g. the second of two on child "Turret/Gun" of "Tank" gives "Tank|Turret/Gun|&lt;type
		/// full name&gt;|1".
		/// </summary>
		private static string Key(Transform root, Component c) {
			Component[] same = c.GetComponents(c.GetType());
			int idx = Array.IndexOf(same, c);
			return Strip(root.name) + "|" + Path(root, c.transform) + "|" + c.GetType().FullName + "|" + idx;
		}

		public static void Fix(Component c) {
			if (c == null) return;
			try {
				// nearest ancestor (or self) that is a clone of a registered prefab
				for (Transform t = c.transform; t != null; t = t.parent) {
					Transform root;
					// The ancestor must differ from the registered root itself, so components
					// still on the prefab in the holder are left untouched; tmpl == c guards the
					// same case.
					if (!roots.TryGetValue(Strip(t.name), out root) || root == t) continue;
					Component tmpl;
					if (!templates.TryGetValue(Key(t, c), out tmpl) || tmpl == c) continue;
					Copy(tmpl, c, root, t);
					Restored++;
					return;
				}
				Missed++;
			} catch (Exception e) {
				// Any exception from lookup or reflection is logged, and the component keeps the
				// values it was instantiated with.
				Plugin.Log.LogWarning("CloneFix " + c.GetType().Name + ": " + e.Message);
			}
		}

		// Copies fields up the type chain; references under the source root
		// are remapped into the destination root, all others are kept.
		private static void Copy(Component src, Component dst, Transform srcRoot, Transform dstRoot) {
			// Stops below MonoBehaviour, Behaviour and Component so engine-level fields are never
			// written; readonly and const fields are skipped.
			for (Type type = dst.GetType(); type != null && type != typeof(MonoBehaviour)
				&& type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType) {
				bool own = type.Assembly == Ours;
				foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
					if (f.IsInitOnly || f.IsLiteral) continue;
					// Fields declared on types from other assemblies are copied only when their
					// name is in GameFields.
					if (!own && !GameFields.Contains(f.Name)) continue;
					// Values that are not UnityEngine objects, including lists and arrays, are
					// assigned as the very same reference the template holds.
					f.SetValue(dst, Remap(f.GetValue(src), srcRoot, dstRoot));
				}
			}
		}

		/// <summary>
		/// True when root is t itself or any ancestor of t.
		/// </summary>
		private static bool Under(Transform t, Transform root) {
			while (t != null) { if (t == root) return true; t = t.parent; }
			return false;
		}

		/// <summary>
		/// Follows the path one segment at a time, taking the first child whose stripped name
		/// matches; a missing segment yields null, and an empty path yields root.
		/// </summary>
		private static Transform Find(Transform root, string path) {
			if (string.IsNullOrEmpty(path)) return root;
			Transform cur = root;
			foreach (string p in path.Split('/')) {
				Transform next = null;
				for (int i = 0; i < cur.childCount; i++)
					if (Strip(cur.GetChild(i).name) == p) { next = cur.GetChild(i); break; }
				if (next == null) return null;
				cur = next;
			}
			return cur;
		}

		/// <summary>
		/// Objects outside the template prefab are returned unchanged, so shared assets and scene
		/// objects stay shared. Objects inside it are found by the same relative path in the clone,
		/// and become null if the clone lacks them.
		/// </summary>
		private static object Remap(object v, Transform srcRoot, Transform dstRoot) {
			UnityEngine.Object o = v as UnityEngine.Object;
			if (o == null) return v;
			GameObject go = o as GameObject;
			if (go != null) {
				if (!Under(go.transform, srcRoot)) return v;
				Transform m = Find(dstRoot, Path(srcRoot, go.transform));
				return m ? m.gameObject : null;
			}
			Component c = o as Component;
			if (c != null) {
				if (!Under(c.transform, srcRoot)) return v;
				Transform m = Find(dstRoot, Path(srcRoot, c.transform));
				if (m == null) return null;
				// A component is matched by its position among same-type components on its
				// GameObject, e.g. the second of two colliders maps to the clone's second collider
				// of that type.
				Component[] a = c.GetComponents(c.GetType()), b = m.GetComponents(c.GetType());
				int i = Array.IndexOf(a, c);
				return (i >= 0 && i < b.Length) ? b[i] : null;
			}
			return v;
		}
	}
}
