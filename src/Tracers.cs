/*
 * Adds glowing trails to round prefabs, all sharing one material built on first use. ApplyToShells
 * chooses colour and size from each prefab's key and calls Attach. Attach sets up a TrailRenderer
 * on the object and another on a named core child, and Trail configures both with the same width,
 * colour and fade rules.
 */
using UnityEngine;
using System.Collections.Generic;

namespace ModernWarfare {
	// Glowing tracer trails on gun rounds: a coloured outer trail plus a thin
	// white core trail on a child object.
	public static class Tracers {
		private static Material mat;
		public static int Attached;

		private static Material Mat() {
			// Built once and cached; if none of the three shaders is found, a copy of FX.AddMat is
			// used.
			if (mat != null) return mat;
			Shader s =
				Shader.Find("Legacy Shaders/Particles/Additive")
				?? Shader.Find("Particles/Additive")
				?? Shader.Find("Particles/Standard Unlit");
			mat = s != null ? new Material(s) : new Material(FX.AddMat);
			// soft strip: opaque along the middle, fading toward both edges
			Texture2D tex = new Texture2D(4, 32, TextureFormat.RGBA32, false);
			tex.wrapMode = TextureWrapMode.Clamp;
			for (int y = 0; y < 32; y++) {
				// edge is 0 at mid-height and 1 on the top and bottom rows; alpha = (1 -
				// edge)^1.8, so row 0 gives 0 and halfway to an edge gives about 0.29.
				float edge = Mathf.Abs(y / 31f - 0.5f) * 2f;
				float alpha = Mathf.Pow(Mathf.Clamp01(1f - edge), 1.8f);
				for (int x = 0; x < 4; x++)
					tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
			}
			tex.Apply();
			// Texture and tint are set only when the chosen shader has those properties.
			if (mat.HasProperty("_MainTex"))
				mat.mainTexture = tex;
			if (mat.HasProperty("_TintColor"))
				mat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
			mat.name = "mw_tracer";
			return mat;
		}

		private static void Trail(GameObject g, Color c, float width, float time, bool core) {
			// Reuses an existing TrailRenderer, so calling this again reconfigures the trail
			// instead of stacking another.
			TrailRenderer tr = g.GetComponent<TrailRenderer>() ?? g.AddComponent<TrailRenderer>();
			tr.sharedMaterial = Mat();
			tr.time = time;
			tr.minVertexDistance = 0.25f;
			tr.widthMultiplier = width;
			// Width tapers from full at the head to 10 percent at the tail.
			tr.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.25f, 0.75f), new Keyframe(1f, 0.1f));
			tr.numCapVertices = 2;
			tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			tr.receiveShadows = false;
			tr.textureMode = LineTextureMode.Stretch;
			Gradient grad = new Gradient();
			// The head is white for the core, otherwise the colour moved 35 percent toward white;
			// the tail fades to fully transparent.
			Color head = core ? Color.white : Color.Lerp(c, Color.white, 0.35f);
			grad.SetKeys(new GradientColorKey[] { new GradientColorKey(head, 0f), new GradientColorKey(c, 0.3f), new GradientColorKey(c * 0.8f, 1f) },
				new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(core ? 0.7f : 0.85f, 0.35f), new GradientAlphaKey(0f, 1f) });
			tr.colorGradient = grad;
			tr.emitting = true;
		}

		public static void Attach(GameObject g, Color c, float width, float time) {
			if (g == null) return;
			Trail(g, c, width, time, false);
			// The core child is found by name so repeated calls reuse it; it is 38 percent as wide
			// as the outer trail and lasts 60 percent as long.
			Transform core = g.transform.Find("MW_TracerCore");
			if (core == null) {
				core = new GameObject("MW_TracerCore").transform;
				core.SetParent(g.transform, false);
			}
			Trail(core.gameObject, Color.white, width * 0.38f, time * 0.6f, true);
			// Counts calls, including repeated ones on the same object.
			Attached++;
		}

		public static void ApplyToShells(Dictionary<string, GameObject> ord) {
			foreach (KeyValuePair<string, GameObject> kv in ord) {
				string key = kv.Key;
				if (kv.Value == null) continue;
				// Green for keys ending in "125" and for the three listed keys, orange for all
				// others.
				bool green = key.EndsWith("125") || key == "HE30" || key == "AP30" || key == "FLAK23";
				Color c = green ? new Color(0.45f, 1f, 0.35f) : new Color(1f, 0.55f, 0.22f);
				// Keys containing "120" or "125" get the wide trail, and the listed prefixes and
				// keys get the narrow one; all other keys get no tracer.
				if (key.Contains("120") || key.Contains("125")) {
					Attach(kv.Value, c, 0.22f, 0.22f);
				} else if (key.StartsWith("HE2") || key.StartsWith("AP2") || key.StartsWith("HE3") || key.StartsWith("AP3") || key == "FLAK23" || key == "GAU30") {
					Attach(kv.Value, c, 0.1f, 0.14f);
				}
			}
		}
	}
}
