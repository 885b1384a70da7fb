/*
 * Static helpers that build coloured cubes and faceted meshes at runtime and tear them down again.
 * Mat shares one material per colour, and Box and Poly parent their objects under a given
 * transform with that material. Clean frees generated meshes whose names start with EC_ before
 * destroying the hierarchy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ElementsCombat
{
    public static class Art
    {
        /// <summary>
        /// Keyed by exact colour, so two colours that differ slightly each get their own material.
        /// </summary>
        static readonly Dictionary<Color, Material> mats = new();
        public static Material Mat(Color c)
        {
            // A cached entry that Unity has destroyed compares equal to null, and it is rebuilt
            // here.
            if (!mats.TryGetValue(c, out var m) || m == null)
            {
                m = new Material(Shader.Find("Universal Render Pipeline/Lit")); m.color = c;
                m.SetFloat("_Smoothness", 0);
                mats[c] = m;
            }
            return m;
        }
        public static GameObject Box(string n, Transform parent, Vector3 p, Vector3 s, Color c, bool collider = false)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube); g.name = n;
            g.transform.SetParent(parent, false); g.transform.localPosition = p; g.transform.localScale = s;
            g.GetComponent<Renderer>().sharedMaterial = Mat(c);
            // Unity primitives come with a collider, which is removed unless requested. Destroy
            // takes effect at the end of the frame, not immediately.
            if (!collider) Object.Destroy(g.GetComponent<Collider>());
            return g;
        }
        public static GameObject Poly(string n, Transform parent, Vector3 p, Vector3 s, Color c,
            int sides = 6, float taper = .7f, bool collider = false)
        {
            // A truncated, faceted cone gives a distinctive faceted silhouette without
            // any source asset. The bottom is flat, the top face may taper.
            var verts = new List<Vector3>(); var tris = new List<int>();
            void Tri(Vector3 a, Vector3 b, Vector3 d)
            {
                // Every triangle gets its own three vertices, so RecalculateNormals yields flat,
                // hard-edged facets. A six-sided shape has 6 × 4 × 3 = 72 vertices.
                int i = verts.Count; verts.Add(a); verts.Add(b); verts.Add(d);
                tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
            }
            for (int i = 0; i < sides; i++)
            {
                float a = Mathf.PI * 2 * i / sides, b = Mathf.PI * 2 * (i + 1) / sides;
                var b0 = new Vector3(Mathf.Cos(a) * .5f, -.5f, Mathf.Sin(a) * .5f);
                var b1 = new Vector3(Mathf.Cos(b) * .5f, -.5f, Mathf.Sin(b) * .5f);
                // The mesh is a unit shape from y -.5 to .5 with base radius .5. The top ring is
                // scaled by taper, so 0 makes a point and 1.3 flares outward.
                var t0 = new Vector3(b0.x * taper, .5f, b0.z * taper);
                var t1 = new Vector3(b1.x * taper, .5f, b1.z * taper);
                Tri(b0, t0, b1); Tri(b1, t0, t1); Tri(new Vector3(0, .5f, 0), t1, t0);
                Tri(new Vector3(0, -.5f, 0), b0, b1);
            }
            var m = new Mesh { name = n }; m.SetVertices(verts); m.SetTriangles(tris, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            var g = new GameObject(n, typeof(MeshFilter), typeof(MeshRenderer));
            g.transform.SetParent(parent, false); g.transform.localPosition = p; g.transform.localScale = s;
            g.GetComponent<MeshFilter>().sharedMesh = m; g.GetComponent<MeshRenderer>().sharedMaterial = Mat(c);
            // Added after the mesh is assigned, so the collider takes its shape from it.
            if (collider) g.AddComponent<MeshCollider>();
            return g;
        }
        public static void Layer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            foreach (Transform child in t) Layer(child, layer);
        }
        public static void Clean(Transform root)
        {
            if (!root) return;
            // Includes inactive children. Only meshes named EC_ are destroyed, which leaves the
            // built-in cube mesh alone.
            foreach (var f in root.GetComponentsInChildren<MeshFilter>(true))
                if (f.sharedMesh && f.sharedMesh.name.StartsWith("EC_")) Object.Destroy(f.sharedMesh);
            Object.Destroy(root.gameObject);
        }
    }
}
