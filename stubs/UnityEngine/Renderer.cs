// Stand-in for Unity's renderers and materials. There is no renderer here: a Renderer keeps what
// it would draw with (materials, property block, shadow settings) so the scripts and the host
// can read it back.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        MaterialPropertyBlock m_Block;

        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        // A copy of the block's values is kept, as Unity does; null clears them.
        public void SetPropertyBlock(MaterialPropertyBlock properties) =>
            m_Block = properties == null ? null : new MaterialPropertyBlock(properties);

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(m_Block);
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();

        public Material(Shader shader) => name = shader.name;

        public Color GetColor(string name) => m_Colors.TryGetValue(name, out var color) ? color : default;
        public void SetColor(string name, Color value) => m_Colors[name] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();

        public MaterialPropertyBlock()
        {
        }

        internal MaterialPropertyBlock(MaterialPropertyBlock other) => CopyFrom(other);

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            m_Colors.Clear();
            if (other != null)
                foreach (var pair in other.m_Colors)
                    m_Colors[pair.Key] = pair.Value;
        }

        public void SetColor(string name, Color value) => m_Colors[name] = value;
        public Color GetColor(string name) => m_Colors.TryGetValue(name, out var color) ? color : default;
    }
}
