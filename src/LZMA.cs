/*
 * Unpacks PIPLZ data held in memory and reads an entry, its presence or its uncompressed size from
 * a zip archive such as the APK. Each zip method opens the archive anew and closes it before
 * returning.
 */
using System;
using System.IO;
using System.IO.Compression;
using SharpCompress.Compressors.LZMA;

/// <summary>
/// PIPLZ data: "PIPLZ", the big-endian 4-byte length of the original, the 5 LZMA property bytes,
/// then the LZMA stream. An APK is a zip file.
/// </summary>
public class LZMA
{
    public static byte[] Decompress(byte[] data)
    {
        // Bytes 5 to 8: 00 00 01 00 gives an output of 256 bytes.
        int length = (data[5] << 24) | (data[6] << 16) | (data[7] << 8) | data[8];
        byte[] props = new byte[5];
        Array.Copy(data, 9, props, 0, 5);
        byte[] result = new byte[length];
        // The stream begins at 14, after 5 magic, 4 length and 5 property bytes; the known output
        // size tells LzmaStream where to stop.
        using (LzmaStream lzma = new LzmaStream(props, new MemoryStream(data, 14, data.Length - 14), data.Length - 14, length))
        {
            lzma.ReadExactly(result, 0, length);
        }
        return result;
    }

    public static byte[] LoadFileFromAPK(string zipFile, string entryName)
    {
        using (ZipArchive zip = ZipFile.OpenRead(zipFile))
        {
            ZipArchiveEntry entry = zip.GetEntry(entryName);
            if (entry == null)
            {
                return null;
            }
            MemoryStream ms = new MemoryStream();
            using (Stream s = entry.Open())
            {
                s.CopyTo(ms);
            }
            return ms.ToArray();
        }
    }

    public static bool FileExistsInAPK(string zipFile, string entryName)
    {
        using (ZipArchive zip = ZipFile.OpenRead(zipFile))
        {
            return zip.GetEntry(entryName) != null;
        }
    }

    public static int GetFileLengthInAPK(string zipFile, string entryName)
    {
        using (ZipArchive zip = ZipFile.OpenRead(zipFile))
        {
            ZipArchiveEntry entry = zip.GetEntry(entryName);
            // -1 marks a missing entry.
            return entry == null ? -1 : (int)entry.Length;
        }
    }
}
