// Stand-in for the engine's rendering, lighting, sound and asset loading. Nothing is drawn or
// heard: these keep their values, and a played sound prints one line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Material : Object
    {
        readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        public Material(string name) { this.name = name; }
        public Material(Material src) : this(src.name) { foreach (var kv in src._colors) _colors[kv.Key] = kv.Value; }
        public bool HasProperty(string p) => _colors.ContainsKey(p);
        public Color GetColor(string p) => _colors.TryGetValue(p, out var c) ? c : default;
        public void SetColor(string p, Color c) => _colors[p] = c;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        bool _own;

        // Each renderer gets its own copy of its material on first use.
        public Material material
        {
            get
            {
                if (!_own && sharedMaterial != null) { sharedMaterial = new Material(sharedMaterial); _own = true; }
                return sharedMaterial;
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class Mesh : Object { }
    public class Camera : Behaviour { }

    public class ParticleSystem : Component
    {
        public int emitted;
        /// <summary>
        /// Only the count is kept. Unity's Emit creates that many particles.
        /// </summary>
        public void Emit(int count) => emitted += count;
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type;
        public Color color;
        public float range;
        public LightShadows shadows;
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        public int samples, channels, frequency;
        float[] _data = new float[0];
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public float spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, pitch = 1f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;

        /// <summary>
        /// A null clip throws here when its name is read, whereas Unity only logs a warning and
        /// plays nothing.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volume = 1f) =>
            Debug.Log($"Sound: {clip.name} at {transform.position} volume {volume:F2} pitch {pitch:F2}");
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Object
    {
        public int width, height;
        /// <summary>
        /// The format and mip flag are ignored and no pixel storage is made, unlike Unity's
        /// Texture2D.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }

        // Takes the size from a PNG's header.
        public bool LoadImage(byte[] data)
        {
            // Unity's LoadImage also decodes JPG and the pixels themselves. Here JPG data, or
            // anything without the PNG signature, returns false and leaves the size unchanged.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        /// <summary>
        /// The pivot is ignored here, while Unity keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    // The bundle lists asset paths one a line; a listed object is built with a child, carrying a
    // mesh renderer, for each listed path under it.
    public class AssetBundle : Object
    {
        string[] _paths;

        public static AssetBundle LoadFromStream(Stream s)
        {
            var paths = new StreamReader(s).ReadToEnd().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            return paths.Length == 0 ? null : new AssetBundle { _paths = paths };
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            // Unity can load any asset type from a bundle. Here every type but GameObject gives
            // null.
            if (typeof(T) != typeof(GameObject) || !_paths.Contains(name)) return null;
            var root = new GameObject(name);
            foreach (var path in _paths.Where(p => p.StartsWith(name + "/")))
            {
                var parent = root.transform;
                var parts = path.Substring(name.Length + 1).Split('/');
                foreach (var part in parts)
                {
                    var t = parent.Find(part);
                    if (t == null)
                    {
                        t = new GameObject(part).transform;
                        t.SetParent(parent, false);
                        t.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(part);
                    }
                    parent = t;
                }
            }
            return (T)(Object)root;
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public float intensity, range;
        public Color color;
        public bool shadows;
        /// <summary>
        /// The unit is ignored, so the value is kept as given, whereas HDRP converts it to the
        /// light's own unit.
        /// </summary>
        public void SetIntensity(float value, LightUnit unit) => intensity = value;
        public void SetRange(float value) => range = value;
        /// <summary>
        /// The temperature argument is ignored. HDRP applies it when one other than -1 is passed.
        /// </summary>
        public void SetColor(Color value, float temperature = -1f) => color = value;
        public void EnableShadows(bool on) => shadows = on;
    }
}
