// Stand-in for the game's update server: answers the update layer's requests from a release folder
// <folder>/<project>/<model>/<files>. Usage: UpdateServer <port> <folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SharpCompress.Compressors.LZMA;

public static class UpdateServer
{
    public static void Main(string[] args)
    {
        Start(int.Parse(args[0]), args[1]);
        Console.WriteLine("Update server on http://127.0.0.1:" + args[0] + "/, release folder " + args[1]);
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(int port, string folder)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                try
                {
                    Answer(listener.GetContext(), "http://127.0.0.1:" + port, folder);
                }
                catch (Exception e) when (!(e is HttpListenerException || e is ObjectDisposedException))
                {
                    Console.WriteLine(e);
                }
                catch
                {
                    break;
                }
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    static void Answer(HttpListenerContext ctx, string root, string folder)
    {
        string path = ctx.Request.Url.AbsolutePath;
        string release = Path.Combine(folder, ctx.Request.QueryString["project"] ?? "", ctx.Request.QueryString["model"] ?? "");
        string[] urls = { root + "/files/", root + "/alt/" };
        bool fileRoute = path.StartsWith("/files/") || path.StartsWith("/alt/");
        string file = fileRoute ? folder + path.Substring(path.IndexOf('/', 1)) : null;
        Dictionary<string, string> files = fileRoute ? null : ReleaseFiles(release);
        MemoryStream body = new MemoryStream();
        if (path == "/latestupdatetime")
        {
            long time = files.Keys.Select(f => File.GetLastWriteTimeUtc(Path.Combine(release, f)).Ticks).DefaultIfEmpty(0).Max();
            body.Write(Encoding.UTF8.GetBytes(urls[0] + "\n" + urls[1] + "\n" + time));
        }
        else if (path == "/versioncompare")
        {
            BinaryReader request = new BinaryReader(ctx.Request.InputStream);
            Dictionary<string, string> client = new Dictionary<string, string>();
            for (int n = ReadInt(request); n > 0; n--) client[ReadUTF(request)] = ReadUTF(request);
            List<string[]> ops = new List<string[]>();
            foreach (string f in files.Keys.Where(f => !f.StartsWith("optional/") && client.GetValueOrDefault(f) != files[f]))
            {
                byte[] served = Piplz(File.ReadAllBytes(Path.Combine(release, f)));
                ops.Add(new[] { "update", f, files[f], f, served.Length.ToString(), Md5(served) });
            }
            foreach (string f in client.Keys.Where(f => !files.ContainsKey(f))) ops.Add(new[] { "delete", f, "", "", "0", "" });
            WriteUTF(body, urls[0]);
            WriteUTF(body, urls[1]);
            WriteInt(body, ops.Count);
            foreach (string[] op in ops)
            {
                for (int i = 0; i < 4; i++) WriteUTF(body, op[i]);
                WriteInt(body, int.Parse(op[4]));
                WriteUTF(body, op[5]);
            }
            WriteOptionals(body, files, "");
        }
        else if (path == "/optionals")
        {
            WriteOptionals(body, files, "optional/");
        }
        else if (fileRoute && File.Exists(file))
        {
            body.Write(Piplz(File.ReadAllBytes(file)));
        }
        else
        {
            body = null;
        }
        ctx.Response.StatusCode = body == null ? 404 : 200;
        if (body != null) ctx.Response.OutputStream.Write(body.ToArray());
        ctx.Response.Close();
    }

    // The release's files by path under the release folder, with the md5 of each.
    static Dictionary<string, string> ReleaseFiles(string release)
    {
        if (!Directory.Exists(release)) return new Dictionary<string, string>();
        return Directory.GetFiles(release, "*", SearchOption.AllDirectories)
            .ToDictionary(f => Path.GetRelativePath(release, f).Replace('\\', '/'), f => Md5(File.ReadAllBytes(f)));
    }

    // The optional files, named less the strip prefix and, when it is given, less ".unz".
    static void WriteOptionals(Stream s, Dictionary<string, string> files, string strip)
    {
        string[] optional = files.Keys.Where(f => f.StartsWith("optional/")).ToArray();
        WriteInt(s, optional.Length);
        foreach (string f in optional)
        {
            WriteUTF(s, strip == "" ? f : f.Substring(strip.Length, f.Length - strip.Length - (f.EndsWith(".unz") ? 4 : 0)));
            WriteUTF(s, files[f]);
        }
    }

    // PIPLZ: "PIPLZ", the big-endian length of the original, the 5 LZMA property bytes, the LZMA stream.
    public static byte[] Piplz(byte[] data)
    {
        MemoryStream packed = new MemoryStream();
        byte[] props;
        using (LzmaStream lzma = new LzmaStream(new LzmaEncoderProperties(), false, packed))
        {
            lzma.Write(data, 0, data.Length);
            props = lzma.Properties;
        }
        MemoryStream result = new MemoryStream();
        result.Write(Encoding.ASCII.GetBytes("PIPLZ"));
        WriteInt(result, data.Length);
        result.Write(props);
        result.Write(packed.ToArray());
        return result.ToArray();
    }

    static string Md5(byte[] data) { return Convert.ToHexStringLower(MD5.HashData(data)); }

    static void WriteInt(Stream s, int v) { s.Write(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }); }

    static void WriteUTF(Stream s, string v)
    {
        byte[] b = Encoding.UTF8.GetBytes(v);
        s.Write(new[] { (byte)(b.Length >> 8), (byte)b.Length });
        s.Write(b);
    }

    static int ReadInt(BinaryReader r) { byte[] b = r.ReadBytes(4); return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3]; }

    static string ReadUTF(BinaryReader r) { byte[] n = r.ReadBytes(2); return Encoding.UTF8.GetString(r.ReadBytes((n[0] << 8) | n[1])); }
}
