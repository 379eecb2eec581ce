using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace FreeStyle.Update
{
    /// <summary>
    /// FastCDC content-defined chunking: a gear hash over the bytes since the last cut, with
    /// normalized chunking (a stricter mask before the average size, a looser one after it), so
    /// that an insertion moves only the cuts next to it. The release side cuts its files with this
    /// same class, so client and release agree on every chunk.
    /// </summary>
    public static class FastCdc
    {
        public const int MinSize = 16 * 1024;
        public const int AverageSize = 64 * 1024;
        /// <summary>
        /// Kept under DeltaUpdater.MaxRangeSpanBytes, the size of its local chunk copy buffer.
        /// </summary>
        public const int MaxSize = 256 * 1024;
        /// <summary>
        /// Masks over the top bits of the hash, which depend on the last 64 bytes. The average size
        /// is 2^16, so the small mask takes two bits more and the large one two bits fewer.
        /// </summary>
        private const ulong MaskSmall = ~0UL << (64 - 18);
        private const ulong MaskLarge = ~0UL << (64 - 14);
        private static readonly ulong[] Gear = CreateGear();

        /// <summary>
        /// The table comes from a fixed SplitMix64 sequence, so every build of client and release
        /// side holds the same 256 values.
        /// </summary>
        private static ulong[] CreateGear()
        {
            var gear = new ulong[256];
            ulong state = 0x46535550444154UL;
            for (int i = 0; i < gear.Length; i++)
            {
                ulong z = state += 0x9E3779B97F4A7C15UL;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                gear[i] = z ^ (z >> 31);
            }
            return gear;
        }

        /// <summary>
        /// Length of the chunk that starts at buffer[0], of the count bytes available. A chunk is
        /// never shorter than MinSize unless the data ends, and never longer than MaxSize.
        /// </summary>
        private static int Cut(byte[] buffer, int count)
        {
            if (count <= MinSize) return count;
            int end = Math.Min(count, MaxSize);
            int normal = Math.Min(end, AverageSize);
            ulong hash = 0;
            int i = MinSize;
            for (; i < normal; i++)
            {
                hash = (hash << 1) + Gear[buffer[i]];
                if ((hash & MaskSmall) == 0) return i + 1;
            }
            for (; i < end; i++)
            {
                hash = (hash << 1) + Gear[buffer[i]];
                if ((hash & MaskLarge) == 0) return i + 1;
            }
            return end;
        }

        /// <summary>
        /// Cuts a stream from its current position to its end, in order.
        /// </summary>
        public static IEnumerable<ChunkEntry> Chunks(Stream stream)
        {
            var buffer = new byte[MaxSize];
            int filled = 0;
            long offset = 0;
            using (var sha = SHA256.Create())
            {
                while (true)
                {
                    int read;
                    while (filled < buffer.Length && (read = stream.Read(buffer, filled, buffer.Length - filled)) > 0) filled += read;
                    if (filled == 0) yield break;
                    int length = Cut(buffer, filled);
                    yield return new ChunkEntry { Offset = offset, Length = length, Sha256 = sha.ComputeHash(buffer, 0, length) };
                    offset += length;
                    filled -= length;
                    Buffer.BlockCopy(buffer, length, buffer, 0, filled);
                }
            }
        }

        /// <summary>
        /// Maps each chunk of the local file, by hex hash, to where it stands. A chunk that repeats
        /// keeps its first place.
        /// </summary>
        public static Dictionary<string, LocalChunkSpan> ScanLocalChunks(string path)
        {
            var result = new Dictionary<string, LocalChunkSpan>(StringComparer.Ordinal);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.SequentialScan))
                foreach (ChunkEntry chunk in Chunks(stream))
                {
                    string key = HexKey(chunk.Sha256);
                    if (!result.ContainsKey(key)) result.Add(key, new LocalChunkSpan { Offset = chunk.Offset, Length = chunk.Length });
                }
            return result;
        }

        /// <summary>
        /// Index layout inside the gzip stream, little-endian: "FSCI", version 1 (4 bytes), file
        /// size (8), file SHA-256 (32), chunk count (4), then per chunk its offset (8), length (4)
        /// and SHA-256 (32). The chunks must cover the file in order with no gap or overlap, each
        /// within MaxSize, and nothing may follow the last one.
        /// </summary>
        public static ChunkIndex DecodeIndexGz(byte[] gz)
        {
            using (var input = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress))
            using (var reader = new BinaryReader(input))
            {
                try
                {
                    if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "FSCI" || reader.ReadUInt32() != 1) throw new InvalidDataException("Invalid FastCDC index header.");
                    var index = new ChunkIndex { FileSize = reader.ReadInt64(), FileSha256 = ReadHash(reader) };
                    uint count = reader.ReadUInt32();
                    if (index.FileSize < 0 || count > index.FileSize) throw new InvalidDataException("Invalid FastCDC index size.");
                    var chunks = new List<ChunkEntry>();
                    long end = 0;
                    for (uint i = 0; i < count; i++)
                    {
                        var chunk = new ChunkEntry { Offset = reader.ReadInt64(), Length = reader.ReadInt32(), Sha256 = ReadHash(reader) };
                        if (chunk.Offset != end || chunk.Length < 1 || chunk.Length > MaxSize) throw new InvalidDataException("FastCDC index chunks do not cover the file in order.");
                        end += chunk.Length;
                        chunks.Add(chunk);
                    }
                    if (end != index.FileSize || input.ReadByte() != -1) throw new InvalidDataException("FastCDC index chunks do not cover the file.");
                    index.Chunks = chunks.ToArray();
                    return index;
                }
                catch (EndOfStreamException error) { throw new InvalidDataException("Truncated FastCDC index.", error); }
            }
        }

        private static byte[] ReadHash(BinaryReader reader)
        {
            byte[] hash = reader.ReadBytes(32);
            if (hash.Length != 32) throw new EndOfStreamException();
            return hash;
        }

        public static string HexKey(byte[] bytes)
        {
            var text = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) text.Append(b.ToString("x2"));
            return text.ToString();
        }
    }
}
