// Stand-in for Unity's small value types and plain objects: Random, Mathf, Color, Color32,
// vectors, Bounds, Mesh, Material, Sprite, the Android Java bridge and the script attributes.
using System;

namespace UnityEngine
{
    public static class Random
    {
        static readonly System.Random s_Random = new System.Random();

        /// <summary>From min up to but not including max.</summary>
        public static int Range(int min, int max)
        {
            return max <= min ? min : s_Random.Next(min, max);
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f, MidpointRounding.ToEven);
        }

        public static float Floor(float f)
        {
            return (float)Math.Floor(f);
        }

        public static float Clamp01(float value)
        {
            if (value < 0f)
            {
                return 0f;
            }
            return value > 1f ? 1f : value;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white
        {
            get { return new Color(1f, 1f, 1f, 1f); }
        }

        public static Color black
        {
            get { return new Color(0f, 0f, 0f, 1f); }
        }

        public static implicit operator Color32(Color c)
        {
            return new Color32((byte)Math.Round(Mathf.Clamp01(c.r) * 255f), (byte)Math.Round(Mathf.Clamp01(c.g) * 255f),
                (byte)Math.Round(Mathf.Clamp01(c.b) * 255f), (byte)Math.Round(Mathf.Clamp01(c.a) * 255f));
        }
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>t is clamped to [0, 1].</summary>
        public static Color32 Lerp(Color32 a, Color32 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color32((byte)(a.r + (b.r - a.r) * t), (byte)(a.g + (b.g - a.g) * t),
                (byte)(a.b + (b.b - a.b) * t), (byte)(a.a + (b.a - a.a) * t));
        }
    }

    /// <summary>
    /// In this stub Vector2 holds no components; Unity's Vector2 has x and y.
    /// </summary>
    public struct Vector2
    {
    }

    public struct Vector3
    {
        public float y;

        /// <summary>
        /// Only y is stored in this stub, and x and z are dropped; Unity's Vector3 keeps all three.
        /// </summary>
        public Vector3(float x, float y, float z = 0f)
        {
            this.y = y;
        }
    }

    public struct Bounds
    {
    }

    public class Mesh : Object
    {
    }

    public class Material : Object
    {
    }

    /// <summary>A blank sprite: the stand-in draws nothing, so only its name tells sprites apart.</summary>
    public class Sprite : Object
    {
    }

    /// <summary>
    /// The Android bridge the project calls: UnityPlayer.currentActivity, whose
    /// GetAPKExpansionFile answers the .obb file when streamingAssetsPath is "file.obb!/assets".
    /// </summary>
    public class AndroidJavaObject : IDisposable
    {
        protected string m_ClassName;

        public AndroidJavaObject(string className, params object[] args)
        {
            m_ClassName = className;
        }

        /// <summary>
        /// Only UnityPlayer.currentActivity is answered in this stub; Unity reads any static field
        /// of the Java class.
        /// </summary>
        public T GetStatic<T>(string fieldName)
        {
            if (m_ClassName == "com.unity3d.player.UnityPlayer" && fieldName == "currentActivity" && typeof(T) == typeof(AndroidJavaObject))
            {
                return (T)(object)new AndroidJavaObject("com.unity3d.player.UnityPlayerActivity");
            }
            throw new NotSupportedException(string.Format("No static field {0}.{1} here.", m_ClassName, fieldName));
        }

        /// <summary>
        /// Any method or result type other than the one below throws NotSupportedException in this
        /// stub; Unity's AndroidJavaObject passes the call on to the Java object.
        /// </summary>
        public T Call<T>(string methodName, params object[] args)
        {
            if (methodName == "GetAPKExpansionFile" && typeof(T) == typeof(string))
            {
                const string suffix = "!/assets";
                string path = Application.streamingAssetsPath;
                return (T)(object)(path.EndsWith(".obb" + suffix) ? path.Substring(0, path.Length - suffix.Length) : null);
            }
            throw new NotSupportedException(string.Format("No method {0}.{1} here.", m_ClassName, methodName));
        }

        /// <summary>
        /// Empty in this stub; Unity's Dispose releases the reference to the Java object.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName, int order = 0)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteInEditMode : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent)
        {
        }
    }
}
