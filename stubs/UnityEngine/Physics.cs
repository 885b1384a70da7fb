// Stand-in for the Unity engine, written for this project (not Unity's code): colliders (box, sphere,
// triangle mesh and the character controller's upright capsule), ray and sphere queries filtered by
// layer mask, and CharacterController.Move (slides along walls, steps up, follows ramps, stands on
// floors).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled = true;
        internal Collider() { Physics.all.Add(this); }
        /// <summary>Queries and the controller see only enabled colliders on active objects.</summary>
        internal bool Live => !destroyed && owner != null && enabled && gameObject.activeInHierarchy;
        /// <summary>Convex pieces: one for a primitive shape, one per triangle for a mesh.</summary>
        internal virtual int Parts => 1;
        internal virtual Bounds PartBounds(int part) => new Bounds(transform.position, Vector3.zero);
        internal virtual Bounds WorldBounds() => PartBounds(0);
        /// <summary>The point of the piece nearest p, or p itself when p lies inside it.</summary>
        internal virtual Vector3 Closest(int part, Vector3 p) => p;
        /// <summary>Where a ray (unit direction) from outside enters the shape within max; false from inside.</summary>
        internal virtual bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal) { t = 0; normal = default; return false; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal BoxCollider() { }
        void Frame(out Vector3 c, out Quaternion q, out Vector3 h)
        {
            var s = transform.lossyScale;
            c = transform.TransformPoint(center); q = transform.rotation;
            h = new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * .5f;
        }
        internal override Bounds PartBounds(int part)
        {
            Frame(out var c, out var q, out var h);
            Vector3 x = q * Vector3.right * h.x, y = q * Vector3.up * h.y, z = q * Vector3.forward * h.z;
            var e = new Vector3(Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x), Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y), Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z));
            return new Bounds(c, e * 2);
        }
        internal override Vector3 Closest(int part, Vector3 p)
        {
            Frame(out var c, out var q, out var h);
            var l = Quaternion.Inverse(q) * (p - c);
            l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return c + q * l;
        }
        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            Frame(out var c, out var q, out var h);
            var iq = Quaternion.Inverse(q);
            Vector3 lo = iq * (o - c), ld = iq * d;
            float near = float.NegativeInfinity, far = float.PositiveInfinity; int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                float po = Physics.Axis(lo, i), pd = Physics.Axis(ld, i), half = Physics.Axis(h, i);
                if (Math.Abs(pd) < 1e-9f) { if (Math.Abs(po) > half) { t = 0; normal = default; return false; } continue; }
                float t1 = (-half - po) / pd, t2 = (half - po) / pd;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; }
                far = Math.Min(far, t2);
            }
            t = near;
            var n = new Vector3(axis == 0 ? 1 : 0, axis == 1 ? 1 : 0, axis == 2 ? 1 : 0) * -Math.Sign(Physics.Axis(ld, axis));
            normal = q * n;
            return near >= 0 && near <= far && near <= max;
        }
    }

    internal class SphereCollider : Collider
    {
        internal Vector3 center;
        internal float radius = .5f;
        void Frame(out Vector3 c, out float r)
        {
            var s = transform.lossyScale;
            c = transform.TransformPoint(center);
            r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        }
        internal override Bounds PartBounds(int part) { Frame(out var c, out var r); return new Bounds(c, Vector3.one * 2 * r); }
        internal override Vector3 Closest(int part, Vector3 p) { Frame(out var c, out var r); return Physics.OnBall(c, r, p); }
        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            Frame(out var c, out var r);
            return Physics.RayBall(o, d, c, r, max, out t, out normal);
        }
    }

    public class MeshCollider : Collider
    {
        Mesh mesh;
        bool assigned;
        internal MeshCollider() { }
        /// <summary>Added without a mesh, the collider takes the MeshFilter's mesh.</summary>
        public Mesh sharedMesh
        {
            get { if (!assigned) { assigned = true; var f = GetComponent<MeshFilter>(); mesh = f != null ? f.sharedMesh : null; } return mesh; }
            set { assigned = true; mesh = value; }
        }
        // World-space triangles, rebuilt when the mesh data or the transform changes.
        Vector3[] tris = new Vector3[0];
        Bounds[] triBounds = new Bounds[0];
        Bounds all;
        object keyVerts, keyTris;
        Vector3 keyPos, keyScale;
        Quaternion keyRot;
        void Refresh()
        {
            var m = sharedMesh;
            if (m == null) { tris = new Vector3[0]; triBounds = new Bounds[0]; keyVerts = null; return; }
            Vector3 pos = transform.position, scale = transform.lossyScale; var rot = transform.rotation;
            if (ReferenceEquals(keyVerts, m.rawVertices) && ReferenceEquals(keyTris, m.rawTriangles) && pos == keyPos && scale == keyScale && rot == keyRot) return;
            keyVerts = m.rawVertices; keyTris = m.rawTriangles; keyPos = pos; keyScale = scale; keyRot = rot;
            var v = m.rawVertices; var ix = m.rawTriangles;
            var world = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++) world[i] = transform.TransformPoint(v[i]);
            int count = ix.Length / 3;
            tris = new Vector3[count * 3]; triBounds = new Bounds[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 a = world[ix[3 * i]], b = world[ix[3 * i + 1]], c = world[ix[3 * i + 2]];
                tris[3 * i] = a; tris[3 * i + 1] = b; tris[3 * i + 2] = c;
                var tb = new Bounds(a, Vector3.zero); tb.Encapsulate(b); tb.Encapsulate(c);
                triBounds[i] = tb;
                if (i == 0) all = tb; else { all.Encapsulate(tb.min); all.Encapsulate(tb.max); }
            }
            if (count == 0) all = new Bounds(pos, Vector3.zero);
        }
        internal override int Parts { get { Refresh(); return triBounds.Length; } }
        internal override Bounds PartBounds(int part) => triBounds[part];
        internal override Bounds WorldBounds() { Refresh(); return all; }
        internal override Vector3 Closest(int part, Vector3 p) => Physics.OnTriangle(p, tris[3 * part], tris[3 * part + 1], tris[3 * part + 2]);
        /// <summary>Only front faces are hit, as the engine's default for mesh colliders.</summary>
        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            Refresh();
            t = float.PositiveInfinity; normal = default;
            for (int i = 0; i < triBounds.Length; i++)
            {
                Vector3 a = tris[3 * i], e1 = tris[3 * i + 1] - a, e2 = tris[3 * i + 2] - a, n = Vector3.Cross(e1, e2);
                if (Vector3.Dot(d, n) >= 0) continue;
                var pv = Vector3.Cross(d, e2); float det = Vector3.Dot(e1, pv);
                if (Math.Abs(det) < 1e-12f) continue;
                var s = o - a; float u = Vector3.Dot(s, pv) / det;
                if (u < 0 || u > 1) continue;
                var qv = Vector3.Cross(s, e1); float w = Vector3.Dot(d, qv) / det;
                if (w < 0 || u + w > 1) continue;
                float hit = Vector3.Dot(e2, qv) / det;
                if (hit >= 0 && hit <= max && hit < t) { t = hit; normal = n.normalized; }
            }
            return t <= max;
        }
    }

    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    /// <summary>An upright capsule that moves by Move: stopped by colliders, standing on walkable ground.</summary>
    public class CharacterController : Collider
    {
        public Vector3 center;
        public float height = 2, radius = .5f, slopeLimit = 45, stepOffset = .3f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        const float Skin = .01f;
        internal CharacterController() { }

        internal void Capsule(Vector3 position, out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            r = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            float half = Math.Max(0, height * Math.Abs(s.y) * .5f - r);
            var c = position + transform.rotation * Vector3.Scale(center, s);
            a = c - Vector3.up * half; b = c + Vector3.up * half;
        }
        /// <summary>The box around the capsule of axis ab and radius r.</summary>
        static Bounds Around(Vector3 a, Vector3 b, float r) => new Bounds((a + b) * .5f, new Vector3(2 * r, (b - a).magnitude + 2 * r, 2 * r));
        internal override Bounds PartBounds(int part)
        {
            Capsule(transform.position, out var a, out var b, out float r);
            return Around(a, b, r);
        }
        internal override Vector3 Closest(int part, Vector3 p)
        {
            Capsule(transform.position, out var a, out var b, out float r);
            return Physics.OnBall(Physics.OnSegment(a, b, p), r, p);
        }
        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            Capsule(transform.position, out var a, out var b, out float r);
            t = float.PositiveInfinity; normal = default;
            if ((o - Physics.OnSegment(a, b, o)).sqrMagnitude <= r * r) return false;
            if (Physics.RayBall(o, d, a, r, max, out float ta, out var na) && ta < t) { t = ta; normal = na; }
            if (Physics.RayBall(o, d, b, r, max, out float tb, out var nb) && tb < t) { t = tb; normal = nb; }
            // The side of the cylinder between the two end spheres.
            float len = (b - a).magnitude;
            if (len > 1e-6f)
            {
                var u = (b - a) / len; var w = o - a;
                Vector3 dp = d - u * Vector3.Dot(d, u), wp = w - u * Vector3.Dot(w, u);
                float A = dp.sqrMagnitude, B = 2 * Vector3.Dot(dp, wp), C = wp.sqrMagnitude - r * r, disc = B * B - 4 * A * C;
                if (A > 1e-12f && disc >= 0)
                {
                    float tc = (-B - MathF.Sqrt(disc)) / (2 * A), along = Vector3.Dot(w + d * tc, u);
                    if (tc >= 0 && tc <= max && tc < t && along >= 0 && along <= len)
                    { t = tc; normal = (o + d * tc - (a + u * along)).normalized; }
                }
            }
            return t <= max;
        }

        /// <summary>
        /// Moves in three passes: up (by the motion's rise, or by stepOffset when walking on the
        /// ground), across, then down (the motion's fall plus the step taken). Each pass goes in
        /// short sub-steps, pushing the capsule out of what it touches: walkable ground lifts it,
        /// anything steeper than slopeLimit pushes it back sideways only.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            // Unity sends OnControllerColliderHit for colliders touched during Move; this stub
            // sends no message and only returns the flags.
            var flags = CollisionFlags.None;
            if (!Live) return flags;
            var start = transform.position;
            var across = new Vector3(motion.x, 0, motion.z);
            float step = isGrounded && motion.y <= 0 && across.sqrMagnitude > 1e-10f ? stepOffset : 0;
            Capsule(start, out var a, out var b, out float r);
            float reach = across.magnitude + Math.Abs(motion.y) + step + r + Skin;
            // Unity's CharacterController follows the layer collision settings; here the mask is
            // ~0, so colliders on every layer block the capsule.
            var near = Physics.Candidates(~0, Around(a, b, reach), this);
            var pos = start;
            float rise = Math.Max(0, motion.y) + step;
            if (rise > 0) pos = Slide(pos, Vector3.up * rise, near, ref flags);
            float drop = Math.Max(0, -motion.y) + (step > 0 ? pos.y - start.y : 0);
            pos = Slide(pos, across, near, ref flags);
            if (drop > 0) pos = Slide(pos, Vector3.down * drop, near, ref flags);
            transform.position = pos;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            velocity = Time.deltaTime > 0 ? (pos - start) / Time.deltaTime : Vector3.zero;
            return flags;
        }

        Vector3 Slide(Vector3 pos, Vector3 delta, List<Collider> near, ref CollisionFlags flags)
        {
            Capsule(pos, out _, out _, out float r);
            int steps = Math.Max(1, (int)MathF.Ceiling(delta.magnitude / Math.Max(.02f, r * .5f)));
            for (int i = 0; i < steps; i++) { pos += delta / steps; pos = Resolve(pos, near, ref flags); }
            return pos;
        }

        Vector3 Resolve(Vector3 pos, List<Collider> near, ref CollisionFlags flags)
        {
            float walkable = Mathf.Cos(slopeLimit * Mathf.Deg2Rad);
            for (int pass = 0; pass < 4; pass++)
            {
                bool moved = false;
                foreach (var c in near)
                {
                    int parts = c.Parts;
                    for (int k = 0; k < parts; k++)
                    {
                        Capsule(pos, out var a, out var b, out float r);
                        if (!Physics.Overlap(Around(a, b, r + Skin), c.PartBounds(k))) continue;
                        float gap = Physics.SegmentGap(c, k, a, b, out var onSeg, out var onShape);
                        if (gap >= r + Skin) continue;
                        Vector3 n;
                        if (gap > 1e-5f) n = (onSeg - onShape) / gap;
                        else
                        {
                            n = (a + b) * .5f - c.PartBounds(k).center; n.y = 0;
                            n = n.sqrMagnitude > 1e-8f ? n.normalized : Vector3.up;
                        }
                        flags |= n.y > .3f ? CollisionFlags.Below : n.y < -.3f ? CollisionFlags.Above : CollisionFlags.Sides;
                        float depth = r - gap;
                        if (depth <= 1e-4f) continue;
                        var flat = new Vector3(n.x, 0, n.z); float side = flat.magnitude;
                        if (n.y >= walkable) pos.y += depth / n.y;
                        else if (n.y < -.3f || side < 1e-3f) pos += n * depth;
                        else pos += flat / side * (depth / side);
                        moved = true;
                    }
                }
                if (!moved) break;
            }
            return pos;
        }
    }

    public static class Physics
    {
        internal static readonly List<Collider> all = new List<Collider>();

        internal static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        internal static bool Overlap(Bounds a, Bounds b)
        {
            Vector3 amin = a.min, amax = a.max, bmin = b.min, bmax = b.max;
            return amin.x <= bmax.x && amax.x >= bmin.x && amin.y <= bmax.y && amax.y >= bmin.y && amin.z <= bmax.z && amax.z >= bmin.z;
        }
        /// <summary>Live colliders on the mask's layers whose bounds meet the region, except skip.</summary>
        internal static List<Collider> Candidates(int mask, Bounds region, Collider skip)
        {
            all.RemoveAll(c => c.destroyed);
            var found = new List<Collider>();
            foreach (var c in all)
                if (c != skip && c.Live && (mask & (1 << c.gameObject.layer)) != 0 && Overlap(c.WorldBounds(), region)) found.Add(c);
            return found;
        }
        static Bounds Along(Vector3 o, Vector3 d, float max, float grow)
        {
            var box = new Bounds(o, Vector3.zero); box.Encapsulate(o + d * max);
            box.extents += Vector3.one * (grow + 1e-3f);
            return box;
        }

        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a; float len2 = ab.sqrMagnitude;
            return len2 < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }
        internal static Vector3 OnBall(Vector3 c, float r, Vector3 p)
        {
            var d = p - c; float m = d.magnitude;
            return m <= r ? p : c + d * (r / m);
        }
        internal static bool RayBall(Vector3 o, Vector3 d, Vector3 c, float r, float max, out float t, out Vector3 normal)
        {
            t = 0; normal = default;
            var w = o - c; float b = Vector3.Dot(w, d), cc = w.sqrMagnitude - r * r;
            if (cc <= 0) return false;
            float disc = b * b - cc;
            if (disc < 0 || b > 0) return false;
            t = -b - MathF.Sqrt(disc);
            if (t > max) return false;
            normal = (o + d * t - c) / r;
            return true;
        }
        /// <summary>The point of triangle abc nearest p (by its Voronoi regions).</summary>
        internal static Vector3 OnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            var bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            var cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
            float den = 1 / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }
        /// <summary>
        /// Distance between segment ab and one convex piece of a collider. The distance from a
        /// point moving along the segment to a convex piece is convex, so a golden-section search
        /// finds its least value.
        /// </summary>
        internal static float SegmentGap(Collider c, int part, Vector3 a, Vector3 b, out Vector3 onSeg, out Vector3 onShape)
        {
            float Gap(float t, out Vector3 s, out Vector3 q) { s = a + (b - a) * t; q = c.Closest(part, s); return (s - q).magnitude; }
            const float g = .618034f;
            float lo = 0, hi = 1, x1 = hi - g, x2 = g, f1 = Gap(x1, out _, out _), f2 = Gap(x2, out _, out _);
            for (int i = 0; i < 24 && (b - a).sqrMagnitude > 1e-10f; i++)
            {
                if (f1 < f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = Gap(x1, out _, out _); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = Gap(x2, out _, out _); }
            }
            float best = Gap((lo + hi) * .5f, out onSeg, out onShape);
            foreach (float end in new[] { 0f, 1f })
            {
                float e = Gap(end, out var s, out var q);
                if (e < best) { best = e; onSeg = s; onShape = q; }
            }
            return best;
        }
        static float Distance(Collider c, Vector3 p, out Vector3 nearest)
        {
            float best = float.PositiveInfinity; nearest = p;
            int parts = c.Parts;
            for (int k = 0; k < parts; k++)
            {
                var box = c.PartBounds(k);
                var clamped = Vector3.Min(Vector3.Max(p, box.min), box.max);
                if ((clamped - p).sqrMagnitude >= best * best) continue;
                var q = c.Closest(k, p); float d = (q - p).magnitude;
                if (d < best) { best = d; nearest = q; }
            }
            return best;
        }
        /// <summary>
        /// Sweeps a sphere along the ray against one collider by stepping the free distance: 0 a
        /// miss, 1 a hit, 2 already overlapping at the start.
        /// </summary>
        static int Sweep(Collider c, Vector3 o, Vector3 d, float radius, float max, out RaycastHit hit)
        {
            hit = default; float t = 0;
            // Unity's sphere casts find the first contact exactly. This sweep steps by the free
            // distance and gives up after 96 steps, so a sphere that passes close alongside a
            // collider can run out of steps and report a miss. A reported hit may also stop up to
            // 1e-3 short of touching.
            for (int i = 0; i < 96 && t <= max; i++)
            {
                var p = o + d * t;
                float dist = Distance(c, p, out var q);
                if (i == 0 && dist < radius) return 2;
                if (dist - radius < 1e-3f)
                {
                    hit = new RaycastHit { m_Collider = c, point = q, distance = t, normal = dist > 1e-6f ? (p - q) / dist : -d };
                    return 1;
                }
                t += dist - radius;
            }
            return 0;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask)
        {
            var d = end - start;
            return Raycast(start, d, out _, d.magnitude, layerMask);
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out _, maxDistance, layerMask);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        /// <summary>
        /// queryTriggerInteraction is ignored here, as it is in SphereCastAll. Colliders in this
        /// stub have no trigger flag, so every query treats every collider as solid, whereas Unity
        /// can skip triggers.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var hits = Cast(origin, direction, maxDistance, layerMask);
            if (hits.Count == 0) return false;
            hitInfo = hits[0];
            foreach (var h in hits) if (h.distance < hitInfo.distance) hitInfo = h;
            return true;
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask) => Cast(ray.origin, ray.direction, maxDistance, layerMask).ToArray();
        /// <summary>The nearest hit of the ray on each collider it meets.</summary>
        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f || !(maxDistance >= 0)) return hits;
            var d = direction.normalized;
            // Unity accepts Mathf.Infinity as a distance and finds hits at any range. Here the
            // reach is cut to 1e6 units, as it is in Sweeps, so nothing farther is ever hit.
            float max = Math.Min(maxDistance, 1e6f);
            foreach (var c in Candidates(layerMask, Along(origin, d, max, 0), null))
                if (c.Ray(origin, d, max, out float t, out var n))
                    hits.Add(new RaycastHit { m_Collider = c, point = origin + d * t, normal = n, distance = t });
            return hits;
        }
        /// <summary>Colliders the sphere overlaps where it starts are not reported.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default; bool any = false;
            foreach (var (kind, h) in Sweeps(origin, radius, direction, maxDistance, layerMask))
                if (kind == 1 && (!any || h.distance < hitInfo.distance)) { hitInfo = h; any = true; }
            return any;
        }
        /// <summary>Colliders the sphere overlaps where it starts are reported at distance 0 with point zero.</summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            foreach (var (kind, h) in Sweeps(origin, radius, direction, maxDistance, layerMask)) hits.Add(h);
            return hits.ToArray();
        }
        static List<(int, RaycastHit)> Sweeps(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask)
        {
            var found = new List<(int, RaycastHit)>();
            if (direction.sqrMagnitude < 1e-12f || !(maxDistance >= 0)) return found;
            var d = direction.normalized;
            float max = Math.Min(maxDistance, 1e6f);
            foreach (var c in Candidates(layerMask, Along(origin, d, max, radius), null))
            {
                int kind = Sweep(c, origin, d, radius, max, out var hit);
                if (kind == 2) hit = new RaycastHit { m_Collider = c, point = Vector3.zero, normal = -d, distance = 0 };
                if (kind != 0) found.Add((kind, hit));
            }
            return found;
        }
    }
}
