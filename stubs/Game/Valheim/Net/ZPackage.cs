// Stand-in for the game's ZPackage: a byte buffer written and read in order, the form of every RPC argument and saved blob.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class ZPackage
{
    readonly MemoryStream stream = new MemoryStream();
    readonly BinaryWriter writer;
    readonly BinaryReader reader;

    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { writer.Write(data); stream.Position = 0; }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Write(int v) => writer.Write(v);
    public void Write(uint v) => writer.Write(v);
    public void Write(long v) => writer.Write(v);
    public void Write(float v) => writer.Write(v);
    public void Write(bool v) => writer.Write(v);
    public void Write(string v) => writer.Write(v);
    public void Write(byte[] v) { writer.Write(v.Length); writer.Write(v); }
    public void Write(ZPackage v) => Write(v.GetArray());
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(ZDOID v) { writer.Write(v.UserID); writer.Write(v.ID); }

    public int ReadInt() => reader.ReadInt32();
    public uint ReadUInt() => reader.ReadUInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray() => reader.ReadBytes(reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());

    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());

    // RPC arguments travel as their values in order; the handler's parameter types read them back.
    static readonly Dictionary<Type, Func<ZPackage, object>> readers = new Dictionary<Type, Func<ZPackage, object>>
    {
        [typeof(int)] = p => p.ReadInt(), [typeof(uint)] = p => p.ReadUInt(), [typeof(long)] = p => p.ReadLong(),
        [typeof(float)] = p => p.ReadSingle(), [typeof(bool)] = p => p.ReadBool(), [typeof(string)] = p => p.ReadString(),
        [typeof(byte[])] = p => p.ReadByteArray(), [typeof(ZPackage)] = p => p.ReadPackage(),
        [typeof(Vector3)] = p => p.ReadVector3(), [typeof(ZDOID)] = p => p.ReadZDOID()
    };
    internal T Read<T>() => (T)readers[typeof(T)](this);
    internal object Read(Type t) => readers[t](this);
    /// <summary>
    /// Only these ten types can be written, and any other, null included, throws; the game's own
    /// RPC serialization also carries types such as double, Quaternion and List&lt;string&gt;.
    /// </summary>
    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case float v: Write(v); break;
            case bool v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            case Vector3 v: Write(v); break;
            case ZDOID v: Write(v); break;
            default: throw new ArgumentException("ZPackage cannot hold " + o?.GetType());
        }
    }
}
