/*
 * Named colour constants built by C from 24-bit hex RGB values, all fully opaque.
 */
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using UnityEngine;

namespace ModernWarfare
{
    public static class Pal
    {
        /// <summary>
        /// Extracts each 8-bit channel by shifting and masking, then divides by 255: 0xFF8000 gives
        /// red 1, green 128/255 ≈ 0.502 and blue 0. Bits above the lowest 24 are ignored.
        /// </summary>
        public static Color C(int hex) { return new Color(((hex >> 16) & 255) / 255f, ((hex >> 8) & 255) / 255f, (hex & 255) / 255f, 1f); }
        public static readonly Color Black = C(0x1E1F21);
        public static readonly Color Gun = C(0x2B2C2E);
        public static readonly Color GunLight = C(0x45474A);
        public static readonly Color Steel = C(0x6E7276);
        public static readonly Color Brass = C(0xB8913A);
        public static readonly Color Polymer = C(0x232425);
        public static readonly Color FDE = C(0x9C8462);
        public static readonly Color Coyote = C(0x8A7556);
        public static readonly Color Ranger = C(0x4B5040);
        public static readonly Color Olive = C(0x4D5233);
        public static readonly Color Tan = C(0xB9A27A);
        public static readonly Color Wood = C(0x6B4428);
        public static readonly Color RuGreen = C(0x4F5638);
        public static readonly Color Plum = C(0x5A3A2E);
        public static readonly Color Lens = C(0x2A6E8C);
        public static readonly Color Red = C(0xC0281E);
        public static readonly Color Glass = C(0x2D3A40);
        public static readonly Color Rubber = C(0x161616);
        public static readonly Color Skin = C(0xE0B094);
    }
}
