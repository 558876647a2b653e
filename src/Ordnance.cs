/*
 * Simulates a fired round, from plain shell to guided missile, one frame at a time. Spawn creates
 * or instantiates the round, and its Awake lets CloneFix restore template fields before Spawn sets
 * velocity, team and owner; OnEnable adds the round to the static Live list. Each Update ages the
 * round, lets Steer guide it, and applies thrust, speed cap, gravity and drag. It then raycasts
 * the frame's step and resolves the nearest valid hit through Hit, which routes damage to an
 * ArmoredHull or Boom before calling Detonate. FlareObj instances register in the shared Flares
 * list, which IR rounds scan for decoys.
 */
using UnityEngine;

namespace ModernWarfare {
	public class Ordnance : MonoBehaviour {
		public enum Guide { None, Homing, TopAttack, IR, Laser, Command }

		public Transform guider;    // launcher: the firer (read .position)
		/// <summary>
		/// Counts rounds that drop guidance, either because a Command round lost its gunner or
		/// because the target swung more than 80 degrees off the nose.
		/// </summary>
		public static int LostLock;
		public Vector3 vel;
		/// <summary>
		/// Overwritten with 9.81 every frame before arming and with 0.5 every frame that Steer
		/// guides; otherwise the assigned value is used.
		/// </summary>
		public float gravity = 9.81f;
		public float drag;
		public float life = 10f;
		/// <summary>
		/// Only compared against "shell" in Update: on timeout, any other kind that has a blast
		/// radius detonates.
		/// </summary>
		public string kind = "shell";
		public Landfall.TABS.Team team;
		public Landfall.TABS.Unit owner;
		public float directDamage = 200f;
		public float vehicleDamage = 400f;
		public float penMM;
		public bool heat;          // HEAT shaped-charge behaviour (vs ERA etc.)
		public bool tandem;
		public float blastRadius;
		public float blastDamage;
		public float blastForce = 8f;
		public float blastPen;
		public float fxSize = 1f;
		public string boomSound = "ExplM";
		/// <summary>
		/// Steer can downgrade this to None at run time, which ends all further steering for the
		/// round.
		/// </summary>
		public Guide guide = Guide.None;
		public Transform target;
		public float turnRate = 120f;
		public float maxSpeed = 200f;
		public float thrust;
		public float motorTime;
		public float smoke;
		public float smokeSize = 0.5f;
		public bool tracer;
		public float proximity;
		/// <summary>
		/// Upper limit of the TopAttack climb; a value of 5 or less selects the flat overfly attack
		/// instead.
		/// </summary>
		public float topAltitude = 28f;
		public float flareChance = 0.55f;
		public bool decoyed;
		public float ignite;       // motor/guidance delay
		public string igniteSound = "";
		public string incomingSound = "";
		private bool whistled;

		public static readonly System.Collections.Generic.List<Ordnance> Live =
			new System.Collections.Generic.List<Ordnance>();
		/// <summary>
		/// Holds the transforms of enabled flares; entries can become destroyed and are pruned by
		/// Steer.
		/// </summary>
		public static readonly System.Collections.Generic.List<Transform> Flares =
			new System.Collections.Generic.List<Transform>();

		private float age;
		private float smokeAcc;
		private bool ignited, overflown;
		/// <summary>
		/// TopAttack state: 0 while climbing and 1 once diving; it is never reset.
		/// </summary>
		private int phase;
		private Vector3 lastPos;
		public static int Fired, Impacts, Decoys;

		/// <summary>
		/// One buffer shared by all rounds' segment raycasts; it holds 24 results, and any further
		/// hits are dropped.
		/// </summary>
		private static readonly RaycastHit[] hits = new RaycastHit[24];

		private void Awake() {
			CloneFix.Fix(this);
		}

		private void OnEnable() {
			Live.Add(this);
			lastPos = transform.position;
			// Counts each enable, so a round that is enabled again counts again.
			Fired++;
		}

		private void OnDisable() {
			Live.Remove(this);
		}

