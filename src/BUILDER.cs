using System;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
namespace ModernWarfare {
/// Marks a rider that is not to be seated by SeatPoser.
public class RiderReleased : MonoBehaviour {}
/// Puts a vehicle's riders in their seats, with the pose set for each seat.
public class SeatPoser : MonoBehaviour {
    /// Seat 0's hand grips; other seats use 'GripLN'/'GripRN' found under this transform.
    public Transform gripL, gripR;
    Unit unit;
    MountPos[] seats;
    float next;
    bool logged;
    void Awake ()
    {
        CloneFix.Fix (this);
    }
    void FixedUpdate ()
    {
        if (born < 0) { born = Time.time; }
        // For the first 3 seconds after the first tick this runs on every FixedUpdate; after that,
        // only once per 0.4 s.
        if (Time.time < next && Time.time - born > 3) { return; }
        next = Time.time + 0.4f;
        if (unit == null) { unit = GetComponentInParent<Unit>(); }
        // Includes inactive MountPos children and is cached, so seats added later are never seen.
        if (seats == null) { seats = GetComponentsInChildren<MountPos>(true); }
        if (unit == null || seats.Length == 0) { return; }
        var riders = MachineKit.Riders(unit, seats.Length);
        // Logs only once, on the first tick past 2 seconds.
        if (!logged && Time.time - born > 2) {
            logged = true;
            int n = 0, alive = 0; foreach (var r in riders) { if (r != null) { n++; } if (MachineKit.Alive(r)) { alive++; } }
            Plugin.Log.LogInfo ("seats " + unit.name + ": " + n + "/" + seats.Length + " riders found, " + alive + " alive, " + SeatPose.Seated + " welded so far");
        }
        for (int i = 0; i < riders.Length; i++) {
            var rider = riders[i];
            // A SeatPose on a rider marks it as seated, so each rider is posed only once.
            if (!MachineKit.Alive (rider) || rider.GetComponent<SeatPose> () != null || rider.GetComponent<RiderReleased> () != null) { continue; }
            var p = rider.gameObject.AddComponent<SeatPose>();
            var own = Ext.FindDeep(transform, "SeatFrame" + i);
            // A "SeatFrame" + i transform, if found, takes the place of the MountPos as the seat.
            p.seat = own != null ? own : seats[i].transform;
            p.pose = i < poses.Length ? poses[i] : "seat";
            p.armsFree = i < armsFree.Length && armsFree[i];
            p.noFire = i < noFire.Length && noFire[i];
            var gL = Ext.FindDeep(transform, "GripL" + i);
            var gR = Ext.FindDeep(transform, "GripR" + i);
            // Grips are used only when both are found, and they force armsFree to false.
            if (gL != null && gR != null) { p.gripL = gL; p.gripR = gR; p.armsFree = false; }
            else if (i == 0) { p.gripL = gripL; p.gripR = gripR; }
        }
    }
    /// Pose of each seat's rider, in seat order; unset ⇒ "seat".
    public string[] poses = new string[0];
    public bool[] armsFree = new bool[0];
    public bool[] noFire = new bool[0];
    float born = -1f;
}
}
