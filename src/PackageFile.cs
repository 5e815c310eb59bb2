using System.Collections;
using System.IO;
using System.IO.Compression;

/// <summary>
/// A .dat package: a zip whose entries are read into a table by name.
/// </summary>
public class PackageFile
{
    public Hashtable files = new Hashtable();

    public void Load(byte[] data)
    {
        using (ZipArchive zip = new ZipArchive(new MemoryStream(data)))
        {
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                MemoryStream ms = new MemoryStream();
                using (Stream s = entry.Open())
                {
                    s.CopyTo(ms);
                }
                files[entry.FullName] = ms.ToArray();
            }
        }
    }
}
