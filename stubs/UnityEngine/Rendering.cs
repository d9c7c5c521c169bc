/*
 * Stand-in for UnityEngine's asset and renderer types (ScriptableObject, Shader, Material, Mesh,
 * AudioClip, renderers, colliders, Animator, AudioSource, Resources, ImageConversion): not the
 * real engine; only what Runeskald and the other stand-ins call. Nothing is drawn or played: a
 * material keeps its shader and textures, a renderer its materials and mesh, and
 * Resources.FindObjectsOfTypeAll answers from the objects alive in this process.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class Shader : Object
    {
        /// <summary>Shaders the engine knows by name; a stand-in host adds its own here.</summary>
        public static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>(StringComparer.Ordinal);
        public int renderQueue { get; set; } = 2000;
        /// <summary>
        /// Only shaders put into Known are found in this stub; Unity's Shader.Find searches the
        /// shaders loaded or included in the build. Both give null for an unknown name.
        /// </summary>
        public static Shader Find(string name) => name != null && Known.TryGetValue(name, out var s) && s != null ? s : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>(StringComparer.Ordinal);
        private int _queue = -1;
        public Shader shader { get; set; }
        /// <summary>The shader's queue until one is set on the material.</summary>
        public int renderQueue { get => _queue >= 0 ? _queue : shader != null ? shader.renderQueue : 2000; set => _queue = value; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; _queue = source._queue; foreach (var t in source._textures) _textures[t.Key] = t.Value; }
        /// <summary>
        /// True only for a texture set on this material in this stub; Unity answers from the
        /// shader's properties of every type.
        /// </summary>
        public bool HasProperty(string name) => _textures.ContainsKey(name);
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var t) ? t : null;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        /// <summary>
        /// Lists only the textures set through SetTexture in this stub, where Unity lists the
        /// texture properties the shader declares.
        /// </summary>
        public string[] GetTexturePropertyNames() => new List<string>(_textures.Keys).ToArray();
    }

    public sealed class Mesh : Object { }
    public sealed class AudioClip : Object { }
    public class RuntimeAnimatorController : Object { }
    public class PhysicsMaterial : Object { }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set { if (sharedMaterials.Length == 0) sharedMaterials = new Material[1]; sharedMaterials[0] = value; }
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }
    public sealed class SpriteRenderer : Renderer { public Sprite sprite { get; set; } }
    public sealed class ParticleSystemRenderer : Renderer
    {
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
    }
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public class Collider : Component { public PhysicsMaterial sharedMaterial { get; set; } }
    public sealed class MeshCollider : Collider { public Mesh sharedMesh { get; set; } }
    public sealed class Rigidbody : Component { }
    public sealed class Animator : Behaviour { public RuntimeAnimatorController runtimeAnimatorController { get; set; } }
    public sealed class AudioSource : Behaviour { public AudioClip clip { get; set; } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type type) { m_Type0 = type; }
        public RequireComponent(Type type, Type type2) { m_Type0 = type; m_Type1 = type2; }
        public RequireComponent(Type type, Type type2, Type type3) { m_Type0 = type; m_Type1 = type2; m_Type2 = type3; }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.LiveOfType(type).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = FindObjectsOfTypeAll(typeof(T));
            var result = new T[found.Length];
            for (int i = 0; i < found.Length; i++) result[i] = (T)found[i];
            return result;
        }
    }
}
