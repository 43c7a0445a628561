/*
 * Stand-in for UnityEngine.Rendering (the shader property kinds and the mesh layout types the mod
 * names), written from the mod's calls.
 */
namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }

    public enum IndexFormat { UInt16, UInt32 }

    public struct SubMeshDescriptor
    {
        public Bounds bounds { get; set; }
    }

    public struct VertexAttributeDescriptor { }
}