		private void Update() {
			float dt = Time.deltaTime;
			// A zero step, as when the game is paused, leaves the round frozen and not ageing.
			if (dt <= 0f) return;
			age += dt;
			if (age > life) {
				// && binds tighter than ||, so gas rounds always burst on timeout, while other
				// rounds need a blast radius and a kind other than "shell".
				if (blastRadius > 0f && kind != "shell" || gas) Detonate(transform.position, Vector3.up);
				Destroy(gameObject);
				return;
			}

			// ignition: smoke puff at launch, motor/seeker comes online
			bool armed = age >= ignite;
			if (armed && !ignited) {
				ignited = true;
				// With a zero ignite delay the round arms on its first frame, without the launch
				// puff or sound.
				if (ignite > 0f) {
					if (!string.IsNullOrEmpty(igniteSound)) Sounds.Play(igniteSound, transform.position, 1f, UnityEngine.Random.Range(0.95f, 1.05f));
					FX.Puff(transform.position, -vel.normalized * 3f, 0.4f, new Color(0.85f, 0.85f, 0.82f, 0.7f), 5);
				}
			}

			if (armed) Steer(dt);
			else gravity = 9.81f;
			// An overfly strike in Steer has already dealt the hit and destroyed the round.
			if (overflown) return;
			// Thrust adds speed along the current heading, and only for motorTime seconds after
			// ignition.
			if (armed && thrust > 0f && age < ignite + motorTime)
				vel += vel.normalized * thrust * dt;
			// The cap is applied before gravity and drag, so speed can end a frame slightly above
			// maxSpeed.
			if (vel.magnitude > maxSpeed) vel = vel.normalized * maxSpeed;
			vel += Vector3.down * gravity * dt;
			// Drag scales velocity linearly per frame, e.g. drag 0.5 at dt 0.02 keeps 99 percent;
			// once drag * dt reaches 1, the round stops dead.
			if (drag > 0f) vel *= Mathf.Clamp01(1f - drag * dt);

			Vector3 p0 = transform.position;
			Vector3 p1 = p0 + vel * dt;

			// proximity fuze for AMRAAM-style air-to-air
			if (proximity > 0f && target != null && (target.position - p1).magnitude < proximity && !decoyed) {
				Detonate(p1, -vel.normalized);
				Destroy(gameObject);
				return;
			}

			Vector3 seg = p1 - p0;
			float segLen = seg.magnitude;

			// warhead sings when it arrives from above
			if (!whistled && !string.IsNullOrEmpty(incomingSound) && vel.y < -8f && age > 1f) {
				RaycastHit landing;
				if (Physics.Raycast(p0, vel.normalized, out landing, vel.magnitude * 1.6f, ~0, QueryTriggerInteraction.Ignore)) {
					whistled = true;
					Sounds.Play(incomingSound, landing.point + Vector3.up * 6f, 1f, UnityEngine.Random.Range(0.92f, 1.08f));
				}
			}

			// Hits are ignored during the first 0.02 seconds of flight.
			if (segLen > 0.0001f && age > 0.02f) {
				// RaycastNonAlloc returns hits in no set order, so the loop picks the nearest one
				// that IgnoreCollider does not exclude.
				int n = Physics.RaycastNonAlloc(p0, seg / segLen, hits, segLen, ~0, QueryTriggerInteraction.Ignore);
				float best = float.MaxValue;
				int bi = -1;
				for (int i = 0; i < n; i++) {
					RaycastHit h = hits[i];
					if (h.distance >= best) continue;
					if (IgnoreCollider(h.collider)) continue;
					best = h.distance;
					bi = i;
				}
				// A hit ends the frame without moving the round, because Hit destroys it.
				if (bi >= 0) {
					Hit(hits[bi]);
					return;
				}
			}

			transform.position = p1;
			if (vel.sqrMagnitude > 0.01f)
				transform.rotation = Quaternion.LookRotation(vel);
			if (smoke > 0f && armed) {
				smokeAcc += segLen;
				// smokeAcc carries distance between frames so a puff falls every smoke metres,
				// placed back along the path: with smoke 2 and a 5 metre step starting from 0,
				// puffs land 3 and 1 metres behind the new position, leaving 1.
				while (smokeAcc > smoke) {
					smokeAcc -= smoke;
					FX.SmokeTrail(transform.position - vel.normalized * smokeAcc, vel, smokeSize);
				}
			}
		}

		/// <summary>
		/// Skips other rounds, anything under the firer's root and any unit of the same team;
		/// guided rounds also pass through dead units.
		/// </summary>
		private bool IgnoreCollider(Collider c) {
			if (c == null) return true;
			if (c.GetComponentInParent<Ordnance>() != null) return true;
			Transform root = c.transform.root;
			if (owner != null && root == owner.transform.root) return true;
			Landfall.TABS.Unit u = root.GetComponent<Landfall.TABS.Unit>();
			if (u != null && u.Team == team) return true; // never friendly fire
			if (u != null && u.data != null && u.data.Dead && guide != Guide.None) return true;
			return false;
		}

