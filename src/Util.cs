/*
 * MD5 of a byte array or a whole file, as 32 lower-case hex characters; SimpleMD5 passes straight
 * through to Util.
 */
using System;
using System.IO;
using System.Security.Cryptography;

public class Util
{
    // Lower-case hex MD5.
    public static string md5(byte[] data)
    {
        return Convert.ToHexStringLower(MD5.HashData(data));
    }

    public static string md5file(string path)
    {
        return md5(File.ReadAllBytes(path));
    }
}

public class SimpleMD5
{
    public static string md5(byte[] data)
    {
        return Util.md5(data);
    }
}
