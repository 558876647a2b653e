/*
 * Holds the settings for one firearm: asset and sound names, model, projectile, timing, magazine
 * and reload, hand placement, effect strengths and behaviour flags, with a default for any field
 * the caller leaves unset.
 */
using System;
using UnityEngine;
using Landfall.TABS;

namespace ModernWarfare
{
    public class GunSpec
    {
        public string Key, Display, Asset, Sound, Casing, SpinBarrel;
        public MB Model;
        public GameObject Projectile;
        public float Cooldown = .6f, Range = 45f, Spread = 1f, ShootRecoil = 3f, TorsoRecoil = 2f;
        public int Burst = 1, Mag = 10, Cost = 600;
        public float BurstDelay = .075f, Reload = 2.5f;
        public float LeftHandZ = .31f, RightHandZ = -.03f, Mass = 6f, Hold = 1f, Shake = .15f, Smoke = .25f, Flash = 1f, Kick = .025f;
        public float ModelScale = 1f;
        public Vector3 ModelOffset;
        public bool Heavy, FixedLeftHand, Invisible, SoundOnce, VehicleAsset, Pistol;
    }
}
