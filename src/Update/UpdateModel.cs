namespace FreeStyle.Update
{
    /// <summary>
    /// One progress report: the status line and the bar position, 0 to 100.
    /// </summary>
    public sealed class UpdateProgress
    {
        public readonly string Message;
        public readonly int Percent;
        public UpdateProgress(string message, int percent) { Message = message; Percent = percent; }
    }

    /// <summary>
    /// Figures of one sync. Api adds the launcher phase into the game phase, and /update-only
    /// prints the whole object as JSON.
    /// </summary>
    public sealed class UpdateStats
    {
        public string Version;
        public string ActiveBaseUrl;
        public int TotalFiles;
        public int SkippedFiles;
        public int DeltaUpdatedFiles;
        public int FullDownloadedFiles;
        public int ResumedCachedFiles;
        public long BytesDownloaded;
        public long BytesReusedLocally;
        public long BytesResumedFromCache;
        public int HttpRequests;
        public long ElapsedMs;
        public UpdateManifest Manifest;
    }

    /// <summary>
    /// A release as manifest.json describes it. The prefixes are used only on a base that is not
    /// in the release layout, and SmallPack is null when the release has no pack.
    /// </summary>
    public sealed class UpdateManifest
    {
        public string Version;
        public ManifestFile[] Files;
        public string FilesPrefix;
        public string IndicesPrefix;
        public SmallPack SmallPack;
    }

    /// <summary>
    /// The FSPK pack of small files, addressed by its hash like any other blob.
    /// </summary>
    public sealed class SmallPack
    {
        public long Size;
        public string SHA256;
    }

    /// <summary>
    /// Path is relative with forward slashes. Mode is "replace", or "seed" for a file that is kept
    /// once present. Index names the gzip FastCDC index of a file large enough to chunk, and is
    /// null for the others.
    /// </summary>
    public sealed class ManifestFile
    {
        public string Path;
        public long Size;
        public string SHA256;
        public string Mode;
        public string Index;
        public long IndexSize;
        public string IndexSHA256;
    }

    /// <summary>
    /// transaction.json: every file an install touches, written before the first one changes.
    /// </summary>
    public sealed class UpdateJournal
    {
        public string Version;
        public bool Complete;
        public JournalEntry[] Entries;
    }

    public sealed class JournalEntry
    {
        public string Path;
        public bool Existed;
        public string OldHash;
        public string NewHash;
        /// <summary>
        /// Relative to the work folder.
        /// </summary>
        public string Backup;
    }

    /// <summary>
    /// A byte range of a file; End is one past the last byte.
    /// </summary>
    public struct ByteSpan
    {
        public readonly long Offset;
        public readonly int Length;
        public ByteSpan(long offset, int length) { Offset = offset; Length = length; }
        public long End { get { return Offset + Length; } }
    }

    public sealed class ChunkEntry
    {
        public long Offset;
        public int Length;
        public byte[] Sha256;
    }

    public sealed class ChunkIndex
    {
        public long FileSize;
        public byte[] FileSha256;
        public ChunkEntry[] Chunks;
    }

    /// <summary>
    /// Where a chunk already stands in the local file.
    /// </summary>
    public struct LocalChunkSpan
    {
        public long Offset;
        public int Length;
    }
}
