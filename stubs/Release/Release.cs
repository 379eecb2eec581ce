// Stand-in for the release side, which these machines lack: turns a client folder into a release
// base in the layout DeltaUpdater reads (current/manifest.json, content-addressed blobs, a gzip
// FastCDC index for each file large enough to chunk, cut by the launcher's own FastCdc, and the
// FSPK pack of the small files that have no index), and writes the stand-in game client files.
// Usage: mono Release.exe publish <client folder> <release base folder> <version> [seed path ...]
//        mono Release.exe client <folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using FreeStyle.Update;

public static class Release
{
    public static int Main(string[] args)
    {
        if (args.Length >= 4 && args[0] == "publish") { Publish(args[1], args[2], args[3], args.Skip(4).ToArray()); return 0; }
        if (args.Length == 2 && args[0] == "client") { WriteClient(args[1], "FSHD.dll"); return 0; }
        Console.Error.WriteLine("usage: publish <client folder> <release base folder> <version> [seed path ...] | client <folder>");
        return 2;
    }

    /// <summary>
    /// Publishes every file under source; paths named in seeds get Mode "seed".
    /// </summary>
    public static void Publish(string source, string target, string version, params string[] seeds)
    {
        source = Path.GetFullPath(source);
        var files = new List<ManifestFile>();
        var small = new Dictionary<string, string>();
        foreach (string path in Directory.GetFiles(source, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
        {
            byte[] bytes = File.ReadAllBytes(path);
            var entry = new ManifestFile { Path = path.Substring(source.Length + 1).Replace('\\', '/'), Size = bytes.Length, SHA256 = ManifestContract.Sha256Bytes(bytes) };
            entry.Mode = seeds.Contains(entry.Path) ? "seed" : "replace";
            Blob(target, entry.SHA256 + ".bin", bytes);
            if (bytes.Length > FastCdc.MinSize)
            {
                byte[] index = Index(bytes);
                entry.Index = entry.IndexSHA256 = ManifestContract.Sha256Bytes(index);
                entry.IndexSize = index.Length;
                Blob(target, entry.Index, index);
            }
            if (bytes.Length < DeltaUpdater.ParallelFullThreshold && entry.Index == null) small[entry.SHA256] = path;
            files.Add(entry);
        }
        var manifest = new UpdateManifest { Version = version, Files = files.ToArray() };
        if (small.Count >= DeltaUpdater.SmallPackMinMissingFiles)
        {
            byte[] pack = Pack(small);
            manifest.SmallPack = new SmallPack { Size = pack.Length, SHA256 = ManifestContract.Sha256Bytes(pack) };
            Blob(target, manifest.SmallPack.SHA256 + ".bin", pack);
        }
        Directory.CreateDirectory(Path.Combine(target, "current"));
        File.WriteAllText(Path.Combine(target, "current", "manifest.json"), new JavaScriptSerializer().Serialize(manifest), new UTF8Encoding(false));
    }

    static void Blob(string target, string name, byte[] bytes)
    {
        string folder = Path.Combine(target, "blobs-" + name[0]);
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, name), bytes);
    }

    /// <summary>
    /// The layout FastCdc.DecodeIndexGz reads, little-endian inside gzip.
    /// </summary>
    static byte[] Index(byte[] bytes)
    {
        List<ChunkEntry> chunks = FastCdc.Chunks(new MemoryStream(bytes)).ToList();
        var output = new MemoryStream();
        using (var writer = new BinaryWriter(new GZipStream(output, CompressionMode.Compress)))
        {
            writer.Write(Encoding.ASCII.GetBytes("FSCI")); writer.Write(1u); writer.Write((long)bytes.Length);
            using (var sha = System.Security.Cryptography.SHA256.Create()) writer.Write(sha.ComputeHash(bytes));
            writer.Write((uint)chunks.Count);
            foreach (ChunkEntry chunk in chunks) { writer.Write(chunk.Offset); writer.Write(chunk.Length); writer.Write(chunk.Sha256); }
        }
        return output.ToArray();
    }

    /// <summary>
    /// The FSPK layout DeltaUpdater extracts: "FSPK", version 1, count, then per entry its
    /// SHA-256, length and bytes.
    /// </summary>
    static byte[] Pack(Dictionary<string, string> files)
    {
        var output = new MemoryStream();
        using (var writer = new BinaryWriter(output))
        {
            writer.Write(Encoding.ASCII.GetBytes("FSPK")); writer.Write(1u); writer.Write((uint)files.Count);
            foreach (var file in files)
            {
                byte[] bytes = File.ReadAllBytes(file.Value);
                for (int i = 0; i < 64; i += 2) writer.Write(Convert.ToByte(file.Key.Substring(i, 2), 16));
                writer.Write((long)bytes.Length); writer.Write(bytes);
            }
        }
        return output.ToArray();
    }

    /// <summary>
    /// FreeStyle.exe as a minimal PE32 file whose import table names importName, and a placeholder
    /// FSHD.dll beside it: enough for DisplaySettings to offer resolution and game settings. It
    /// cannot run.
    /// </summary>
    public static void WriteClient(string folder, string importName)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "FreeStyle.exe"), ClientExecutable(importName));
        File.WriteAllText(Path.Combine(folder, "FSHD.dll"), "FSHD adapter placeholder\n");
    }

    static byte[] ClientExecutable(string importName)
    {
        var image = new byte[0x400];
        Action<int, int> u16 = (at, v) => BitConverter.GetBytes((ushort)v).CopyTo(image, at);
        Action<int, int> u32 = (at, v) => BitConverter.GetBytes(v).CopyTo(image, at);
        u16(0, 0x5A4D); u32(0x3C, 0x40);
        u32(0x40, 0x4550);
        // File header: i386, one section, a 224-byte optional header, executable 32-bit image.
        u16(0x44, 0x14C); u16(0x46, 1); u16(0x54, 0xE0); u16(0x56, 0x102);
        // Optional header: PE32, image base 0x400000, 4 KiB sections, 512-byte file alignment,
        // GUI subsystem, 16 data directories of which entry 1 is the import table at 0x1000.
        const int opt = 0x58;
        u16(opt, 0x10B); u32(opt + 16, 0x1000); u32(opt + 28, 0x400000); u32(opt + 32, 0x1000); u32(opt + 36, 0x200);
        u16(opt + 40, 4); u16(opt + 48, 4); u32(opt + 56, 0x2000); u32(opt + 60, 0x200); u16(opt + 68, 2); u32(opt + 92, 16);
        u32(opt + 104, 0x1000); u32(opt + 108, 40);
        // Section .idata at RVA 0x1000, file offset 0x200.
        const int section = opt + 0xE0;
        Encoding.ASCII.GetBytes(".idata").CopyTo(image, section);
        u32(section + 8, 0x200); u32(section + 12, 0x1000); u32(section + 16, 0x200); u32(section + 20, 0x200); u32(section + 36, unchecked((int)0xC0000040));
        // One import descriptor and a null one, lookup and address tables of one entry, the
        // hint/name entry and the module name.
        u32(0x200, 0x1030); u32(0x20C, 0x1050); u32(0x210, 0x1040);
        u32(0x230, 0x1060); u32(0x240, 0x1060);
        Encoding.ASCII.GetBytes("Install").CopyTo(image, 0x262);
        Encoding.ASCII.GetBytes(importName).CopyTo(image, 0x250);
        return image;
    }
}
