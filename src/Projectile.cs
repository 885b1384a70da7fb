/*
 * Runs three separate pieces of combat presentation: element projectiles that move and hit by
 * sphere cast, a third-person orbit camera, and humanoid foot IK. Projectile.Fire builds a
 * projectile with visuals and a trail and adds it to a static list. Update moves it each frame
 * until it hits something or its life runs out, and OnDestroy removes it from the list that
 * NetworkStates reads. FollowCamera orbits its target from mouse input and reports the nearest aim
 * point that is not on the target. FootIK, inside OnAnimatorIK, updates the brace first, then
 * probes each foot, then shifts the hips and body, then writes the foot goals.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ElementsCombat
{
    public sealed class Projectile : MonoBehaviour
    {
        /// <summary>
        /// Fire adds to this list and OnDestroy removes from it, so NetworkStates sees only
        /// projectiles that have not finished being destroyed.
        /// </summary>
        static readonly List<Projectile> active = new List<Projectile>();
        /// <summary>
        /// Fire pre-increments this, so the first id is 1 and ids are unique within a run.
        /// </summary>
        static int nextId;
        int networkId;
        public Fighter owner;
        Vector3 direction;
        Skill skill;
        /// <summary>
        /// Seconds left before the projectile removes itself without hitting anything.
        /// </summary>
        float life = 3f;
        Transform visual;

        /// <summary>
        /// The projectile spawns 1.25 up and 0.7 along direction, in front of the caster. Movement
        /// uses direction as given, so its length scales both speed and sweep length.
        /// </summary>
        public static void Fire(Fighter f, Vector3 direction, Skill s)
        {
            var go = new GameObject("Element projectile");
            go.transform.position = f.transform.position + Vector3.up * 1.25f + direction * 0.7f;
            var p = go.AddComponent<Projectile>();
            p.owner = f; p.direction = direction; p.skill = s;
            p.networkId = ++nextId;
            active.Add(p);
            // The skill's index in its element's catalog row, found by name, or -1 if absent. The
            // result of slot == 3 is passed to Vfx.Projectile as its own flag.
            int slot = System.Array.FindIndex(Catalog.Skills[(int)f.element], k => k.name == s.name);
            p.visual = Vfx.Projectile(go.transform, f.element, s.radius, direction, slot == 3, slot);
            var trail = go.AddComponent<TrailRenderer>();
            trail.time = 0.18f; trail.startWidth = s.radius; trail.endWidth = 0;
            trail.material = f.element == Element.Agua ? Vfx.Glossy(Vfx.WaterLight, 0.6f) : Art.Mat(Catalog.Tint(f.element));
            trail.minVertexDistance = 0.15f;
        }

        void Update()
        {
            // While paused or ownerless, life does not tick down either, so the projectile cannot
            // expire during a pause.
            if (!owner || !owner.app || !owner.app.Playing) return;
            float dt = Time.deltaTime;
            life -= dt; if (life <= 0) { Art.Clean(transform); return; }
            float step = skill.speed * dt;
            // Sweeps 0.7 of the skill radius along exactly this frame's travel, ignoring triggers.
            // For example, speed 20 at dt 0.02 sweeps 0.4 units. Sorting makes the nearest blocker
            // win, because SphereCastAll does not order its hits.
            var hits = Physics.SphereCastAll(transform.position, skill.radius * .7f, direction, step, 768,
                QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var h in hits)
            {
                var hit = h.collider.GetComponent<Fighter>();
                // The owner's colliders and dead fighters are passed through. Any other collider,
                // fighter or not, consumes the projectile. Aire owners pass 7 instead of 3 as the
                // last Hit argument.
                if (hit == owner) continue;
                if (hit && !hit.Alive) continue;
                if (hit) hit.Hit(skill.damage, owner, direction, owner.element == Element.Aire ? 7 : 3);
                Vfx.Impact(owner.element, h.point, skill.radius);
                Art.Clean(transform);
                return;
            }
            // This step runs only when nothing blocked the sweep, so the projectile does not pass
            // through a collider within this frame's travel.
            transform.position += direction * step;
            if (owner.element != Element.Agua) visual.Rotate(90 * dt, 150 * dt, 0);
        }

        void OnDestroy() { active.Remove(this); }

        /// <summary>
        /// Builds the snapshot for network sync, capped at 128 entries. Velocity is sent as
        /// direction times speed.
        /// </summary>
        public static NetShot[] NetworkStates()
        {
            var list = new List<NetShot>();
            foreach (var p in active)
                if (p && p.owner && list.Count < 128)
                    list.Add(new NetShot { id = p.networkId, element = (int)p.owner.element,
                        position = p.transform.position, velocity = p.direction * p.skill.speed, radius = p.skill.radius });
            return list.ToArray();
        }
    }

    public sealed class FollowCamera : MonoBehaviour
    {
        public Fighter target;
        public GameApp app;
        public float yaw = 180f, pitch = 18f, sensitivity = 1f;

        /// <summary>
        /// Flat vectors ignore pitch, so they stay horizontal whatever the vertical look angle.
        /// </summary>
        public Vector3 FlatForward => Quaternion.Euler(0, yaw, 0) * Vector3.forward;
        public Vector3 FlatRight => Quaternion.Euler(0, yaw, 0) * Vector3.right;

        /// <summary>
        /// Casts from the screen centre up to 80 units and returns the nearest hit not on the
        /// target's own collider. With no such hit, it returns the point 60 units along the ray.
        /// </summary>
        public Vector3 AimPoint()
        {
            var ray = GetComponent<Camera>().ViewportPointToRay(new Vector3(.5f, .5f, 0));
            var hits = Physics.RaycastAll(ray, 80f, 768);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var h in hits)
                if (h.collider.GetComponent<Fighter>() != target) return h.point;
            return ray.GetPoint(60f);
        }

        void LateUpdate()
        {
            if (!target) return;
            // Mouse input steers only for a local, non-bot target. Pitch stays within -10 to 65
            // degrees.
            if (app.LocalInputEnabled && !target.bot)
            {
                yaw += Input.GetAxisRaw("Mouse X") * 2f * sensitivity;
                pitch = Mathf.Clamp(pitch - Input.GetAxisRaw("Mouse Y") * 1.5f * sensitivity, -10f, 65f);
            }
            var pivot = target.transform.position + Vector3.up * 1.5f;
            var q = Quaternion.Euler(pitch, yaw, 0);
            // The shoulder offset is 0.6 right, 0.5 up and 5.7 back, rotated by the orbit. If the
            // sphere cast finds an obstacle, the camera stops 0.12 short of it but no nearer than
            // 0.7. For example, a hit at 3 places it at 2.88.
            var want = q * new Vector3(0.6f, 0.5f, -5.7f);
            float dist = want.magnitude;
            if (Physics.SphereCast(pivot, 0.22f, want.normalized, out var hit, dist, 256))
                want = want.normalized * Mathf.Max(.7f, hit.distance - .12f);
            transform.position = pivot + want;
            // The camera aims at a point 6 units ahead of the pivot rather than at the pivot
            // itself.
            transform.rotation = Quaternion.LookRotation(pivot + q * Vector3.forward * 6f - transform.position);
        }
    }

    [RequireComponent(typeof(Animator))]
    public sealed class FootIK : MonoBehaviour
    {
        const int Ground = 256;

        public float soleOffset;
        public float probeUp = 0.55f, probeDown = 0.85f, maxHipDrop = 0.45f, blend = 11f;
        public float plantLow = 0.04f, plantHigh = 0.16f;
        public float brakeThreshold = 14f, minSlope = 0.08f;

        public float plantReach = 0.28f;
        public float leanBack = 0.07f, leanTilt = 9f;
        public float braceDecay = 0.45f;

        Animator animator;
        AvatarRig rig;
        Fighter fighter;
        Transform root;
        Vector3 leftPoint, rightPoint;
        Vector3 motionDir = Vector3.forward, groundNormal = Vector3.up;
        Quaternion leftTilt = Quaternion.identity, rightTilt = Quaternion.identity;
        float leftWeight, rightWeight, hipOffset, lastSpeed, brace;

        void Awake()
        {
            animator = GetComponent<Animator>();
            rig = GetComponentInParent<AvatarRig>();
            fighter = GetComponentInParent<Fighter>();
            root = fighter ? fighter.transform : transform;
        }

        /// <summary>
        /// IK runs only for grounded, living, non-dodging humanoids. A missing rig, fighter or
        /// motor does not block it.
        /// </summary>
        bool Enabled => animator.isHuman && (rig == null || (!rig.dead && rig.dodge <= 0f))
            && (fighter == null || fighter.motor == null || fighter.motor.isGrounded);

        // Casts for the walkable surface under one foot and reports the floor height relative to the root.
        // Returns 0 when there is no walkable surface to correct for.
        float Probe(Vector3 at, float clipHeight, Quaternion animated,
            ref Vector3 point, ref Quaternion tilt, ref Vector3 normal, out float floorDelta)
        {
            floorDelta = 0f;
            // heat is 1 at or below plantLow above the root and fades to 0 at plantHigh. With the
            // defaults, a foot at 0.10 gets (0.10-0.04)/0.12 = 0.5, giving heat 0.5. Higher feet
            // count as swinging and are not corrected.
            float heat = 1f - Mathf.Clamp01((clipHeight - plantLow) / (plantHigh - plantLow));
            if (heat <= 0f || !Physics.Raycast(at + Vector3.up * probeUp, Vector3.down,
                out var ray, probeUp + probeDown, Ground, QueryTriggerInteraction.Ignore)) return 0f;
            // The animated lift is kept above the hit floor plus soleOffset. On a miss, point,
            // tilt and normal keep their previous values.
            point = new Vector3(at.x, ray.point.y + clipHeight + soleOffset, at.z);
            normal = ray.normal;
            floorDelta = ray.point.y - root.position.y;
            tilt = Quaternion.FromToRotation(Vector3.up, ray.normal) * animated;
            return heat;
        }

        void Apply(AvatarIKGoal goal, float weight, Vector3 point, Quaternion tilt)
        {
            // Weights are written even when zero, so a goal that is no longer planted is released.
            animator.SetIKPositionWeight(goal, weight);
            animator.SetIKRotationWeight(goal, weight);
            if (weight <= 0f) return;
            animator.SetIKPosition(goal, point);
            animator.SetIKRotation(goal, tilt);
        }

        /// <summary>
        /// When horizontal speed drops faster than brakeThreshold per second on a slope, brace is
        /// raised. For example, a drop of 21 with threshold 14 gives 21/35 = 0.6 times the slope
        /// factor. Brace then decays to zero over braceDecay seconds and clears when IK is off.
        /// </summary>
        void UpdateBrace(float dt, bool on)
        {
            if (fighter == null || fighter.motor == null || dt <= 0f) { brace = 0f; return; }
            var v = fighter.motor.velocity; v.y = 0f;
            float s = v.magnitude;
            // Below 0.5 speed, the last direction is kept, so motionDir does not jitter when
            // nearly stopped.
            if (s > 0.5f) motionDir = v / s;
            float drop = (lastSpeed - s) / dt;
            lastSpeed = s;
            float slope = Mathf.Clamp01((1f - groundNormal.y - minSlope) / 0.25f);
            if (on && drop > brakeThreshold && slope > 0f)
                brace = Mathf.Max(brace, Mathf.Clamp01(drop / (brakeThreshold * 2.5f)) * slope);
            brace = Mathf.Max(0f, brace - dt / braceDecay);
            if (!on) brace = 0f;
        }

        void OnAnimatorIK(int layer)
        {
            if (layer != 0 || !animator.isHuman) return;

            float dt = Time.deltaTime;
            float baseY = root.position.y;
            bool gait = Enabled;

            var l = animator.GetIKPosition(AvatarIKGoal.LeftFoot);
            var r = animator.GetIKPosition(AvatarIKGoal.RightFoot);
            Vector3 upHint = Vector3.up, upRHint = Vector3.up;

            // This runs before the probes, so the slope comes from last frame's groundNormal.
            UpdateBrace(dt, gait);

            // The leading foot, the one further along motionDir, is probed ahead by plantReach
            // times brace, planting it forward while braking.
            var advance = motionDir * (plantReach * brace);
            bool lead = Vector3.Dot(l - r, motionDir) >= 0f;

            float lFloor = 0f, rFloor = 0f;
            float lStance = gait
                ? Probe(l + (lead ? advance : Vector3.zero), l.y - baseY,
                    animator.GetIKRotation(AvatarIKGoal.LeftFoot), ref leftPoint, ref leftTilt, ref upHint, out lFloor)
                : 0f;
            float rStance = gait
                ? Probe(r + (lead ? Vector3.zero : advance), r.y - baseY,
                    animator.GetIKRotation(AvatarIKGoal.RightFoot), ref rightPoint, ref rightTilt, ref upRHint, out rFloor)
                : 0f;

            if (lStance > 0f || rStance > 0f)
                groundNormal = (upHint * lStance + upRHint * rStance).normalized;

            float wl = lStance > 0f ? 1f : 0f, wr = rStance > 0f ? 1f : 0f;
            leftWeight = Mathf.MoveTowards(leftWeight, wl, dt * blend);
            rightWeight = Mathf.MoveTowards(rightWeight, wr, dt * blend);

            float lNeed = lStance > 0f ? lFloor * lStance : 0f;
            float rNeed = rStance > 0f ? rFloor * rStance : 0f;
            // The hips drop only toward the lowest floor below the root under a planted foot,
            // weighted by stance. Higher floors never lift them. The drop is capped at maxHipDrop
            // and smoothed by blend.
            float want = Mathf.Min(0f, Mathf.Min(lNeed, rNeed));
            hipOffset = Mathf.Lerp(hipOffset, gait ? Mathf.Max(want, -maxHipDrop) : 0f, dt * blend);

            var lean = Vector3.up * hipOffset - motionDir * (leanBack * brace);
            // Offsets shorter than 0.0005 are skipped.
            if (lean.sqrMagnitude > 0.00000025f) animator.bodyPosition += lean;

            // The body tilts back about the horizontal axis across motionDir, in proportion to
            // brace.
            if (brace > 0.001f)
                animator.bodyRotation = Quaternion.AngleAxis(-leanTilt * brace,
                    Vector3.Cross(Vector3.up, motionDir)) * animator.bodyRotation;

            Apply(AvatarIKGoal.LeftFoot, leftWeight * lStance, leftPoint, leftTilt);
            Apply(AvatarIKGoal.RightFoot, rightWeight * rStance, rightPoint, rightTilt);
        }
    }
}
