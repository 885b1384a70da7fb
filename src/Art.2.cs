using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElementsCombat
{
    // Cheap simulation, beautiful to look at. These are the small things that carry the style:
    // objects breathe instead of sitting there; beams wobble and twist along their own length;
    // water forms into shaped drops, rings form and fall back, and anything that stops being
    // important just stops existing instead of piling up.

    // Makes a mesh (an already generated bubble blob, a slash blob...) get a living surface.
    // It perturbs the vertices directly, which is why it wants a small mesh. Smooth low frequency
    // noise, so it reads as a deforming elastic surface rather than noise.
    public sealed class WobbleMesh : MonoBehaviour
    {
        public Vector3 stretch = Vector3.one; // breathe along these axes only (top/base kept solid)
        public float amplitude = 0.16f;
        public float speed = 3.0f;
        public float frequency = 2.4f;

        Mesh mesh;
        Vector3[] baseVerts;
        Vector3[] verts;
        float seed;

        void Awake()
        {
            // Writes go into the shared mesh itself, so every renderer sharing this mesh deforms
            // with it; baseVerts is captured once here and is the rest shape for every frame.
            mesh = GetComponent<MeshFilter>().sharedMesh;
            baseVerts = mesh.vertices;
            verts = new Vector3[baseVerts.Length];
            seed = UnityEngine.Random.value * 100f; // per-instance, or two bubbles move as one
        }

        void Update()
        {
            float t = Time.time * speed + seed;
            for (int i = 0; i < baseVerts.Length; i++)
            {
                Vector3 v = baseVerts[i];
                // two scales of wobble so it is not one repeating swell
                float n = Mathf.PerlinNoise(v.x * frequency + t, v.y * frequency - t * 0.7f)
                        + 0.5f * Mathf.PerlinNoise(v.z * frequency * 2f - t * 1.3f, v.x * frequency * 2f + t);
                // n spans roughly 0..1.5, so n - 0.75 centres it: m runs about 1 - amplitude*1.5
                // to 1 + amplitude*1.5; at amplitude 0.16 the scale swings between 0.76 and 1.24.
                float m = 1f + amplitude * (n - 0.75f) * 2f;
                verts[i] = new Vector3(v.x * m * stretch.x, v.y * m * stretch.y, v.z * m * stretch.z);
            }
            // verts is reused each frame and always matches baseVerts in length, so no allocation
            // per frame.
            mesh.SetVertices(verts);
            // Normals must follow the moved vertices or the lighting stays that of the rest shape.
            mesh.RecalculateNormals();
        }
    }

    // A stream of small ballistic drops that detach, arc outward and fall. Falling water is
    // genuinely the same primitive as rising fire: a particle with an acceleration and a lifetime.
    public sealed class Droplets : MonoBehaviour
    {
        public float radius = 0.5f;     // emission region
        public float rate = 20f;        // drops per second
        public float size = 0.12f;
        public float rise = 1.2f;       // initial outward speed
        public float life = -1f;        // emitter lifetime; negative = until destroyed
        public float drop = 0.45f;      // lifetime of each drop, seconds
        public float gravity = -3.15f;  // strong enough to read as falling, not as drifting ash
        public float glow = 0.5f;
        public Color color = Vfx.WaterLight;
        public bool flat;                 // unlit material instead of a lit or glowing one

        readonly List<(Transform t, Vector3 v, float age, float life)> drops = new List<(Transform, Vector3, float, float)>();
        float acc, elapsed;
        Mesh shared;

        void Start()
        {
            // A throwaway primitive is the source of the built-in sphere mesh; the mesh outlives
            // the destroyed object and is shared by every drop.
            var tmp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            shared = tmp.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.Destroy(tmp);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            elapsed += dt;

            // Emission runs forever when life is negative; otherwise it stops once elapsed reaches
            // life, while drops already out keep flying.
            if (life < 0f || elapsed < life)
            {
                acc += rate * dt;
                // acc carries the fractional drop between frames: at rate 20 and dt 0.016 it gains
                // 0.32 per frame, so one drop spawns about every third frame and none are lost to
                // rounding.
                while (acc >= 1f)
                {
                    acc -= 1f;
                    Spawn();
                }
            }

            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = drops.Count - 1; i >= 0; i--)
            {
                var d = drops[i];
                // A drop destroyed from outside leaves a null transform; it is dropped from the
                // list instead of being updated.
                if (d.t == null) { drops.RemoveAt(i); continue; }

                d.age += dt;
                d.v += Vector3.up * gravity * dt;
                d.t.position += d.v * dt;
                // k falls from 1 to 0 over the drop's own life, shrinking it to nothing; at life
                // 0.45 a drop is half size after 0.225 s.
                float k = 1f - d.age / d.life;
                d.t.localScale = Vector3.one * size * Mathf.Max(0f, k);

                if (k <= 0f) { UnityEngine.Object.Destroy(d.t.gameObject); drops.RemoveAt(i); }
                else drops[i] = d;
            }

            // spent and emission over: remove the emitter too, so nothing lingers in the scene
            if (!(life < 0f || elapsed < life) && drops.Count == 0 && life >= 0f) Art.Clean(transform);
        }

        void Spawn()
        {
            var go = new GameObject("droplet", typeof(MeshFilter), typeof(MeshRenderer));
            go.GetComponent<MeshFilter>().sharedMesh = shared;
            // Positive gravity means rising drops (embers), which get an emissive material;
            // falling ones get a glossy one.
            go.GetComponent<MeshRenderer>().sharedMaterial = flat ? Vfx.Flat(color) : gravity > 0f ? Vfx.Emissive(color, glow) : Vfx.Glossy(color, glow);

            Vector3 dir = UnityEngine.Random.onUnitSphere;
            // Halving-plus the vertical part keeps the start on the upper hemisphere and flatter,
            // so drops spread out more than up.
            dir.y = Mathf.Abs(dir.y) * 0.6f; // drops leave upward, never from below
            go.transform.position = transform.position + dir * radius * UnityEngine.Random.Range(0.5f, 1f);
            go.transform.localScale = Vector3.one * size;

            // Velocity is the outward direction scaled by a random share of rise, plus a fixed
            // upward lift of rise * 0.5; each drop lives 0.7 to 1.3 times drop.
            drops.Add((go.transform, dir * rise * UnityEngine.Random.Range(0.4f, 1f) + Vector3.up * rise * 0.5f, 0f, drop * UnityEngine.Random.Range(0.7f, 1.3f)));
        }

        void OnDestroy()
        {
            // Drops are separate root objects, not children, so they must be removed by hand when
            // the emitter goes.
            foreach (var d in drops) if (d.t != null) UnityEngine.Object.Destroy(d.t.gameObject);
        }
    }

    // An expanding, thinning ring of water at the ground: what striking the floor actually looks
    // like. It has to MOVE to say anything.
    public sealed class WaterRing : MonoBehaviour
    {
        public float radius = 5.0f;
        public float seconds = 0.45f;

        float age;

        void Update()
        {
            age += Time.deltaTime;
            float u = Mathf.Clamp01(age / seconds);
            if (u >= 1f) { Art.Clean(transform); return; }

            // Ease-out: at u = 0.5 the ring has covered 75% of the way from 0.6 to radius.
            float r = Mathf.Lerp(0.6f, radius, 1f - (1f - u) * (1f - u));
            transform.localScale = new Vector3(r * 2f, 1f - u * 0.7f, r * 2f);
            // Moves in world units per second, so the total rise and sink depend on seconds: at
            // 0.45 s it climbs about 0.27 then drops about 0.36.
            transform.position += Vector3.up * (u < 0.5f ? 1.2f : -1.6f) * Time.deltaTime; // rises, then sinks back
            transform.Rotate(0f, 40f * Time.deltaTime, 0f); // keep it turning
        }
    }

    // The ring hugging the wearer's waist: a band that grows in (the power arriving), then
    // changes size as the element leaves while its height collapses. The arrival is written to
    // every child renderer as a sweep value.
    public sealed class WaistHalo : MonoBehaviour
    {
        public float radius = 5f;       // rest orbit radius
        public float seconds = 0.7f;     // total lifetime, including the deflate
        /// <summary>
        /// form must be above 0 and below 1: it divides u here and 1 - form divides later.
        /// </summary>
        public float form = 0.4f;        // fraction spent arriving (rest is the rest of it)

        // arrival 0..1, handed to the shader
        static readonly int SweepId = Shader.PropertyToID("_Sweep");

        MeshRenderer[] rends;
        MaterialPropertyBlock block;
        float age;

        void Start()
        {
            rends = GetComponentsInChildren<MeshRenderer>();
            block = new MaterialPropertyBlock();
        }

        void Update()
        {
            age += Time.deltaTime;
            float u = Mathf.Clamp01(age / seconds);
            if (u >= 1f) { Art.Clean(transform); return; }

            // g: how arrived we are, 0..1; the rest of the life is the exhale
            float g = Mathf.Clamp01(u / form);
            // Ease-out of the arrival, 0 to 1, sent to the shader as the sweep.
            float growth = 1f - (1f - g) * (1f - g);
            // widening over the arrival, then eased toward the rest radius over the tail
            float solid = g < 1f ? Mathf.Lerp(0.55f, 0.8f, g) : Mathf.Lerp(0.8f, radius, 1f - Mathf.Pow(1f - (u - form) / (1f - form), 3f));
            // and height COLLAPSES over the last third
            float cinch = u < 0.66f ? 1f : 1f - (u - 0.66f) / 0.34f;

            transform.localScale = new Vector3(solid, cinch, solid);
            transform.Rotate(0f, (g < 1f ? 140f : 300f) * Time.deltaTime, 0f, Space.Self);

            // GetPropertyBlock first, so values other renderers' blocks already hold are kept and
            // only the sweep is overwritten.
            foreach (var r in rends) if (r != null)
            {
                r.GetPropertyBlock(block);
                block.SetFloat(SweepId, growth);
                r.SetPropertyBlock(block);
            }
        }
    }

    // Turns its object steadily about an axis.
    public sealed class Spin : MonoBehaviour
    {
        public Vector3 axis = Vector3.up;
        public float degreesPerSecond = 90f;

        void Update()
        {
            transform.Rotate(axis, degreesPerSecond * Time.deltaTime, Space.Self);
        }
    }

    // A flame that licks: its height jitters on noise, and with a lifetime it swells, cools from
    // its colour through ember to smoke and removes itself.
    public sealed class Flicker : MonoBehaviour
    {
        public float life = -1f;        // negative = burns until destroyed
        public float glow = 2f;
        public Color color = Vfx.Fire;
        public bool flat;                 // unlit material: colour only, no emission

        float age, seed;
        Vector3 start;
        MeshRenderer rend;
        MaterialPropertyBlock block;

        void Start() { Init(); }

        void Init()
        {
            // Init may run from Update before Start; the block serves as the done flag so it runs
            // once.
            if (block != null) return;
            start = transform.localScale;
            seed = UnityEngine.Random.value * 50f;
            rend = GetComponent<MeshRenderer>();
            block = new MaterialPropertyBlock();
        }

        void Update()
        {
            Init();
            if (rend == null) return;

            age += Time.deltaTime;
            float t = Time.time * 9f + seed;
            // Without a positive lifetime u stays 0: no growth, no colour change, no self removal.
            float u = life > 0f ? Mathf.Clamp01(age / life) : 0f;
            if (u >= 1f) { Destroy(gameObject); return; }

            // Height noise is within plus or minus 12.5% of the start height.
            float n = 1f + 0.25f * (Mathf.PerlinNoise(t, seed) - 0.5f);
            transform.localScale = new Vector3(start.x * (1f + u * 0.5f), start.y * n * (1f + u * 0.9f), start.z * (1f + u * 0.5f));

            if (life > 0f)
            {
                // First half fades colour to ember, second half ember to smoke.
                Color c = u < 0.5f ? Color.Lerp(color, Vfx.Ember, u * 2f) : Color.Lerp(Vfx.Ember, Vfx.Smoke, (u - 0.5f) * 2f);
                // Emission fades quadratically: at u = 0.5 it is a quarter of glow.
                float e = glow * (1f - u) * (1f - u);
                rend.GetPropertyBlock(block);
                if (flat)
                {
                    block.SetColor("_BaseColor", c);
                }
                else
                {
                    block.SetColor("_BaseColor", c * 0.6f);
                    block.SetColor("_EmissionColor", c * e);
                }
                rend.SetPropertyBlock(block);
            }
        }
    }

    // A ring of flames bursting ACROSS the ground from where the cast reaches it.
    // Each tongue is a flat flame, standing up and then tipping over as the wave passes.
    public sealed class FireRing : MonoBehaviour
    {
        public float radius = 4.7f;
        public float seconds = 1.1f;

        public static void Spawn(Vector3 at, float radius, float seconds = 1.1f, int n = 26, float scale = 1f)
        {
            var go = new GameObject("Fire ring");
            go.transform.position = at;
            var ring = go.AddComponent<FireRing>();
            ring.radius = radius;
            ring.seconds = seconds;
            for (int i = 0; i < n; i++)
            {
                // Even spacing with up to 0.08 rad of jitter, so the ring does not look stamped.
                float a = i * Mathf.PI * 2f / n + UnityEngine.Random.Range(-0.08f, 0.08f);
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                var t = Vfx.FlatFlame("ring_tongue", go.transform, dir * 0.4f, UnityEngine.Random.Range(0.28f, 0.42f) * scale,
                    new Vector3(0.8f, UnityEngine.Random.Range(1.6f, 2.6f), 0.8f), ring.seconds * UnityEngine.Random.Range(0.8f, 1f));
                t.transform.up = (dir + Vector3.up * 0.35f).normalized;
                ring.tongues.Add(t.transform);
            }
            // one bright central burst to ignite the silhouette
            Vfx.Flame("ring_flash", go.transform, Vector3.zero, 1.1f * scale, Vector3.one, Vfx.FireCore, 3.5f, 0.2f, 0.2f, 10f);
            // and embers flung up the same instant
            var drops = go.AddComponent<Droplets>();
            drops.radius = radius * 0.5f; drops.rate = 90f; drops.size = 0.12f; drops.color = Vfx.Ember;
            // Positive gravity makes these embers accelerate upward and picks the emissive
            // material in Droplets.
            drops.rise = 2.8f; drops.gravity = 1.8f; // up and over, not a frozen shower
            drops.life = ring.seconds * 0.7f;
            drops.glow = 2.5f;
            drops.drop = 0.9f;
        }

        readonly List<Transform> tongues = new List<Transform>();
        float age;

        void Update()
        {
            age += Time.deltaTime;
            float u = Mathf.Clamp01(age / seconds);

            // the wave travels outward and the tongues tip in its wake
            float r = Mathf.Lerp(0.4f, radius, 1f - (1f - u) * (1f - u) * (1f - u));
            for (int i = 0; i < tongues.Count; i++)
            {
                var t = tongues[i];
                if (t == null) continue;
                // Update recomputes directions evenly from the index, dropping the spawn jitter;
                // the count must stay as built or angles shift.
                Vector3 dir = new Vector3(Mathf.Cos(i * Mathf.PI * 2f / tongues.Count), 0f, Mathf.Sin(i * Mathf.PI * 2f / tongues.Count));
                t.localPosition = dir * r + Vector3.up * u * u * 1.6f;
                t.up = Vector3.Slerp(dir, Vector3.up, u * 0.8f);
            }

            // the wave is the burst: when it has finished (the flames' spent children remove
            // themselves) there is nothing left to show, and nothing left to crawl across.
            if (u >= 1f && transform.childCount == 0) Art.Clean(transform);
            else if (age > seconds + 1.5f) Art.Clean(transform);
        }
    }

    // A puff with velocity that slows and a radius that swells then sinks - the same primitive that
    // was perfected for water, reused for earth dust, smoke, and anything else that should be soft.
    public sealed class Puff : MonoBehaviour
    {
        public Vector3 velocity;
        public float gravity;
        public float life = 0.4f;
        public float damping = 3.0f;   // 1/s; how fast it refuses to keep moving

        float age;
        Vector3 full;

        void Start() { full = transform.localScale; transform.localScale = full * 0.2f; }

        void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            // life must be positive; at 0 or below u is infinite or negative and the object
            // behaves accordingly.
            float u = age / life;
            if (u >= 1f) { Destroy(gameObject); return; }

            velocity += Vector3.up * gravity * dt;
            transform.position += velocity * dt;
            // Lerp by damping*dt is a frame-rate dependent decay; at dt above 1/damping the
            // velocity is zeroed outright.
            velocity = Vector3.Lerp(velocity, Vector3.zero, damping * dt);

            // swell fast, then sink and shrink
            float s = u < 0.2f ? Mathf.SmoothStep(0.2f, 1.15f, u / 0.2f) : Mathf.Lerp(1.15f, 0f, (u - 0.2f) / 0.8f);
            transform.localScale = full * s;
            transform.Rotate(0f, 0f, 90f * dt); // a turning puff keeps reading as a shape, not as a texture
        }
    }

    // A temporary object that removes itself and everything under it after a set time.
    public sealed class SelfClean : MonoBehaviour
    {
        public float seconds = 1.0f;
        void Update()
        {
            seconds -= Time.deltaTime;
            if (seconds <= 0f) Art.Clean(transform);
        }
    }

    // Lifted earth travels: a trail of dust that turns up behind the moving mass (the wake pressure
    // made visible and given a texture). Self cleaning so it never accumulates.
    public sealed class DustTrail : MonoBehaviour
    {
        public float interval = 0.08f;
        public float size = 0.3f;

        float acc;
        void Update()
        {
            acc += Time.deltaTime;
            if (acc < interval) return;
            // Resets to zero rather than subtracting, so at most one puff spawns per frame and the
            // leftover time is lost.
            acc = 0f;

            var go = new GameObject("trail_dust");
            go.transform.position = transform.position + UnityEngine.Random.insideUnitSphere * size * 0.4f;
            var p = Vfx.Blob("dust", go.transform, Vector3.zero, size, Vector3.one, Vfx.EarthDustDark, 0.35f, 5f);
            p.GetComponent<MeshRenderer>().sharedMaterial = Vfx.Flat(Vfx.EarthDustDark);
            var hot = Vfx.Blob("dust_in", p.transform, new Vector3(0f, 0.1f, 0f), 0.36f, Vector3.one, Vfx.EarthDust, 0.4f, 6f);
            hot.GetComponent<MeshRenderer>().sharedMaterial = Vfx.Flat(Vfx.EarthDust);
            var puff = p.AddComponent<Puff>();
            puff.life = 0.4f;
            puff.velocity = Vector3.up * 0.6f + UnityEngine.Random.insideUnitSphere * 0.4f;
            // The holder is removed after 0.6 s, taking the 0.4 s puff with it if it is still
            // there.
            go.AddComponent<SelfClean>().seconds = 0.6f;
        }
    }

    // An expanding ring of black stone torn up by the earth: upright slabs erupt outward and then
    // tip over under their own weight, with dust and a stone spray, and nothing lingers.
    public sealed class EarthRing : MonoBehaviour
    {
        public float radius = 5.2f;
        public float seconds = 0.9f;

        public static void Spawn(Vector3 at, float radius)
        {
            var go = new GameObject("Earth ring");
            // The root sits 0.8 below the hit point; the dust holder is lifted 0.9 to sit just
            // above ground.
            go.transform.position = new Vector3(at.x, at.y - 0.8f, at.z); // root stays low: slabs emerge from the ground
            var ring = go.AddComponent<EarthRing>();
            ring.radius = radius;
            // the crack is overlapping upright shards, angled so none are in the same plane - an
            // even circle of flat quads reads as a theme ring rather than dirt. Big slabs mean
            // fewer of them (budget).
            int n = 18;
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                var s = Vfx.Rock("slab", go.transform, dir * 0.5f, UnityEngine.Random.Range(0.35f, 0.5f),
                    new Vector3(1.1f, UnityEngine.Random.Range(1.6f, 2.4f), 0.6f), 3);
                s.transform.rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(UnityEngine.Random.Range(-10f, 10f), 0f, UnityEngine.Random.Range(-15f, 15f));
                ring.slabs.Add(s.transform);
            }
            // low dust ring thrown outward along the ground
            var dcage = new GameObject("ring_dust");
            dcage.transform.SetParent(go.transform, false);
            dcage.transform.localPosition = Vector3.up * 0.9f;
            for (int k = 0; k < 12; k++)
            {
                float a = k * Mathf.PI * 2f / 12;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                var g = Vfx.EarthPuffPublic(dcage.transform, dir * 0.6f, 0.5f, new Vector3(1.4f, 0.8f, 1.4f), 0.8f);
                // Outward speed scales with radius, so the dust reaches further on bigger rings.
                g.velocity = dir * (radius * 1.3f) + Vector3.up * 0.8f;
                g.damping = 1.8f;
            }
            // black stone spray the moment it breaks, falling back as it goes
            var s2 = go.AddComponent<Droplets>();
            s2.radius = radius * 0.4f; s2.rate = 120f; s2.size = 0.12f; s2.color = Vfx.RockDark;
            s2.rise = 4.0f; s2.gravity = -9.0f; s2.life = 0.35f; s2.drop = 0.8f;
            s2.flat = true;
        }

        readonly List<Transform> slabs = new List<Transform>();
        float age;

        void Update()
        {
            age += Time.deltaTime;
            float u = Mathf.Clamp01(age / seconds);
            // slabs erupt outward and up, then tip over and sink in
            float r = Mathf.Lerp(0.5f, radius, 1f - (1f - u) * (1f - u) * (1f - u));
            // Rise to full height over the first 35% of the time, then smoothly sink back to 0.
            float up = u < 0.35f ? Mathf.SmoothStep(0f, 1f, u / 0.35f) : 1f - Mathf.SmoothStep(0f, 1f, (u - 0.35f) / 0.65f);
            for (int i = 0; i < slabs.Count; i++)
            {
                var s = slabs[i];
                if (s == null) continue;
                Vector3 dir = new Vector3(Mathf.Cos(i * Mathf.PI * 2f / slabs.Count), 0f, Mathf.Sin(i * Mathf.PI * 2f / slabs.Count));
                s.localPosition = dir * r + Vector3.up * up * 1.25f;
                // Tilt follows the height, so slabs tip furthest at their peak and straighten as
                // they sink.
                s.rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(-35f * up, 0f, 0f);
            }
            // Cleans up 0.9 s after the motion ends, leaving time for puffs and spray drops to
            // finish.
            if (age > seconds + 0.9f) Art.Clean(transform);
        }
    }

    // A `Tube.Build` IS a beam: a bent tube along a path, with in-mesh twist along its own
    // length. It can take any path the mover gives.
    //
    // The side count and the noise cost the same everywhere; only the radius profile says where
    // it starts and where it ends.
    public static class Tube
    {
        // pts (already in world space) and radius are INTENT; wobble and the twist along the
        // length are the surface's own.
        public static void Build(Mesh mesh, Transform space, List<Vector3> pts, float radius, float wobble, int sides,
            Func<float, float> profile, float flow = 0f)
        {
            // Fewer than two points give no direction, so the mesh is emptied instead of built.
            if (pts.Count < 2) { mesh.Clear(); return; }

            int segs = pts.Count - 1;
            var verts = new List<Vector3>((segs + 1) * sides);
            var tris = new List<int>(segs * sides * 6);

            Vector3 prevUp = Vector3.up;
            for (int i = 0; i <= segs; i++)
            {
                // how far along the beam this cross-section sits, and the local direction
                float u = (float)i / segs;
                Vector3 p = pts[i];
                // The last section uses the incoming segment as its tangent; coincident points
                // fall back to forward.
                Vector3 tan = i < segs ? pts[i + 1] - p : p - pts[i - 1];
                tan = tan.sqrMagnitude > 1e-8f ? tan.normalized : Vector3.forward;

                // a frame along the beam, carried forward so twist accumulates in the mesh and
                // not as a flip between segments. These verts are converted out through `space`
                // when they are written.
                Vector3 e1 = Vector3.Cross(tan, prevUp);
                // If the tangent is parallel to the carried up vector the cross is near zero, so a
                // fixed axis stands in; otherwise the frame is re-orthogonalised against the new
                // tangent.
                e1 = e1.sqrMagnitude < 1e-4f ? Vector3.Cross(tan, Vector3.right).normalized : Vector3.Cross(e1, tan).normalized;
                prevUp = e1;
                Vector3 e2 = Vector3.Cross(tan, e1);

                // in-mesh twist, smoothed so the whole rib twists together instead of each vertex
                // spiralling on its own; `flow` rides the noise so the turbulence drifts down the beam
                float twist = Mathf.PerlinNoise(u * 5f - flow, Time.time * 1.7f) - 0.5f;
                float r = radius * profile(u) * (1f + wobble * twist);

                for (int s = 0; s < sides; s++)
                {
                    float a = s * Mathf.PI * 2f / sides + 0f;
                    float off = r * (1f + 0.3f * wobble * (Mathf.PerlinNoise(u * 7f - flow * 1.3f + s * 0.6f, Time.time * 3f + s) - 0.5f));
                    Vector3 world = p + (e1 * Mathf.Cos(a) + e2 * Mathf.Sin(a)) * off;
                    // Points come in world space and are stored relative to space, the transform
                    // that renders the mesh.
                    verts.Add(space.InverseTransformPoint(world));
                }
            }

            for (int i = 0; i < segs; i++)
            for (int s = 0; s < sides; s++)
            {
                int a = i * sides + s;
                // Wraps the last side to the first, closing the tube; the ends stay open.
                int b = i * sides + (s + 1) % sides;
                int c = (i + 1) * sides + s;
                int d = (i + 1) * sides + (s + 1) % sides;
                // Two triangles per quad, with winding fixed by the frame's handedness.
                tris.Add(a); tris.Add(c); tris.Add(b);
                tris.Add(b); tris.Add(c); tris.Add(d);
            }

            mesh.Clear();
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }
    }

    // A jet of water through space along a fixed direction - a vent, a water strike. Spray sits
    // at the tip and mist partway along, and both follow where the column is.
    public sealed class WaterTorrent : MonoBehaviour
    {
        public AvatarRig rig;
        public Transform spray;
        public Transform mist;
        public Vector3 direction = Vector3.forward;
        public float length = 7f;
        public float seconds = 0.75f;
        public float radius = 0.5f;

        Mesh mesh;
        float age;
        readonly List<Vector3> pts = new List<Vector3>();

        void Awake()
        {
            mesh = new Mesh { name = "EC_torrent" };
            GetComponent<MeshFilter>().sharedMesh = mesh;
        }

        // water starts between the hands
        Vector3 Origin()
        {
            if (rig != null && rig.animator != null)
            {
                var l = rig.animator.GetBoneTransform(HumanBodyBones.LeftHand);
                var r = rig.animator.GetBoneTransform(HumanBodyBones.RightHand);
                if (l != null && r != null) return (l.position + r.position) * 0.5f;
            }
            return rig != null ? rig.transform.position + Vector3.up * 1.2f + direction * 0.5f : transform.position;
        }

        void LateUpdate()
        {
            // LATE, after the rig, so the origin is where the hands are NOW and the column is not
            // a frame behind the animation.
            float dt = Time.deltaTime;
            age += dt;
            float u = age / seconds;

            // the jet shoots outward first, then holds while it drains, then cuts
            float reach = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(u / 0.2f));
            float cut = Mathf.Clamp01((u - 0.75f) / 0.25f);
            // After the cut ends at u = 1 the jet holds an extra quarter of its time before it
            // clears; the object is not destroyed here.
            if (u >= 1.25f) { if (spray != null) spray.gameObject.SetActive(false); mesh.Clear(); return; }

            Vector3 origin = Origin();
            // a frame across the line of fire, to lay ribs around it
            Vector3 side = Vector3.Cross(Vector3.up, direction).normalized;
            // Firing straight up or down makes the cross zero; normalising zero gives zero, caught
            // by this check.
            if (side.sqrMagnitude < 1e-4f) side = Vector3.right;
            Vector3 drop = Vector3.Cross(direction, side);

            pts.Clear();
            int n = 28;
            // A jet is not a line: along it the surface ruffles and curls, and the whole tube
            // writhes, so the length reads as the THIN RESIDUE of a greater mass still to come -
            // which is exactly what the drain half of the curve says.
            float flow = age * 9f;
            for (int i = 0; i <= n; i++)
            {
                float f = (float)i / n;
                float s = f * length * reach;
                Vector3 p = origin + direction * s
                    + side * Mathf.Sin(f * 6f - flow) * 0.05f * f
                    + drop * (Mathf.Cos(f * 5f - flow * 1.2f) * 0.03f * f - f * f * 0.4f); // gravity on the far end
                pts.Add(p);
            }

            // Copied into a local so the profile closure captures this frame's value.
            float baseCut = cut;
            Tube.Build(mesh, transform, pts, radius, 0.45f, 9, u =>
            {
                // force from the nozzle: thick at once, then tapers; and it cuts off at its base
                float m = Mathf.Sin(Mathf.Clamp01(Mathf.Clamp01((u - baseCut) / Mathf.Max(0.01f, 1f - baseCut)) * 1.15f) * Mathf.PI * 0.5f);
                float tip = u > 0.9f ? Mathf.Cos((u - 0.9f) / 0.1f * Mathf.PI * 0.5f) : 1f;
                // Everything behind the moving cut has zero radius, so the column detaches from
                // the hands.
                if (u < baseCut) return 0f;
                return m * tip * (0.75f + 0.25f * reach);
            }, flow);

            // spray rides the tip; the mist sits behind it along the column
            if (spray != null) spray.position = pts[pts.Count - 1];
            // 28 * 0.55 rounds to index 15, a little past the middle of the column.
            if (mist != null) mist.position = pts[Mathf.RoundToInt(n * 0.55f)];
        }

        /// <summary>
        /// The mesh was made here and is not an asset, so it is destroyed with its owner.
        /// </summary>
        void OnDestroy() { if (mesh != null) Destroy(mesh); }
    }
}
