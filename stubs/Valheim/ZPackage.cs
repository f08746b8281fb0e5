// Stand-in for Valheim's ZPackage: a byte buffer written and read in order, as sent over the network.
using System;
using System.IO;
using UnityEngine;

public partial class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    /// <summary>A package holding the bytes of a base64 string, read from the start.</summary>
    public ZPackage(string base64String) : this(Convert.FromBase64String(base64String ?? ""))
    {
    }

    /// <summary>A package holding a copy of the bytes, read from the start.</summary>
    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_writer.Flush();
        m_stream.Position = 0L;
    }

    public void Write(int data) => m_writer.Write(data);

    public void Write(uint data) => m_writer.Write(data);

    public void Write(long data) => m_writer.Write(data);

    public void Write(float data) => m_writer.Write(data);

    public void Write(double data) => m_writer.Write(data);

    public void Write(bool data) => m_writer.Write(data);

    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    /// <summary>Writes the length, then the bytes.</summary>
    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    /// <summary>Writes another package whole, as a byte array.</summary>
    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public int ReadInt() => m_reader.ReadInt32();

    public uint ReadUInt() => m_reader.ReadUInt32();

    public long ReadLong() => m_reader.ReadInt64();

    public float ReadSingle() => m_reader.ReadSingle();

    public double ReadDouble() => m_reader.ReadDouble();

    public bool ReadBool() => m_reader.ReadBoolean();

    public string ReadString() => m_reader.ReadString();

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public Quaternion ReadQuaternion()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        float w = m_reader.ReadSingle();
        return new Quaternion(x, y, z, w);
    }

    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    /// <summary>Every byte written so far.</summary>
    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public string GetBase64() => Convert.ToBase64String(GetArray());

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    /// <summary>Moves the read and write position, for example back to 0 to read what was written.</summary>
    public void SetPos(int pos)
    {
        m_writer.Flush();
        m_stream.Position = pos;
    }
}
