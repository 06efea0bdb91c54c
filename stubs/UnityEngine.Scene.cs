// Stand-in for the Unity engine's scene parts: meshes, renderers, lights and cameras (which only
// hold the values set: nothing is drawn), box colliders with ray and sphere casts, audio clips and
// sources (a source keeps what it played, as a speaker would) and loading a clip from a file URI.
// Not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        public Bounds bounds { get; private set; }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which computes vertex normals from the
        /// triangles.
        /// </summary>
        public void RecalculateNormals() { }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = vertices.Aggregate(Vector3.Min), max = vertices.Aggregate(Vector3.Max);
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader carrying the name, unlike Unity, which gives null for a
        /// shader name it cannot find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Texture : Object { }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Clamp }

    public class Texture2D : Texture
    {
        private readonly int _width;
        private readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public TextureWrapMode wrapMode { get; set; }
        public void SetPixel(int x, int y, Color color) { _pixels[y * _width + x] = color; }
        public void Apply() { }
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; }
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; }
        public Color color { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public Material material { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public enum LightType { Point }
    public enum LightShadows { None }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public float range { get; set; }
        public LightShadows shadows { get; set; }
        public Color color { get; set; }
        public float intensity { get; set; }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Takes the first enabled camera of any tag, unlike Unity, which only returns an enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main { get { return FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled); } }
    }

    public enum QueryTriggerInteraction { Ignore }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
    }

    public abstract class Collider : Component
    {
        // Distance along the ray at which a sphere of the radius first touches the collider.
        internal abstract bool Cast(Vector3 origin, Vector3 dir, float radius, out float distance);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Cast(Vector3 origin, Vector3 dir, float radius, out float distance)
        {
            // Slab test in the box's local space, the box grown by the radius; the ray parameter
            // stays in world metres because the direction is mapped with the same transform.
            Vector3 o = transform.InverseTransformPoint(origin);
            Vector3 d = transform.InverseTransformPoint(origin + dir) - o;
            Vector3 scale = transform.lossyScale;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float half = size[i] * 0.5f + radius / Mathf.Abs(scale[i]);
                float lo = center[i] - half - o[i], hi = center[i] + half - o[i];
                if (Mathf.Abs(d[i]) < 1e-8f)
                {
                    if (lo > 0f || hi < 0f) { distance = 0f; return false; }
                    continue;
                }
                float t1 = lo / d[i], t2 = hi / d[i];
                enter = Mathf.Max(enter, Mathf.Min(t1, t2));
                exit = Mathf.Min(exit, Mathf.Max(t1, t2));
            }
            distance = Mathf.Max(enter, 0f);
            return enter <= exit && exit >= 0f;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// Every active collider is tested, because layerMask and query are ignored. A ray that
        /// starts inside a box counts as a hit at distance 0, unlike Unity, which does not report
        /// colliders the ray starts in.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            return SphereCastAll(origin, 0f, direction, maxDistance, layerMask, query);
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider col in Object.FindObjectsOfType<Collider>())
            {
                if (col.Cast(origin, direction.normalized, radius, out float d) && d <= maxDistance)
                    hits.Add(new RaycastHit { collider = col, distance = d });
            }
            return hits.ToArray();
        }
    }

    public enum AudioType { UNKNOWN, WAV, OGGVORBIS }

    public class AudioClip : Object
    {
        public float[] data { get; private set; } = new float[0];

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] samples, int offsetSamples)
        {
            Array.Copy(samples, 0, data, offsetSamples, Math.Min(samples.Length, data.Length - offsetSamples));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; }
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float pitch { get; set; } = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        // What was played, and how loud.
        public List<(AudioClip clip, float volume)> played { get; } = new List<(AudioClip clip, float volume)>();

        public void PlayOneShot(AudioClip clip, float volumeScale) { played.Add((clip, volumeScale)); }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError }

        private readonly string _uri;
        internal AudioClip _clip;

        internal UnityWebRequest(string uri) { _uri = uri; }

        public Result result { get; private set; }

        // Reads the file the URI names; the clip holds no decoded samples.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            const string scheme = "file:///";
            // "file:///" + "/abs/path" leaves the path's own leading slash after the scheme.
            string path = _uri.StartsWith(scheme) ? _uri.Substring(scheme.Length) : _uri;
            // The result is final as soon as this call returns, unlike Unity, where the request
            // runs over later frames and is InProgress until it is done.
            result = File.Exists(path) ? Result.Success : Result.ConnectionError;
            if (result == Result.Success) _clip = new AudioClip { name = Path.GetFileName(path) };
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) { return new UnityWebRequest(uri); }
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest request) { return request._clip; }
    }
}
