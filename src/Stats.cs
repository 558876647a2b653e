using BepInEx;
using UnityEngine;
namespace ModernWarfare {
/// Counters.
public static class Stats { public static int Spawned; }
}
