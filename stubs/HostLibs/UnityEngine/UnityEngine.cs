// Stand-in skeleton for UnityEngine.
using UnityEngine;
namespace UnityEngine
{
    public class Behaviour : Component { }
    public struct Bounds { }
    public class Collider : Component { }
    public struct Color { }
    public class Component : Object { }
    public class GameObject : Object { }
    public enum HumanBodyBones { Hips }
    public struct Matrix4x4 { }
    public class Mesh : Object { }
    public class MonoBehaviour : Behaviour { }
    public class Object { }
    public struct Quaternion { }
    public class Random { }
    public class RectTransform : Transform { }
    public class Rigidbody : Component { }
    public class Sprite : Object { }
    public class Transform : Component { }
    public struct Vector2 { }
    public struct Vector2Int { }
    public struct Vector3 { }
    public struct Vector4 { }
}
