/*
 * Builds procedural combat visuals for water, fire and earth from Unity GameObjects: sphere blobs,
 * rock clumps made with Art.Poly, spinning shell spheres, generated tori and Droplets sprays, each
 * parented under a caller's transform or spawned loose in the world. The public builders (walls,
 * auras, projectile bodies, beams, radial casts and impacts) are assembled from a few private
 * helpers, Blob, Rock, Puff, EarthPuff, FlatFlame, ShellSphere and Pebbles, and then set fields on
 * behaviour components such as Flicker, Spin, Puff and Droplets. Materials assigned here come from
 * five static dictionaries keyed by colour and parameters, so matching effects share one Material
 * instance. A lazily fetched sphere mesh and a torus cache keyed by tube size hold the shared
 * geometry. StoneWall and WaterWall have teardown partners, WallCrumble and WaterWallCollapse,
 * which take the same wall object, remove its BoxCollider and add fading or motion components to
 * the pieces built earlier.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ElementsCombat
{
    /// <summary>
    /// Procedural visual effects built from stretched spheres, rock clumps and droplet sprays.
    /// Materials are cached and shared per colour.
    /// </summary>
    public static class Vfx
    {
        // ---- Palette --------------------------------------------------------------------------
        public static readonly Color Water = new Color(0.18f, 0.72f, 0.92f);
        public static readonly Color WaterLight = new Color(0.72f, 0.95f, 1f);
        public static readonly Color Ice = new Color(0.78f, 0.93f, 1f);
        public static readonly Color FireCore = new Color(1f, 0.86f, 0.38f);
        public static readonly Color Fire = new Color(1f, 0.42f, 0.07f);
        public static readonly Color Ember = new Color(1f, 0.28f, 0.04f);
        public static readonly Color Smoke = new Color(0.13f, 0.1f, 0.09f);
        /// <summary>
        /// Cache for Emissive, keyed by exact colour and glow strength. Float keys only match on
        /// exact equality, so a glow of 2 and a glow of 2.0001 produce two separate materials.
        /// </summary>
        static readonly Dictionary<(Color, float), Material> emissive = new Dictionary<(Color, float), Material>();
        /// <summary>
        /// Cache for Flat, keyed by colour alone because the unlit material has no other
        /// parameters.
        /// </summary>
        static readonly Dictionary<Color, Material> flats = new Dictionary<Color, Material>();
        /// <summary>
        /// Fire shells use the same shader as the water shells but with different glow and rim
        /// settings. Keeping them in their own dictionary stops Shell and FireShell from handing
        /// each other a material when they are called with matching colour and parameter values.
        /// </summary>
        static readonly Dictionary<(Color, float, float, float), Material> fireShells =
            new Dictionary<(Color, float, float, float), Material>();

        // ---- Earth ----------------------------------------------------------------------------
        public static readonly Color DustLight = new Color(0.62f, 0.62f, 0.64f);
        public static readonly Color DustDark = new Color(0.36f, 0.36f, 0.39f);
        public static readonly Color RockDark = new Color(0.32f, 0.26f, 0.2f);
        public static readonly Color RockMid = new Color(0.47f, 0.39f, 0.3f);
        public static readonly Color RockLight = new Color(0.62f, 0.53f, 0.4f);
        // Sandy tones for earth dust puffs.
        public static readonly Color EarthDust = new Color(0.6f, 0.5f, 0.38f);
        public static readonly Color EarthDustDark = new Color(0.42f, 0.34f, 0.26f);

        // ---- Water ----------------------------------------------------------------------------
        public static readonly Color WallBlue = new Color(0.25f, 0.66f, 0.95f);
        public static readonly Color WallDeep = new Color(0.14f, 0.5f, 0.86f);
        public static readonly Color Foam = new Color(0.9f, 0.98f, 1f);

        /// <summary>
        /// Cache for Glossy, keyed by colour and glow.
        /// </summary>
        static readonly Dictionary<(Color, float), Material> mats = new Dictionary<(Color, float), Material>();
        /// <summary>
        /// Cache for Shell. The key holds colour, threshold, noise scale and speed.
        /// </summary>
        static readonly Dictionary<(Color, float, float, float), Material> shells = new Dictionary<(Color, float, float, float), Material>();
        /// <summary>
        /// Torus meshes keyed by tube thickness. The ring radius is always 1, so the tube value is
        /// the only thing that differs between them.
        /// </summary>
        static readonly Dictionary<float, Mesh> tori = new Dictionary<float, Mesh>();
        /// <summary>
        /// Maps a slot index 0 to 3 onto the suffix of a Resources path, for example slot 2 →
        /// "Left". CustomBody and PlayAuthored index this array directly, so slots above 3 are
        /// outside its range.
        /// </summary>
        static readonly string[] SlotNames = { "Q", "E", "Left", "Right" };

        /// <summary>
        /// Built-in sphere mesh, fetched once by Sphere() and then shared or copied by every blob
        /// and shell.
        /// </summary>
        static Mesh sphereMesh;

        /// <summary>Glowy self-lit material, cached by colour and strength.</summary>
        public static Material Emissive(Color c, float glow)
        {
            // The m == null test uses Unity's overloaded equality, so a cached material that has
            // since been destroyed counts as missing and is rebuilt in place.
            if (!emissive.TryGetValue((c, glow), out var m) || m == null)
            {
                m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                // The base colour is dimmed to 60% so that most of the brightness comes from the
                // emission term. Unity's Color * float also scales alpha, so the base alpha
                // becomes 0.6.
                m.color = c * 0.6f;
                m.SetFloat("_Smoothness", 0f);
                m.SetFloat("_Metallic", 0f);
                // With glow 0 the emission keyword stays off and the material is a plain matte lit
                // surface. Impact's smoke puffs rely on this by passing Smoke with glow 0.
                if (glow > 0f) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * glow); }
                emissive[(c, glow)] = m;
            }
            return m;
        }

        /// <summary>Unlit flat colour, cached by colour. Falls back to emissive when the shader is missing.</summary>
        public static Material Flat(Color c)
        {
            // Returns the cached unlit material when one exists. Otherwise it builds a new one
            // from the URP Unlit shader.
            if (!flats.TryGetValue(c, out var m) || m == null)
            {
                var sh = Shader.Find("Universal Render Pipeline/Unlit");
                // Shader.Find returns null when the shader isn't available, and the fallback
                // emissive material is not stored in flats. Each later call therefore repeats the
                // lookup and then hits the emissive cache.
                if (!sh) return Emissive(c, 1f);
                m = new Material(sh);
                // Both _BaseColor and the legacy color property are set. The legacy property maps
                // to _Color, so setting both keeps the tint visible whichever property the shader
                // reads.
                m.SetColor("_BaseColor", c);
                m.color = c;
                flats[c] = m;
            }
            return m;
        }

        /// <summary>Fire variant of the churning shell material, cached by colour and parameters.</summary>
        static Material FireShell(Color c, float threshold, float scale, float speed)
        {
            // The cache key includes threshold, scale and speed, so each FireBall layer
            // (core-coloured and fire-coloured) gets its own material.
            if (!fireShells.TryGetValue((c, threshold, scale, speed), out var m) || m == null)
            {
                // The shell shader is looked up by its custom name. When it can't be found, the
                // fallback on the next line is a strong emissive material of the same colour.
                var sh = Shader.Find("ElementsCombat/WaterShell");
                if (!sh) return Emissive(c, 2f);
                m = new Material(sh);
                m.color = c;
                m.SetFloat("_Threshold", threshold);
                m.SetFloat("_NoiseScale", scale);
                m.SetFloat("_Speed", speed);
                m.SetFloat("_Glow", 1.6f);
                m.SetFloat("_Rim", 1.5f);
                m.SetColor("_RimColor", new Color(1f, 0.9f, 0.5f) * 0.6f);
                fireShells[(c, threshold, scale, speed)] = m;
            }
            return m;
        }

        // ---- Flat-fire building blocks --------------------------------------------------------

        /// <summary>A flat orange flame blob with a hot inner core.</summary>
        public static GameObject FlatFlame(string name, Transform parent, Vector3 localPos, float radius,
                                           Vector3 stretch, float life = -1f)
        {
            // Blob assigns a Glossy material, which is replaced right away with the flat fire
            // colour. The Blob colour argument only decides which Glossy material gets cached.
            var go = Blob(name, parent, localPos, radius, stretch, Fire, 0.4f, 9f);
            go.GetComponent<MeshRenderer>().sharedMaterial = Flat(Fire);
            // The Flicker component is told this is a flat flame with zero glow, unlike Flame,
            // which passes its emissive glow. The life value passes straight through from the
            // caller, and its default is -1.
            var f = go.AddComponent<Flicker>();
            f.life = life;
            f.glow = 0f;
            f.color = Fire;
            f.flat = true;
            // The core is a child Blob whose local radius of 0.32 is relative to the parent's
            // uniform scale of 2·radius. Its world radius is therefore 0.64 of the flame's radius,
            // for example 0.32 for a 0.5 flame.
            var core = Blob(name + "_in", go.transform, Vector3.zero, 0.32f,
                            new Vector3(1f, 1.05f, 1f), FireCore, 0.45f, 10f);
            core.GetComponent<MeshRenderer>().sharedMaterial = Flat(FireCore);
            return go;
        }

        /// <summary>Layered flat flame ball: hot core, two fire-band shells, flame tongues.</summary>
        public static GameObject FireBall(Transform parent, float radius, bool heavy)
        {
            // An empty root carries the layers, so callers can scale, fade or move the whole ball
            // as one transform.
            var go = new GameObject("fire_ball");
            go.transform.SetParent(parent, false);
            // The innermost layer is a near-white solid at 62% of the radius. Its Blob colour of
            // white is overwritten by a slightly warm flat tint.
            var core = Blob("fire_core", go.transform, Vector3.zero, radius * 0.62f, Vector3.one,
                            Color.white, 0.06f, 4f);
            core.GetComponent<MeshRenderer>().sharedMaterial = Flat(new Color(1f, 0.98f, 0.85f));
            // The first churning shell sits just inside the nominal radius, uses core colours and
            // spins at 140°/s about a tilted axis.
            ShellSphere("fire_inner", go.transform, radius * 0.92f, FireShell(FireCore, 0.42f, 2.4f, 1.3f),
                        new Vector3(0.3f, 1f, 0.2f), 140f);
            // The outer shell is 18% larger, uses fire colour with a higher threshold and spins
            // the other way at -95°/s. The two shells move against each other.
            ShellSphere("fire_outer", go.transform, radius * 1.18f, FireShell(Fire, 0.56f, 1.7f, -0.9f),
                        new Vector3(-0.2f, 1f, 0.4f), -95f);

            // Heavy balls get 8 tongues and light ones get 5. Tongue size and trailing distance
            // both scale with the index fraction below.
            int tongues = heavy ? 8 : 5;
            for (int i = 0; i < tongues; i++)
            {
                // The tongues are spread evenly around local Z in the XY plane, each with up to
                // ±0.3 rad of jitter so the ring doesn't look regular.
                float a = i * Mathf.PI * 2f / tongues + Random.Range(-0.3f, 0.3f);
                var dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                // len runs from 0 up to (n-1)/n. Later tongues sit further back along local -Z and
                // are thinner, so the flames trail behind the travel direction.
                float len = (float)i / tongues;
                // Example: heavy ball with i=4 gives len=0.5. The tongue sits at dir·1.05r +
                // back·r·(0.4+1.2) = 1.6r behind the ball, with radius r·(0.45-0.075) = 0.375r and
                // its Z stretched 2 to 3.2 times.
                var t = FlatFlame("fire_tongue", go.transform, dir * radius * 1.05f + Vector3.back * radius * (0.4f + len * (heavy ? 2.4f : 1.4f)),
                                  radius * (0.45f - len * 0.15f), new Vector3(0.75f, 0.75f, Random.Range(2f, 3.2f)));
                // The local rotation points the tongue along local back, following the parent's
                // heading.
                t.transform.localRotation = Quaternion.LookRotation(Vector3.back + dir * 0.25f);
            }
            return go;
        }

        // ---- Earth building blocks ------------------------------------------------------------

        /// <summary>A clump of irregular lumpy rocks around a centre.</summary>
        public static GameObject Rock(string name, Transform parent, Vector3 localPos, float radius,
                                      Vector3 stretch, int chunks = 4)
        {
            // The clump root takes the given name. WallCrumble later finds wall slabs through this
            // name.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            // chunks ≤ 0 leaves an empty root and chunks = 1 gives only the centre rock. The int
            // Random.Range(4, 7) below excludes 7, so that argument is 4, 5 or 6.
            for (int i = 0; i < chunks; i++)
            {
                // Chunk 0 anchors the clump at the centre at full size. Each later chunk is offset
                // inside a sphere of 0.45·radius and shrunk to 50–80%.
                var off = i == 0 ? Vector3.zero : Random.insideUnitSphere * radius * 0.45f;
                float size = i == 0 ? radius : radius * Random.Range(0.5f, 0.8f);
                // Colour alternation: the centre is RockMid, even-numbered chunks are RockDark and
                // odd-numbered ones are RockLight. With 4 chunks that gives mid, light, dark,
                // light.
                var color = i == 0 ? RockMid : (i % 2 == 0 ? RockDark : RockLight);
                // The Poly size is a diameter (size·2) times the per-axis stretch, so a stretch of
                // (1,3,1) makes a chunk three times taller than it is wide.
                var r = Art.Poly("EC_" + name, go.transform, off, new Vector3(size * 2f * stretch.x, size * 2f * stretch.y, size * 2f * stretch.z),
                                 color, Random.Range(4, 7), Random.Range(0.35f, 0.9f), false);
                r.GetComponent<MeshRenderer>().sharedMaterial = Flat(color);
                // A uniformly random orientation per chunk hides the repeated shape.
                r.transform.localRotation = Random.rotation;
            }
            return go;
        }

        /// <summary>One dusty puff that balloons outward and fades.</summary>
        static Puff EarthPuff(string name, Transform parent, Vector3 localPos, float radius, Vector3 stretch, float life)
        {
            // This puff has the same structure as the grey Puff below, but uses sandy earth
            // colours. The outer body is the darker tone.
            var go = Blob(name, parent, localPos, radius, stretch, EarthDustDark, 0.35f, 5f);
            go.GetComponent<MeshRenderer>().sharedMaterial = Flat(EarthDustDark);
            // The lighter inner lump is raised and pushed back. Its 0.36 local radius works out to
            // 72% of the outer puff's radius.
            var inner = Blob(name + "_in", go.transform, new Vector3(0, 0.12f, -0.1f), 0.36f, Vector3.one,
                             EarthDust, 0.4f, 6f);
            inner.GetComponent<MeshRenderer>().sharedMaterial = Flat(EarthDust);
            // Returns the Puff component so callers can set velocity or gravity on it directly.
            var puff = go.AddComponent<Puff>();
            puff.life = life;
            return puff;
        }

        /// <summary>Public dust puff for effect scripts (ground traces etc.).</summary>
        public static Puff EarthPuffPublic(Transform parent, Vector3 localPos, float radius, Vector3 stretch, float life)
            => EarthPuff("ring_puff", parent, localPos, radius, stretch, life);

        /// <summary>Connected stone slabs erupting from the ground.</summary>
        public static GameObject StoneWall(Transform parent, Vector3 pos, Quaternion rot, float width, float height, float depth)
        {
            // The wall's pivot is at its base: pos is the ground point and rot sets the facing.
            var wall = new GameObject("EC_wall");
            wall.transform.SetParent(parent, false);
            wall.transform.position = pos;
            wall.transform.rotation = rot;
            // The collider is lifted by half its height so that its bottom sits on the pivot. It
            // matches the nominal width, height and depth, not the random slab sizes.
            var box = wall.AddComponent<BoxCollider>();
            box.center = Vector3.up * height * 0.5f;
            box.size = new Vector3(width, height, depth);

            // A fixed count of 7 keeps the slabs-1 divisor below at 6, never zero.
            int slabs = 7;
            for (int i = 0; i < slabs; i++)
            {
                // Slab centres are spread evenly across width-0.5. For width 4, i=0 gives
                // (0-3)/6·3.5 = -1.75 and i=6 gives +1.75.
                float lat = (i - (slabs - 1) * 0.5f) / (slabs - 1) * (width - 0.5f);
                float h = height * Random.Range(0.8f, 1.1f);
                // The stretch divides by width/slabs·1.1, which is the centre chunk's unclamped
                // diameter, so that chunk comes out exactly h tall and depth deep. Example: width
                // 4 and h 2 give radius 0.314, stretch y 3.18 and height 2.0. Slab widths of about
                // 0.66 exceed the 0.583 spacing, so neighbouring slabs overlap. Below width ≈ 3.82
                // the 0.3 floor applies and slabs grow taller than h.
                var slab = Rock("slab", wall.transform, new Vector3(lat, h * 0.5f, Random.Range(-0.08f, 0.08f)),
                                Mathf.Max(width / slabs * 0.55f, 0.3f), new Vector3(1.05f, h / (width / slabs * 1.1f), depth / (width / slabs * 1.1f)), 3);
                // A few degrees of random tilt per slab break up the straight line.
                slab.transform.localRotation = Quaternion.Euler(Random.Range(-4f, 4f), Random.Range(-6f, 6f), Random.Range(-5f, 5f));
            }

            // The dust sits under its own child named wall_dust. It doesn't start with "slab", so
            // WallCrumble leaves it out of the toppling.
            var dust = new GameObject("wall_dust");
            dust.transform.SetParent(wall.transform, false);
            for (int i = 0; i < 8; i++)
            {
                float lat = Random.Range(-width * 0.5f, width * 0.5f);
                var p = EarthPuff("wall_puff", dust.transform, new Vector3(lat, 0.2f, Random.Range(-0.6f, 0.6f)),
                                  0.45f, new Vector3(1.3f, 0.8f, 1.3f), 0.6f);
                // Each puff rises at 1.8 with random sideways drift.
                p.velocity = new Vector3(Random.Range(-1f, 1f), 1.8f, Random.Range(-1.5f, 1.5f));
            }
            // The pebble spray spans the wall's half width, at a high rate and with a short life
            // of 0.2.
            Pebbles(wall, width * 0.5f, 160, 0.1f, 3f, 0.2f);
            return wall;
        }

        /// <summary>Shatter the wall: collider goes, slabs topple, dust billows.</summary>
        public static void WallCrumble(GameObject wall)
        {
            // The implicit bool check treats both null and an already destroyed wall as absent.
            if (!wall) return;
            var col = wall.GetComponent<BoxCollider>();
            // Object.Destroy is deferred until the end of the frame, so the collider still exists
            // for the rest of the current frame.
            if (col) Object.Destroy(col);
            foreach (Transform slab in wall.transform)
            {
                // Only the clumps Rock named "slab" get motion. Dust groups and any other children
                // are skipped.
                if (!slab.name.StartsWith("slab")) continue;
                var p = slab.gameObject.AddComponent<Puff>();
                p.life = Random.Range(0.45f, 0.7f);
                // The velocity is built from each slab's own forward and right axes, so slabs fall
                // to either side of the wall's face. A gravity of -16 and damping of 0.5 then
                // bring them down.
                p.velocity = slab.forward * Random.Range(-1.5f, 1.5f) + Vector3.up * Random.Range(0.5f, 2f)
                           + slab.right * Random.Range(-1f, 1f);
                p.gravity = -16f;
                p.damping = 0.5f;
            }
            // The six extra puffs are added after the slab loop, and their names don't start with
            // "slab" in any case.
            for (int i = 0; i < 6; i++)
                EarthPuff("crumble_puff", wall.transform, new Vector3(Random.Range(-1.4f, 1.4f), Random.Range(0.3f, 1.6f), 0f),
                          0.5f, Vector3.one, 0.7f).velocity = Vector3.up * 0.8f + Random.insideUnitSphere;
            // This adds a second Droplets component next to the one StoneWall already attached.
            Pebbles(wall, 1.6f, 240, 0.1f, 2.5f, 0.15f);
            // SelfClean is set to 1.2 s, longer than the 0.45–0.7 slab lives and the 0.7 puff
            // life.
            wall.AddComponent<SelfClean>().seconds = 1.2f;
        }

        /// <summary>A wall of water: boxy body with streaks, foam lumps and tongues along the top, spray off the crest.</summary>
        public static GameObject WaterWall(Transform parent, Vector3 pos, Quaternion rot, float width, float height, float depth)
        {
            // This has the same base-pivot layout and collider as StoneWall, so the two walls are
            // interchangeable for whatever uses the collider.
            var wall = new GameObject("EC_water_wall");
            wall.transform.SetParent(parent, false);
            wall.transform.position = pos;
            wall.transform.rotation = rot;
            var box = wall.AddComponent<BoxCollider>();
            box.center = Vector3.up * height * 0.5f;
            box.size = new Vector3(width, height, depth);

            // Deep back layer behind the body, streaks on both faces.
            var back = Art.Box("wall_back", wall.transform, Vector3.up * height * 0.5f, new Vector3(width * 1.03f, height * 1.01f, depth * 1.06f), WallDeep);
            back.GetComponent<MeshRenderer>().sharedMaterial = Flat(WallDeep);
            // The body matches the collider's size exactly. The back layer above is 3% wider, 1%
            // taller and 6% deeper, so its deeper blue edge shows around the body.
            var body = Art.Box("wall_body", wall.transform, Vector3.up * height * 0.5f, new Vector3(width, height, depth), WallBlue);
            body.GetComponent<MeshRenderer>().sharedMaterial = Flat(WallBlue);
            // i takes the values -1 and +1 only, which gives one streak set on each face.
            for (int i = -1; i <= 1; i += 2)
            {
                var streaks = new GameObject("wall_streaks");
                streaks.transform.SetParent(wall.transform, false);
                // Each streak set sits 0.02 beyond the face so that it doesn't z-fight with the
                // body box.
                streaks.transform.localPosition = Vector3.forward * (depth * 0.5f + 0.02f) * i;
                var s = streaks.AddComponent<WallStreaks>();
                s.width = width;
                s.height = height;
                // Build is called only after width and height are assigned.
                s.Build();
            }

            // The foam lump count scales with width but never drops below 5, which keeps lumps-1
            // nonzero. Example: width 4 gives round(8.8) = 9 lumps.
            int lumps = Mathf.Max(5, Mathf.RoundToInt(width * 2.2f));
            for (int i = 0; i < lumps; i++)
            {
                // Lumps are spaced across 96% of the width. With 9 lumps on a width-4 wall, i=0
                // sits at -1.92 and i=8 at +1.92.
                float lat = (i - (lumps - 1) * 0.5f) / (lumps - 1) * width * 0.96f;
                var lump = Blob("wall_foam", wall.transform, new Vector3(lat, height + 0.02f, 0f),
                                Random.Range(0.22f, 0.34f), new Vector3(1.3f, 0.7f, depth * 1.6f), Foam, 0.45f, 5f);
                lump.GetComponent<MeshRenderer>().sharedMaterial = Flat(Foam);
                // Some lumps lick up into tongues.
                if (i % 2 == 0)
                {
                    // Tongues hang on the front face, at 55–80% of the height, under the
                    // even-numbered lumps. A width-4 wall gets 5 of them.
                    var tongue = Blob("wall_tongue", wall.transform, new Vector3(lat + Random.Range(-0.15f, 0.15f), height * Random.Range(0.55f, 0.8f), depth * 0.5f + 0.06f),
                                      Random.Range(0.14f, 0.22f), new Vector3(0.9f, 2.2f, 0.5f), Foam, 0.4f, 4f);
                    tongue.GetComponent<MeshRenderer>().sharedMaterial = Flat(Foam);
                }
            }

            // Crest: spray pouring off the top, settling foam mist over both faces.
            var crest = new GameObject("wall_crest");
            // The crest object sits at the wall's top edge, so that spray emitted from it starts
            // at the crest.
            crest.transform.SetParent(wall.transform, false);
            crest.transform.localPosition = Vector3.up * height;
            // The pour lives on the crest child. It rises 1.8 and falls under gravity -7 across
            // half the wall width.
            var pour = crest.AddComponent<Droplets>();
            pour.radius = width * 0.5f;
            pour.rate = 60f;
            pour.size = 0.1f;
            pour.color = Foam;
            pour.rise = 1.8f;
            pour.gravity = -7f;
            pour.drop = 0.6f;
            pour.flat = true;
            // The mist is on the wall root itself, so GetComponentsInChildren in WaterWallCollapse
            // finds it as well.
            var mist = wall.AddComponent<Droplets>();
            mist.radius = width * 0.55f;
            mist.rate = 30f;
            mist.size = 0.08f;
            mist.color = WaterLight;
            mist.rise = 0.8f;
            mist.gravity = -3f;
            mist.flat = true;
            return wall;
        }

        /// <summary>Collapse the water wall: collider goes, pieces shrink away, a last burst of spray.</summary>
        public static void WaterWallCollapse(GameObject wall)
        {
            // Null or destroyed walls are ignored. The collider removal takes effect at the end of
            // the frame.
            if (!wall) return;
            var col = wall.GetComponent<BoxCollider>();
            if (col) Object.Destroy(col);
            // Each existing Droplets component, including the mist on the root, gets life 0. This
            // runs before the burst below is added, so the burst keeps its own 0.2 life.
            foreach (var d in wall.GetComponentsInChildren<Droplets>()) d.life = 0f;
            // FadeScale goes on each direct child whose name starts with wall_: back, body,
            // streaks, foam, tongues and crest.
            foreach (Transform t in wall.transform)
                if (t.name.StartsWith("wall_")) t.gameObject.AddComponent<FadeScale>().seconds = 0.35f;
            // The final spray has a fixed 1.6 radius and does not depend on the wall's width.
            var burst = wall.AddComponent<Droplets>();
            burst.radius = 1.6f;
            burst.rate = 260f;
            burst.size = 0.12f;
            burst.color = WaterLight;
            burst.rise = 2.5f;
            burst.gravity = -9f;
            burst.life = 0.2f;
            burst.drop = 0.7f;
            // SelfClean is set to 1.2 s, well past the 0.35 s fade and the 0.2 s burst.
            wall.AddComponent<SelfClean>().seconds = 1.2f;
        }

        // ---- Auras ----------------------------------------------------------------------------

        /// <summary>Charging fire: tongues sprouting from the body, rolling around it.</summary>
        public static GameObject FireAura(Transform parent)
        {
            // The aura is lifted 1.05 above the parent's origin.
            var aura = new GameObject("EC_fire_aura");
            aura.transform.SetParent(parent, false);
            aura.transform.localPosition = Vector3.up * 1.05f;
            // Seven flat flames are placed evenly around the vertical axis at radius 0.95 and
            // stretched 2.2 to 3.2 times vertically.
            int n = 7;
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                var tongue = FlatFlame("aura_tongue", aura.transform, dir * 0.95f,
                                       0.28f, new Vector3(0.8f, Random.Range(2.2f, 3.2f), 0.8f));
                // Setting up (a world-space axis) tilts each tongue 0.3 outward from vertical so
                // the ring flares open.
                tongue.transform.up = (Vector3.up + dir * 0.3f).normalized;
            }
            // The whole ring rotates at 220°/s about the vertical axis.
            var spin = aura.AddComponent<Spin>();
            spin.axis = Vector3.up;
            spin.degreesPerSecond = 220f;
            var sparks = aura.AddComponent<Droplets>();
            sparks.radius = 0.8f;
            sparks.rate = 45f;
            sparks.size = 0.1f;
            sparks.color = Ember;
            sparks.rise = 1.5f;
            // The positive gravity makes the embers drift upward, unlike the negative values used
            // for water and pebbles.
            sparks.gravity = 2f;
            sparks.glow = 2.5f;
            sparks.drop = 0.6f;
            return aura;
        }

        /// <summary>Charging water: two layered spinning shells with a spray of spindrift.</summary>
        public static GameObject WaterAura(Transform parent)
        {
            // The water aura sits at height 1.0, slightly lower than the fire aura's 1.05.
            var aura = new GameObject("EC_water_aura");
            aura.transform.SetParent(parent, false);
            aura.transform.localPosition = Vector3.up * 1f;
            // Two shells spin in opposite directions at different sizes and noise scales, the same
            // pattern WaterBall uses.
            ShellSphere("aura_shell", aura.transform, 1.05f,
                        Shell(new Color(0.3f, 0.7f, 1f), 0.6f, 1.6f, 0.8f, 0.1f),
                        new Vector3(0.2f, 1f, 0.1f), 90f);
            ShellSphere("aura_foam", aura.transform, 1.18f,
                        Shell(WaterLight, 0.68f, 2.4f, -0.5f, 0.1f),
                        new Vector3(-0.3f, 1f, 0.25f), -70f);
            var spindrift = aura.AddComponent<Droplets>();
            spindrift.radius = 1.1f;
            spindrift.rate = 35f;
            spindrift.size = 0.12f;
            spindrift.color = WaterLight;
            spindrift.rise = 1.2f;
            return aura;
        }

        /// <summary>Dark pebbles thrown up that fall back down.</summary>
        static Droplets Pebbles(GameObject root, float radius, float rate, float size, float rise, float life)
        {
            // Adds a new Droplets component to root on every call rather than reusing one.
            // StoneWall and WallCrumble therefore end up with two pebble emitters on the same
            // wall.
            var pebbles = root.AddComponent<Droplets>();
            pebbles.radius = radius;
            pebbles.rate = rate;
            pebbles.size = size;
            pebbles.color = RockDark;
            pebbles.rise = rise;
            pebbles.gravity = -9f;
            pebbles.life = life;
            pebbles.drop = 0.7f;
            pebbles.flat = true;
            return pebbles;
        }

        /// <summary>A low trail of dust kicked up behind the feet on a dash.</summary>
        public static void DashSmoke(Vector3 feet, Vector3 back, float scale = 1f)
        {
            // Flattening removes any vertical part of the direction, so the trail stays along the
            // ground.
            back.y = 0f;
            // Directions shorter than 0.1 (squared length below 0.01) fall back to world back,
            // which keeps Normalize and LookRotation away from a zero vector.
            if (back.sqrMagnitude < 0.01f) back = Vector3.back;
            back.Normalize();
            // side is horizontal and perpendicular to back. It scatters puffs and velocities left
            // and right.
            var side = Vector3.Cross(Vector3.up, back);
            var root = new GameObject("Dash dust");
            root.transform.position = feet + Vector3.up * 0.08f;
            // The root's forward axis points backward along the dash, so local +Z positions trail
            // behind the feet.
            root.transform.rotation = Quaternion.LookRotation(back);
            // The puff count scales with scale through RoundToInt, which rounds halves to even.
            // Scale 1.5 gives round(10.5) = 10, and scale 0 gives no main puffs.
            int count = Mathf.RoundToInt(7f * scale);
            for (int i = 0; i < count; i++)
            {
                // k runs from 0 toward 1 along the trail, and each puff's size, distance, life and
                // speed come from it.
                float k = (float)i / count;
                // Example at scale 1, i=6 of 7: k ≈ 0.857, so the puff sits about 1.19 back, has
                // radius 0.143 and lives 0.469 s.
                var p = Puff("dust", root.transform,
                             Vector3.forward * (0.25f + k * 1.1f * scale) + side * Random.Range(-0.35f, 0.35f) * scale,
                             (0.22f - k * 0.09f) * scale, new Vector3(1.3f, 0.8f, 1.6f), 0.28f + k * 0.22f);
                // Leading puffs are thrown back at 2.6·scale and the last ones at about 1.4·scale.
                p.velocity = back * (2.6f - k * 1.4f) * scale + side * Random.Range(-0.6f, 0.6f);
            }
            // Three small loose puffs are tossed upward at 1.2 to 2.2 and pulled down gently by
            // gravity -1.5.
            for (int i = 0; i < 3; i++)
            {
                var p = Puff("dust_loose", root.transform,
                             Vector3.forward * Random.Range(0.3f, 0.9f) * scale + side * Random.Range(-0.5f, 0.5f) * scale,
                             0.11f * scale, Vector3.one, 0.5f);
                p.velocity = back * 1.2f + Vector3.up * Random.Range(1.2f, 2.2f) + side * Random.Range(-0.8f, 0.8f);
                p.gravity = -1.5f;
            }
            // The root has no parent, so SelfClean on it covers the whole trail.
            root.AddComponent<SelfClean>().seconds = 1.2f;
        }

        /// <summary>A grey dust puff that balloons and fades.</summary>
        static Puff Puff(string name, Transform parent, Vector3 localPos, float radius, Vector3 stretch, float life)
        {
            // This is the grey twin of EarthPuff: same layout and inner offset, with dust-grey
            // colours.
            var go = Blob(name, parent, localPos, radius, stretch, DustDark, 0.35f, 5f);
            go.GetComponent<MeshRenderer>().sharedMaterial = Flat(DustDark);
            var inner = Blob(name + "_in", go.transform, new Vector3(0, 0.12f, -0.1f), 0.36f, Vector3.one,
                             DustLight, 0.4f, 6f);
            inner.GetComponent<MeshRenderer>().sharedMaterial = Flat(DustLight);
            var puff = go.AddComponent<Puff>();
            puff.life = life;
            return puff;
        }

        /// <summary>A self-lit flickering blob of the given colour.</summary>
        public static GameObject Flame(string name, Transform parent, Vector3 localPos, float radius, Vector3 stretch,
                                       Color c, float glow, float life, float amplitude = 0.35f, float speed = 7f)
        {
            // Unlike FlatFlame, this keeps an emissive material and passes the same glow to
            // Flicker. The caller chooses colour, glow and motion.
            var go = Blob(name, parent, localPos, radius, stretch, c, amplitude, speed);
            go.GetComponent<MeshRenderer>().sharedMaterial = Emissive(c, glow);
            var f = go.AddComponent<Flicker>();
            f.life = life;
            f.glow = glow;
            f.color = c;
            return go;
        }

        /// <summary>A spinning sphere shell using the shared sphere mesh.</summary>
        static void ShellSphere(string name, Transform parent, float radius, Material m, Vector3 axis, float spin)
        {
            // Only a filter and renderer are created, with no wobble component. The shell's motion
            // comes solely from Spin.
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            // The built-in sphere has a diameter of 1, so a scale of 2·radius gives the requested
            // radius.
            go.transform.localScale = Vector3.one * radius * 2f;
            // The cached sphere mesh is assigned directly, unlike Blob, which gives each instance
            // its own copy.
            go.GetComponent<MeshFilter>().sharedMesh = Sphere();
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            var s = go.AddComponent<Spin>();
            s.axis = axis;
            s.degreesPerSecond = spin;
        }

        /// <summary>A roundish lump with organic motion. Most of it comes from stretching a sphere; the subtle mesh wobble adds life.</summary>
        public static GameObject Blob(string name, Transform parent, Vector3 localPos, float radius,
                                      Vector3 stretch, Color c, float amplitude = 0.16f, float speed = 3f)
        {
            // The object is created with a filter and renderer already attached, then placed and
            // uniformly scaled to the radius.
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = Vector3.one * radius * 2f;
            // Instantiating the shared sphere gives each blob its own mesh object. The cached
            // sphere is untouched by anything done to this copy.
            var mesh = Object.Instantiate(Sphere());
            mesh.name = "EC_" + name;
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            // Glossy is only the default. Most builders here overwrite sharedMaterial with a flat
            // or emissive material right after calling Blob.
            go.GetComponent<MeshRenderer>().sharedMaterial = Glossy(c);
            var wobble = go.AddComponent<WobbleMesh>();
            wobble.stretch = stretch;
            wobble.amplitude = amplitude;
            wobble.speed = speed;
            return go;
        }

        /// <summary>Glossy tinted material, lightly self-lit so it reads from far away.</summary>
        public static Material Glossy(Color c, float glow = 0.35f)
        {
            // Same caching pattern as Emissive, but the full colour is the base and smoothness is
            // 0.95, which gives a wet-looking highlight.
            if (!mats.TryGetValue((c, glow), out var m) || m == null)
            {
                m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                m.color = c;
                m.SetFloat("_Smoothness", 0.95f);
                m.SetFloat("_Metallic", 0f);
                if (glow > 0f) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * glow); }
                mats[(c, glow)] = m;
            }
            return m;
        }

        static Mesh Sphere()
        {
            // The built-in mesh is fetched once, and the destroyed Unity check rebuilds it if it
            // is ever lost.
            if (!sphereMesh)
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                sphereMesh = go.GetComponent<MeshFilter>().sharedMesh;
                // Only the temporary primitive and its collider are destroyed. The shared sphere
                // mesh asset stays valid.
                Object.Destroy(go);
            }
            return sphereMesh;
        }

        /// <summary>Shell material using the churning water shader. Cached by colour and parameters.</summary>
        static Material Shell(Color c, float threshold, float scale, float speed, float glow = 0.1f)
        {
            if (!shells.TryGetValue((c, threshold, scale, speed), out var m) || m == null)
            {
                var sh = Shader.Find("ElementsCombat/WaterShell");
                if (!sh) return Glossy(c); // shader failed to compile: at least stay visible
                m = new Material(sh);
                m.color = c;
                m.SetFloat("_Threshold", threshold);
                m.SetFloat("_NoiseScale", scale);
                m.SetFloat("_Speed", speed);
                m.SetFloat("_Glow", glow);
                m.SetFloat("_Rim", 4f);
                m.SetColor("_RimColor", new Color(0.6f, 0.9f, 1f));
                shells[(c, threshold, scale, speed)] = m;
            }
            return m;
        }

        // ---- Rings (water halo) ---------------------------------------------------------------

        /// <summary>A torus: ring swept by a small circle around local Y (the ring's round side).</summary>
        static Mesh Torus(float tube)
        {
            // Returns the cached mesh for this tube thickness when one exists and hasn't been
            // destroyed.
            if (tori.TryGetValue(tube, out var m) && m) return m;
            // 48 steps around the ring and 12 around the tube.
            const int ringSegs = 48, tubeSegs = 12;
            // The first and last columns and rows repeat, so the UVs can reach 1 at the seam. That
            // gives 49·13 = 637 vertices.
            var verts = new Vector3[(ringSegs + 1) * (tubeSegs + 1)];
            var normals = new Vector3[verts.Length];
            var uv = new Vector2[verts.Length];
            var tris = new int[ringSegs * tubeSegs * 6];
            for (int i = 0; i <= ringSegs; i++)
            {
                float a = i * Mathf.PI * 2f / ringSegs;
                var ring = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                for (int j = 0; j <= tubeSegs; j++)
                {
                    float b = j * Mathf.PI * 2f / tubeSegs;
                    // outward is the unit direction from the ring's centre line to the surface, so
                    // it also serves as the vertex normal.
                    var outward = ring * Mathf.Cos(b) + Vector3.up * Mathf.Sin(b);
                    int k = i * (tubeSegs + 1) + j;
                    // The ring radius is 1 and the tube offset is added. A tube of 0.12 spans
                    // radii 0.88 to 1.12 in the XZ plane.
                    verts[k] = ring + outward * tube;
                    normals[k] = outward;
                    uv[k] = new Vector2(i / (float)ringSegs, j / (float)tubeSegs);
                }
            }
            int t = 0;
            for (int i = 0; i < ringSegs; i++)
            {
                for (int j = 0; j < tubeSegs; j++)
                {
                    // a is the current vertex and d is the vertex at the same tube step in the
                    // next ring column. Two triangles close each quad.
                    int a = i * (tubeSegs + 1) + j, d = a + tubeSegs + 1;
                    tris[t++] = a; tris[t++] = a + 1; tris[t++] = d;
                    tris[t++] = a + 1; tris[t++] = d + 1; tris[t++] = d;
                }
            }
            // 637 vertices fit the default 16-bit index format. Bounds are recalculated explicitly
            // after the arrays are assigned.
            m = new Mesh { name = "EC_torus", vertices = verts, normals = normals, uv = uv, triangles = tris };
            m.RecalculateBounds();
            tori[tube] = m;
            return m;
        }

        /// <summary>
        /// Attaches a shared torus mesh and the given material with no scale of its own, so the
        /// ring has radius 1 relative to its parent.
        /// </summary>
        static GameObject Ring(string name, Transform parent, float tube, Material mat)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = Torus(tube);
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        // ---- Projectiles and beams ------------------------------------------------------------

        /// <summary>A water mass: wobbling core wrapped in two spinning shells.</summary>
        public static GameObject WaterBall(Transform parent, float radius)
        {
            // The core is at 95% of the radius, with shells at 1.12 and 1.22 times the radius that
            // spin in opposite directions at 70 and -55°/s.
            var cluster = new GameObject("water_ball");
            cluster.transform.SetParent(parent, false);
            Blob("water_core", cluster.transform, Vector3.zero, radius * 0.95f,
                 Vector3.one, new Color(0.08f, 0.5f, 0.95f), 0.08f, 3f);
            ShellSphere("water_shell", cluster.transform, radius * 1.12f,
                        Shell(new Color(0.3f, 0.7f, 1f), 0.58f, 2f, 0.6f),
                        new Vector3(0.2f, 1f, 0.1f), 70f);
            ShellSphere("water_foam", cluster.transform, radius * 1.22f,
                        Shell(WaterLight, 0.66f, 3f, -0.45f),
                        new Vector3(-0.3f, 1f, 0.25f), -55f);
            return cluster;
        }

        /// <summary>Custom projectile body from a prefab for this element and slot, if one exists.</summary>
        static GameObject CustomBody(Element e, int slot)
        {
            // A negative slot means no custom body, and the projectile falls back to the
            // procedural one.
            if (slot < 0) return null;
            // The path is built from the enum name and the slot suffix, so Tierra with slot 0
            // loads "Vfx/Tierra_Q". A missing asset returns null.
            var prefab = Resources.Load<GameObject>("Vfx/" + e + "_" + SlotNames[slot]);
            if (!prefab) return null;
            var go = Object.Instantiate(prefab);
            go.name = "custom_body";
            // Strip authored colliders and re-skin with flickering emissive materials.
            foreach (var c in go.GetComponentsInChildren<Collider>()) Object.Destroy(c);
            // Fire uses this file's Fire colour instead of the catalog tint. Other elements take
            // Catalog.Tint.
            var tint = e == Element.Fuego ? Fire : Catalog.Tint(e);
            // Only MeshRenderer components are re-skinned. Other renderer types keep their
            // authored materials.
            foreach (var r in go.GetComponentsInChildren<MeshRenderer>())
            {
                r.sharedMaterial = Emissive(tint, 2.2f);
                var f = r.gameObject.AddComponent<Flicker>();
                f.color = tint;
                f.glow = 2.2f;
            }
            return go;
        }

        /// <summary>Projectile body per element: water ball, rock chunks, fire ball (or a custom body when available).</summary>
        public static Transform Projectile(Transform parent, Element e, float radius, Vector3 direction, bool heavy, int slot = -1)
        {
            // Each element branch makes a root aimed along direction, attaches a body and a trail,
            // and returns the root transform for the caller to move.
            if (e == Element.Agua)
            {
                var root = new GameObject("Water body");
                root.transform.SetParent(parent, false);
                // Rotation is set in world space after parenting, so direction is a world
                // direction whatever the parent's orientation.
                root.transform.rotation = Quaternion.LookRotation(direction);
                // Heavy water balls are 35% larger, and their wake is wider, denser (70 against 18
                // per rate unit) and rises higher.
                WaterBall(root.transform, heavy ? radius * 1.35f : radius);
                var wetwake = root.AddComponent<Droplets>();
                wetwake.radius = radius * (heavy ? 2.4f : 1.9f);
                wetwake.rate = heavy ? 70 : 18;
                wetwake.size = radius * (heavy ? 0.32f : 0.28f);
                wetwake.color = WaterLight;
                wetwake.rise = heavy ? 2f : 1.2f;
                return root.transform;
            }
            if (e == Element.Tierra)
            {
                var root = new GameObject("Rock body");
                root.transform.SetParent(parent, false);
                root.transform.rotation = Quaternion.LookRotation(direction);
                // When an authored body exists, it is scaled to a diameter of 2·radius and the
                // procedural rock and spin are skipped.
                var custom = CustomBody(e, slot);
                if (custom)
                {
                    custom.transform.SetParent(root.transform, false);
                    custom.transform.localScale = Vector3.one * radius * 2f;
                }
                else
                {
                    // A heavy rock is a 6-chunk clump stretched 2.1 times along the travel axis. A
                    // light one is a round 4-chunk clump.
                    var rock = Rock("rock", root.transform, Vector3.zero,
                                    heavy ? radius * 1.1f : radius,
                                    heavy ? new Vector3(0.75f, 0.75f, 2.1f) : Vector3.one,
                                    heavy ? 6 : 4);
                    var spin = rock.AddComponent<Spin>();
                    // Heavy rocks roll about the travel axis at 160°/s, while light rocks tumble
                    // about a skewed axis at 520°/s.
                    spin.axis = heavy ? Vector3.forward : new Vector3(1f, 0.6f, 0.3f);
                    spin.degreesPerSecond = heavy ? 160f : 520f;
                }
                var dust = root.AddComponent<DustTrail>();
                dust.interval = heavy ? 0.06f : 0.09f;
                dust.size = radius * (heavy ? 0.55f : 0.45f);
                // Pebble rate is 18 for heavy and 9 for light, with life -1 instead of the short
                // lives used in bursts.
                Pebbles(root, radius * 1.2f, heavy ? 18 : 9, radius * 0.16f, 1.2f, -1f);
                return root.transform;
            }
            if (e == Element.Fuego)
            {
                var root = new GameObject("Fire body");
                root.transform.SetParent(parent, false);
                root.transform.rotation = Quaternion.LookRotation(direction);
                var custom = CustomBody(e, slot);
                if (custom)
                {
                    custom.transform.SetParent(root.transform, false);
                    custom.transform.localScale = Vector3.one * radius * 2f;
                }
                else
                {
                    // Heavy fire balls are 25% larger and get the 8-tongue layout.
                    FireBall(root.transform, heavy ? radius * 1.25f : radius, heavy);
                }
                var wake = root.AddComponent<Droplets>();
                wake.radius = radius * 1.4f;
                wake.rate = heavy ? 40f : 22f;
                wake.size = radius * 0.22f;
                wake.color = Ember;
                wake.rise = 1.6f;
                wake.gravity = 1.2f;
                wake.drop = 0.5f;
                wake.glow = 2.5f;
                return root.transform;
            }
            // Elements other than water, earth and fire get a single Poly in the catalog tint,
            // sized to a diameter of 2·radius.
            return Art.Poly("EC_projectile", parent, Vector3.zero, Vector3.one * radius * 2f,
                            Catalog.Tint(e), e == Element.Tierra ? 5 : 6,
                            e == Element.Fuego ? 0.05f : 0.8f, false).transform;
        }

        /// <summary>Play an authored animation, if one exists for this element+slot.</summary>
        public static bool PlayAuthored(ElementsCombat.AvatarRig rig, Element e, int slot)
        {
            // A null rig or negative slot returns false at once, and so does a missing prefab or
            // clip. True means an authored effect was spawned under the rig.
            if (rig == null || slot < 0) return false;
            var entry = "Vfx/" + e + "_" + SlotNames[slot];
            var prefab = Resources.Load<GameObject>(entry);
            if (!prefab) return false;
            // LoadAll reads every sub-asset stored at the path. Clips whose names start with
            // "__preview__" are skipped, which are the preview clips Unity generates for imported
            // models.
            var clip = Resources.LoadAll<AnimationClip>(entry).FirstOrDefault(c => !c.name.StartsWith("__preview__"));
            if (!clip) return false;

            // The effect is parented to the rig and reset to its origin, so it follows the rig
            // through the authored animation.
            var node = Object.Instantiate(prefab, rig.transform);
            node.name = "EC_authored_" + SlotNames[slot];
            node.transform.localPosition = Vector3.zero;
            node.transform.localRotation = Quaternion.identity;
            // Colliders are stripped the same way CustomBody strips them.
            foreach (var c in node.GetComponentsInChildren<Collider>()) Object.Destroy(c);
            // Re-skin with the element's own materials: water core glossy, water shell churning,
            // fire emissive, everything else flat.
            foreach (var r in node.GetComponentsInChildren<Renderer>())
            {
                // Water renderers whose names contain "_core" become glossy water, and all other
                // water renderers become the churning shell. Fire becomes emissive and any other
                // element becomes flat tint.
                if (e == Element.Agua)
                    r.sharedMaterial = r.name.Contains("_core")
                        ? Glossy(Water, 0.5f)
                        : Shell(new Color(0.35f, 0.75f, 1f), 0.5f, 2.6f, 1.1f, 0.1f);
                else
                    r.sharedMaterial = e == Element.Fuego ? Emissive(Fire, 2f) : Flat(Catalog.Tint(e));
            }
            var animator = node.GetComponent<Animator>();
            // Reuses the prefab's Animator when it has one and adds one otherwise.
            if (!animator) animator = node.AddComponent<Animator>();
            // Root motion is turned off so the clip can't move the node away from its rig-relative
            // placement.
            animator.applyRootMotion = false;
            node.AddComponent<ElementsCombat.ClipPlayer>().Play(animator, clip);
            return true;
        }

        /// <summary>A forward water jet that follows the caster, with spray and mist.</summary>
        public static WaterTorrent Torrent(ElementsCombat.AvatarRig rig, Vector3 direction, float length, float seconds)
        {
            // The jet is not parented: it starts at the rig's position and gets the rig reference,
            // so rig must be non-null here.
            var go = new GameObject("EC_torrent", typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.position = rig.transform.position;
            go.GetComponent<MeshRenderer>().sharedMaterial = Glossy(Water, 0.5f);
            var t = go.AddComponent<WaterTorrent>();
            t.rig = rig;
            t.direction = direction.normalized;
            t.length = length;
            t.seconds = seconds;

            // The spray and mist are child transforms handed to WaterTorrent through its spray and
            // mist fields.
            var sprayGo = new GameObject("torrent_spray");
            sprayGo.transform.SetParent(go.transform, false);
            t.spray = sprayGo.transform;
            var spray = sprayGo.AddComponent<Droplets>();
            spray.radius = 0.45f;
            spray.rate = 140f;
            spray.size = 0.09f;
            spray.color = WaterLight;
            spray.rise = 2.6f;
            spray.gravity = -6f;
            // Emission life equals the jet's duration.
            spray.life = seconds;
            spray.drop = 0.5f;

            var mistGo = new GameObject("torrent_mist");
            mistGo.transform.SetParent(go.transform, false);
            t.mist = mistGo.transform;
            var mist = mistGo.AddComponent<Droplets>();
            mist.radius = 0.3f;
            mist.rate = 60f;
            mist.size = 0.06f;
            mist.color = WaterLight;
            mist.rise = 1.2f;
            mist.gravity = -3f;
            mist.life = seconds;
            mist.drop = 0.4f;
            // SelfClean is set one second past the jet so the last droplets can finish.
            go.AddComponent<SelfClean>().seconds = seconds + 1f;
            return t;
        }

        /// <summary>A channelled stream from a hand bone: grows out, pulses with spray, thins into trailing drops.</summary>
        public static WaterBeam Beam(ElementsCombat.AvatarRig rig, float length, float delay, float seconds,
                                     HumanBodyBones hand = HumanBodyBones.RightHand)
        {
            // Like Torrent, the beam is unparented and placed at the rig. The hand bone defaults
            // to the right hand.
            var go = new GameObject("EC_water_beam", typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.position = rig.transform.position;
            go.GetComponent<MeshRenderer>().sharedMaterial = Glossy(Water, 0.55f);
            var b = go.AddComponent<WaterBeam>();
            b.rig = rig;
            b.length = length;
            b.delay = delay;
            b.seconds = seconds;
            b.handBone = hand;

            var sprayGo = new GameObject("beam_spray");
            sprayGo.transform.SetParent(go.transform, false);
            b.spray = sprayGo.transform;
            var spray = sprayGo.AddComponent<Droplets>();
            spray.radius = 0.5f;
            spray.rate = 150f;
            spray.size = 0.1f;
            spray.color = WaterLight;
            spray.rise = 2.8f;
            spray.gravity = -6f;
            // Spray and mist last through the delay and the channel, for example delay 0.3 and
            // seconds 2 give 2.3.
            spray.life = delay + seconds;
            spray.drop = 0.5f;

            // The core object gets a pale flat material here but no mesh. It is handed to
            // WaterBeam through b.core.
            var coreGo = new GameObject("beam_core", typeof(MeshFilter), typeof(MeshRenderer));
            coreGo.transform.SetParent(go.transform, false);
            coreGo.GetComponent<MeshRenderer>().sharedMaterial = Flat(new Color(0.85f, 0.97f, 1f));
            b.core = coreGo;

            // Water also spits mist off the torrent as it runs: a floating cloud from the head.
            var mistGo = new GameObject("beam_mist");
            mistGo.transform.SetParent(go.transform, false);
            b.mist = mistGo.transform;
            var mist = mistGo.AddComponent<Droplets>();
            mist.radius = 0.6f;
            mist.rate = 90f;
            mist.size = 0.08f;
            mist.color = WaterLight;
            mist.rise = 1.6f;
            mist.gravity = -4f;
            mist.life = delay + seconds;
            mist.drop = 0.45f;
            // With the example above, SelfClean is set to 0.3 + 2 + 1.2 = 3.5 s.
            go.AddComponent<SelfClean>().seconds = delay + seconds + 1.2f;
            return b;
        }

        // ---- One-shot effects -----------------------------------------------------------------

        /// <summary>Radial self-cast: fire and earth rings; water splashes when an authored effect exists, otherwise a halo.</summary>
        public static void Radial(Element e, Vector3 at, float radius, float seconds)
        {
            // Fire and earth each hand the whole effect to their ring spawner and return. Other
            // non-water elements get a VisualBurst in catalog tint.
            if (e == Element.Fuego)
            {
                FireRing.Spawn(at, radius, 1.1f, 26, 1f);
                return;
            }
            if (e == Element.Tierra) { EarthRing.Spawn(at, radius); return; }
            if (e != Element.Agua) { VisualBurst.Spawn(at, Catalog.Tint(e), radius, seconds); return; }
            // Only the existence of the authored Agua_Q asset is tested. When it exists, this
            // method spawns just a droplet splash instead of the halo.
            if (Resources.Load<GameObject>("Vfx/Agua_Q"))
            {
                // The nested initializer sets the position of the transform the new GameObject
                // already owns.
                var burst = new GameObject("Water splash") { transform = { position = at } };
                var drops = burst.AddComponent<Droplets>();
                drops.radius = radius * 0.5f;
                drops.rate = 70f;
                drops.size = 0.14f;
                drops.color = WaterLight;
                drops.rise = 3f;
                drops.life = seconds;
                burst.AddComponent<SelfClean>().seconds = seconds + 1f;
                return;
            }
            var halo = new GameObject("Water halo");
            halo.transform.position = at;
            // The halo is tipped 16° with a random yaw so repeated casts don't line up.
            halo.transform.rotation = Quaternion.Euler(16f, Random.Range(0f, 360f), 0f);
            var wisps = halo.AddComponent<WaistHalo>();
            // The halo radius is capped at 3, and it lasts 2.2 times the cast duration.
            wisps.radius = Mathf.Min(radius, 3f);
            wisps.seconds = seconds * 2.2f;
            // Matching the halo: light, breathy wisps over a solid thin core.
            Ring("halo_wisp", halo.transform, 0.12f,
                 Shell(new Color(0.25f, 0.8f, 1f), 0.56f, 3.5f, 1.6f, 0.5f));
            // The thin core ring uses threshold 0, speed 0 and glow 2.5, a bright steady band
            // inside the wisp ring.
            Ring("halo_core", halo.transform, 0.045f,
                 Shell(WaterLight, 0.0f, 1f, 0f, 2.5f));
            var spray = halo.AddComponent<Droplets>();
            spray.radius = radius * 0.5f;
            spray.rate = 120f;
            spray.size = 0.14f;
            spray.color = WaterLight;
            spray.rise = 2.5f;
            spray.life = seconds;
        }

        /// <summary>
        /// One-shot hit effect at a world point, with a separate branch for earth, fire, water and
        /// every other element.
        /// </summary>
        public static void Impact(Element e, Vector3 at, float radius)
        {
            if (e == Element.Tierra)
            {
                var burst = new GameObject("Rock burst");
                burst.transform.position = at;
                for (int i = 0; i < 7; i++)
                {
                    var dir = Random.onUnitSphere;
                    // y becomes |y| + 0.4, so each shard is thrown upward at least somewhat.
                    dir.y = Mathf.Abs(dir.y) + 0.4f;
                    var shard = Rock("shard", burst.transform, dir * radius * 0.3f,
                                     radius * Random.Range(0.25f, 0.45f), Vector3.one, 2);
                    // Each two-chunk shard gets a Puff with speed 4–7, gravity -14 and damping
                    // 0.6.
                    var p = shard.AddComponent<Puff>();
                    p.life = Random.Range(0.5f, 0.8f);
                    p.velocity = dir * Random.Range(4f, 7f);
                    p.gravity = -14f;
                    p.damping = 0.6f;
                }
                for (int i = 0; i < 5; i++)
                {
                    var dir = Random.onUnitSphere;
                    // Dust directions are flattened to half their vertical part, so the dust
                    // spreads low and wide.
                    dir.y = Mathf.Abs(dir.y) * 0.5f;
                    var dust = EarthPuff("rock_dust", burst.transform, dir * radius * 0.4f, radius * 0.55f,
                                         new Vector3(1.2f, 0.9f, 1.2f), 0.55f);
                    dust.velocity = dir * 2.2f + Vector3.up * 0.6f;
                }
                // SelfClean on the burst root is set to 1.4 s, longer than the longest 0.8 s shard
                // life.
                Pebbles(burst, radius * 1.3f, 200, 0.1f, 3.5f, 0.15f);
                burst.AddComponent<SelfClean>().seconds = 1.4f;
                return;
            }
            if (e == Element.Fuego)
            {
                // The ring is 3.5 times the hit radius but at least 1.4: radius 0.3 gives 1.4 and
                // radius 0.5 gives 1.75.
                FireRing.Spawn(at, Mathf.Max(1.4f, radius * 3.5f), 0.55f, 14, 0.7f);
                var burst = new GameObject("Fire burst");
                burst.transform.position = at;
                // A heavy fire ball at 1.5 times the radius gets a FadeScale of 0.45.
                FireBall(burst.transform, radius * 1.5f, heavy: true).AddComponent<FadeScale>().seconds = 0.45f;
                for (int i = 0; i < 8; i++)
                {
                    var dir = Random.onUnitSphere;
                    // Tongues are biased upward as with the rock shards, aimed along their
                    // direction and given a Drift velocity.
                    dir.y = Mathf.Abs(dir.y) + 0.3f;
                    var tongue = FlatFlame("burst_tongue", burst.transform, dir * radius * 0.6f,
                                           radius * 0.7f, new Vector3(0.7f, 2.4f, 0.7f), 0.5f);
                    tongue.transform.up = dir;
                    tongue.AddComponent<Drift>().velocity = dir * 2.8f + Vector3.up * 1.5f;
                }
                for (int i = 0; i < 4; i++)
                {
                    // Glow 0 gives Smoke a plain non-emissive material, and each smoke puff rises
                    // through Drift.
                    var smoke = Flame("burst_smoke", burst.transform, Random.insideUnitSphere * radius * 0.4f,
                                      radius * 0.9f, Vector3.one, Smoke, 0f, 0.9f, amplitude: 0.3f, speed: 3f);
                    smoke.AddComponent<Drift>().velocity = Vector3.up * 1.6f + Random.insideUnitSphere * 0.5f;
                }
                var sparks = burst.AddComponent<Droplets>();
                sparks.radius = radius * 1.5f;
                sparks.rate = 220f;
                sparks.size = 0.12f;
                sparks.color = Ember;
                sparks.rise = 4f;
                sparks.gravity = 1.5f;
                sparks.life = 0.2f;
                sparks.glow = 2.5f;
                sparks.drop = 0.7f;
                return;
            }
            // Non-water elements get a small VisualBurst and return, so the block below runs only
            // for water.
            if (e != Element.Agua) { VisualBurst.Spawn(at, Catalog.Tint(e), 1f, 0.25f); return; }
            {
                // A droplet spray of 0.35 s plus a water blob that shrinks away over 0.3 s.
                var burst = new GameObject("Water splash");
                burst.transform.position = at;
                var spray = burst.AddComponent<Droplets>();
                spray.radius = radius * 1.2f;
                spray.rate = 110f;
                spray.size = 0.14f;
                spray.color = WaterLight;
                spray.rise = 4f;
                spray.life = 0.35f;
                Blob("splash", burst.transform, Vector3.zero, radius * 0.9f, Vector3.one,
                     Water, 0.3f, 6f).AddComponent<FadeScale>().seconds = 0.3f;
            }
        }
    }
}
