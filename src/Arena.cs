/*
 * Builds one of two arena layouts at runtime as children of an Arena object, and answers footing
 * and respawn queries about it. Create adds the component and runs Build. Build seeds a random
 * generator from the map number, picks the palette and lays out the map's own geometry. It then
 * adds the shared cover ring, spawn points and boundary walls. The helper wrappers put their
 * objects on layer 8, the layer SafeStep raycasts against. Random sizes and offsets come from R in
 * a fixed call order, so the same map number gives the same layout on each build.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElementsCombat
{
    // Two arena layouts share raised approaches, cover and spawn points around an exposed centre.
    public sealed class Arena : MonoBehaviour
    {
        /// <summary>
        /// Selects the layout: 0 is the court with terraces, and any other value is the lava
        /// octagon. Pillar reads it, so Build assigns it before placing anything.
        /// </summary>
        public int Map;
        public float FloorY;
        /// <summary>
        /// Build fills this with four points at radius 10 on the axes, such as (0, .15, 10) and
        /// (10, .15, 0), just above the floor top at y 0.
        /// </summary>
        public readonly List<Vector3> Spawns = new();
        Color stone, rock, accent;
        System.Random rng;
        static Material clayMat;

        public static Arena Create(int map)
        {
            var a = new GameObject("Arena").AddComponent<Arena>();
            a.Build(map);
            return a;
        }

        /// <summary>
        /// Maps NextDouble in [0, 1) onto [a, b), so R(2, 6) with a draw of .5 gives 4. Each call
        /// advances the seeded generator, so inserting or reordering calls shifts every later
        /// random value.
        /// </summary>
        float R(float a, float b) => (float)(a + rng.NextDouble() * (b - a));

        /// <summary>
        /// Wraps Art.Box with a collider by default and moves the cube onto layer 8 so SafeStep can
        /// hit it.
        /// </summary>
        void Box(string n, Vector3 p, Vector3 s, Color c, bool solid = true) => Art.Box(n, transform, p, s, c, solid).layer = 8;
        /// <summary>
        /// Uses the custom clay shader when it can be found, with cracks at 55% of the base colour;
        /// otherwise it returns the plain lit material from Art.Mat. The shader material is created
        /// once and kept in clayMat.
        /// </summary>
        static Material Clay(Color c)
        {
            if (clayMat) return clayMat;
            var shader = Shader.Find("ElementsCombat/ToonClay");
            if (!shader) return Art.Mat(c);
            clayMat = new Material(shader);
            clayMat.SetColor("_Color", c);
            clayMat.SetColor("_CrackColor", c * 0.55f);
            return clayMat;
        }
        void ClayBox(string n, Vector3 p, Vector3 s, Color c)
        {
            var g = Art.Box(n, transform, p, s, c, true);
            g.layer = 8;
            g.GetComponent<MeshRenderer>().sharedMaterial = Clay(c);
        }
        /// <summary>
        /// The EC_ prefix on the mesh name lets Art.Clean destroy these generated meshes when the
        /// hierarchy is torn down.
        /// </summary>
        void Poly(string n, Vector3 p, Vector3 s, Color c, int sides = 6, float taper = 0.7f, bool solid = false) =>
            Art.Poly("EC_" + n, transform, p, s, c, sides, taper, solid).layer = 8;

        /// <summary>
        /// Places a 4.4-high column standing on p, a capital on top, a non-solid banner on its +z
        /// face and a flared brazier. Only the lava map adds a pointed flame (taper 0) above the
        /// brazier.
        /// </summary>
        void Pillar(Vector3 p)
        {
            Box("Pillar", p + Vector3.up * 2.2f, new Vector3(1, 4.4f, 1), stone, true);
            Box("Capital", p + Vector3.up * 4.5f, new Vector3(1.4f, .3f, 1.4f), stone, true);
            Box("Banner", p + new Vector3(0, 3, .54f), new Vector3(.65f, 1.6f, .04f), accent, false);
            Poly("Brazier", p + Vector3.up * 4.8f, new Vector3(.8f, .4f, .8f), rock, 6, 1.3f);
            if (Map == 1) Poly("Flame", p + Vector3.up * 5.2f, new Vector3(.48f, .8f, .48f), new Color(1, .45f, .08f), 5, 0);
        }

        /// <summary>
        /// Builds one sloped quad from the floor at y 0 up to y 2.5, 6 units wide in z and centred
        /// on p.z; only p.z is read. The renderer and the MeshCollider share the same mesh.
        /// </summary>
        void Ramp(Vector3 p, bool positive)
        {
            var g = new GameObject("Ramp");
            g.transform.SetParent(transform); g.layer = 8;
            var mf = g.AddComponent<MeshFilter>();
            var mr = g.AddComponent<MeshRenderer>(); mr.sharedMaterial = Art.Mat(stone);
            // The high end meets the terrace: on the positive side x 17 at y 2.5 touches the
            // terrace spanning x 17 to 21, whose top is 1.2 + 2.6/2 = 2.5.
            float x1 = positive ? 11 : -17, x2 = positive ? 17 : -11;
            float y1 = positive ? 0f : 2.5f, y2 = positive ? 2.5f : 0f;
            var v = new[]
            {
                new Vector3(x1,y1,p.z-3), new Vector3(x1,y1,p.z+3),
                new Vector3(x2,y2,p.z+3), new Vector3(x2,y2,p.z-3)
            };
            var m = new Mesh { name = "EC_ramp" };
            m.vertices = v; m.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            m.RecalculateNormals(); mf.sharedMesh = m;
            g.AddComponent<MeshCollider>().sharedMesh = m;
        }

        void Build(int map)
        {
            // Seed 721 + map keeps each map's random cliffs and basalt the same between builds.
            Map = map; rng = new System.Random(721 + map);
            stone = map == 0 ? new Color(.67f, .51f, .34f) : new Color(.27f, .26f, .30f);
            rock = map == 0 ? new Color(.55f, .27f, .17f) : new Color(.19f, .18f, .24f);
            accent = new Color(.54f, .20f, .14f);

            if (map == 0)
            {
                // The court top sits at -.55 + 1.1/2 = 0, the floor height that spawns and cover
                // assume.
                ClayBox("Combat court", new Vector3(0, -.55f, 0), new Vector3(42, 1.1f, 42), stone);
                for (int side = -1; side <= 1; side += 2)
                {
                    ClayBox("Raised terrace", new Vector3(side * 19, 1.2f, 0), new Vector3(4, 2.6f, 32), stone);
                    // Each side gets two ramps, at z -10 and z 10, climbing outward onto that
                    // side's terrace.
                    Ramp(new Vector3(0, 0, -10), side > 0);
                    Ramp(new Vector3(0, 0, 10), side > 0);
                }
                for (int side = -1; side <= 1; side += 2) { Pillar(new Vector3(side * 15, 0, 15)); Pillar(new Vector3(side * 15, 0, -15)); }
                const int cliffCount = 35;
                // Cliffs are evenly spaced on a ring of radius 29 outside the 42-unit court, so i
                // = 0 lands at (29, y, 0). None of them get a collider.
                for (int i = 0; i < cliffCount; i++)
                {
                    float a = i * 2 * Mathf.PI / cliffCount;
                    Poly("Cliff", new Vector3(Mathf.Cos(a) * 29, R(2f, 6f), Mathf.Sin(a) * 29),
                        new Vector3(R(4, 8), R(10, 19), R(4, 7)), rock, 5, R(.5f, .95f), false);
                }
                // Visual only: the distant bridge and its piers have no colliders.
                Box("Distant bridge", new Vector3(0, 10, 28), new Vector3(32, 1, 2.5f), stone, false);
                for (int x = -12; x <= 12; x += 8) Box("Bridge pier", new Vector3(x, 4, 28), new Vector3(1.4f, 12, 2), stone, false);
            }
            else
            {
                // An eight-sided Poly with taper 1 is a prism. Scale 35 gives it radius 17.5, and
                // its top sits at y 0.
                Poly("Central octagon", new Vector3(0, -.6f, 0), new Vector3(35, 1.2f, 35), stone, 8, 1f, true);
                for (int i = 0; i < 4; i++)
                {
                    // i steps through +z, +x, -z and -x. For i = 0 the bridge spans z 13 to 27,
                    // reaching past the octagon rim into the entry terrace at z 23 to 33.
                    float a = i * Mathf.PI / 2; Vector3 dir = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
                    // "Bridges" here are solid rock crossings over the lava leading to walkable entry terraces.
                    Box("Bridge", dir * 20 + Vector3.down * .5f, i % 2 == 0 ? new Vector3(7, 1, 14) : new Vector3(14, 1, 7), stone, true);
                    Box("Entry terrace", dir * 28 + Vector3.down * .5f, new Vector3(10, 1, 10), stone, true);
                    // side is dir turned a quarter turn in the ground plane, so the two pillars
                    // flank the terrace 4 units either side of its centre line.
                    Vector3 side = new Vector3(dir.z, 0, -dir.x);
                    Pillar(dir * 28 + side * 4); Pillar(dir * 28 - side * 4);
                }
                // Thin glow plane instead of a black spherical void.
                Box("Lava", new Vector3(0, -5, 0), new Vector3(110, .3f, 110), new Color(.95f, .25f, .035f), false);
                const int basaltCount = 55;
                for (int i = 0; i < basaltCount; i++)
                {
                    // Basalt columns scatter at random angles between radius 34 and 49, outside
                    // the entry terraces, with their centres at y -3.
                    float a = R(0, Mathf.PI * 2), d = R(34, 49);
                    Poly("Basalt", new Vector3(Mathf.Cos(a) * d, -3, Mathf.Sin(a) * d),
                        new Vector3(R(2, 5), R(6, 18), R(2, 5)), rock, 6, .94f, false);
                }
                Poly("Volcano", new Vector3(0, 7, 70), new Vector3(60, 35, 40), rock, 7, .08f, false);
            }

            const int coverCount = 4;
            for (int i = 0; i < coverCount; i++)
            {
                // Both maps share four solid cover stones on the radius-10 ring. They are offset
                // .7 rad from the spawn directions, so they fall between spawn points.
                float a = i * Mathf.PI / 2 + .7f;
                Vector3 p = new Vector3(Mathf.Sin(a) * 10, .65f, Mathf.Cos(a) * 10);
                Poly("Cover", p, new Vector3(1.6f, 1.3f, 1.5f), stone, 5, .6f, true);
            }
            const int spawnCount = 4;
            for (int i = 0; i < spawnCount; i++)
            {
                float a = i * Mathf.PI / 2;
                Spawns.Add(new Vector3(Mathf.Sin(a) * 10, .15f, Mathf.Cos(a) * 10));
            }
            // Invisible boundary walls.
            for (int side = -1; side <= 1; side += 2)
            {
                // Two walls per side, at ±48 on x and on z, 30 high and 100 long, enclose the play
                // area. They are on layer 8 too, so SafeStep also reports a hit inside them.
                var bx = new GameObject("Boundary").AddComponent<BoxCollider>();
                bx.transform.SetParent(transform);
                bx.gameObject.layer = 8;
                bx.transform.position = new Vector3(side * 48, 5, 0); bx.size = new Vector3(1, 30, 100);
                var bz = new GameObject("Boundary").AddComponent<BoxCollider>();
                bz.transform.SetParent(transform);
                bz.gameObject.layer = 8;
                bz.transform.position = new Vector3(0, 5, side * 48); bz.size = new Vector3(100, 30, 1);
            }
        }

        // Checks for arena geometry (floor, cover, ramps) below the given point.
        public bool SafeStep(Vector3 p) => Physics.Raycast(p + Vector3.up * 4, Vector3.down, 8, 1 << 8);
        /// <summary>
        /// Wraps the index around the spawn list, so index 5 with four spawns gives Spawns[1], (10,
        /// .15, 0). With no spawns, the floor centre is used.
        /// </summary>
        public Vector3 Respawn(int index) => Spawns.Count == 0 ? new Vector3(0, .15f, 0) : Spawns[index % Spawns.Count];
    }
}
