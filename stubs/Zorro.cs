// Stand-in for the game's core library (Zorro.Core, Zorro.Core.Serizalization - spelled so):
// scene singletons, an optional value, and a binary writer/reader for serializable data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Zorro.Core
{
    /// <summary>The one live instance of a scene behaviour, registered as it wakes.</summary>
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T instance;
        public static T Instance
        {
            get
            {
                if (instance == null) instance = UnityEngine.Object.FindFirstObjectByType<T>();
                return instance;
            }
        }
        protected virtual void Awake() => instance = (T)this;
    }

    /// <summary>A singleton data asset, registered with Resources.</summary>
    public class SingletonAsset<T> : ScriptableObject where T : SingletonAsset<T>
    {
        public static T Instance => Resources.FindObjectsOfTypeAll<T>().FirstOrDefault();
    }

    /// <summary>A singleton that lives on a resource rather than in a scene.</summary>
    public class RetrievableResourceSingleton<T> : ScriptableObject where T : RetrievableResourceSingleton<T>
    {
        private static T instance;
        public static T Instance => instance ??= (Resources.FindObjectsOfTypeAll<T>().Length > 0 ? Resources.FindObjectsOfTypeAll<T>()[0] : CreateInstance<T>());
    }

    public readonly struct Optionable<T> where T : struct
    {
        private readonly T value;
        public bool IsSome { get; }
        public bool IsNone => !IsSome;
        private Optionable(T value, bool some) { this.value = value; IsSome = some; }
        public static Optionable<T> Some(T value) => new Optionable<T>(value, true);
        public static Optionable<T> None => default;
        public T Value => IsSome ? value : throw new InvalidOperationException("Optionable has no value");
        public override string ToString() => IsSome ? $"Some({value})" : "None";
    }
}

namespace Zorro.Core.Serizalization
{
    public sealed class BinarySerializer
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;
        public BinarySerializer() { writer = new BinaryWriter(stream); }
        public void WriteByte(byte v) => writer.Write(v);
        public void WriteBool(bool v) => writer.Write(v);
        public void WriteInt(int v) => writer.Write(v);
        public void WriteUshort(ushort v) => writer.Write(v);
        public void WriteFloat(float v) => writer.Write(v);
        public void WriteString(string v) => writer.Write(v ?? "");
        public void WriteGuid(Guid g) => writer.Write(g.ToByteArray());
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public sealed class BinaryDeserializer
    {
        private readonly BinaryReader reader;
        public BinaryDeserializer(byte[] data) { reader = new BinaryReader(new MemoryStream(data)); }
        public byte ReadByte() => reader.ReadByte();
        public bool ReadBool() => reader.ReadBoolean();
        public int ReadInt() => reader.ReadInt32();
        public ushort ReadUShort() => reader.ReadUInt16();
        public float ReadFloat() => reader.ReadSingle();
        public string ReadString() => reader.ReadString();
        public Guid ReadGuid() => new Guid(reader.ReadBytes(16));
    }

    public interface IBinarySerializable
    {
        void Serialize(BinarySerializer serializer);
        void Deserialize(BinaryDeserializer deserializer);

        static byte[] ToManagedArray<T>(T value) where T : IBinarySerializable
        {
            var s = new BinarySerializer();
            value.Serialize(s);
            return s.ToArray();
        }

        static T GetFromManagedArray<T>(byte[] data) where T : IBinarySerializable, new()
        {
            var value = new T();
            value.Deserialize(new BinaryDeserializer(data));
            return value;
        }
    }
}
