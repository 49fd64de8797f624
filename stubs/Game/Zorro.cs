// Stand-in for the game's Zorro.Core helpers (scene singletons, singleton assets, an optional
// value) and the Zorro.Core.Serizalization binary reader/writer: only what src/ uses.
using System.IO;
using System.Text;
using UnityEngine;

namespace Zorro.Core
{
    // A scene component that exists once; Instance finds it in the loaded scenes.
    public class Singleton<T> : MonoBehaviour where T : Object
    {
        private static T instance;

        public static T Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = Object.FindAnyObjectByType<T>();
                }
                return instance;
            }
        }

        public static bool Exists => Instance != null;
    }

    // A value that may be absent.
    public struct Optionable<T>
    {
        public bool IsSome { get; private set; }
        public T Value { get; private set; }

        public static Optionable<T> None => default;

        public static Optionable<T> Some(T value) => new Optionable<T> { IsSome = true, Value = value };

        public T ValueOr(T fallback) => IsSome ? Value : fallback;
    }

    // An asset that exists once: loaded from Resources under the type's name, else made blank.
    public class SingletonAsset<T> : ScriptableObject where T : ScriptableObject
    {
        private static T instance;

        public static T Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = Resources.Load<T>(typeof(T).Name);
                    if (instance == null)
                    {
                        instance = ScriptableObject.CreateInstance<T>();
                    }
                }
                return instance;
            }
        }
    }
}

namespace Zorro.Core.Serizalization
{
    // Writes values in order into a byte buffer.
    public class BinarySerializer
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;

        public BinarySerializer()
        {
            writer = new BinaryWriter(stream, Encoding.UTF8);
        }

        public void WriteInt(int value) => writer.Write(value);
        public void WriteBool(bool value) => writer.Write(value);
        public void WriteString(string value) => writer.Write(value ?? string.Empty);

        public byte[] GetBytes()
        {
            writer.Flush();
            return stream.ToArray();
        }
    }

    // Reads values back in the order a BinarySerializer wrote them.
    public class BinaryDeserializer
    {
        private readonly BinaryReader reader;

        public BinaryDeserializer(byte[] data)
        {
            reader = new BinaryReader(new MemoryStream(data ?? new byte[0]), Encoding.UTF8);
        }

        public int ReadInt() => reader.ReadInt32();
        public byte ReadByte() => reader.ReadByte();
        public bool ReadBool() => reader.ReadBoolean();
        public ushort ReadUShort() => reader.ReadUInt16();
        public byte[] ReadBytes(int count) => reader.ReadBytes(count);
        public string ReadString() => reader.ReadString();
    }
}
