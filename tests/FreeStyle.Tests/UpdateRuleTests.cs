/*
 * Checks the rules updates depend on: DeltaUpdater's journal rollback and ready-cache resume,
 * ManifestContract's parsing and path checks, and FastCdc's chunking and index decoding. Releases
 * are published to a stub server with Stand.Publish, and clients are synced by running SyncAsync
 * through Stand.Sync. Some tests forge state under _update/fsupdate so the updater's recovery
 * paths run directly. One example is a backup file plus transaction.json; another is a .ready file
 * named by its hash.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using FreeStyle.Update;
using Xunit;

namespace FreeStyle.Tests
{
    /// <summary>
    /// The rules updates rest on: the install journal, the ready cache, the manifest contract and
    /// the chunk index.
    /// </summary>
    public class UpdateRuleTests
    {
        /// <summary>
        /// Hex SHA-256 of the UTF-8 text, in the same form ManifestContract gives back, so journal
        /// entries and manifests built here match what the updater computes.
        /// </summary>
        static string Sha(string text)
        {
            return ManifestContract.Sha256Bytes(System.Text.Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void FailedInstallAndIncompleteJournalRollBack()
        {
            string client = Stand.Client();
            File.WriteAllText(Path.Combine(client, "a.txt"), "old a");
            string update = Stand.Publish(dir => { File.WriteAllText(Path.Combine(dir, "a.txt"), "new a"); File.WriteAllText(Path.Combine(dir, "b.txt"), "new b"); });
            var updater = new DeltaUpdater(new[] { update }, client, 8, false);
            // The hook throws once it is called with 1, which is after at least one file has been
            // replaced. The rollback must then restore a.txt and remove the newly added b.txt.
            updater.AfterReplace = i => { if (i == 1) throw new IOException("stop"); };
            Assert.Throws<IOException>(() => Stand.Sync(() => updater.SyncAsync(false)));
            Assert.Equal("old a", File.ReadAllText(Path.Combine(client, "a.txt")));
            Assert.False(File.Exists(Path.Combine(client, "b.txt")));

            // A journal left by a crash is rolled back before any new work.
            string work = Path.Combine(client, "_update/fsupdate");
            // The forged state is what a crash mid-install leaves. a.txt already holds "new a",
            // the backup holds "older a", and the entry records both hashes with Existed true.
            Directory.CreateDirectory(Path.Combine(work, "backup/t"));
            File.WriteAllText(Path.Combine(work, "backup/t/0.old"), "older a");
            File.WriteAllText(Path.Combine(client, "a.txt"), "new a");
            var journal = new UpdateJournal { Version = "v", Entries = new[] { new JournalEntry { Path = "a.txt", Existed = true, OldHash = Sha("older a"), NewHash = Sha("new a"), Backup = "backup/t/0.old" } } };
            File.WriteAllText(Path.Combine(work, "transaction.json"), new JavaScriptSerializer().Serialize(journal));
            // Recovery runs on its own, with no sync. It must copy the backup back over a.txt and
            // delete transaction.json.
            new DeltaUpdater(new[] { update }, client, 8, false).RecoverIncompleteJournal();
            Assert.Equal("older a", File.ReadAllText(Path.Combine(client, "a.txt")));
            Assert.False(File.Exists(Path.Combine(work, "transaction.json")));
        }

        [Fact]
        public void ReadyCacheIsResumedWithoutDownloading()
        {
            // 3 MiB of random bytes from a fixed seed. The ready file is named by the content's
            // SHA-256, which is how the updater finds it without downloading.
            byte[] big = new byte[3 * 1024 * 1024];
            new Random(5).NextBytes(big);
            string update = Stand.Publish(dir => File.WriteAllBytes(Path.Combine(dir, "big.pak"), big));
            string client = Stand.Temp(), ready = Path.Combine(client, "_update/fsupdate/ready");
            Directory.CreateDirectory(ready);
            File.WriteAllBytes(Path.Combine(ready, ManifestContract.Sha256Bytes(big) + ".ready"), big);
            UpdateStats stats = Stand.Sync(() => new DeltaUpdater(new[] { update }, client, 8, false).SyncAsync(false));
            Assert.Equal(1, stats.ResumedCachedFiles);
            Assert.Equal(big.Length, stats.BytesResumedFromCache);
            // Fewer than 4096 bytes downloaded for a 3 MiB file shows its body came from the ready
            // cache.
            Assert.True(stats.BytesDownloaded < 4096);
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(client, "big.pak")));
        }

        [Fact]
        public void ManifestContractRefusesUnsafePathsAndBadHashes()
        {
            string hash = Sha("x");
            Func<object, string> manifest = file => new JavaScriptSerializer().Serialize(new { Version = "v", Files = new[] { file } });
            // Each input must throw InvalidDataException. The cases are: a missing Version; an
            // empty file list; parent, rooted, double-slash, backslash and drive-style paths; a
            // hash one character short or holding a non-hex letter; a negative Size; an unknown
            // Mode; an index on a replace file; and two paths differing only in case.
            foreach (string bad in new[]
            {
                "{\"Files\":[]}", "{\"Version\":\"v\",\"Files\":[]}",
                manifest(new { Path = "../x", Size = 1, SHA256 = hash, Mode = "replace" }),
                manifest(new { Path = "/etc/x", Size = 1, SHA256 = hash, Mode = "replace" }),
                manifest(new { Path = "a//b", Size = 1, SHA256 = hash, Mode = "replace" }),
                manifest(new { Path = "a\\b", Size = 1, SHA256 = hash, Mode = "replace" }),
                manifest(new { Path = "C:x", Size = 1, SHA256 = hash, Mode = "replace" }),
                manifest(new { Path = "a", Size = 1, SHA256 = hash.Substring(1), Mode = "replace" }),
                manifest(new { Path = "a", Size = 1, SHA256 = "g" + hash.Substring(1), Mode = "replace" }),
                manifest(new { Path = "a", Size = -1, SHA256 = hash, Mode = "replace" }),
                manifest(new { Path = "a", Size = 1, SHA256 = hash, Mode = "merge" }),
                manifest(new { Path = "a", Size = 1, SHA256 = hash, Mode = "replace", Index = "idx", IndexSize = 1, IndexSHA256 = hash }),
                new JavaScriptSerializer().Serialize(new { Version = "v", Files = new[] { new { Path = "A.txt", Size = 1, SHA256 = hash, Mode = "replace" }, new { Path = "a.txt", Size = 1, SHA256 = hash, Mode = "seed" } } })
            })
                Assert.Throws<InvalidDataException>(() => ManifestContract.Parse(bad));

            // An uppercase hash is accepted and returned in the form Sha gives, and a path with a
            // space and a subfolder is valid in seed mode.
            Assert.Equal(hash, ManifestContract.Parse(manifest(new { Path = "data/a b.pak", Size = 1, SHA256 = hash.ToUpperInvariant(), Mode = "seed" })).Files[0].SHA256);
            string root = Stand.Temp();
            // SafeUnder joins a relative manifest path under the root using platform separators.
            // It refuses ".." that climbs out of the root and refuses absolute paths.
            Assert.Equal(Path.Combine(root, "data", "a"), ManifestContract.SafeUnder(root, "data/a"));
            Assert.Throws<InvalidDataException>(() => ManifestContract.SafeUnder(root, "data/../../a"));
            Assert.Throws<InvalidDataException>(() => ManifestContract.SafeUnder(root, "/tmp/a"));
        }

        static byte[] Gzip(byte[] bytes)
        {
            // GZipStream must be disposed before ToArray so its final block is written; ToArray
            // still works on the closed MemoryStream.
            var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionMode.Compress)) gzip.Write(bytes, 0, bytes.Length);
            return output.ToArray();
        }

        [Fact]
        public void ChunksFollowTheContentAndTheIndexMustCoverTheFile()
        {
            byte[] data = new byte[1200000];
            new Random(7).NextBytes(data);
            // The shifted copy inserts 10 zero bytes at offset 600000 and keeps everything else.
            byte[] shifted = data.Take(600000).Concat(new byte[10]).Concat(data.Skip(600000)).ToArray();
            ChunkEntry[] before = FastCdc.Chunks(new MemoryStream(data)).ToArray(), after = FastCdc.Chunks(new MemoryStream(shifted)).ToArray();
            // Every chunk but the last must lie within the size bounds; the last one only holds
            // what remains.
            Assert.All(before.Take(before.Length - 1), c => Assert.InRange(c.Length, FastCdc.MinSize, FastCdc.MaxSize));
            Assert.Equal(data.Length, before.Sum(c => (long)c.Length));
            // An insertion changes only the chunk it falls in.
            Assert.Equal(before.Length - 1, after.Select(c => FastCdc.HexKey(c.Sha256)).Intersect(before.Select(c => FastCdc.HexKey(c.Sha256))).Count());

            // The published index decodes; with a chunk moved or the data cut short it is refused.
            string release = Stand.Publish(dir => File.WriteAllBytes(Path.Combine(dir, "d.pak"), data));
            // Maps the release URL's path to the folder on disk the stub server serves it from.
            string folder = Path.Combine(Stand.Root, "stubs/out/www", new Uri(release).AbsolutePath.TrimStart('/'));
            ManifestFile entry = ManifestContract.Parse(File.ReadAllText(Path.Combine(folder, "current/manifest.json"))).Files[0];
            // Index blobs sit in a folder named "blobs-" plus the first character of the index
            // name; for example, "ab12…" is stored under blobs-a.
            byte[] gz = File.ReadAllBytes(Path.Combine(folder, "blobs-" + entry.Index[0], entry.Index));
            ChunkIndex index = FastCdc.DecodeIndexGz(gz);
            // Decoded offsets must equal the chunk offsets computed locally from the same data.
            Assert.Equal(before.Select(c => c.Offset), index.Chunks.Select(c => c.Offset));
            byte[] raw;
            using (var input = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress)) { var copy = new MemoryStream(); input.CopyTo(copy); raw = copy.ToArray(); }
            byte[] moved = (byte[])raw.Clone();
            // The decompressed index is changed by one bit at a fixed position, then recompressed,
            // and must be refused; an index one byte short must be refused too.
            moved[52 + 44] ^= 1;
            Assert.Throws<InvalidDataException>(() => FastCdc.DecodeIndexGz(Gzip(moved)));
            Assert.Throws<InvalidDataException>(() => FastCdc.DecodeIndexGz(Gzip(raw.Take(raw.Length - 1).ToArray())));
        }
    }
}
