/*
 * Reads big-endian 4-byte ints and UTF-8 strings behind a 2-byte big-endian byte count; the other
 * reads come from BinaryReader, which is little-endian.
 */
using System.IO;
using System.Text;

/// <summary>
/// Reads what MyBinaryWriter writes.
/// </summary>
public class MyBinaryReader : BinaryReader
{
    public MyBinaryReader(Stream input) : base(input)
    {
    }

    public int readInt()
    {
        byte[] b = ReadBytes(4);
        return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
    }

    public string readUTF()
    {
        int len = (ReadByte() << 8) | ReadByte();
        return Encoding.UTF8.GetString(ReadBytes(len));
    }
}
