/*
 * Builds the vehicle and ship units as prefabs and registers them as unit blueprints. Each builder
 * loads model meshes and named points from AssetLib, places moving parts, muzzles, grips and seats
 * in a MachineSpec, and has MachineKit.MakeBase turn that into a prefab. It then reparents the
 * moving parts and adds behaviour components (SeatPoser, DoorGun, BoatDrive, IFV, VehicleArmor,
 * naval components). Last, Units.Make wraps the prefab in a blueprint. Build and BuildNaval are
 * the entry points; most builders catch and log their own exceptions, so one missing model drops
 * only that vehicle. Finished units go into the US, RU and UK lists, and Build strips any null
 * entries from them at the end.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Landfall.TABS;
using UnityEngine;

namespace ModernWarfare {
	public static class Vehicles {
		/// <summary>
		/// Hull section numbers for the LHD. BuildLhd appends each to "n_lhd" and loads only the
		/// sections whose asset exists.
		/// </summary>
		static readonly int[] LhdParts = { 2,3,4,5,6,7 };

		public static void BuildNaval() {
			// Each builder has its own try, so an exception in the boat is logged and the LHD is
			// still attempted. The LHD's AmphibShip refers to the boat only by its key
			// "MarineBoat".
			try { BuildBoat(); } catch (Exception e) { Plugin.Log.LogError("speedboat failed: " + e); }
			try { BuildLhd(); } catch (Exception e) { Plugin.Log.LogError("LHD failed: " + e); }
		}

		static void BuildBoat() {
			// Returns silently when the speedboat model or either required Marines blueprint is
			// absent; other Marines types are optional and fall back at the riders list.
			if (!AssetLib.Has("v_speedboat") || Marines.BoatCrew == null || Marines.Rifleman == null) return;
			const float s = 1.1f;
			// Scale times Rotate, so a point is turned 180° about Y first and scaled second. For
			// example, model point (0,0.93,-4.2) becomes (0,0.93,4.2) and then (0,1.023,4.62).
			Matrix4x4 xf = Matrix4x4.Scale(Vector3.one*s)*Matrix4x4.Rotate(Quaternion.Euler(0,180,0));
			Mwm h = AssetLib.Load("v_speedboat");
			// P reads a named point from the model, or uses the fallback when the point is
			// missing, and passes either through xf. Fallbacks here are therefore written in raw
			// model coordinates. MakeTransport's P differs: it returns its fallback untransformed.
			Func<string,Vector3,Vector3> P = (pt,fb) => h.HasPt(pt)? xf.MultiplyPoint3x4(h.Pts[pt]) : xf.MultiplyPoint3x4(fb);
			Func<Vector3,Vector3> Q = a => xf.MultiplyPoint3x4(a);
			// Parts, empties, seats and boxes collect in this spec until MachineKit.MakeBase
			// builds the prefab from them.
			MachineSpec m = new MachineSpec{ Key="MarineBoat", Xf=xf, Mass=4000 };
			m.Meshes.Add(new MeshPart("v_speedboat","Body",false));
			if (AssetLib.Has("v_speedboat_px")) m.Meshes.Add(new MeshPart("v_speedboat_px","Frame",false));

			// bow gun
			Bounds bYawBounds = MachineKit.MeshBounds("v_speedboat_t1y", xf);
			Vector3 bYaw = new Vector3(bYawBounds.center.x, bYawBounds.min.y, bYawBounds.center.z);
			Vector3 bPitch = P("mem_osahlavne", new Vector3(0,0.93f,-4.2f));
			m.Meshes.Add(new MeshPart("v_speedboat_t1y","BowYaw",true){ PivotAt=bYaw });
			m.Meshes.Add(new MeshPart("v_speedboat_t1p","BowGun",true){ PivotAt=bPitch });
			Vector3 bM0 = P("mem_usti_hlavne", new Vector3(0,1.14f,-5.21f));
			Vector3 bC0 = P("mem_konec_hlavne", new Vector3(0,1.14f,-4.73f));
			// The direction runs from the chamber point to the muzzle point, i.e. out of the bore.
			// With both fallbacks, (0,1.14,-5.21) and (0,1.14,-4.73) become (0,1.254,5.731) and
			// (0,1.254,5.203). Their difference is (0,0,0.528), which normalises to +Z.
			m.Empties.Add(new EmptySpec("BowMuzzle","BowGun",bM0,(bM0-bC0).normalized));

			// stern minigun
			Vector3 sYaw = P("mem_osaveze2", new Vector3(0,0.93f,4.46f));
			Vector3 sPitch = P("mem_osahlavne2", new Vector3(0,1.0f,4.43f));
			m.Meshes.Add(new MeshPart("v_speedboat_t2y","SternYaw",true){ PivotAt=sYaw });
			m.Meshes.Add(new MeshPart("v_speedboat_t2p","SternGun",true){ PivotAt=sPitch });
			m.Meshes.Add(new MeshPart("v_speedboat_t2b","SternBarrels",true){ PivotAt=P("mem_z_gatlingr_axis", new Vector3(0.01f,1.0f,4.01f)) });
			Vector3 sM3 = P("mem_z_gunr_muzzle", new Vector3(0.01f,1.03f,3.75f));
			Vector3 sC3 = P("mem_z_gunr_chamber", new Vector3(0.01f,1.03f,4.27f));
			m.Empties.Add(new EmptySpec("SternMuzzle","SternGun",sM3,(sM3-sC3).normalized));
			// The grips are children of SternGun, so they follow the minigun in yaw and pitch. Q
			// transforms fixed model positions that have no named point.
			m.Empties.Add(new EmptySpec("GripL2","SternGun",Q(new Vector3(0.1f,1.05f,4.72f)),Vector3.forward));
			m.Empties.Add(new EmptySpec("GripR2","SternGun",Q(new Vector3(-0.1f,1.05f,4.72f)),Vector3.forward));
			Vector3 sCanopy = Q(new Vector3(0,0.6f,5.12f));
			// The seat frame has no parent part. The stern DoorGun receives it as frame, with
			// sCanopy as its start position.
			m.Empties.Add(new EmptySpec("SeatFrame2",null,sCanopy,Vector3.forward));

			// The order of this array is load-bearing. Index 0 is the driver, 1 the bow gunner
			// (DoorGun seat 1), 2 the stern gunner (DoorGun seat 2, posed standing), and 3–10 are
			// the eight cargo benches. The riders array and BoatDrive.crewSeats = 3 depend on it.
			string[] names = { "seat_driver_0","seat_gunner_1","seat_gunner_0",
				"seat_cargo_0","seat_cargo_1","seat_cargo_2","seat_cargo_3","seat_cargo_4","seat_cargo_5","seat_cargo_6","seat_cargo_7" };
			for (int i=0;i<names.Length;i++) {
				// At s = 1.1 the crew are raised by 0.132. Bench riders get another 0.385, for
				// 0.517 in total.
				Vector3 lift = Vector3.up*0.12f*s;
				if (i>=3) lift += Vector3.up*0.35f*s; // bench soldiers sit higher
				// A missing seat point falls back to the model origin, transformed, plus the lift.
				Vector3 pt = P(names[i], Vector3.zero)+lift;
				Vector3 f = Vector3.forward;
				// The facing key strips "seat" from the name, so "seat_cargo_3" looks up
				// "seatf_cargo_3". The stored vector is negated, turned into world orientation and
				// flattened. A vector that is near zero after flattening falls back to +Z before
				// it is normalised.
				string fk = "seatf"+names[i].Substring(4);
				if (h.HasPt(fk)) { f = xf.MultiplyVector(-h.Pts[fk]); f.y=0; if (f.sqrMagnitude<1e-4f) f = Vector3.forward; f.Normalize(); }
				// KeepAI is true only for bench seats (index 3 and up). The three crew seats have
				// it false.
				m.Seats.Add(new SeatSpec(pt,f){KeepAI = i>=3});
			}

			// The hull box runs from the bottom of the mesh up to the rail height. railY is
			// 0.3×1.1 = 0.33, since the rotation leaves Y unchanged. The box is centred between
			// those two heights and is 85% of the hull width and 88% of its length.
			Bounds all = MachineKit.MeshBounds("v_speedboat", xf);
			float railY = Q(new Vector3(0,0.3f,0)).y;
			m.Boxes.Add(new Bounds(new Vector3(all.center.x,(all.min.y+railY)*0.5f,all.center.z),
				new Vector3(all.size.x*0.85f, railY-all.min.y, all.size.z*0.88f)));

			// MakeBase builds the prefab, and the FindDeep calls look up the part names given in
			// the spec. "Base" holds the hull, which carries every behaviour component added
			// below.
			GameObject prefab = MachineKit.MakeBase(m);
			Transform hull = prefab.transform.FindDeep("Base");
			Transform bYawT = prefab.transform.FindDeep("BowYaw");
			Transform bGunT = prefab.transform.FindDeep("BowGun");
			Transform sYawT = prefab.transform.FindDeep("SternYaw");
			Transform sGunT = prefab.transform.FindDeep("SternGun");
			Transform sBarrT = prefab.transform.FindDeep("SternBarrels");
			// The pitch parts are made children of their yaw parts and the barrels a child of the
			// stern gun, so each part carries the next one with it as it turns. Each step runs
			// only when both transforms were found.
			if (bGunT!=null && bYawT!=null) bGunT.SetParent(bYawT);
			if (sGunT!=null && sYawT!=null) sGunT.SetParent(sYawT);
			if (sBarrT!=null && sGunT!=null) sBarrT.SetParent(sGunT);

			// The three SeatPoser arrays must have one entry per seat (11). Only index 2, the
			// stern gunner, stands. noFire is set for every seat, and armsFree keeps its default
			// of false.
			SeatPoser poser = hull.gameObject.AddComponent<SeatPoser>();
			int nS = names.Length;
			poser.poses = new string[nS]; poser.armsFree = new bool[nS]; poser.noFire = new bool[nS];
			for (int i=0;i<nS;i++) { poser.poses[i] = i==2 ? "stand" : "seat"; poser.noFire[i] = true; }

			DoorGun bow = hull.gameObject.AddComponent<DoorGun>();
			bow.seat = 1; bow.yawPart = bYawT; bow.pitchPart = bGunT;
			// The bow gun uses the "M2Truck" weapon spec, which is registered in BuildTransports
			// and not here.
			bow.space = hull; bow.mg = Aircraft.MountedPublic(hull,"M2Truck",prefab.transform.FindDeep("BowMuzzle"));
			// The bow ring may swing 150° to either side of straight ahead (home 0), which leaves
			// a 60° blind cone astern.
			bow.arcMin = -150; bow.arcMax = 150; bow.home = 0;
			bow.minPitch = -12; bow.maxPitch = 50;
			bow.slew = 110; bow.pitchRate = 80;
			bow.burstOn = 2.0f; bow.burstOff = 0.8f;
			// An empty loop string gives the bow gun no looping fire sound. The stern minigun gets
			// "M134Loop".
			bow.loop = "";

			DoorGun sternGun = hull.gameObject.AddComponent<DoorGun>();
			sternGun.seat = 2; sternGun.yawPart = sYawT; sternGun.pitchPart = sGunT;
			sternGun.space = hull; sternGun.frame = prefab.transform.FindDeep("SeatFrame2");
			// pivot0 and framePos0 store the yaw pivot and seat-frame positions at build time,
			// next to the frame transform given above.
			sternGun.pivot0 = sYaw; sternGun.framePos0 = sCanopy;
			sternGun.mg = Aircraft.MountedPublic(hull,"M134Pintle",prefab.transform.FindDeep("SternMuzzle"));
			sternGun.arcMin = 35; sternGun.arcMax = 325; sternGun.home = 180; // stern only, a cone up front
			// The orbit range is the same 35–325° as the firing arc.
			sternGun.orbitMin = 35; sternGun.orbitMax = 325;
			sternGun.minPitch = -15; sternGun.maxPitch = 45;
			sternGun.slew = 140; sternGun.pitchRate = 100;
			sternGun.burstOn = 1.8f; sternGun.burstOff = 0.7f;
			sternGun.loop = "M134Loop";
			// The spin axis is the bore direction (muzzle minus chamber) in the stern gun's local
			// space, so it stays correct while the gun turns. It is skipped when either transform
			// is missing.
			if (sBarrT!=null && sGunT!=null) GatlingSpin.Add(hull.gameObject, sBarrT,
				sGunT.InverseTransformDirection(sM3 - sC3), sternGun.mg, false);

			BoatDrive drv = hull.gameObject.AddComponent<BoatDrive>();
			// crewSeats = 3 matches the three non-bench seats at the front of names; seats is the
			// total of 11.
			drv.crewSeats = 3; drv.seats = nS;
			// waterline = -(−0.45×1.1) = 0.495. keel is the depth of the hull bottom below the
			// origin, and bowZ the hull's furthest +Z extent.
			drv.waterline = -Q(new Vector3(0,-0.45f,0)).y;
			drv.keel = -all.min.y; drv.bowZ = all.max.z;

			HealthHandler hp = prefab.GetComponentInChildren<HealthHandler>(true);
			// Armour goes on the object that holds the HealthHandler, even an inactive one (the
			// true argument), and on the hull if none is found.
			VehicleArmor armour = (hp!=null? hp.gameObject : hull.gameObject).AddComponent<VehicleArmor>();
			armour.front=5; armour.side=4; armour.rear=4; armour.top=3; armour.hull=hull;

			UnitBlueprint boatCrew = Marines.BoatCrew, rifle = Marines.Rifleman;
			// Missing Marines types fall back step by step: IAR, Marksman and SMAW gunner fall
			// back to Rifleman, and MG to the IAR choice, so a missing MG and IAR both end at
			// Rifleman.
			UnitBlueprint iar = Marines.IAR ?? rifle, mkm = Marines.Marksman ?? rifle, rpg = Marines.SMAWGunner ?? rifle, lmg = Marines.MG ?? iar;
			// Eleven entries in seat order: three BoatCrew for driver and gunners, then eight
			// Marines for the benches.
			UnitBlueprint[] riders = { boatCrew, boatCrew, boatCrew, rifle, iar, rifle, mkm, rpg, rifle, lmg, rifle };
			UnitBlueprint u = Units.Make(new UnitSpec{Key="MarineBoat",Display="Speedboat Minigun (Marines)",Template="UNIT_SECRET_WITCH_BROOM",Base=prefab,
				Right=null,TwoHanded=false,SizeRandom=0f,
				Desc="Fast assault boat with eight Marines aboard: a remote .50 on the bow and a minigun gunner at the stern. On water it races at the enemy, runs up onto the beach and the Marines jump out over the bow while both guns cover them. On dry land it just drops them off where you put it.",
				Health=1100,Cost=3200,Icon=AssetLib.Icon("v_speedboat")});
			u.fistRef=null; u.excludeFromWinCondition=true;
			R.Set(u,"Riders",riders);
			// The placement mesh is set only when MakeBase left a body mesh under this key.
			if (MachineKit.BodyMeshes.TryGetValue("MarineBoat", out Mesh bm)) R.Set(u,"m_placementMesh", bm);
			Marines.Support.Add(u);
			// Registers the boat in the Marines support list and in the naval placement list.
			WaterPlacement.Naval.Add(u);
			Plugin.Log.LogInfo("speedboat: "+nS+" seats, waterline "+drv.waterline.ToString("F2"));
		}

		static void BuildLhd() {
			// Returns without a log line if the base LHD model is missing; the other hull sections
			// and the island parts are each optional.
			if (!AssetLib.Has("n_lhd2")) return;
			const float s = 0.8f;
			// The same turn-then-scale order as the boat, at 0.8.
			Matrix4x4 xf = Matrix4x4.Scale(Vector3.one*s)*Matrix4x4.Rotate(Quaternion.Euler(0,180,0));
			Func<Vector3,Vector3> Q = a => xf.MultiplyPoint3x4(a);
			MachineSpec m = new MachineSpec{ Key="LHD", Xf=xf, Mass=50000f };
			foreach (int i in LhdParts) {
				if (!AssetLib.Has("n_lhd"+i)) continue;
				m.Meshes.Add(new MeshPart("n_lhd"+i,"Hull"+i,false));
			}
			if (AssetLib.Has("n_lhdh1")) m.Meshes.Add(new MeshPart("n_lhdh1","Island1",false));
			if (AssetLib.Has("n_lhdh2")) m.Meshes.Add(new MeshPart("n_lhdh2","Island2",false));
			// The helipad model point (8,16.8,95) becomes (-8,16.8,-95) after the turn and
			// (-6.4,13.44,-76) after scaling.
			m.Empties.Add(new EmptySpec("Helipad",null,Q(new Vector3(8,16.8f,95)),Vector3.forward));
			// Four parking spots spaced 30 apart. Model z of -85, -55, -25 and 5 become z 68, 44,
			// 20 and -4, all at x -6.4 and deck height 13.44.
			for (int i=0;i<4;i++) m.Empties.Add(new EmptySpec("Spot"+i,null,Q(new Vector3(8,16.8f,-85+i*30)),Vector3.forward));
			// The turn flips X, so "LaunchL" lands at (-24,0,-16) and "LaunchR" at (24,0,-16).
			m.Empties.Add(new EmptySpec("LaunchL",null,Q(new Vector3(30,0,20)),Vector3.forward));
			m.Empties.Add(new EmptySpec("LaunchR",null,Q(new Vector3(-30,0,20)),Vector3.forward));
			// Neither the centre nor the size goes through xf; only the size is scaled. The box is
			// 28.8×0.8×184 and spans y 12.56–13.36, just under the 13.44 of the deck empties.
			m.Boxes.Add(new Bounds(new Vector3(0,12.96f,0), new Vector3(36,1,230)*s));

			GameObject prefab = MachineKit.MakeBase(m);
			Transform hull = prefab.transform.FindDeep("Base");
			hull.gameObject.AddComponent<FortStatic>();
			NavalShip ns = hull.gameObject.AddComponent<NavalShip>(); ns.placed = true;
			// The amphibious component stores unit keys as strings: "MarineBoat" from BuildBoat
			// and "UH1Y".
			AmphibShip amph = hull.gameObject.AddComponent<AmphibShip>(); amph.boatKey="MarineBoat"; amph.heliKey="UH1Y";
			// Health 99999 and a target priority of 0.0001 back the description's "never sinks,
			// never a target".
			UnitBlueprint u = Units.Make(new UnitSpec{Key="LHD",Display="LHD Amphibious Assault Ship",Template="UNIT_SECRET_WITCH_BROOM",Base=prefab,
				Right=null,TwoHanded=false,SizeRandom=0f,
				Desc="USS Wasp-class amphibious assault ship. Put it on the water (or at the edge of the map): when the battle starts it sends in two waves of Marines - in Speedboat Minigun boats if there's water between the ship and the fight, otherwise in UH-1Y Venoms off its flight deck. Your AH-1Z Vipers land on its deck to rearm. Never sinks, never a target.",
				Health=99999,Cost=9000,TargetPriority=0.0001f,Icon=AssetLib.Icon("n_lhd")??AssetLib.Icon("n_lhd4")});
			u.fistRef=null; u.excludeFromWinCondition=true;
			if (MachineKit.BodyMeshes.TryGetValue("LHD", out Mesh bm)) R.Set(u,"m_placementMesh", bm);
			Marines.Support.Add(u);
			WaterPlacement.Naval.Add(u);
			// The LHD is the only naval unit added to the US roster.
			US.Add(u);
			Plugin.Log.LogInfo("LHD: "+m.Meshes.Count+" sections");
		}

		/// <summary>
		/// Faction rosters. Builders add blueprints here, and a failed build adds null, which Build
		/// removes at its end.
		/// </summary>
		public static readonly List<UnitBlueprint> US = new List<UnitBlueprint>();
		public static readonly List<UnitBlueprint> RU = new List<UnitBlueprint>();
		public static readonly List<UnitBlueprint> UK = new List<UnitBlueprint>();

		/// <summary>
		/// Data for one wheeled transport. Key, Display, Desc and Asset have no defaults and must
		/// be set. Gun is the weapon spec for the roof gun, and Scale is applied to the model and
		/// the placement offsets.
		/// </summary>
		class TransportDef {
			public string Key, Display, Desc, Asset, Gun="M2Truck", EngineLoop="EngineWheeled";
			public bool RemoteGun;
			public float Scale=1.1f, Health=1500, Speed=9, TurnRate=30, WheelRadius=0.5f;
			public float Front=12,Side=10,Rear=8,Top=6; public int Cost=900;
			/// <summary>
			/// CrewRiders and CrewSeatPts are used as parallel arrays. MakeTransport takes the seat
			/// count from CrewSeatPts but sizes SeatPoser and crewSeats from CrewRiders, so both
			/// must have the same length.
			/// </summary>
			public string[] CrewRiders, CrewSeatPts, CargoPts; // place-at-setup crew first, then empty benches for the soldiers you load
			/// <summary>
			/// For interior seats: a seat point above HatchY is lowered to InteriorY, but only
			/// while InteriorY is above zero, so the defaults of 0 turn this off.
			/// </summary>
			public float HatchY,InteriorY;
		}

		static void BuildTransports() {
			// Runs when at least one of the two transport models exists; each transport is then
			// checked on its own.
			if (!AssetLib.Has("v_fmtv") && !AssetLib.Has("v_stryker")) return;

			Dictionary<string,GameObject> B = Content.Bullets;
			// Registers "M2Truck", an invisible .50 with an effectively endless magazine and no
			// reload. It is shared by the transports and by the speedboat's bow gun.
			Weapons.Gun(new GunSpec{Key="M2Truck", Display="M2HB .50 (Ring / CROWS)", Sound="M2HB", Invisible=true,
				Projectile=B["50HMG"], Burst=5, BurstDelay=0.11f, Cooldown=0.75f, Mag=100000, Reload=0,
				Spread=1.3f, Range=120, ShootRecoil=0, TorsoRecoil=0, Mass=4, Cost=0});
			ArmorSpec crewArmor = new ArmorSpec{ helmet=1.2f, helmetCover=0.7f, plates=3.6f, plateCover=0.6f, soft=1.5f, blast=0.8f };
			// Makes a zero-cost crew blueprint in the crewman kit and keeps it out of the win
			// condition. MakeTransport finds these blueprints by key through Units.All.
			Func<string,string,string,UnitBlueprint> Driver = (k,d,desc) => {
				UnitBlueprint dd = Units.Make(new UnitSpec{Key=k,Display=d,Desc=desc, Right=null,
					Props=CrewProps("ocp_shirt","ocp_pants","boots_us","cvc","crewvest","gloves"),
					Health=110, Cost=0, Armor=crewArmor,
					Icon=AssetLib.Icon("h_cvc")});
				dd.excludeFromWinCondition=true; return dd; };
			Driver("TruckDriver","Truck Driver","Drives the FMTV.");
			Driver("StrykerDriver","Stryker Driver","Drives the Stryker.");
			Driver("StrykerGunner","Stryker Gunner","Works the Stryker's remote M2 from inside.");

			// The cargo points are listed in a chosen order, not numerically; their index becomes
			// the "Cargo" empty number and counts toward IFV.cargoCount.
			if (AssetLib.Has("v_fmtv")) US.Add(MakeTransportSafe(new TransportDef{ Key="FMTV",
				Display="M1078 FMTV (Armoured, M2)", Asset="v_fmtv", Scale=1.1f, Health=1600, Cost=900,
				CrewRiders=new[]{"TruckDriver"}, CrewSeatPts=new[]{"seat_driver_0"},
				CargoPts=new[]{"seat_cargo_0","seat_cargo_13","seat_cargo_1","seat_cargo_4","seat_cargo_3","seat_cargo_8","seat_cargo_6","seat_cargo_9","seat_cargo_7","seat_cargo_10","seat_cargo_11","seat_cargo_5"},
				Speed=9, WheelRadius=0.62f,
				Desc="Armoured cargo truck with an M2 on the cab ring. Load it yourself: place your soldiers on or under the truck while setting up - the one you put at the gun ring mans the .50, the rest ride on the benches. It drives up, the passengers jump out and fight, and the gunner holds the position on the M2." }));

			// RemoteGun puts the M2 on crew seat 1 (the gunner) with no grips or frame. HatchY and
			// InteriorY lower seat points above 1.6 to 1.17.
			if (AssetLib.Has("v_stryker")) US.Add(MakeTransportSafe(new TransportDef{ Key="Stryker",
				Display="M1126 Stryker ICV", Asset="v_stryker", Scale=1.1f, Health=2600, Cost=3200,
				CrewRiders=new[]{"StrykerDriver","StrykerGunner"}, CrewSeatPts=new[]{"seat_driver_0","seat_gunner_0"},
				CargoPts=new[]{"seat_cargo_1","seat_cargo_2","seat_cargo_3","seat_cargo_4","seat_cargo_5","seat_cargo_6","seat_cargo_7","seat_cargo_8","seat_cargo_0"},
				Speed=9.5f, WheelRadius=0.55f, RemoteGun=true,
				Front=22,Side=16,Rear=12,Top=8, HatchY=1.6f,InteriorY=1.17f,
				Desc="Eight-wheeled infantry carrier with a remote-weapon M2 worked from inside. Load it with whoever you like: place up to nine of your soldiers on or under it while setting up. It drives up, drops the ramp, the squad pours out, and the .50 covers them." }));
		}

		/// <summary>
		/// Wraps MakeTransport so an exception is logged with the key and gives null, which Build
		/// later removes from US.
		/// </summary>
		static UnitBlueprint MakeTransportSafe(TransportDef d) { try { return MakeTransport(d); } catch (Exception e) { Plugin.Log.LogError("transport "+d.Key+" failed: "+e); return null; } }
		static UnitBlueprint MakeTransport(TransportDef d) {
			Mwm m = AssetLib.Load(d.Asset);
			// Starts from MachineKit.ArmaXf at the given scale and then adds an offset that sets
			// the vehicle on the ground.
			Matrix4x4 xf = MachineKit.ArmaXf(d.Asset, d.Scale, 0f);
			List<string> wheels = new List<string>();
			for (int i=0;i<8;i++) if (AssetLib.Has(d.Asset+"_w"+i)) wheels.Add(d.Asset+"_w"+i);
			// The lowest point is taken over the body and every wheel mesh.
			float minY = MachineKit.MeshBounds(d.Asset, xf).min.y;
			foreach (string w in wheels) minY = MinY(w, xf, minY);
			Bounds b0 = MachineKit.MeshBounds(d.Asset, xf);
			// The offset moves the body's horizontal centre to the origin and its lowest vertex to
			// y = 0. For example, a body centre (0.2,1,-0.5) with minY -1.3 gives a translation of
			// (-0.2,1.3,0.5). b is recomputed in the shifted space.
			xf = Matrix4x4.Translate(new Vector3(-b0.center.x, -minY, -b0.center.z))*xf;
			Bounds b = MachineKit.MeshBounds(d.Asset, xf);

			// Unlike the boat's P, the fallback is returned as given, so every fallback below is
			// already in final, grounded coordinates.
			Func<string,Vector3,Vector3> P = (pt,fb) => m.HasPt(pt)? xf.MultiplyPoint3x4(m.Pts[pt]) : fb;
			MachineSpec spec = new MachineSpec{ Key=d.Key, Xf=xf, Mass=9000 };
			spec.Meshes.Add(new MeshPart(d.Asset,"Body",false));

			Vector3 yawAxis = P("mem_osaveze", new Vector3(0, b.max.y, 0));
			// Without a pitch point, the gun pivot sits 0.3 above the yaw pivot, which itself
			// defaults to the roof centre.
			Vector3 gunAxis = P("mem_osahlavne", yawAxis+Vector3.up*0.3f);
			spec.Meshes.Add(new MeshPart(d.Asset+"_tur","GunYaw",true){ PivotAt=yawAxis });
			spec.Meshes.Add(new MeshPart(d.Asset+"_gun","GunPitch",true){ PivotAt=gunAxis });

			bool hasRamp = AssetLib.Has(d.Asset+"_ramp");
			// The ramp hinge defaults to 0.6 up at the rear face of the body bounds; the ramp part
			// is added only if its mesh exists.
			Vector3 rampAxis = P("mem_ramp_axis", new Vector3(0, 0.6f, b.min.z));
			if (hasRamp) spec.Meshes.Add(new MeshPart(d.Asset+"_ramp","Ramp",true){ PivotAt=rampAxis });

			for (int i=0;i<wheels.Count;i++) spec.Meshes.Add(new MeshPart(wheels[i],"Wheel"+i,true));

			Vector3 mz = P("mem_usti_hlavne", gunAxis+Vector3.forward), bz = P("mem_konec_hlavne", gunAxis);
			// Muzzle direction is from breech to muzzle. When the two points nearly coincide
			// (squared distance ≤ 1e-4) it falls back to +Z.
			spec.Empties.Add(new EmptySpec("MGMuzzle","GunPitch",mz,(mz-bz).sqrMagnitude>1e-4f? (mz-bz).normalized : Vector3.forward));

			// crewed ring gun: a gunner frame turning with the ring and grips on the gun
			if (!d.RemoteGun) {
				// Grips sit just above the breech point at the rear of the gun mesh, ±0.085·scale
				// to each side. At scale 1.1 that is ±0.0935, and the gunner frame is 0.55 lower
				// and 0.44 further back.
				Bounds gb = MachineKit.MeshBounds(d.Asset+"_gun", xf); float scale = d.Scale;
				Vector3 gripBase = new Vector3(bz.x, bz.y+0.01f*scale, gb.min.z+0.06f*scale);
				// An empty gun mesh (bounds size near zero) puts the grip base 0.62·scale behind
				// the breech instead.
				if (gb.size.sqrMagnitude<1e-4f) gripBase = bz+new Vector3(0,0.01f,-0.62f)*scale;
				Vector3 gunFrame = new Vector3(gripBase.x, gripBase.y-0.5f*scale, gripBase.z-0.4f*scale);
				// The frame belongs to GunYaw and the grips to GunPitch, so the gunner turns with
				// the ring while the hands follow the elevation.
				spec.Empties.Add(new EmptySpec("GunnerFrame","GunYaw",gunFrame,Vector3.forward));
				spec.Empties.Add(new EmptySpec("GunGripL","GunPitch",gripBase+new Vector3(-0.085f*scale,0,0),Vector3.forward));
				spec.Empties.Add(new EmptySpec("GunGripR","GunPitch",gripBase+new Vector3(0.085f*scale,0,0),Vector3.forward));
			}

			// Turns a seat point into a position. A missing point gives the body centre. Otherwise
			// it applies the hatch lowering, transforms the point, lifts it 0.12·scale and passes
			// it through MachineKit.UnderRoof with 0.97.
			Func<string,Vector3> seatPos = s => { if (!m.HasPt(s)) return b.center; Vector3 lp = m.Pts[s]; if (d.InteriorY>0 && lp.y>d.HatchY) lp.y = d.InteriorY; return MachineKit.UnderRoof(d.Asset, xf, xf.MultiplyPoint3x4(lp) + Vector3.up*0.12f*d.Scale, 0.97f); };
			// Only crew points become real seats (KeepAI false). Cargo points become "Cargo"
			// empties with a facing taken from their "seatf" point, as on the boat.
			foreach (string s in d.CrewSeatPts) spec.Seats.Add(new SeatSpec(seatPos(s), Vector3.forward){KeepAI=false});
			for (int i=0;i<d.CargoPts.Length;i++) {
				string s = d.CargoPts[i];
				Vector3 f = Vector3.forward;
				string fk = "seatf"+s.Substring(4);
				if (m.HasPt(fk)) { f = xf.MultiplyVector(-m.Pts[fk]); f.y=0; if (f.sqrMagnitude<1e-4f) f = Vector3.forward; f.Normalize(); }
				spec.Empties.Add(new EmptySpec("Cargo"+i,null,seatPos(s),f));
			}
			// The single collision box is the body bounds shrunk to 90% wide, 85% high and 95%
			// long.
			spec.Boxes.Add(new Bounds(b.center, Vector3.Scale(b.size, new Vector3(0.9f,0.85f,0.95f))));

			GameObject prefab = MachineKit.MakeBase(spec);
			Transform hull = prefab.transform.FindDeep("Base");
			Transform yawT = prefab.transform.FindDeep("GunYaw");
			Transform pitchT = prefab.transform.FindDeep("GunPitch");
			// The frame is moved under the yaw part as well as the pitch part. MakeBase may place
			// a part's empties on its own.
			if (pitchT!=null && yawT!=null) pitchT.SetParent(yawT);
			Transform frameT = prefab.transform.FindDeep("GunnerFrame");
			if (frameT!=null && yawT!=null) frameT.SetParent(yawT);

			int n = d.CrewRiders.Length;
			SeatPoser poser = hull.gameObject.AddComponent<SeatPoser>();
			poser.poses = new string[n]; poser.armsFree = new bool[n]; poser.noFire = new bool[n];
			// Every crew member sits, and noFire is set for every crew seat.
			for (int i=0;i<n;i++) { poser.poses[i] = "seat"; poser.noFire[i]=true; }

			DoorGun gun = hull.gameObject.AddComponent<DoorGun>();
			gun.yawPart=yawT; gun.pitchPart=pitchT; gun.space=hull;
			// Seat 1 is the Stryker's gunner seat; -1 ties the gun to no crew seat.
			gun.seat = d.RemoteGun? 1 : -1;
			gun.mg = Aircraft.MountedPublic(hull,d.Gun,prefab.transform.FindDeep("MGMuzzle"));
			// The ring can traverse ±179° from straight ahead.
			gun.arcMin = -179;gun.arcMax=179;gun.home=0;
			gun.minPitch=-10; gun.maxPitch=60;
			gun.slew = 100; gun.pitchRate = 80;
			gun.burstOn = 2.0f; gun.burstOff = 0.9f;
			gun.loop = "";

			IFV ifv = hull.gameObject.AddComponent<IFV>();
			ifv.wheeled=true; ifv.speed=d.Speed; ifv.turnRate=d.TurnRate;
			// The IFV footprint half-extents are 40% of the body length and width.
			ifv.halfLen=b.size.z*0.4f; ifv.halfWid=b.size.x*0.4f;
			ifv.cannonSound=""; ifv.engineLoop=d.EngineLoop;
			ifv.wheelRadius = d.WheelRadius*d.Scale;
			ifv.crewSeats = n;
			// Cargo empties count as boardable benches. Dismounting is set at range 45, and
			// engagement at 30–55.
			ifv.boardable=true; ifv.cargoCount=d.CargoPts.Length; ifv.dismountRange=45;
			ifv.engageMin=30; ifv.engageMax=55;
			ifv.exhaust = new Vector3(b.max.x*0.6f, b.max.y*0.6f, b.center.z);
			Transform leaf = prefab.transform.FindDeep("Ramp");
			if (leaf!=null) {
				Bounds rb = MachineKit.MeshBounds(d.Asset+"_ramp", xf);
				// The ramp opens by ±97° toward the side its mesh hangs on, taken from the sign of
				// the ramp centre z against the hull centre. The exit point lies 0.8 beyond the
				// hinge on that side.
				float sg = Mathf.Sign(rb.center.z - b.center.z);
				ifv.ramp=leaf; ifv.rampOpen=sg*97f; ifv.exitA=new Vector3(rb.center.x,0, rampAxis.z+sg*0.8f);
			}
			else ifv.exitA=new Vector3(0,0,b.min.z-1.2f);
			ifv.sideExits=false;

			HealthHandler hp0 = prefab.GetComponentInChildren<HealthHandler>(true);
			VehicleArmor armour = (hp0!=null? hp0.gameObject : hull.gameObject).AddComponent<VehicleArmor>();
			armour.front=d.Front; armour.side=d.Side; armour.rear=d.Rear; armour.top=d.Top; armour.hull=hull;

			UnitBlueprint[] riders = new UnitBlueprint[n];
			// Each crew key is looked up in Units.All; a missing key leaves null.
			for (int i=0;i<n;i++) Units.All.TryGetValue(d.CrewRiders[i], out riders[i]);
			UnitBlueprint u = Units.Make(new UnitSpec{Key=d.Key,Display=d.Display,Desc=d.Desc,Template="UNIT_SECRET_WITCH_BROOM",Base=prefab,
				Right=null,TwoHanded=false,SizeRandom=0f,
				Health=d.Health,Cost=d.Cost,Icon=AssetLib.Icon(d.Asset)});
			u.fistRef=null;
			// The riders are assigned only when every crew key resolved. A single miss leaves the
			// vehicle with no crew assigned.
			bool all=true; foreach (var r in riders) if (r==null) all=false;
			if (all) R.Set(u,"Riders",riders);
			if (MachineKit.BodyMeshes.TryGetValue(d.Key, out Mesh bm)) R.Set(u,"m_placementMesh", bm);
			Plugin.Log.LogInfo($"transport {d.Key}: {wheels.Count} wheels, {d.CargoPts.Length} benches, ramp {leaf!=null}, remote gun {d.RemoteGun}");
			return u;
		}

		/// <summary>
		/// Configuration for a tracked or wheeled combat vehicle. He, Ap, GunAtgm and the TOW are
		/// keys in Content.Ord, and Coax and Coax2 are weapon spec keys. Point names select named
		/// model points, and the Vector3 fields hold model-space positions that go through xf.
		/// </summary>
		class IFVDef {
			public string Key, Display, Desc, Asset, CannonSound, EngineLoop, He, Ap, Coax;
			public float Scale=1.15f, Health=3000, Speed=7, TurnRate=36, ShellSpeed=190, ShotEvery=0.3f,
				Front,Side,Rear,Top, WheelRadius=0.3f;
			public int Cost=4000, Burst=3;
			public string GunPivotPt="mem_osahlavne", CoaxPt="mem_kulas"; // M2A2 default
			public float ShotPause=1.1f;
			public string TurretPt="mem_osaveze"; // M2A2 default
			public bool Wheeled, Tow;
			public string[] Seats, Riders;
			public Vector3? TurretPivotArma;
			public string Coax2Pt, Coax2;
			/// <summary>
			/// Each entry adds its own traversing crew gun with a seat. Crew seats come before
			/// every other seat.
			/// </summary>
			public CrewGun[] Crew;
			public string GunExtra; public Vector3 GunExtraOffset;
			public string GunAtgm; // missile fired through the main gun
			public Vector3[] SeatPosArma; // positions that get the roof clamp
			public string Casing;
			public bool AntiAir;  // aims on aircraft
		}
		/// <summary>
		/// One crew-operated gun. Yaw and Gun are suffixes added to the vehicle asset name. The
		/// point names locate the pivot, muzzle and breech. Hatch, GripL and GripR are model-space
		/// positions. Remote drops the grips and seat frame.
		/// </summary>
		class CrewGun {
			public string Yaw, Gun, YawPt, MuzzlePt, BreechPt, Weapon, Rider;
			public bool Remote; public Vector3 Hatch, GripL, GripR;
		}

		/// <summary>
		/// Any exception is logged with the key and gives null, which Build removes from the
		/// rosters.
		/// </summary>
		static UnitBlueprint Make(IFVDef d) { try { return MakeImpl(d); } catch (Exception e) { Plugin.Log.LogError($"vehicle {d.Key} failed: {e}"); return null; } }

		/// <summary>
		/// Returns the lower of cur and the lowest transformed vertex of the mesh; a mesh that
		/// fails to load leaves cur unchanged.
		/// </summary>
		static float MinY(string key, Matrix4x4 xf, float cur) {
			Mwm m = AssetLib.Load(key); if (m==null) return cur;
			foreach (Vector3 v in m.P) cur = Mathf.Min(cur, xf.MultiplyPoint3x4(v).y);
			return cur;
		}

		static UnitBlueprint MakeImpl(IFVDef d) {
			// A missing main model returns null quietly, without logging.
			if (!AssetLib.Has(d.Asset)) return null;
			Mwm m = AssetLib.Load(d.Asset);
			Matrix4x4 xf = MachineKit.ArmaXf(d.Asset, d.Scale, 0f);

			List<string> wheels = new List<string>();
			// Every suffix that has a matching asset becomes a wheel part, numbered Wheel0, Wheel1
			// and so on in this list's order.
			string[] wheelSuffixes = { "_w0","_w1","_w2","_w3","_w4","_w5","_w6","_w7",
				"_wl1","_wl2","_wl3","_wl4","_wl5","_wl6","_wl7",
				"_wr1","_wr2","_wr3","_wr4","_wr5","_wr6","_wr7",
				"_sl","_sr","_il","_ir" };
			foreach (string ws in wheelSuffixes) if (AssetLib.Has(d.Asset+ws)) wheels.Add(d.Asset+ws);

			// Unlike MakeTransport, only wheel meshes are scanned and the minimum starts at 0.
			// Only wheel vertices below the original origin raise the vehicle, and with no wheel
			// meshes it gets no vertical shift.
			float minY = 0f;
			foreach (string w in wheels) minY = MinY(w, xf, minY);
			Bounds b0 = MachineKit.MeshBounds(d.Asset, xf);
			xf = Matrix4x4.Translate(new Vector3(-b0.center.x, -minY, -b0.center.z))*xf;

			Bounds b = MachineKit.MeshBounds(d.Asset, xf);
			Func<string,Vector3,Vector3> P = (pt,fb) => m.HasPt(pt)? xf.MultiplyPoint3x4(m.Pts[pt]) : fb;

			MachineSpec spec = new MachineSpec{ Key=d.Key, Xf=xf, Mass=20000 };
			spec.Meshes.Add(new MeshPart(d.Asset,"Body",false));

			// An explicit TurretPivotArma (a model-space point) takes priority. Otherwise the
			// named turret point is used, and failing that the roof centre.
			Vector3 turAxis = d.TurretPivotArma.HasValue ? xf.MultiplyPoint3x4(d.TurretPivotArma.Value) : P(d.TurretPt ?? "mem_osaveze", new Vector3(0,b.max.y,0));
			// Without the named point, the gun pivots 0.5 above the turret pivot.
			Vector3 gunAxis = P(d.GunPivotPt, turAxis+Vector3.up*0.5f);
			spec.Meshes.Add(new MeshPart(d.Asset+"_tur","Turret",true){ PivotAt=turAxis });
			spec.Meshes.Add(new MeshPart(d.Asset+"_gun","Gun",true){ PivotAt=gunAxis });
			if (d.GunExtra!=null && AssetLib.Has(d.GunExtra)) spec.Meshes.Add(new MeshPart(d.GunExtra,"GunExtra",false)
				{ Xf=xf*Matrix4x4.Translate(d.GunExtraOffset) });
			// Tow must be requested and the "_tow" mesh present. The launcher pivot defaults to
			// the gun pivot.
			bool hasTow = d.Tow && AssetLib.Has(d.Asset+"_tow");
			Vector3 towAxis = P("mem_launcher_axisx", gunAxis);
			if (hasTow) spec.Meshes.Add(new MeshPart(d.Asset+"_tow","TOW",true){ PivotAt=towAxis });

			bool hasRamp = AssetLib.Has(d.Asset+"_ramp");
			Vector3 rampAxis = P("mem_ramp_axis", new Vector3(0, 0.6f, b.min.z));
			if (hasRamp) spec.Meshes.Add(new MeshPart(d.Asset+"_ramp","Ramp",true){ PivotAt=rampAxis });

			// side doors, each pivoting at its hinge
			Dictionary<string,Vector3> doors = new Dictionary<string,Vector3>();
			foreach (string s in new[]{"lt","lb","rt","rb"}) {
				string key = d.Asset+"_d"+s;
				if (!AssetLib.Has(key)) continue;
				Bounds db = MachineKit.MeshBounds(key, xf);
				Vector3 hinge;
				if (s[1]=='t')
					hinge = new Vector3(Mathf.Abs(db.min.x)>Mathf.Abs(db.max.x)? db.min.x : db.max.x, db.center.y, db.max.z);
				else hinge = P("mem_hatch_"+s+"_axis", new Vector3(db.center.x, db.min.y, db.center.z));
				// Bottom doors keep only the X and Y of that hinge; Z is forced to the door's
				// centre.
				hinge.z = s[1]=='t' ? hinge.z : db.center.z;
				doors[s]=hinge;
				spec.Meshes.Add(new MeshPart(key,"Door"+s.ToUpperInvariant(),true){ PivotAt=hinge });
			}

			for (int i=0;i<wheels.Count;i++) spec.Meshes.Add(new MeshPart(wheels[i],"Wheel"+i,true));

			Vector3 mz = P("mem_usti_hlavne", gunAxis+Vector3.forward*2), bz = P("mem_konec_hlavne", gunAxis);
			// Directions of 0.1 or less in length fall back to +Z. Both coax muzzles share this
			// direction.
			Vector3 dir = mz-bz; dir = dir.sqrMagnitude>0.01f? dir.normalized : Vector3.forward;
			spec.Empties.Add(new EmptySpec("Muzzle","Gun",mz,dir));
			// Without its named point, the coax sits 0.4 to the side of the main muzzle; the
			// second coax sits 0.4 above.
			spec.Empties.Add(new EmptySpec("CoaxMuzzle","Gun",P(d.CoaxPt, mz-Vector3.right*0.4f),dir));
			if (d.Coax2Pt!=null) spec.Empties.Add(new EmptySpec("Coax2Muzzle","Gun",P(d.Coax2Pt, mz+Vector3.up*0.4f),dir));
			if (hasTow) spec.Empties.Add(new EmptySpec("TOWMuzzle","TOW",P("mem_spice_rakety", towAxis+Vector3.forward),Vector3.forward));

			int numCrew = d.Crew!=null ? d.Crew.Length : 0;
			for (int i=0;i<numCrew;i++) {
				CrewGun c = d.Crew[i];
				Vector3 yaw = P(c.YawPt, turAxis);
				string yN = "CrewYaw"+i, gN = "CrewGun"+i;
				spec.Meshes.Add(new MeshPart(d.Asset+c.Yaw, yN, true){ PivotAt=yaw });
				// The yaw and gun parts of a crew gun both pivot at the yaw point, so the gun
				// elevates about the ring centre.
				spec.Meshes.Add(new MeshPart(d.Asset+c.Gun, gN, true){ PivotAt=yaw });
				Vector3 cm = P(c.MuzzlePt, yaw+Vector3.forward), cb = P(c.BreechPt, yaw);
				spec.Empties.Add(new EmptySpec("CrewMuzzle"+i, gN, cm, (cm-cb).sqrMagnitude>1e-4f? (cm-cb).normalized : Vector3.forward));
				// remote ring: no hands on it, so no grips
				if (!c.Remote) {
					spec.Empties.Add(new EmptySpec("GripL"+i,gN,xf.MultiplyPoint3x4(c.GripL),Vector3.forward));
					spec.Empties.Add(new EmptySpec("GripR"+i,gN,xf.MultiplyPoint3x4(c.GripR),Vector3.forward));
					spec.Empties.Add(new EmptySpec("SeatFrame"+i,yN,xf.MultiplyPoint3x4(c.Hatch),Vector3.forward));
				}
				// The crew seat is at the hatch position. Seats go in this order: crew, then
				// SeatPosArma seats, then named Seats. nCrew, the poser arrays and the riders all
				// follow that order.
				spec.Seats.Add(new SeatSpec(xf.MultiplyPoint3x4(c.Hatch), Vector3.forward){KeepAI=false});
			}
			if (d.SeatPosArma!=null)
				foreach (Vector3 pArma in d.SeatPosArma)
					spec.Seats.Add(new SeatSpec(MachineKit.UnderRoof(d.Asset,xf,xf.MultiplyPoint3x4(pArma),0.97f), Vector3.forward){KeepAI=true});
			foreach (string s in d.Seats) {
				Vector3 pt = m.HasPt(s)? xf.MultiplyPoint3x4(m.Pts[s]) : b.center;
				Vector3 f = Vector3.forward;
				string fk = "seatf"+s.Substring(4);
				// Same facing rule as the boat: a negated, flattened "seatf" vector, or +Z when
				// the flattened vector is near zero.
				if (m.HasPt(fk)) { f = xf.MultiplyVector(-m.Pts[fk]); f.y=0; if (f.sqrMagnitude<1e-4f) f = Vector3.forward; f.Normalize(); }
				spec.Seats.Add(new SeatSpec(MachineKit.UnderRoof(d.Asset,xf,pt+Vector3.up*0.12f*d.Scale,0.97f), f){KeepAI=true});
			}
			spec.Boxes.Add(new Bounds(b.center, Vector3.Scale(b.size, new Vector3(0.92f,0.9f,0.95f))));

			Bounds tb = MachineKit.MeshBounds(d.Asset+"_tur", xf);
			// The turret box centre is capped 0.4 above the hull top, its height is capped at 1,
			// and it keeps 80% of the turret's width and length.
			spec.Boxes.Add(new Bounds(new Vector3(tb.center.x,Mathf.Min(tb.center.y, b.max.y+0.4f),tb.center.z),
				new Vector3(tb.size.x*0.8f, Mathf.Min(tb.size.y,1f), tb.size.z*0.8f)));

			GameObject prefab = MachineKit.MakeBase(spec);
			Transform hull = prefab.transform.FindDeep("Base");
			Transform turT = prefab.transform.FindDeep("Turret");
			Transform gunT = prefab.transform.FindDeep("Gun");
			Transform towT = prefab.transform.FindDeep("TOW");
			if (gunT!=null && turT!=null) gunT.SetParent(turT);
			if (towT!=null && turT!=null) towT.SetParent(turT);

			// The total seat count is crew guns plus named Seats plus SeatPosArma positions.
			int nCrew = numCrew + d.Seats.Length + (d.SeatPosArma!=null?d.SeatPosArma.Length:0);
			SeatPoser poser = hull.gameObject.AddComponent<SeatPoser>();
			poser.poses = new string[nCrew]; poser.armsFree = new bool[nCrew]; poser.noFire = new bool[nCrew];
			// Only crew who are not on a remote gun stand; every other seat sits, and none fires
			// from the seat.
			for (int i=0;i<nCrew;i++) { poser.poses[i] = i<numCrew && !d.Crew[i].Remote ? "stand" : "seat"; poser.noFire[i] = true; }
			if (d.GunExtra!=null && gunT!=null && AssetLib.Has(d.GunExtra)) {
				Transform ge = prefab.transform.FindDeep("GunExtra");
				if (ge!=null) ge.SetParent(gunT);
			}
			for (int i=0;i<numCrew;i++) {
				Transform yT = prefab.transform.FindDeep("CrewYaw"+i);
				Transform gT = prefab.transform.FindDeep("CrewGun"+i);
				if (yT==null || gT==null || turT==null) continue;
				// Crew gun under its yaw part, yaw part under the turret, so hatch guns traverse
				// with the main turret on top of their own arc. Guns whose parts or turret are
				// missing get no DoorGun at all.
				gT.SetParent(yT); yT.SetParent(turT);
				DoorGun g = hull.gameObject.AddComponent<DoorGun>();
				// DoorGun seat i matches crew seat i. The gun works in turret space, and noArmour
				// is set.
				g.seat = i; g.yawPart = yT; g.pitchPart = gT; g.space = turT;
				g.mg = Aircraft.MountedPublic(hull, d.Crew[i].Weapon, prefab.transform.FindDeep("CrewMuzzle"+i));
				g.arcMin=-179; g.arcMax=179; g.home=0; g.minPitch=-12; g.maxPitch=55; g.slew=90; g.pitchRate=70;
				g.burstOn = 2.0f; g.burstOff = 1.0f;
				g.loop = ""; g.noArmour = true;
			}
			IFV ifv = hull.gameObject.AddComponent<IFV>();
			ifv.wheeled=d.Wheeled; ifv.speed=d.Speed; ifv.turnRate=d.TurnRate;
			ifv.halfLen=b.size.z*0.4f; ifv.halfWid=b.size.x*0.4f;
			ifv.cannonSound=d.CannonSound; ifv.engineLoop=d.EngineLoop;
			// A set Casing wins, even an empty one. Otherwise: Cannon25 gives "25"; He "HE30"
			// gives "30R" before the Cannon30 check (so the BTR-82A gets "30R" while the Warrior's
			// HE30W gives "30"); anything else gives "stub".
			ifv.casing = d.Casing ?? (d.CannonSound=="Cannon25" ? "25" : d.He=="HE30" ? "30R"
				: d.CannonSound=="Cannon30" ? "30" : "stub");
			ifv.heShell = Content.Ord.TryGetValue(d.He, out GameObject he)? he : null;
			ifv.apShell = Content.Ord.TryGetValue(d.Ap, out GameObject ap)? ap : null;
			// The TOW missile is used only if the launcher mesh exists. A GunAtgm found in
			// Content.Ord replaces it and marks the missile as fired through the gun.
			ifv.atgm = hasTow && Content.Ord.TryGetValue("TOW", out GameObject tw)? tw : null;
			if (d.GunAtgm!=null && Content.Ord.TryGetValue(d.GunAtgm, out GameObject gtw)) { ifv.atgm=gtw; ifv.gunLaunched=true; }
			ifv.shellSpeed=d.ShellSpeed; ifv.shotEvery=d.ShotEvery; ifv.burstShots=d.Burst;
			ifv.wheelRadius = d.WheelRadius*d.Scale;
			ifv.turret=turT; ifv.gun=gunT; ifv.tow=towT;
			ifv.muzzle=prefab.transform.FindDeep("Muzzle");
			ifv.towMuzzle=prefab.transform.FindDeep("TOWMuzzle");
			ifv.coax = Aircraft.MountedPublic(hull, d.Coax, prefab.transform.FindDeep("CoaxMuzzle"));
			if (d.Coax2!=null) ifv.coax2 = Aircraft.MountedPublic(hull, d.Coax2, prefab.transform.FindDeep("Coax2Muzzle"));
			ifv.crewSeats = numCrew;
			ifv.burstPause = d.ShotPause;
			// Heavy applies only from a front armour of 400 up, which here means the four main
			// battle tanks.
			ifv.heavy = d.Front>=400;
			ifv.antiAir=d.AntiAir;
			// Anti-air vehicles get 85° elevation, faster traverse and elevation, and a 220 range.
			if (d.AntiAir) { ifv.maxElev=85; ifv.elevRate=80; ifv.turretRate=110; ifv.maxRange=220; }
			ifv.exhaust = P("mem_vyfuk_konec", new Vector3(b.max.x*0.6f, b.max.y*0.7f, b.center.z));

			if (towT!=null) { // stow the launcher to whichever side this model hangs it
				Bounds tob = MachineKit.MeshBounds(d.Asset+"_tow", xf);
				// side is +1 when the launcher mesh lies on +X of its pivot; the stow angle is
				// then -90°, and +90° on the other side.
				float side = Mathf.Sign(tob.center.x - towAxis.x);
				ifv.towStow = -side*90f;
			}
			Transform leaf = prefab.transform.FindDeep("Ramp");
			if (leaf!=null) {
				Bounds rb = MachineKit.MeshBounds(d.Asset+"_ramp", xf);
				float sg = Mathf.Sign(rb.center.z - b.center.z);
				ifv.ramp=leaf; ifv.rampOpen=sg*97f; ifv.exitA=new Vector3(rb.center.x,0, rampAxis.z+sg*0.7f);
				ifv.sideExits=false;
			}
			// No ramp and no doors gives a single exit 0.9 behind the rear face.
			if (leaf==null && doors.Count==0) { ifv.exitA=new Vector3(0,0,b.min.z-0.9f); ifv.sideExits=false; }
			if (doors.Count>0) {
				foreach (KeyValuePair<string, Vector3> kv in doors) {
					string s = kv.Key; Vector3 hinge = kv.Value;
					Transform leaf2 = prefab.transform.FindDeep("Door"+s.ToUpperInvariant());
					// Door angles flip with the side of the hinge: top doors swing 90°, bottom
					// doors 70°.
					float side = Mathf.Sign(hinge.x);
					if (s=="lt") { ifv.doorLT=leaf2; ifv.doorLTAng=-90*side; }
					if (s=="rt") { ifv.doorRT=leaf2; ifv.doorRTAng=-90*side; }
					if (s=="lb") { ifv.doorLB=leaf2; ifv.doorLBAng=-70*side; }
					if (s=="rb") { ifv.doorRB=leaf2; ifv.doorRBAng=-70*side; }
				}
			}
			if (doors.Count>0) {
				// When only one side has doors, the other side's exit uses a unit vector. With no
				// left doors, leftE = (1,0,0) and exitA becomes (1.75,0,0).
				Vector3 leftE = doors.ContainsKey("lb")? doors["lb"] : doors.ContainsKey("lt")? doors["lt"] : Vector3.right;
				Vector3 rightE = doors.ContainsKey("rb")? doors["rb"] : doors.ContainsKey("rt")? doors["rt"] : Vector3.left;
				// Exits are pushed 0.75 outward past each hinge. Side doors replace any exit that
				// the ramp set above.
				ifv.exitA = new Vector3(leftE.x +Mathf.Sign(leftE.x )*0.75f, 0, leftE.z );
				ifv.exitB = new Vector3(rightE.x+Mathf.Sign(rightE.x)*0.75f, 0, rightE.z);
				ifv.sideExits=true;
			}

			HealthHandler hp = prefab.GetComponentInChildren<HealthHandler>(true);
			VehicleArmor armour = (hp!=null? hp.gameObject : hull.gameObject).AddComponent<VehicleArmor>();
			armour.front=d.Front; armour.side=d.Side; armour.rear=d.Rear; armour.top=d.Top; armour.hull=hull;

			UnitBlueprint[] riders = new UnitBlueprint[nCrew];
			for (int i=0;i<nCrew;i++) {
				// Crew seats take their rider from Crew. Later seats take Riders in order, and a
				// short or missing Riders list leaves null.
				UnitBlueprint r = null; string nm = i<numCrew ? d.Crew[i].Rider : (d.Riders!=null && i-numCrew<d.Riders.Length?d.Riders[i-numCrew]:null);
				if (nm!=null) Units.All.TryGetValue(nm, out r);
				riders[i]=r;
			}
			UnitBlueprint u = Units.Make(new UnitSpec{Key=d.Key,Display=d.Display,Desc=d.Desc,Template="UNIT_SECRET_WITCH_BROOM",Base=prefab,
				Right=null,TwoHanded=false,SizeRandom=0f,
				Health=d.Health,Cost=d.Cost,Icon=AssetLib.Icon(d.Asset)});
			u.fistRef=null;
			int nulls=0; foreach (var r in riders) if (r==null) nulls++;
			// Riders are assigned only when every one resolved; otherwise a warning reports how
			// many are missing.
			if (nulls==0) R.Set(u,"Riders",riders); else Plugin.Log.LogWarning($"vehicle {d.Key}: {nulls} passenger types missing - no squad aboard");
			if (MachineKit.BodyMeshes.TryGetValue(d.Key, out Mesh bm)) R.Set(u,"m_placementMesh", bm);
			Plugin.Log.LogInfo($"vehicle {d.Key}: {wheels.Count} wheels, turret {turT!=null}, TOW {towT!=null}, ramp {leaf!=null}, doors {doors.Count}, {d.Seats.Length} seats");
			return u;
		}

		public static void Build() {
			// The whole ground roster needs the Bradley or the BTR model; without either, nothing
			// is registered here, not even the transports.
			if (!AssetLib.Has("v_m2a2") && !AssetLib.Has("v_btr")) { Plugin.Log.LogWarning("vehicles: meshes missing, skipped"); return; }

			Dictionary<string,GameObject> B = Content.Bullets;
			Color ember = new Color(1f,0.55f,0.25f);
			Color tracer = new Color(0.4f,1f,0.35f);
			// The shells are created before Make runs, because MakeImpl looks up He, Ap and "TOW"
			// in Content.Ord by key.
			Content.OrdPrefab("HE25", Content.RocketModel(0.16f,0.018f,ember,ember,false), o => {
				o.directDamage=70; o.penMM=12; o.vehicleDamage=40; o.blastRadius=2.6f; o.blastDamage=75;
				o.blastForce=7; o.blastPen=0; o.fxSize=0.6f; o.boomSound="Shell30"; o.gravity=4; o.life=3; });
			Content.OrdPrefab("AP25", Content.RocketModel(0.16f,0.014f,ember,ember,false), o => {
				o.directDamage=120; o.penMM=60; o.vehicleDamage=180; o.gravity=2; o.life=3; });
			Content.OrdPrefab("HE30", Content.RocketModel(0.17f,0.02f,tracer,tracer,false), o => {
				o.directDamage=80; o.penMM=14; o.vehicleDamage=45; o.blastRadius=2.8f; o.blastDamage=85;
				o.blastForce=7; o.blastPen=0; o.fxSize=0.65f; o.boomSound="Shell30"; o.gravity=4; o.life=3; });
			Content.OrdPrefab("AP30", Content.RocketModel(0.17f,0.015f,tracer,tracer,false), o => {
				o.directDamage=120; o.penMM=55; o.vehicleDamage=170; o.gravity=2; o.life=3; });
			Content.OrdPrefab("TOW", Content.RocketModel(1.15f,0.075f,Pal.Olive,Pal.C(5921352),true), o => {
				o.directDamage=800; o.penMM=800; o.heat=true; o.vehicleDamage=2400;
				o.blastRadius=3.6f; o.blastDamage=260; o.blastForce=12; o.fxSize=1.8f; o.boomSound="ExplL";
				// Command guidance with a 5 s motor, a speed cap of 70 and a 12 s life.
				o.guide=Ordnance.Guide.Command; o.turnRate=32; o.thrust=30; o.motorTime=5; o.maxSpeed=70;
				o.smoke=0.25f; o.smokeSize=0.45f; o.life=12; });

			// hull coax guns - invisible
			Weapons.Gun(new GunSpec{Key="M240C",Display="M240C Coax",Sound="M240",Invisible=true,Projectile=B["coaxN"],Burst=6,BurstDelay=0.085f,Cooldown=0.7f,Reload=0,
				Mag=100000,Spread=1.2f,Range=80,ShootRecoil=0,TorsoRecoil=0,Mass=4,Cost=0});
			Weapons.Gun(new GunSpec{Key="PKTC",Display="PKT Coax",Sound="PKM",Invisible=true,Projectile=B["coaxR"],Burst=6,BurstDelay=0.09f,Cooldown=0.7f,Reload=0,
				Mag=100000,Spread=1.3f,Range=80,ShootRecoil=0,TorsoRecoil=0,Mass=4,Cost=0});
			// Shortened names for the gear slots used by the imported crew props.
			const Landfall.TABS.UnitRig.GearType G_HEAD = Landfall.TABS.UnitRig.GearType.Head;
			const Landfall.TABS.UnitRig.GearType G_TORSO = Landfall.TABS.UnitRig.GearType.Torso;

			if (AssetLib.Has("v_m1a2")) {
				Content.OrdPrefab("AP120", Content.RocketModel(0.6f,0.02f,new Color(1f,0.6f,0.3f),Pal.C(3355443),true), o => {
					o.directDamage=600; o.penMM=750; o.vehicleDamage=1500; o.gravity=1; o.life=3; });
				Content.OrdPrefab("HE120", Content.RocketModel(0.7f,0.06f,Pal.C(3815984),Pal.C(9079408),false), o => {
					o.directDamage=400; o.penMM=120; o.heat=true; o.vehicleDamage=500;
					o.blastRadius=5.5f; o.blastDamage=200; o.blastForce=12; o.blastPen=20; o.fxSize=1.9f;
					o.boomSound="ExplL"; o.gravity=2; o.life=3; });
				Weapons.Gun(new GunSpec{Key="M2C",Display="M2HB .50 (Tank)",Sound="M2HB",Invisible=true,Projectile=B["50HMG"],Burst=5,BurstDelay=0.11f,Cooldown=0.8f,Reload=0,
					Mag=100000,Spread=1.3f,Range=120,ShootRecoil=0,TorsoRecoil=0,Mass=4,Cost=0});
				Weapons.Gun(new GunSpec{Key="M240L",Display="M240 (Loader)",Sound="M240",Invisible=true,Projectile=B["coaxN"],Burst=6,BurstDelay=0.085f,Cooldown=0.7f,Reload=0,
					Mag=100000,Spread=1.4f,Range=90,ShootRecoil=0,TorsoRecoil=0,Mass=4,Cost=0});
				Gear.ImportedProp("cvc","CVC Tanker Helmet",G_HEAD,"head","h_cvc",Gear.HeadFit(1.04f));
				Gear.ImportedProp("crewvest","SPCS Crewman Vest",G_TORSO,"torso","v_crewman",Gear.ChestFit(1f));
				ArmorSpec tankerArmor = new ArmorSpec{ helmet=1.2f, helmetCover=0.7f, plates=3.6f, plateCover=0.6f, soft=1.5f, blast=0.8f };
				// Collects the props that exist and are not null, as CrewProps does, so a missing
				// prop only thins the kit.
				Func<string[],List<GameObject>> CP = keys => {
					var l = new List<GameObject>(); foreach (var k in keys) if (Gear.Props.TryGetValue(k,out var p) && p!=null) l.Add(p); return l; };
				// The tank crew units must exist before Make, since it resolves crew riders by key
				// and skips the rider assignment if any is missing.
				foreach (string[] t in new[]{ new[]{"TankCommander","M1 Tank Commander"}, new[]{"TankLoader","M1 Loader"} }) {
					UnitBlueprint dd = Units.Make(new UnitSpec{
						Key=t[0],Display=t[1],Desc="Abrams crewman in a CVC helmet and SPCS crewman vest, standing in his hatch on his gun.", Right=null,
						Props=CP(new[]{"ocp_shirt","ocp_pants","boots_us","cvc","crewvest","gloves"}),
						Health=110, Cost=0, Armor=tankerArmor,
						Icon=AssetLib.Icon("h_cvc")});
					dd.excludeFromWinCondition=true;
				}

				// The .50 over the gun is offset (-0.016,2.274,-4.022) minus (0,1.378,-1.156),
				// which is (-0.016,0.896,-2.866) in model space.
				US.Add(Make(new IFVDef{ Key="M1A2SEPv3",Display="M1A2 SEPv3 Abrams",Asset="v_m1a2",Scale=1.1f,
					Health=7000,Cost=9500,
					Desc="Main battle tank with the TUSK kit: 120mm (sabot at armour, AMP high-explosive at infantry), coax M240 and a .50 over the gun; the commander works his .50 and the loader his M240 from the hatches. Composite armour shrugs off almost anything from the front.",
					CannonSound="Cannon120", EngineLoop="EngineTurbine", He="HE120", Ap="AP120",
					Coax="M240C", Coax2="M2C",
					TurretPivotArma=new Vector3(-0.03f,1.6f,-0.35f),
					GunPivotPt="mem_main_gun_axis", CoaxPt="mem_usti_hlavne2", Coax2Pt="mem_m2_b_machinegun",
					Speed=9,TurnRate=32,ShellSpeed=260,ShotEvery=5.0f,ShotPause=5.0f,Burst=1, WheelRadius=0.32f,
					Front=650,Side=90,Rear=45,Top=40,
					Seats=new string[0], Riders=new string[0],
					GunExtra="w_m2tank", GunExtraOffset=new Vector3(-0.016f, 2.274f, -4.022f)-new Vector3(0,1.378f,-1.156f),
					Crew=new[]{
						new CrewGun{Yaw="_cmd",Gun="_cmdg",YawPt="mem_commander_gun_axis",
							MuzzlePt="mem_m2_a_machinegun_start",BreechPt="mem_m2_a_machinegun",
							Weapon="M2C",Rider="TankCommander", Remote=true, Hatch=new Vector3(-0.6f,1.35f,-0.2f)},
						new CrewGun{Yaw="_ldr",Gun="_ldrg",YawPt="mem_loader_gun_axis",
							MuzzlePt="mem_usti_hlavne_loader",BreechPt="mem_konec_hlavne_loader",
							Weapon="M240L",Rider="TankLoader", Hatch=new Vector3(0.42f,2.30f,0.45f),
							GripL=new Vector3(0.37f,2.66f,-0.3f), GripR=new Vector3(0.47f,2.6f,0f)},
					} }));
			}
			// The Bradley rider keys are not created in this file; if any is missing, Make logs a
			// warning and the Bradley carries no squad.
			US.Add(Make(new IFVDef{ Key="M2A2",Display="M2A2 Bradley",Asset="v_m2a2",Scale=1.15f,
				Health=3400,Cost=5200,
				Desc="Infantry fighting vehicle: 25mm M242 Bushmaster (HE at infantry, AP at armour), M240C coax and a TOW launcher it raises whenever it halts. Carries six infantry who dismount down the rear ramp.",
				CannonSound="Cannon25", EngineLoop="EngineTracked", He="HE25", Ap="AP25", Tow=true, Coax="M240C",
				Speed=7.5f,TurnRate=40,ShellSpeed=200,ShotEvery=0.30f,Burst=3,WheelRadius=0.3f, Front=45,Side=34,Rear=24,Top=14,
				Seats=new[]{"seat_cargo_0","seat_cargo_1","seat_cargo_2","seat_cargo_3","seat_cargo_4","seat_cargo_5"},
				Riders=new[]{"M4Rifleman","M249Gunner","M4Grenadier","M4Rifleman","JavelinGunner","M4Rifleman"} }));

			RU.Add(Make(new IFVDef{ Key="BTR82A",Display="BTR-82A",Asset="v_btr",Scale=1.15f, Wheeled=true,
				Health=2400,Cost=3800,
				Desc="8x8 armoured personnel carrier: 30mm 2A72 (HE at infantry, AP at armour) and PKT coax. Seven motor riflemen climb out of the side doors. (Model: RHS BTR-80A, the same 30mm turret.)",
				CannonSound="Cannon30", EngineLoop="EngineWheeled",
				He="HE30", Ap="AP30", Coax="PKTC",
				Speed=9,TurnRate=34,ShellSpeed=190,ShotEvery=0.22f,Burst=4,WheelRadius=0.57f, Front=16,Side=13,Rear=10,Top=8,
				Seats=new[]{"seat_cargo_0","seat_cargo_1","seat_cargo_2","seat_cargo_3","seat_cargo_4","seat_cargo_5","seat_cargo_6"},
				Riders=new[]{"AKRifleman","PKMGunner","AKRifleman","RPGGunner","AKGrenadier","AKRifleman","AKRifleman"} }));

			// The T-90M and British builders are not wrapped in a try, but each vehicle still goes
			// through Make, which catches its own failures.
			BuildT90M();
			BuildBritish();
			// Transports run last and inside a try, so a failure there cannot stop the null
			// clean-up that follows.
			try { BuildTransports(); } catch (Exception e) { Plugin.Log.LogError("transports failed: "+e); }
			US.RemoveAll(x => x==null);
			RU.RemoveAll(x => x==null);
			UK.RemoveAll(x => x==null);
		}

		/// <summary>
		/// Looks up prop keys in Gear.Props and keeps only those found and not null.
		/// </summary>
		static List<GameObject> CrewProps(params string[] keys) {
			List<GameObject> propList = new List<GameObject>();
			foreach (var k in keys) if (Gear.Props.TryGetValue(k, out GameObject p) && p!=null) propList.Add(p);
			return propList;
		}

		static void BuildT90M() {
			// The whole method, including the T-72B3 and ZSU blocks below, returns here when the
			// T-90M model is missing.
			if (!AssetLib.Has("v_t90m")) return;
			Dictionary<string,GameObject> B = Content.Bullets;
			Content.OrdPrefab("AP125", Content.RocketModel(0.6f,0.02f,new Color(0.5f,1f,0.4f),Pal.C(3355443),true), o => {
				// High penetration with low gravity for a flat path; fired when the target is
				// armour.
				o.directDamage=600; o.penMM=700; o.vehicleDamage=1450; o.gravity=1; o.life=3; });
			Content.OrdPrefab("HE125", Content.RocketModel(0.7f,0.062f,Pal.C(3817520),Pal.C(9079408),false), o => {
				o.directDamage=400; o.penMM=110; o.heat=true; o.vehicleDamage=480;
				o.blastRadius=5.8f; o.blastDamage=210; o.blastForce=12; o.blastPen=20; o.fxSize=1.9f;
				o.boomSound="ExplL"; o.gravity=2; o.life=3; });
			// 9M119M Refleks: gun-launched, command-guided tandem HEAT
			Content.OrdPrefab("Refleks", Content.RocketModel(0.7f,0.06f,Pal.RuGreen,Pal.C(4080694),true), o => {
				o.directDamage=750; o.penMM=850; o.heat=true; o.tandem=true; o.vehicleDamage=2100;
				o.blastRadius=3.4f; o.blastDamage=240; o.blastForce=12; o.fxSize=1.7f; o.boomSound="ExplL";
				o.guide=Ordnance.Guide.Command; o.turnRate=32; o.thrust=40; o.motorTime=5; o.maxSpeed=95;
				o.smoke=0.18f; o.smokeSize=0.35f; o.life=12; });
			// Invisible remote 12.7 mm spec for the commander's Kord.
			Weapons.Gun(new GunSpec{Key="KordC",Display="Kord 12.7mm (Remote)",Sound="Kord",Invisible=true,Projectile=B["127"],Burst=5,BurstDelay=0.11f,Cooldown=0.8f,Reload=0,
				Mag=100000,Spread=1.2f,Range=120,ShootRecoil=0,TorsoRecoil=0,Mass=4,Cost=0});
			const Landfall.TABS.UnitRig.GearType G_HEAD = Landfall.TABS.UnitRig.GearType.Head;
			Gear.ImportedProp("tsh4","TSh-4 Tanker Helmet",G_HEAD,"head","h_tsh4",Gear.HeadFit(1.04f));
			ArmorSpec tshArmor = new ArmorSpec{ helmet=1f, helmetCover=0.6f, plates=3.4f, plateCover=0.6f, soft=1.5f, blast=0.8f };
			// Zero-cost crew blueprint for the commander seat; Make finds it under "T90Commander".
			UnitBlueprint tshCrew = Units.Make(new UnitSpec{ Key="T90Commander",Display="T-90M Commander",
				Desc="Tank commander in a TSh-4 helmet. Works the remote Kord from under armour.", Right=null,
				Props=CrewProps("emr_shirt","emr_pants","boots_ru","tsh4","6b45"),
				Health=110, Cost=0, Armor=tshArmor,
				Icon=AssetLib.Icon("h_tsh4")});
			tshCrew.excludeFromWinCondition=true;
			// The tank has no cargo, so its only seat is the commander's remote Kord. Burst 1 with
			// ShotEvery and ShotPause at 6 gives one round per six seconds.
			RU.Add(Make(new IFVDef{ Key="T90M",Display="T-90M Proryv",Asset="v_t90m",Scale=1.12f,
				Health=6500,Cost=9000,
				Desc="Russia's newest main battle tank: 125mm gun (sabot at armour, HE-FRAG at infantry), 9M119M Refleks missiles fired through the barrel at armour beyond 45 m, PKT coax and the commander's remote-controlled 12.7mm Kord. Relikt reactive armour makes the front almost impenetrable.",
				CannonSound="Cannon120", EngineLoop="EngineTracked", He="HE125", Ap="AP125", Coax="PKTC", GunAtgm="Refleks",
				TurretPt="mem_main_turret_axis", GunPivotPt="mem_main_gun_axis", CoaxPt="mem_usti_hlavne2",
				Speed=8.5f,TurnRate=34,ShellSpeed=250,ShotEvery=6.0f,ShotPause=6.0f,Burst=1, WheelRadius=0.35f,
				Front=620,Side=85,Rear=40,Top=35,
				Seats=new string[0], Riders=new string[0],
				Crew=new[]{
					new CrewGun{Yaw="_cmd",Gun="_cmdg",YawPt="mem_commander_turret_axis",
						MuzzlePt="mem_commandergun_muzzle_pos",BreechPt="mem_gun_chamber",
						Weapon="KordC",Rider="T90Commander", Remote=true, Hatch=new Vector3(-0.7f,1.15f,0.35f)},
				} }));
		// Reached only once the T-90M check passes. It reuses B and tshArmor from above.
		if (AssetLib.Has("v_t72b3")) {
			// Same projectile as the Kord spec, with slightly wider spread and a shorter range.
			Weapons.Gun(new GunSpec{Key="NSVTC",Display="NSVT 12.7mm (Cupola)",Sound="Kord",Invisible=true,Projectile=B["127"],Burst=5,BurstDelay=0.11f,Cooldown=0.85f,Reload=0,
				Mag=100000,Spread=1.4f,Range=110,ShootRecoil=0,TorsoRecoil=0,Mass=4,Cost=0});
			UnitBlueprint t72cmd = Units.Make(new UnitSpec{Key="T72Commander",Display="T-72B3 Commander",
				Desc="Tank commander in a TSh-4 helmet, standing in the cupola on the NSVT.", Right=null,
				Props=CrewProps("emr_shirt","emr_pants","boots_ru","tsh4","6b45"),
				Health=110, Cost=0, Armor=tshArmor,
				Icon=AssetLib.Icon("h_tsh4")});
			// Kept out of the win condition, like the other crew blueprints.
			t72cmd.excludeFromWinCondition=true;
			RU.Add(Make(new IFVDef{ Key="T72B3",Display="T-72B3",Asset="v_t72b3",Scale=1.12f,
				Health=5600,Cost=7200,
				Desc="Modernised T-72: 125mm 2A46M-5 (sabot at armour, HE-FRAG at infantry), 9M119M Refleks fired through the barrel at armour beyond 45 m, Sosna-U sight, PKT coax and the commander on an NSVT in his cupola. Kontakt-5 makes the front very hard to crack.",
				CannonSound="Cannon120", EngineLoop="EngineTracked",
				He="HE125", Ap="AP125", Coax="PKTC",
				CoaxPt="mem_usti_hlavne2", GunAtgm="Refleks",
				Speed=8.5f,TurnRate=34,ShellSpeed=245,ShotEvery=6.5f,ShotPause=6.5f,Burst=1, WheelRadius=0.36f,
				Front=540,Side=75,Rear=38,Top=32,
				Seats=new string[0], Riders=new string[0],
				Crew=new[]{ new CrewGun{ Yaw="_cmd",Gun="_cmdg",YawPt="mem_commander_turret_axis",
					MuzzlePt="mem_mg_end", BreechPt="mem_mg_start", Weapon="NSVTC", Rider="T72Commander",
					Hatch=new Vector3(-0.58f,2.00f,0.42f),
					GripL=new Vector3(-0.754f,2.43f,-0.13f), GripR=new Vector3(-0.39f,2.43f,-0.13f) } },
			} ));
		}
			// Also reached only after the T-90M check.
			if (AssetLib.Has("v_zsu")) {
				// 23mm proximity-fuzed round
				Content.OrdPrefab("FLAK23", Content.RocketModel(0.14f,0.016f,new Color(0.5f,1f,0.4f),
					new Color(0.5f,1f,0.4f),false), o => { o.directDamage=95; o.penMM=25; o.vehicleDamage=70;
					// A small blast radius on each 23 mm round, along with its direct hit.
					o.blastRadius=2.4f; o.blastDamage=55; o.blastForce=5; o.blastPen=0; o.fxSize=0.5f;
					o.boomSound="Shell30"; o.gravity=4; o.life=4; });
				// AntiAir sets the high elevation and range; the same flak round serves as both He
				// and Ap. Twelve-round bursts at 0.06 s with a 0.8 s pause.
				RU.Add(Make(new IFVDef{ Key="ZSU234",Display="ZSU-23-4 Shilka (Anti-Air)",Asset="v_zsu",Scale=1.12f,
					Health=2600,Cost=4200,
					Desc="Self-propelled anti-aircraft gun: the radar lays four 23mm cannons on any helicopter or jet in range and fills the sky with proximity-fuzed flak. With nothing in the air it turns them on infantry and light vehicles.",
					CannonSound="Cannon25",EngineLoop="EngineTracked",
					He="FLAK23", Ap="FLAK23", Casing="20", AntiAir=true,
					Speed=8,TurnRate=36,ShellSpeed=280,ShotEvery=0.06f,ShotPause=0.8f,Burst=12, WheelRadius=0.33f,
					Front=20,Side=15,Rear=12,Top=8,
					Seats=new string[0], Riders=new string[0] }));
		}
		}

		// The British machines: Challenger 2 and Warrior.
		static void BuildBritish() {
			// Bullets for the coax and loader guns below.
			Dictionary<string,GameObject> b = Content.Bullets;
			Color tracer = new Color(1f,0.45f,0.3f);

			// Shared coax spec for both British vehicles.
			Weapons.Gun(new GunSpec{Key="L94C",Display="L94A1 Chain Gun (Coax)",Sound="M240",Invisible=true,Projectile=b["coaxN"],Burst=7,BurstDelay=0.1f,Cooldown=0.7f,Reload=0,
				Mag=100000,Spread=1.2f,Range=80,ShootRecoil=0,TorsoRecoil=0,Mass=4,Cost=0});
			const Landfall.TABS.UnitRig.GearType G_HEAD = Landfall.TABS.UnitRig.GearType.Head;
			const Landfall.TABS.UnitRig.GearType G_TORSO = Landfall.TABS.UnitRig.GearType.Torso;
			Gear.ImportedProp("batlcrew","Batlskin Crew Helmet (MTP)",G_HEAD,"head","h_batlcrew",Gear.HeadFit(1.04f));
			Gear.ImportedProp("virtuscrew","Virtus STV (Crew)",G_TORSO,"torso","v_virtuscrew",Gear.ChestFit(1f));
			// Armour values for the British crew kit.
			ArmorSpec crewArmor = new ArmorSpec{ helmet=1.6f, helmetCover=0.7f, plates=3.5f, plateCover=0.6f, soft=1.5f, blast=0.8f };

			// The Challenger's shells, loader gun and loader unit are created only with its model.
			if (AssetLib.Has("v_chal2")) {
				Content.OrdPrefab("AP120C", Content.RocketModel(0.6f,0.02f,tracer,Pal.C(3355443),true), o => {
					o.directDamage=600; o.penMM=720; o.vehicleDamage=1500; o.gravity=1; o.life=3; });
				Content.OrdPrefab("HESH120", Content.RocketModel(0.65f,0.06f,Pal.C(5921344),Pal.C(11575360),false), o => {
					o.directDamage=450; o.penMM=140; o.heat=true; o.vehicleDamage=650;
					o.blastRadius=6.2f; o.blastDamage=230; o.blastForce=14; o.blastPen=25; o.fxSize=2.0f;
					o.boomSound="ExplL"; o.gravity=2; o.life=3; });

				Weapons.Gun(new GunSpec{Key="L7Loader",Display="L7A2 GPMG (Loader)",Sound="M240",Invisible=true,Projectile=b["coaxN"],Burst=6,BurstDelay=0.085f,Cooldown=0.7f,Reload=0,
					Mag=100000,Spread=1.4f,Range=90,ShootRecoil=0,TorsoRecoil=0,Mass=4,Cost=0});

				// The loader blueprint must exist before Make for its rider to resolve.
				UnitBlueprint ukLoader = Units.Make(new UnitSpec{Key="UKTankLoader",Display="Challenger 2 Loader",
					Desc="Royal Armoured Corps crewman in a Batlskin crew helmet, standing in his hatch on the GPMG.", Right=null,
					Props=CrewProps("mtp_shirt","mtp_pants","boots_uk","batlcrew","virtuscrew","gloves"),
					Health=110, Cost=0, Armor=crewArmor,
					Icon=AssetLib.Icon("h_batlcrew")});
				ukLoader.excludeFromWinCondition=true;

				// Casing "" is not null, so it overrides the sound-based casing choice.
				UK.Add(Make(new IFVDef{ Key="Challenger2",Display="Challenger 2",Asset="v_chal2",Scale=1.1f,
					Health=7500,Cost=9800,
					Desc="British main battle tank: rifled 120mm L30A1 firing CHARM 3 sabot at armour and HESH at everything else, L94A1 chain gun coax, and the loader on his GPMG in the hatch. Dorchester armour - the front is close to untouchable.",
					CannonSound="Cannon120", EngineLoop="EngineTracked", He="HESH120", Ap="AP120C", Coax="L94C", Casing="",
					TurretPt="mem_mainturret_axis",
					GunPivotPt="mem_maingun_axis", CoaxPt="mem_usti_hlavne3",
					Speed=8f,TurnRate=30,ShellSpeed=250,ShotEvery=5.5f,ShotPause=5.5f,Burst=1, WheelRadius=0.38f,
					Front=700,Side=100,Rear=45,Top=40,
					Seats=new string[0], Riders=new string[0],
					Crew=new[]{ new CrewGun{Yaw="_ldr",Gun="_ldrg",YawPt="mem_loaderturret_axis",MuzzlePt="mem_usti_hlavne4",BreechPt="mem_konec_hlavne4",
						Weapon="L7Loader",Rider="UKTankLoader", Hatch=new Vector3(0.61f,2.28f,0.62f), GripL=new Vector3(0.677f,2.919f,0.104f), GripR=new Vector3(0.539f,2.919f,0.104f)} }
				}));
			}

			// The Warrior's own 30 mm rounds are created only when its model exists.
			if (AssetLib.Has("v_fv510")) {
				Content.OrdPrefab("HE30W", Content.RocketModel(0.17f,0.02f,tracer,tracer,false), o => {
					o.directDamage=85; o.penMM=14; o.vehicleDamage=50; o.blastRadius=2.9f; o.blastDamage=90;
					o.blastForce=7; o.blastPen=0; o.fxSize=0.65f; o.boomSound="Shell30"; o.gravity=4; o.life=3; });
				Content.OrdPrefab("AP30W", Content.RocketModel(0.17f,0.015f,tracer,tracer,false), o => {
					o.directDamage=130; o.penMM=60; o.vehicleDamage=190; o.gravity=2; o.life=3; });

				// No named seats: six SeatPosArma positions in rows at z 1.25, 1.85 and 2.45 match
				// the six Riders keys, in order.
				UK.Add(Make(new IFVDef{ Key="Warrior",Display="FV510 Warrior",Asset="v_fv510",Scale=1.12f,
					Health=3300,Cost=5200,
					Desc="Infantry fighting vehicle: 30mm L21 RARDEN fed by three-round clips (HE at infantry, sabot at armour) and an L94A1 chain gun coax. Carries a six-man section that climbs out of the back.",
					CannonSound="Cannon30", EngineLoop="EngineTracked", He="HE30W", Ap="AP30W", Coax="L94C",
					CoaxPt="mem_machinegun_pos",
					Speed=7.5f,TurnRate=38,ShellSpeed=200,ShotEvery=0.45f,Burst=3,ShotPause=2.2f,WheelRadius=0.33f,
					Front=42,Side=30,Rear=22,Top=14,
					Seats=new string[0],
					SeatPosArma=new[]{ new Vector3(0.6f,1.0f,1.25f), new Vector3(-0.6f,1.0f,1.25f), new Vector3(0.6f,1.0f,1.85f), new Vector3(-0.6f,1.0f,1.85f), new Vector3(0.6f,1.0f,2.45f), new Vector3(-0.6f,1.0f,2.45f) },
					Riders=new[]{"UKSectionCommander","UKGPMG","UKRifleman","UKGrenadier","UKNLAW","UKRifleman"} }));
			}
		}
	}
}
