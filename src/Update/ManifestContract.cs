using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace FreeStyle.Update
{
    /// <summary>
    /// The rules a manifest must meet before the updater acts on it, and the path and hash helpers
    /// every update step shares.
    /// </summary>
    public static class ManifestContract
    {
        /// <summary>
        /// Refuses a manifest with no version or files, an unsafe or repeated path (ignoring case,
        /// as Windows does), a hash that is not 64 hex digits, a negative size or an unknown mode.
        /// Hashes come back lower-cased, because file names in the caches are built from them.
        /// </summary>
        public static UpdateManifest Parse(string json)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
            UpdateManifest manifest = serializer.Deserialize<UpdateManifest>(json);
            if (manifest == null || String.IsNullOrWhiteSpace(manifest.Version) || manifest.Files == null || manifest.Files.Length == 0)
                throw new InvalidDataException("manifest.json 缺少版本或文件列表。");
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManifestFile file in manifest.Files)
            {
                if (file == null || !SafeRelativePath(file.Path) || !paths.Add(file.Path))
                    throw new InvalidDataException("manifest.json 含有不安全或重复的路径。");
                file.SHA256 = Hash(file.SHA256);
                if (file.Size < 0) throw new InvalidDataException("manifest.json 含有无效大小：" + file.Path);
                if (file.Mode != "replace" && file.Mode != "seed") throw new InvalidDataException("manifest.json 含有未知模式：" + file.Path);
                if (!String.IsNullOrEmpty(file.Index))
                {
                    file.Index = Hash(file.Index);
                    file.IndexSHA256 = Hash(file.IndexSHA256);
                    if (file.IndexSize < 0) throw new InvalidDataException("manifest.json 含有无效大小：" + file.Path);
                }
            }
            if (manifest.SmallPack != null)
            {
                manifest.SmallPack.SHA256 = Hash(manifest.SmallPack.SHA256);
                if (manifest.SmallPack.Size < 0) throw new InvalidDataException("manifest.json 含有无效大小。");
            }
            return manifest;
        }

        private static string Hash(string value)
        {
            if (!Regex.IsMatch(value ?? "", "\\A[0-9a-fA-F]{64}\\z")) throw new InvalidDataException("manifest.json 含有无效哈希。");
            return value.ToLowerInvariant();
        }

        /// <summary>
        /// A manifest path is relative, uses forward slashes, and has no empty, "." or ".."
        /// segment, so it names the same file on every system.
        /// </summary>
        private static bool SafeRelativePath(string path)
        {
            if (String.IsNullOrEmpty(path) || path.IndexOf('\\') >= 0 || path.IndexOf(':') >= 0) return false;
            foreach (string segment in path.Split('/'))
                if (segment.Length == 0 || segment == "." || segment == ".." || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            return true;
        }

        /// <summary>
        /// Returns the full path of relativePath inside root, and refuses a rooted path or one that
        /// leaves root.
        /// </summary>
        public static string SafeUnder(string root, string relativePath)
        {
            if (String.IsNullOrEmpty(relativePath) || Path.IsPathRooted(relativePath)) throw new InvalidDataException("更新路径无效：" + relativePath);
            string full = Path.GetFullPath(root);
            string prefix = full.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? full : full + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(full, relativePath));
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新路径越界：" + relativePath);
            return path;
        }

        public static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.SequentialScan))
                return FastCdc.HexKey(sha.ComputeHash(stream));
        }

        public static string Sha256Bytes(byte[] bytes)
        {
            using (var sha = SHA256.Create()) return FastCdc.HexKey(sha.ComputeHash(bytes));
        }
    }
}
