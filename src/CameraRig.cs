using System.Linq;
using UnityEngine;

namespace ModernWarfare
{
    /// <summary>
    /// While attached, our script owns the camera's transform and reasserts it in
    /// LateUpdate and OnPreCull.
    /// </summary>
    public class CameraRig : MonoBehaviour
    {
        /// <summary>
        /// Pose reasserted every frame once Set has been called.
        /// </summary>
        private Vector3 pos, look;
        /// <summary>
        /// False until the first Set, so attaching the rig alone never moves the camera.
        /// </summary>
        private bool on;
        private readonly System.Collections.Generic.List<Behaviour> disabled = new System.Collections.Generic.List<Behaviour>();

        /// <summary>
        /// Components whose type name contains PostProcess, Outline or Cinemachine stay enabled;
        /// everything else switched off is recorded in disabled.
        /// </summary>
        public void Disable()
        {
            // everything on the camera object and its parents that would fight for the transform each frame
            foreach (var m in GetComponentsInParent<MonoBehaviour>(true))
            {
                if (m == this) continue;
                string name = m.GetType().Name;
                if (name.Contains("PostProcess") || name.Contains("Outline") || name.Contains("Cinemachine")) continue;
                if (m.enabled) { m.enabled = false; disabled.Add(m); SelfTest.Log("camera: disabled " + name); }
            }
        }

        /// <summary>
        /// Applied at once so the pose holds even if LateUpdate already ran this frame.
        /// </summary>
        public void Set(Vector3 p, Vector3 l) { pos = p; look = l; on = true; Apply(); }

        private void Apply()
        {
            if (!on) return;
            var t = transform;
            t.position = pos;
            // look must differ from pos, since a zero direction gives no usable rotation.
            t.rotation = Quaternion.LookRotation(look - pos);
        }
        private void LateUpdate() { Apply(); }
        /// <summary>
        /// OnPreCull comes after every LateUpdate, so a script moving the camera later in the frame
        /// cannot leave its own pose.
        /// </summary>
        private void OnPreCull() { Apply(); }
    }
}