		private void Steer(float dt) {
			if (guide == Guide.None) return;
			// flare decoys
			if (guide == Guide.IR && !decoyed && target != null && age > 0.25f) {
				for (int i = Flares.Count - 1; i >= 0; i--) {
					Transform f = Flares[i];
					if (f == null) { Flares.RemoveAt(i); continue; }
					Vector3 toF = f.position - transform.position;
					if (toF.magnitude < 60f && Vector3.Angle(vel, toF) < 25f && UnityEngine.Random.value < flareChance * dt * 6f) {
						target = f;
						decoyed = true;
						Decoys++;
						break;
					}
				}
			}
			if (target == null) return;

			Vector3 aim = target.position;
			// Leads non-kinematic rigidbodies by their velocity times the time to close at current
			// speed, capped at 2 seconds.
			Rigidbody trb = target.GetComponent<Rigidbody>();
			if (trb != null && !trb.isKinematic)
				aim += trb.velocity * Mathf.Clamp((aim - transform.position).magnitude / Mathf.Max(vel.magnitude, 1f), 0f, 2f);

			float turn = turnRate;

			// top-attack profile: climb, level off at altitude, dive
			if (guide == Guide.TopAttack) {
				Vector3 toTgt = aim - transform.position; toTgt.y = 0f;
				// A low topAltitude means a flat run aimed 1.6 metres above the target, struck
				// through OverflyHit once within 1.8 metres horizontally and not below the target.
				if (topAltitude <= 5f) {
					aim = aim + Vector3.up * 1.6f;
					if (toTgt.magnitude < 1.8f && transform.position.y > target.position.y - 0.3f) {
						OverflyHit();
						return;
					}
				} else if (phase == 0) {
					// Cruise height scales with horizontal range and has a minimum of 10, e.g. 100
					// metres gives 45, clamped to 28 at the default topAltitude. While climbing,
					// the aim sits 4 metres ahead and 9 up, and speed is held to 45.
					float cruise = Mathf.Clamp(toTgt.magnitude * 0.45f, 10f, topAltitude);
					aim = transform.position + toTgt.normalized * 4f + Vector3.up * 9f;
					if (vel.magnitude > 45f) vel = vel.normalized * 45f;
					if (transform.position.y > target.position.y + cruise || toTgt.magnitude < cruise * 1.1f)
						phase = 1;
				} else {
					// While diving the round turns at no less than 240 degrees per second.
					turn = Mathf.Max(turnRate, 240f);
				}
			}

			// command guidance: the gunner flies the missile by wire
			if (guide == Guide.Command) {
				// Falls back to the owner's main rig when no guider was assigned.
				if (guider == null && owner != null && owner.data != null && owner.data.mainRig != null)
					guider = owner.data.mainRig.transform;
				if (guider == null || (owner != null && owner.data != null && owner.data.Dead)) {
					guide = Guide.None; LostLock++;
					return;
				}
				// aim point slides along the line from the gunner to the target
				Vector3 gp = guider.position;
				Vector3 want = aim - gp;
				// along is the round's distance along the gunner-to-target line; the aim point
				// leads it by 18 metres but never goes past the target.
				float along = Vector3.Dot(transform.position - gp, want.normalized);
				aim = gp + want.normalized * Mathf.Min(want.magnitude, along + 18f);
			}

			Vector3 desired = aim - transform.position;
			Vector3 dir = desired.normalized;

			// After 0.6 seconds, a target more than 80 degrees off the velocity breaks lock for
			// good; TopAttack rounds are exempt.
			if (age > 0.6f && Vector3.Angle(vel, dir) > 80f && guide != Guide.TopAttack) {
				guide = Guide.None; LostLock++;
				return;
			}

			float speed = Mathf.Max(vel.magnitude, 1f);
			// RotateTowards turns the heading by at most turn degrees per second, and the old
			// speed is reapplied, so steering never changes speed.
			Vector3 newDir = Vector3.RotateTowards(vel.normalized, dir, turn * Mathf.Deg2Rad * dt, 0f);
			vel = newDir * speed;
			// guide cannot be None here, since every path that sets it returns first, so guided
			// flight always uses 0.5 gravity.
			gravity = guide == Guide.None ? gravity : 0.5f;
		}

		private void OverflyHit() {
			// overflown makes Update stop once Steer returns. An armoured hull receives the hit as
			// coming from 1 metre above the target, travelling straight down.
			Impacts++; overflown = true;
			Damagable d = target.GetComponentInParent<Damagable>();
			ArmoredHull h = d != null ? d.GetComponent<ArmoredHull>() : null;
			if (h != null)
				h.OnOrdnance(this, target.position + Vector3.up * 1f, Vector3.up, Vector3.down, target.GetComponentInChildren<Collider>());
			else if (d != null && directDamage > 0f)
				Boom.InflictDirect(d, directDamage, Vector3.down, owner, false);
			Detonate(transform.position, Vector3.down);
			Destroy(gameObject);
		}

