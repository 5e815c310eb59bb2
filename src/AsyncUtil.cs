/*
 * Runs file jobs (save, read, hash, LZMA unpack, copy, extract from an APK, apply a bsdiff patch)
 * on a thread-pool task inside a coroutine that yields each frame until the task ends. Success
 * reaches the caller only through the bool arrays. The other arrays are filled by the job itself
 * and keep their old value when it fails, since errors are logged, not thrown.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using SharpCompress.Compressors;
using SharpCompress.Compressors.BZip2;
using UnityEngine;

/// <summary>
/// Coroutines that do file work off the main thread and end when it is done; the result goes into
/// the array passed in.
/// </summary>
public class AsyncUtil
{
    /// <summary>
    /// Because this is an iterator, the task starts at the first MoveNext, not when Run is called;
    /// result[0] is set only once the task has ended.
    /// </summary>
    private static IEnumerator Run(bool[] result, Action work)
    {
        Task task = Task.Run(work);
        while (!task.IsCompleted)
        {
            yield return null;
        }
        if (task.IsFaulted)
        {
            // Task.Run wraps the thrown exception in an AggregateException, so only the first
            // inner message is logged.
            Debug.LogError(task.Exception.InnerException.Message);
        }
        if (result != null)
        {
            result[0] = !task.IsFaulted;
        }
    }

    private static void Save(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
    }

    public static IEnumerator SaveFileAsync(string path, byte[] data, bool[] result)
    {
        return Run(result, () => Save(path, data));
    }

    // result[0] stays null when the file can't be read.
    public static IEnumerator LoadFileAsync(string path, object[] result)
    {
        return Run(null, () => result[0] = File.ReadAllBytes(path));
    }

    public static IEnumerator MD5FileAsync(string path, string[] result)
    {
        return Run(null, () => result[0] = Util.md5file(path));
    }

    public static IEnumerator LZMADecompressAsync(byte[] data, object[] result)
    {
        return Run(null, () => result[0] = LZMA.Decompress(data));
    }

    public static IEnumerator LZMADecompressFileAsync(string source, string dest, bool[] result)
    {
        return Run(result, () => Save(dest, LZMA.Decompress(File.ReadAllBytes(source))));
    }

    public static IEnumerator CopyFileAsync(string source, string dest, bool[] result)
    {
        return Run(result, () => Save(dest, File.ReadAllBytes(source)));
    }

    public static IEnumerator CopyFileFromZipAsync(string zipFile, string entry, string dest, bool[] result)
    {
        // A missing entry gives null, which WriteAllBytes rejects, so result[0] ends false.
        return Run(result, () => Save(dest, LZMA.LoadFileFromAPK(zipFile, entry)));
    }

    // Applies a bsdiff 4 patch: the header "BSDIFF40", the lengths of the bzip2 control and diff
    // blocks and the new size, then the control, diff and extra blocks.
    public static IEnumerator PatchFileAsync(string oldFile, string patchFile, string newFile, bool[] result)
    {
        return Run(result, () =>
        {
            byte[] old = File.ReadAllBytes(oldFile);
            byte[] patch = File.ReadAllBytes(patchFile);
            long ctrlLen = Offtin(patch, 8);
            long diffLen = Offtin(patch, 16);
            byte[] output = new byte[Offtin(patch, 24)];
            // The blocks follow the 32-byte header back to back: with ctrlLen 100 and diffLen 400
            // they start at 32, 132 and 532.
            using (Stream ctrl = Block(patch, 32), diff = Block(patch, 32 + ctrlLen), extra = Block(patch, 32 + ctrlLen + diffLen))
            {
                byte[] c = new byte[24];
                long oldPos = 0;
                long newPos = 0;
                while (newPos < output.Length)
                {
                    // Each control triple is (add, copy, seek). The add diff bytes are summed with
                    // old bytes, the copy extra bytes are taken as they are, then the old position
                    // moves by seek, which may be negative.
                    ctrl.ReadExactly(c, 0, 24);
                    long add = Offtin(c, 0);
                    long copy = Offtin(c, 8);
                    diff.ReadExactly(output, (int)newPos, (int)add);
                    for (long i = 0; i < add; i++)
                    {
                        // Old bytes outside the old file count as zero.
                        if (oldPos + i >= 0 && oldPos + i < old.Length)
                        {
                            // Byte addition wraps: diff 0x05 on old 0xFE gives 0x03.
                            output[newPos + i] += old[oldPos + i];
                        }
                    }
                    newPos += add;
                    oldPos += add;
                    extra.ReadExactly(output, (int)newPos, (int)copy);
                    newPos += copy;
                    oldPos += Offtin(c, 16);
                }
            }
            Save(newFile, output);
        });
    }

    // A bsdiff number: 8 bytes little-endian, the top bit of the last one the sign.
    private static long Offtin(byte[] b, int offset)
    {
        // Sign and magnitude, not two's complement: bytes 05 00 00 00 00 00 00 80 give -5.
        long y = BitConverter.ToInt64(b, offset) & long.MaxValue;
        return (b[offset + 7] & 0x80) != 0 ? -y : y;
    }

    private static Stream Block(byte[] patch, long offset)
    {
        // false stops after the first bzip2 stream, so the blocks that follow it in the same
        // buffer aren't read as more data.
        return new BZip2Stream(new MemoryStream(patch, (int)offset, patch.Length - (int)offset), CompressionMode.Decompress, false);
    }
}
