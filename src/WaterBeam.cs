using System.Collections.Generic;
using UnityEngine;

namespace ElementsCombat
{
    // Big contiguous beam plus per-drop breakup projectiles: pellets launch with forward velocity
    // plus low-frequency curl so their relative motion exceeds the render spacing (true rupture).
    public sealed class WaterBeam : MonoBehaviour
    {
        public AvatarRig rig;
        public float length = 9f;
        public float delay = 0.45f;    // charge duration before the jet engages
        public float seconds = 0.6f;
        public float radius = 0.42f;
        public float speed = 22f;
        public Transform spray, mist;
        public GameObject core;
        public HumanBodyBones handBone = HumanBodyBones.RightHand;
        public System.Action<Vector3, Vector3, float> onSweep;

        struct Drop { public Vector3 p, v; public float age; public bool stuck; }
        readonly List<Drop> drops = new List<Drop>();
        readonly List<Vector3> pts = new List<Vector3>();
        Mesh mesh, coreMesh;
        float age, emitAcc, seed;

        void Awake()
        {
            mesh = new Mesh { name = "EC_beam" };
            GetComponent<MeshFilter>().sharedMesh = mesh;
            seed = Random.Range(0f, 100f);
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            age += dt;
            float t = age - delay;
            // Until the charge delay has elapsed, both meshes are emptied and spray and mist are
            // hidden, so nothing shows during the wind-up.
            if (t < 0f) { mesh.Clear(); if (coreMesh) coreMesh.Clear(); if (spray) spray.gameObject.SetActive(false); if (mist) mist.gameObject.SetActive(false); return; }
            // Normalised jet time: emission stops at 0.85 of seconds, draining runs to about 1.15
            // and cleanup comes after 1.3. With the defaults the jet fires for 0.51 s.
            float p = t / seconds;
            bool active = p < 0.85f;
            // Emit at hand, straight along current facing.
            Transform hand = rig && rig.animator ? rig.animator.GetBoneTransform(handBone) : null;
            Vector3 origin = hand ? hand.position : rig.transform.position + Vector3.up * 1.2f;
            // Facing is taken from the rig's parent when it has one, flattened to the ground
            // plane. A near-zero heading falls back to world forward so the normalise never
            // divides by zero.
            Vector3 dir = (rig.transform.parent != null ? rig.transform.parent.forward : rig.transform.forward);
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward; dir.Normalize();
            // Pellet lifetime is the time to cover the beam length, e.g. 9 / 22 ≈ 0.41 s.
            float life = length / speed;
            Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
            float flow = age * 1.6f;
            Vector3 emitDir = (dir
                + side * ((Mathf.PerlinNoise(flow, seed) - 0.5f) * 0.5f)
                + Vector3.up * ((Mathf.PerlinNoise(seed, flow * 1.3f) - 0.5f) * 0.35f)).normalized;
            if (active)
            {
                // Accumulates 90 pellets per second regardless of frame rate. The fractional
                // remainder carries over, so a 1/60 s frame adds 1.5 and alternates between one
                // and two drops.
                emitAcc += 90f * dt;
                while (emitAcc >= 1f)
                {
                    emitAcc -= 1f;
                    drops.Add(new Drop
                    {
                        p = origin,
                        v = (emitDir + Random.insideUnitSphere * 0.02f).normalized * speed * Random.Range(0.92f, 1.05f),
                        age = 0f
                    });
                }
            }
            // Integrate pellets: hold forward speed, add low-frequency curl so relative motion is
            // large (true surface rupture).
            bool impact = false; Vector3 impactAt = origin;
            // Iterates backwards so RemoveAt does not skip the next drop.
            for (int i = drops.Count - 1; i >= 0; i--)
            {
                var d = drops[i];
                d.age += dt;
                // Once emission has stopped and p exceeds 1.1, pellets older than half their life
                // are culled early so the beam shortens quickly.
                if (d.age > life || (!active && d.age > life * 0.5f && p > 1.1f)) { drops.RemoveAt(i); continue; }
                if (!d.stuck)
                {
                    var k = d.age / life;
                    // The curl phase mixes global time with pellet age, so neighbouring pellets
                    // sample nearby noise and the jet bends smoothly. Curl and sag grow with k,
                    // keeping the base straight and letting the tip break up.
                    float curlT = age * 2.2f - d.age * 3f;
                    Vector3 curl = (side * (Mathf.PerlinNoise(curlT, seed + 3f) - 0.5f)
                                   + Vector3.up * (Mathf.PerlinNoise(seed + 7f, curlT * 1.2f) - 0.5f))
                                   * (14f * k) + Vector3.down * (1.5f * k);
                    d.v += curl * dt;
                    d.v *= Mathf.Max(0f, 1f - 0.35f * dt);
                    // Sweep for surfaces between last and next position (pellets also stop on hit).
                    Vector3 step = d.v * dt;
                    // The cast reaches slightly past this frame's step so a pellet cannot tunnel
                    // through a surface between frames. 256 is a layer mask.
                    if (Physics.Raycast(d.p, step, out var hit, step.magnitude + 0.05f, 256))
                    {
                        d.p = hit.point; d.v = Vector3.zero; d.stuck = true; impact = true; impactAt = hit.point;
                        // Occasional small spray at the impact point.
                        if (Random.value < 0.25f)
                        {
                            var s = new GameObject("beam_splash");
                            s.transform.position = hit.point;
                            var b = Vfx.Blob("splash", s.transform, Vector3.zero, 0.2f, new Vector3(1.6f, 0.6f, 1.6f), Vfx.Water, 0.35f, 7f);
                            b.GetComponent<MeshRenderer>().sharedMaterial = Vfx.Glossy(Vfx.WaterLight, 0.5f);
                            var pu = b.AddComponent<Puff>(); pu.life = 0.35f; pu.velocity = hit.normal * 1.2f + Random.insideUnitSphere * 0.6f;
                            s.AddComponent<SelfClean>().seconds = 0.5f;
                        }
                    }
                    else d.p += step;
                }
                else { impact = true; impactAt = d.p; }
                // Drop is a struct, so the modified copy must be written back or the update is
                // lost.
                drops[i] = d;
            }
            // Beam = contiguous band from hand through the pellets, decimated to a fixed stride of
            // roughly thirty points along its length.
            if (drops.Count < 2) { mesh.Clear(); if (coreMesh) coreMesh.Clear(); if (spray) spray.gameObject.SetActive(false); if (mist) mist.gameObject.SetActive(false); if (p > 1.3f) Art.Clean(transform); return; }
            pts.Clear();
            int n = drops.Count;
            // The stride keeps the tube to about 30 points. For example, 120 drops gives stride 4.
            int stride2 = Mathf.Max(1, n / 30);
            if (active) pts.Add(origin); // jet emits from the hand
            // Walks from the newest pellet to the oldest, so points run from hand to tip.
            for (int i = n - 1; i >= 0; i -= stride2) pts.Add(drops[i].p);
            // Appends the oldest pellet when the stride skipped it, so the tip never gets cut
            // short.
            if ((n - 1) % stride2 != 0) pts.Add(drops[0].p);
            float flowNow = age * 10f;
            // After emission ends, drain rises from 0 to 1 over 0.3 of p and empties the tube from
            // the hand end.
            float drain = active ? 0f : Mathf.Clamp01((p - 0.85f) / 0.3f);
            System.Func<float, float> prof = u =>
            {
                // Remaps u onto the remaining undrained span. The floor of 0.01 avoids division by
                // zero when drain reaches 1.
                float drained = Mathf.Clamp01((u - drain) / Mathf.Max(0.01f, 1f - drain));
                // Gentle visible taper toward the tip keeps soft EDGES once the silhouette is
                // dithered, while a wide base keeps the hand connection solid.
                float taper = 0.8f + 0.2f * Mathf.Sin(Mathf.Clamp01(drained * 2.5f) * Mathf.PI * 0.5f);
                float wob = 1f + 0.06f * Mathf.Sin(u * 17f - flowNow * 1.4f) + 0.04f * Mathf.Sin(u * 31f + flowNow * 0.6f);
                // Over the last tenth of the length the radius eases to zero with a quarter
                // cosine, closing the tip.
                float tip = u > 0.9f ? Mathf.Cos((u - 0.9f) / 0.1f * Mathf.PI * 0.5f) : 1f;
                return u < drain ? 0f : taper * wob * tip * (1f + 0.2f * u);
            };
            Tube.Build(mesh, transform, pts, radius, 0.22f, 10, prof, flowNow);
            if (core)
            {
                if (!coreMesh) { coreMesh = new Mesh { name = "EC_beam_core" }; core.GetComponent<MeshFilter>().sharedMesh = coreMesh; }
                Tube.Build(coreMesh, transform, pts, radius * 0.42f, 0.25f, 8, prof, flowNow * 1.5f);
            }
            // Moving volumetric mist: one emitter travels back and forth along the middle of the beam.
            Vector3 head = impact ? impactAt : pts[pts.Count - 1];

            if (mist)
            {
                mist.gameObject.SetActive(true);
                // The mist point ping-pongs between 35% and 65% of the way along the points.
                int mi = Mathf.Clamp(Mathf.RoundToInt((pts.Count - 1) * (0.35f + 0.30f * Mathf.PingPong(age * 2f, 1f))), 0, pts.Count - 1);
                mist.position = pts[mi];
            }
            if (spray) { spray.gameObject.SetActive(true); spray.position = head; var d = spray.GetComponent<Droplets>(); if (d) { d.rate = impact ? 220 : 120; d.rise = impact ? 3.5f : 1.5f; d.gravity = impact ? -9f : -6f; } }

            // Sweep damage along the lethal part of the jet (from origin to head, most recent tick).
            var heading = head - origin;
            float hml = heading.magnitude;
            // Damage is reported only while emitting and only for reaches over 0.5, with a unit
            // direction and a length.
            if (active && hml > 0.5f) onSweep?.Invoke(origin, heading / hml, hml);
        }

        void OnDestroy()
        {
            if (mesh) Destroy(mesh);
            if (coreMesh) Destroy(coreMesh);
        }
    }
}