		private void Hit(RaycastHit h) {
			Impacts++;
			Vector3 vd = vel.normalized;
			// The Damagable is searched from the collider's rigidbody when it has one, so parts
			// attached to a vehicle body resolve to that vehicle.
			Damagable d = h.collider.attachedRigidbody != null
				? h.collider.attachedRigidbody.GetComponentInParent<Damagable>()
				: h.collider.GetComponentInParent<Damagable>();
			ArmoredHull hull = d != null ? d.GetComponent<ArmoredHull>() : null;
			if (hull != null) {
				hull.OnOrdnance(this, h.point, h.normal, vd, h.collider);
			} else if (d != null && directDamage > 0f) {
				Boom.InflictDirect(d, directDamage, vd, owner, false);
				if (h.collider.attachedRigidbody != null)
					h.collider.attachedRigidbody.AddForce(vd * 12f, ForceMode.Impulse);
			}
			Detonate(h.point, h.normal);
			// The impact effect plays only for rounds without a blast radius, and is flagged as
			// armour when a hull was struck.
			if (blastRadius <= 0f) FX.Impact(h.point, h.normal, hull != null);
			Destroy(gameObject);
		}

		public bool gas;
		public bool tear;
		private bool gasDone;

		/// <summary>
		/// Gas rounds spawn one chemical cloud however often this is called and never blast; other
		/// rounds explode only with a positive blastRadius, offset along the surface normal.
		/// </summary>
		public void Detonate(Vector3 p, Vector3 n) {
			if (gas) {
				if (!gasDone) { gasDone = true;
				ChemCloud.Spawn(p + n * 0.1f, team, owner, tear); }
				return;
			}
			if (blastRadius > 0f) {
				Boom.Explode(p + n * 0.15f, blastRadius, blastDamage, blastForce, team, owner, blastPen, boomSound, fxSize);
			}
		}

		/// <summary>
		/// The velocity sets the rotation and vel, with zero velocity facing forward. Team, owner
		/// and vel set here overwrite whatever CloneFix copied during Awake.
		/// </summary>
		public static Ordnance Spawn(GameObject visualPrefab, Vector3 pos, Vector3 velocity, Landfall.TABS.Team team, Landfall.TABS.Unit owner) {
			GameObject go;
			if (visualPrefab != null) {
				go = Instantiate(visualPrefab, pos, Quaternion.LookRotation(velocity));
			} else {
				go = new GameObject("MW_Ordnance");
			}
			go.transform.position = pos;
			go.transform.rotation = Quaternion.LookRotation(velocity.sqrMagnitude > 0f ? velocity : Vector3.forward);
			// Instantiating an inactive prefab gives an inactive copy, so activating it here runs
			// Awake and OnEnable before the fields below are set.
			if (!go.activeSelf) go.SetActive(true);
			Ordnance o = go.GetComponent<Ordnance>() ?? go.AddComponent<Ordnance>();
			o.vel = velocity;
			o.team = team;
			o.owner = owner;
			return o;
		}

		// Ballistic launch velocity for a given speed; high picks the lofted arc.
		public static Vector3 Lob(Vector3 from, Vector3 to, float speed, float g, bool high) {
			Vector3 d = to - from;
			Vector3 flat = new Vector3(d.x, 0f, d.z);
			float horiz = flat.magnitude;
			float y = d.y;
			float v2 = speed * speed;
			// Discriminant of the launch-angle equation, e.g. speed 20, g 10 and 20 metres on
			// level ground give 120000, so tan of the angle is (400 ± 346.4) / 200: about 15
			// degrees for the low arc or 75 for the high one.
			float disc = v2 * v2 - g * (g * horiz * horiz + 2f * y * v2);
			// A target out of reach, or almost straight above or below, falls back to firing
			// straight at it.
			if (disc < 0f || horiz < 0.1f) return d.normalized * speed;
			float sq = Mathf.Sqrt(disc);
			float ang = Mathf.Atan((v2 + (high ? sq : -sq)) / (g * horiz));
			return flat.normalized * Mathf.Cos(ang) * speed + Vector3.up * Mathf.Sin(ang) * speed;
		}
	}

	/// <summary>
	/// A decoy flare that falls at 4 m/s² under strong drag, emits sparks on about 60 percent of
	/// frames and lives 3.5 seconds; its transform stays listed in Ordnance.Flares while enabled.
	/// </summary>
	public class FlareObj : MonoBehaviour {
		public Vector3 vel;
		private float age;

		private void OnEnable() { Ordnance.Flares.Add(transform); }
		private void OnDisable() { Ordnance.Flares.Remove(transform); }

		private void Update() {
			age += Time.deltaTime;
			vel += Vector3.down * 4f * Time.deltaTime;
			vel *= 1f - 0.8f * Time.deltaTime;
			transform.position += vel * Time.deltaTime;
			if (UnityEngine.Random.value < 0.6f) FX.Flare(transform.position, vel);
			if (age > 3.5f) Destroy(gameObject);
		}
	}
}
