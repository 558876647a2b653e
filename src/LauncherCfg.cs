/*
 * Holds the settings for one launcher weapon as a plain serializable class. Weapons.LauncherWeapon
 * gives the instance to the new Launcher component and also stores it in Launcher.Cfgs under the
 * weapon's prefab name.
 */
using System;
using UnityEngine;

namespace ModernWarfare
{
    /// <summary>Launcher behaviour: optional ballistic lob, plus optional vehicle-seeking. Attached to launcher weapons.</summary>
    [Serializable]
    public class LauncherCfg
    {
        public float Speed = 60f;
        public float Gravity = 9.8f;
        public bool Lob;
        public bool AirOnly;
        public bool PreferVehicles;
        public bool Guided;
        public bool TopAttack;
        public Vector3[] TubeOffsets;
        public GameObject Visual;
        public string Sound = "Rocket";
        public float Backblast = 1f;
        public float MinRange = 8f;
        public int Salvo = 1;
        public float SalvoDelay = 0.22f;
    }
}
