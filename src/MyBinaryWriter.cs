using System.IO;
using System.Text;

/// <summary>
/// Writes ints as 4 big-endian bytes and strings as a big-endian 2-byte byte count, then UTF-8.
/// </summary>
public class MyBinaryWriter : BinaryWriter
{
    public MyBinaryWriter(Stream output) : base(output)
    {
    }

    public void WriteInt(int v)
    {
        Write((byte)(v >> 24));
        Write((byte)(v >> 16));
        Write((byte)(v >> 8));
        Write((byte)v);
    }

    public void WriteUTF(string s)
    {
        byte[] data = Encoding.UTF8.GetBytes(s);
        Write((byte)(data.Length >> 8));
        Write((byte)data.Length);
        Write(data);
    }
}
