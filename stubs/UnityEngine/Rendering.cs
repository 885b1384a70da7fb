// Stand-in for the Unity engine, written for this project (not Unity's code): meshes, materials,
// renderers, textures, cameras, lights, audio and animation. Nothing is drawn or played: meshes,
// materials and settings are kept as data, a camera's Render clears its target to its background
// colour, and Texture2D holds real pixels.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        int[] tris = new int[0];
        public Vector2[] uv = new Vector2[0];
        internal Bounds bounds;
        public Mesh() { }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public int[] triangles { get => (int[])tris.Clone(); set => tris = (int[])(value ?? new int[0]).Clone(); }
        internal Vector3[] rawVertices => verts;
        internal int[] rawTriangles => tris;
        public void Clear() { verts = new Vector3[0]; norms = new Vector3[0]; tris = new int[0]; uv = new Vector2[0]; }
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToArray();
        /// <summary>
        /// SetTriangles ignores the submesh argument and replaces the mesh's single index array,
        /// whereas in Unity each submesh keeps its own triangle list.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => tris = inTriangles.ToArray();
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * .5f, max - min);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                var face = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
        internal override Object Clone()
        {
            var copy = (Mesh)base.Clone();
            copy.verts = (Vector3[])verts.Clone(); copy.norms = (Vector3[])norms.Clone();
            copy.tris = (int[])tris.Clone(); copy.uv = (Vector2[])uv.Clone();
            return copy;
        }

        /// <summary>The built-in unit cube, 24 vertices with flat faces.</summary>
        internal static Mesh Box()
        {
            var m = new Mesh { name = "Cube" };
            var v = new List<Vector3>(); var t = new List<int>();
            foreach (var axis in new[] { Vector3.right, Vector3.up, Vector3.forward })
                foreach (var sign in new[] { 1f, -1f })
                {
                    var n = axis * sign;
                    var a = Vector3.Cross(n, axis == Vector3.up ? Vector3.forward : Vector3.up);
                    var b = Vector3.Cross(n, a);
                    int i = v.Count;
                    v.Add((n - a - b) * .5f); v.Add((n + a - b) * .5f); v.Add((n + a + b) * .5f); v.Add((n - a + b) * .5f);
                    t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
                }
            m.SetVertices(v); m.SetTriangles(t, 0); m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
        /// <summary>The built-in sphere of diameter 1, as latitude and longitude rings.</summary>
        internal static Mesh Sphere()
        {
            const int rings = 12, segments = 24;
            var m = new Mesh { name = "Sphere" };
            var v = new List<Vector3>(); var t = new List<int>();
            for (int r = 0; r <= rings; r++)
                for (int s = 0; s <= segments; s++)
                {
                    float lat = Mathf.PI * r / rings, lon = 2 * Mathf.PI * s / segments;
                    v.Add(new Vector3(Mathf.Sin(lat) * Mathf.Cos(lon), Mathf.Cos(lat), Mathf.Sin(lat) * Mathf.Sin(lon)) * .5f);
                }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segments; s++)
                {
                    int a = r * (segments + 1) + s, b = a + segments + 1;
                    t.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                }
            m.SetVertices(v); m.SetTriangles(t, 0); m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        internal MeshFilter() { }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal Shader() { }
        /// <summary>
        /// Find never gives null in this stub: any name yields a new Shader carrying that name,
        /// whereas Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly HashSet<string> keywords = new HashSet<string>();
        internal Shader shader;
        public Color color = Color.white;
        public Material(Shader shader) { this.shader = shader; }
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetColor(string name, Color value) { colors[name] = value; if (name == "_BaseColor" || name == "_Color") color = value; }
        public void SetFloat(string name, float value) => floats[name] = value;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        public MaterialPropertyBlock() { }
        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetFloat(int nameID, float value) => floats[nameID] = value;
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[1];
        MaterialPropertyBlock block;
        internal Renderer() { }
        public bool enabled = true;
        public Material sharedMaterial { get => materials.FirstOrDefault(); set => materials = new[] { value }; }
        /// <summary>As in the engine, reading material gives this renderer its own copy.</summary>
        public Material material
        {
            get
            {
                if (materials.Length == 0 || materials[0] == null) materials = new[] { new Material(Shader.Find("Standard")) };
                else if (!ownMaterial) { materials[0] = (Material)Instantiate(materials[0]); ownMaterial = true; }
                return materials[0];
            }
            set { materials = new[] { value }; ownMaterial = true; }
        }
        bool ownMaterial;
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public Bounds localBounds
        {
            get => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? boundsOverride;
            set => boundsOverride = value;
        }
        Bounds boundsOverride;
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.colors.Clear(); properties.floats.Clear();
            if (block == null) return;
            foreach (var c in block.colors) properties.colors[c.Key] = c.Value;
            foreach (var f in block.floats) properties.floats[f.Key] = f.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = new MaterialPropertyBlock();
            foreach (var c in properties.colors) block.colors[c.Key] = c.Value;
            foreach (var f in properties.floats) block.floats[f.Key] = f.Value;
        }
    }
    public class MeshRenderer : Renderer { internal MeshRenderer() { } }
    public class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen;
        internal SkinnedMeshRenderer() { }
    }
    public class TrailRenderer : Renderer
    {
        public float time = 5, startWidth = 1, endWidth = 1, minVertexDistance = .1f;
        internal TrailRenderer() { }
    }

    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum ScaleMode { StretchToFill, ScaleToFit = 2 }

    public class Texture : Object
    {
        internal int w, h;
        internal Color[] pixels;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        internal int width => w;
        internal int height => h;
        internal Texture() { }
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = width; h = height; pixels = Enumerable.Repeat(new Color(0, 0, 0, 1), width * height).ToArray();
        }
        public static Texture2D whiteTexture => white ??= Filled(4, 4, Color.white);
        static Texture2D Filled(int width, int height, Color c)
        {
            var t = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = "white" };
            Array.Fill(t.pixels, c);
            return t;
        }
        /// <summary>
        /// An array whose length differs from the texture's pixel count is dropped without any
        /// message here, whereas Unity reports such a call as an error.
        /// </summary>
        public void SetPixels(Color[] colors) { if (colors.Length == pixels.Length) Array.Copy(colors, pixels, colors.Length); }
        /// <summary>
        /// Apply does nothing because there is no GPU copy: SetPixels has already written into
        /// pixels. In Unity, Apply is what uploads the changed pixels so they are used for
        /// rendering.
        /// </summary>
        public void Apply() { }
        /// <summary>Copies from RenderTexture.active into this texture, rows counted from the bottom.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            // With no active render texture this stub leaves the texture unchanged, whereas Unity
            // reads from the screen when RenderTexture.active is null.
            if (from == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.w && sy < from.h && dx < w && dy < h && sx >= 0 && sy >= 0 && dx >= 0 && dy >= 0)
                        pixels[dy * w + dx] = from.pixels[sy * from.w + sx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth) { w = width; h = height; pixels = new Color[width * height]; }
        public void Release() { }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public class Camera : Behaviour
    {
        public Color backgroundColor;
        /// <summary>
        /// clearFlags is never read in this stub: Render always fills the target with
        /// backgroundColor, even when this is Skybox, where Unity would draw the skybox.
        /// </summary>
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public int cullingMask = -1;
        public float depth, farClipPlane = 1000, fieldOfView = 60, nearClipPlane = .3f, orthographicSize = 5;
        public bool orthographic;
        public RenderTexture targetTexture;
        internal Camera() { }
        /// <summary>Nothing is drawn: the target is cleared to the background colour.</summary>
        public void Render() { if (targetTexture) Array.Fill(targetTexture.pixels, backgroundColor); }
        /// <summary>Each frame, as in the engine, every enabled camera on an active object renders into its target texture.</summary>
        internal static void RenderTargets()
        {
            foreach (var c in Engine.components.OfType<Camera>().ToList())
                if (c && c.enabled && c.targetTexture && c.gameObject.activeInHierarchy) c.Render();
        }
        float Aspect => targetTexture ? (float)targetTexture.w / targetTexture.h : (float)Screen.width / Screen.height;
        /// <summary>
        /// Both kinds of ray start at the camera position (shifted sideways for orthographic) and
        /// nearClipPlane is ignored, whereas Unity starts the ray on the camera's near plane.
        /// </summary>
        public Ray ViewportPointToRay(Vector3 pos)
        {
            var t = transform;
            if (orthographic)
            {
                var offset = t.right * ((pos.x - .5f) * 2 * orthographicSize * Aspect) + t.up * ((pos.y - .5f) * 2 * orthographicSize);
                return new Ray(t.position + offset, t.forward);
            }
            float tan = Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
            var dir = new Vector3((pos.x - .5f) * 2 * tan * Aspect, (pos.y - .5f) * 2 * tan, 1);
            return new Ray(t.position, t.rotation * dir);
        }
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var t = transform;
            var local = Quaternion.Inverse(t.rotation) * (position - t.position);
            if (orthographic)
                return new Vector3(local.x / (2 * orthographicSize * Aspect) + .5f, local.y / (2 * orthographicSize) + .5f, local.z);
            float tan = Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
            if (Mathf.Abs(local.z) < 1e-6f) return new Vector3(.5f, .5f, local.z);
            return new Vector3(local.x / (local.z * tan * Aspect) * .5f + .5f, local.y / (local.z * tan) * .5f + .5f, local.z);
        }
    }

    public enum LightType { Directional = 1, Point = 2 }
    public enum LightShadows { Soft = 2 }
    public class Light : Behaviour
    {
        public int cullingMask = -1;
        public float intensity = 1;
        public LightShadows shadows;
        public LightType type = LightType.Point;
        internal Light() { }
    }

    public enum FogMode { Linear = 1 }
    public static class RenderSettings
    {
        public static Color ambientLight, fogColor;
        public static bool fog;
        public static FogMode fogMode;
        public static float fogStartDistance, fogEndDistance;
    }

    public class AudioClip : Object
    {
        internal float[] samples;
        internal int frequency, channels;
        internal AudioClip() { }
        /// <summary>
        /// The stream flag is ignored here: the clip is only a zeroed buffer of lengthSamples times
        /// channels floats, and nothing is streamed.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = new float[lengthSamples * channels], channels = channels, frequency = frequency };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, samples, offsetSamples, Math.Min(data.Length, samples.Length - offsetSamples));
            return true;
        }
    }
    public class AudioListener : Behaviour { internal AudioListener() { } }
    /// <summary>No sound is played on these machines.</summary>
    public class AudioSource : Behaviour
    {
        internal AudioSource() { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public class Motion : Object { internal Motion() { } }
    public class AnimationClip : Motion
    {
        internal AnimationClip() { }
        /// <summary>
        /// Every clip reports a length of one second in this stub, whereas Unity gives the clip's
        /// real duration.
        /// </summary>
        public float length => 1f;
    }
    public class RuntimeAnimatorController : Object
    {
        internal RuntimeAnimatorController() { }
        /// <summary>
        /// Always empty in this stub, whereas Unity lists the clips the controller uses.
        /// </summary>
        public AnimationClip[] animationClips => new AnimationClip[0];
    }
    public enum AnimatorCullingMode { AlwaysAnimate }
    public enum AvatarIKGoal { LeftFoot, RightFoot }
    public enum HumanBodyBones { LeftHand = 17, RightHand = 18 }
    /// <summary>Plain: no controller ships, so nothing animates; calls are accepted and kept where asked back.</summary>
    public class Animator : Behaviour
    {
        readonly Dictionary<AvatarIKGoal, Vector3> ikPositions = new Dictionary<AvatarIKGoal, Vector3>();
        readonly Dictionary<AvatarIKGoal, Quaternion> ikRotations = new Dictionary<AvatarIKGoal, Quaternion>();
        public bool applyRootMotion;
        public Vector3 bodyPosition;
        public Quaternion bodyRotation = Quaternion.identity;
        public AnimatorCullingMode cullingMode;
        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1;
        internal Animator() { }
        public bool isHuman => false;
        /// <summary>
        /// One layer is reported whenever a controller is set, whatever it holds, whereas Unity
        /// counts the controller's actual layers.
        /// </summary>
        public int layerCount => runtimeAnimatorController ? 1 : 0;
        /// <summary>
        /// Uses string.GetHashCode, which on .NET Core changes from one run of the process to the
        /// next, so these IDs are not Unity's fixed hash values and must not be saved or compared
        /// across runs.
        /// </summary>
        public static int StringToHash(string name) => name.GetHashCode();
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer, float fixedTimeOffset) { }
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
        public Vector3 GetIKPosition(AvatarIKGoal goal) => ikPositions.TryGetValue(goal, out var p) ? p : transform.position;
        public Quaternion GetIKRotation(AvatarIKGoal goal) => ikRotations.TryGetValue(goal, out var r) ? r : transform.rotation;
        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) => ikPositions[goal] = goalPosition;
        public void SetIKRotation(AvatarIKGoal goal, Quaternion goalRotation) => ikRotations[goal] = goalRotation;
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) { }
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) { }
        public bool HasState(int layerIndex, int stateID) => false;
        public void Play(string stateName, int layer, float normalizedTime) { }
        public void Rebind() { }
        public void SetLayerWeight(int layerIndex, float weight) { }
        public void Update(float deltaTime) { }
    }

    public class ScriptableObject : Object { internal ScriptableObject() { } }
    public class Font : Object
    {
        internal Font() { }
        /// <summary>
        /// The size argument is ignored and only the name is kept, so the font holds no glyph data,
        /// unlike the font Unity builds from the OS.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }

    /// <summary>No assets ship with the scripts, so nothing is found.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;
        public static T[] LoadAll<T>(string path) where T : Object => new T[0];
    }

    public enum FullScreenMode { FullScreenWindow = 1, Windowed = 3 }
    /// <summary>A 1920×1080 desktop; SetResolution sets the window size.</summary>
    public static class Screen
    {
        static int w = 1600, h = 900;
        public static int width => w;
        public static int height => h;
        public static Resolution[] resolutions => new[] { (1280, 720), (1366, 768), (1600, 900), (1920, 1080) }
            .Select(r => new Resolution { width = r.Item1, height = r.Item2 }).ToArray();
        /// <summary>
        /// The new size is in effect at once and fullscreenMode is ignored, whereas Unity applies a
        /// resolution change only when the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { w = width; h = height; }
    }
    public class Display
    {
        internal Display() { }
        public static Display main { get; } = new Display();
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }
    public enum CursorLockMode { None, Locked }
    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }
}

namespace UnityEngine.Playables
{
    public struct PlayableGraph
    {
        bool valid;
        public static PlayableGraph Create(string name) => new PlayableGraph { valid = true };
        public void Play() { }
        public bool IsValid() => valid;
        public void Destroy() { valid = false; }
    }
    public static class PlayableOutputExtensions
    {
        public static void SetSourcePlayable(this Animations.AnimationPlayableOutput output, Animations.AnimationClipPlayable playable) { }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;
    public struct AnimationClipPlayable
    {
        /// <summary>
        /// The clip argument is ignored, so the playable carries nothing that could play.
        /// </summary>
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable();
    }
    public struct AnimationPlayableOutput
    {
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { }
}
