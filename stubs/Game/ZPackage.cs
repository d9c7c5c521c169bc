/*
 * Stand-in for the game's ZPackage: not the real game, only what Runeskald and the network
 * stand-ins call. A growable byte buffer with one read/write position. Layout (little endian):
 * fixed-size numbers as their bytes, bool as one byte, string as a 7-bit-encoded UTF-8 byte count
 * then the bytes, byte[] as an int count then the bytes, a nested ZPackage as its byte[],
 * Vector3 as three floats, Quaternion as four.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>A buffer of values written in order and read back in the same order.</summary>
public class ZPackage {
    private MemoryStream _stream = new MemoryStream();
    private BinaryWriter _writer;
    private BinaryReader _reader;

    public ZPackage() {
        _writer = new BinaryWriter(_stream, Encoding.UTF8);
        _reader = new BinaryReader(_stream, Encoding.UTF8);
    }

    /// <summary>A package holding these bytes, positioned at the start for reading.</summary>
    public ZPackage(byte[] data) : this() {
        Load(data);
    }

    /// <summary>A package from the text GetBase64 gave.</summary>
    public ZPackage(string base64String) : this() {
        if (!string.IsNullOrEmpty(base64String)) Load(Convert.FromBase64String(base64String));
    }

    /// <summary>Replaces the content with these bytes and moves to the start.</summary>
    public void Load(byte[] data) {
        Clear();
        if (data != null) _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
    }

    public void Clear() {
        _writer.Flush();
        _stream.SetLength(0);
        _stream.Position = 0;
    }

    public void Write(ZPackage pkg) { Write(pkg.GetArray()); }
    public void Write(byte[] array) { _writer.Write(array.Length); _writer.Write(array); }
    public void Write(byte data) { _writer.Write(data); }
    public void Write(sbyte data) { _writer.Write(data); }
    public void Write(char data) { _writer.Write(data); }
    public void Write(bool data) { _writer.Write(data); }
    public void Write(short data) { _writer.Write(data); }
    public void Write(ushort data) { _writer.Write(data); }
    public void Write(int data) { _writer.Write(data); }
    public void Write(uint data) { _writer.Write(data); }
    public void Write(long data) { _writer.Write(data); }
    public void Write(ulong data) { _writer.Write(data); }
    public void Write(float data) { _writer.Write(data); }
    public void Write(double data) { _writer.Write(data); }
    public void Write(string data) { _writer.Write(data ?? string.Empty); }
    public void Write(Vector3 v3) { _writer.Write(v3.x); _writer.Write(v3.y); _writer.Write(v3.z); }
    public void Write(Quaternion q) { _writer.Write(q.x); _writer.Write(q.y); _writer.Write(q.z); _writer.Write(q.w); }

    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }
    public byte[] ReadByteArray() { return _reader.ReadBytes(ReadCount()); }
    public byte ReadByte() { return _reader.ReadByte(); }
    public sbyte ReadSByte() { return _reader.ReadSByte(); }
    public char ReadChar() { return _reader.ReadChar(); }
    public bool ReadBool() { return _reader.ReadBoolean(); }
    public short ReadShort() { return _reader.ReadInt16(); }
    public ushort ReadUShort() { return _reader.ReadUInt16(); }
    public int ReadInt() { return _reader.ReadInt32(); }
    public uint ReadUInt() { return _reader.ReadUInt32(); }
    public long ReadLong() { return _reader.ReadInt64(); }
    public ulong ReadULong() { return _reader.ReadUInt64(); }
    public float ReadSingle() { return _reader.ReadSingle(); }
    public double ReadDouble() { return _reader.ReadDouble(); }
    public string ReadString() { return _reader.ReadString(); }
    public Vector3 ReadVector3() { return new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle()); }
    public Quaternion ReadQuaternion() { return new Quaternion(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle()); }

    /// <summary>A byte count that must fit in what is left, so a bad count fails here and not in a huge allocation.</summary>
    private int ReadCount() {
        int count = _reader.ReadInt32();
        if (count < 0 || count > _stream.Length - _stream.Position) throw new EndOfStreamException("Byte array length " + count + " is out of range.");
        return count;
    }

    /// <summary>Every byte written, whatever the position.</summary>
    public byte[] GetArray() {
        _writer.Flush();
        return _stream.ToArray();
    }

    public string GetBase64() { return Convert.ToBase64String(GetArray()); }

    public void SetPos(int pos) { _writer.Flush(); _stream.Position = pos; }
    public int GetPos() { _writer.Flush(); return (int)_stream.Position; }
    public int Size() { _writer.Flush(); return (int)_stream.Length; }

    /// <summary>A copy with the same bytes, positioned at the start.</summary>
    public ZPackage Clone() { return new ZPackage(GetArray()); }
}
