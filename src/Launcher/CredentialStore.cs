/*
 * Keeps a list of account and password pairs in one per-user file, encrypted with Windows DPAPI
 * under the current-user scope plus a fixed entropy value, and remembers which account was last
 * selected. Every read goes through TryRead, which decrypts the file, accepts either the versioned
 * multi-account JSON layout or an older single-login layout, and validates the whole list; any
 * failure there makes the file count as absent rather than throwing. Save, Forget and Clear run
 * their read-modify-write cycle inside Locked, a named mutex derived from the file path. Callers
 * only ever receive copies of stored rows.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace FreeStyle.Launcher
{
    // Accounts are independent; one may be remembered freely while another is not.
    public sealed class SavedLogin { public string Account, Password; }
    /// <summary>
    /// When a Version key is present, 2 is the only value TryRead accepts; a file without that key
    /// is read as a single SavedLogin.
    /// </summary>
    public sealed class SavedAccounts { public int Version = 2; public string SelectedAccount; public SavedLogin[] Accounts; }

    // Passwords never leave the user profile in plain text. DPAPI protects the
    // local copy so the next launch can authenticate automatically.
    public sealed class CredentialStore
    {
        /// <summary>
        /// Passed to both Protect and Unprotect; a file protected with a different value fails to
        /// decrypt, and TryRead reports that as no saved data.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LorroMex.Launcher.Credentials.v1");
        /// <summary>
        /// Caps the encrypted file size and the JSON length the serializer accepts; Write rejects
        /// plaintext larger than this minus 4096 bytes.
        /// </summary>
        private const int MaximumBytes = 256 * 1024;
        public readonly string FilePath;
        public CredentialStore() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorroMex", "launcher.dat")) { }
        /// <summary>
        /// The path is made absolute because Locked hashes it to name the mutex.
        /// </summary>
        public CredentialStore(string file) { FilePath = Path.GetFullPath(file); }

        /// <summary>
        /// Returns the selected account, matched ignoring case; if no row matches, it falls back to
        /// row 0, which TryRead guarantees exists. It returns false only when the file is missing
        /// or unreadable.
        /// </summary>
        public bool TryLoad(out SavedLogin login)
        {
            login = null; SavedAccounts state;
            if (!TryRead(out state)) return false;
            foreach (var row in state.Accounts) if (string.Equals(row.Account, state.SelectedAccount, StringComparison.OrdinalIgnoreCase)) { login = Copy(row); return true; }
            login = Copy(state.Accounts[0]); return true;
        }
        /// <summary>
        /// Returns false both when the file is unreadable and when no row has this name, ignoring
        /// case.
        /// </summary>
        public bool TryLoad(string account, out SavedLogin login)
        {
            login = null; SavedAccounts state;
            if (!TryRead(out state)) return false;
            foreach (var row in state.Accounts) if (string.Equals(row.Account, account, StringComparison.OrdinalIgnoreCase)) { login = Copy(row); return true; }
            return false;
        }
        /// <summary>
        /// An unreadable or missing file gives an empty array, never null.
        /// </summary>
        public SavedLogin[] LoadAll()
        {
            SavedAccounts state;
            if (!TryRead(out state)) return new SavedLogin[0];
            var copy = new SavedLogin[state.Accounts.Length];
            for (var i = 0; i < copy.Length; i++) copy[i] = Copy(state.Accounts[i]);
            return copy;
        }
        private static SavedLogin Copy(SavedLogin item) { return new SavedLogin { Account = item.Account, Password = item.Password }; }
        /// <summary>
        /// Valid rows have a non-empty account of at most 128 characters and a non-empty password
        /// of at most 1024 characters.
        /// </summary>
        private static bool Valid(SavedLogin item) { return item != null && !string.IsNullOrEmpty(item.Account) && item.Account.Length <= 128 && !string.IsNullOrEmpty(item.Password) && item.Password.Length <= 1024; }
        private bool TryRead(out SavedAccounts state)
        {
            state = null;
            // Any I/O, access, decryption, argument or parse failure caught below makes the file
            // count as absent.
            try
            {
                // The size is checked before reading, so an oversized file is never loaded.
                if (!File.Exists(FilePath) || new FileInfo(FilePath).Length > MaximumBytes) return false;
                var protectedData = File.ReadAllBytes(FilePath);
                byte[] data = null;
                try
                {
                    data = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
                    var serializer = new JavaScriptSerializer { MaxJsonLength = MaximumBytes, RecursionLimit = 8 };
                    var json = Encoding.UTF8.GetString(data);
                    // The JSON is first parsed untyped only to detect the layout; a top-level
                    // value that is not an object gives null and is rejected.
                    var raw = serializer.DeserializeObject(json) as System.Collections.Generic.Dictionary<string, object>;
                    if (raw == null) return false;
                    if (raw.ContainsKey("Version"))
                    {
                        // A Version that is a string or any value other than the integer 2 rejects
                        // the file.
                        if (!(raw["Version"] is int) || (int)raw["Version"] != 2) return false;
                        state = serializer.Deserialize<SavedAccounts>(json);
                    }
                    else
                    {
                        // The older layout is a bare Account and Password object; it becomes a
                        // one-row list with that account selected.
                        var old = serializer.Deserialize<SavedLogin>(json);
                        if (!Valid(old)) return false;
                        state = new SavedAccounts { SelectedAccount = old.Account, Accounts = new[] { old } };
                    }
                    // Between 1 and 1024 rows are required; never accepting an empty list is what
                    // lets TryLoad read row 0.
                    if (state == null || state.Accounts == null || state.Accounts.Length == 0 || state.Accounts.Length > 1024) return false;
                    var names = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // One invalid row or duplicate name, ignoring case, rejects the whole file;
                    // for example "Alice" and "alice" together make TryRead return false.
                    foreach (var row in state.Accounts) if (!Valid(row) || !names.Add(row.Account)) return false;
                    return true;
                }
                finally
                {
                    // Both buffers are zeroed on every exit path, including the early returns
                    // above.
                    if (data != null) Array.Clear(data, 0, data.Length);
                    Array.Clear(protectedData, 0, protectedData.Length);
                }
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (CryptographicException) { return false; }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
        }
        /// <summary>
        /// Validation runs before the lock, so a bad pair throws without touching the file. An
        /// unreadable file starts an empty list, so the write replaces it. Any row with the same
        /// name, ignoring case, is dropped and the new row goes first and becomes selected: rows
        /// [A, B] saved with "b" become [b, A], selected "b".
        /// </summary>
        public void Save(string account, string password)
        {
            var item = new SavedLogin { Account = account, Password = password };
            if (!Valid(item)) throw new ArgumentException("账号密码无效。");
            Locked(delegate {
                SavedAccounts state; var rows = TryRead(out state) ? new System.Collections.Generic.List<SavedLogin>(state.Accounts) : new System.Collections.Generic.List<SavedLogin>();
                rows.RemoveAll(delegate(SavedLogin row) { return string.Equals(row.Account, account, StringComparison.OrdinalIgnoreCase); });
                // Refusing a 1025th row keeps the file within the row limit TryRead enforces.
                rows.Insert(0, item); if (rows.Count > 1024) throw new IOException("保存的账号记录过多。");
                Write(new SavedAccounts { SelectedAccount = account, Accounts = rows.ToArray() });
            });
        }
        /// <summary>
        /// Does nothing if the file is unreadable or the name is absent. Removing the last row
        /// deletes the file, because an empty list would fail TryRead. If the selected account is
        /// removed, selection moves to the new first row.
        /// </summary>
        public void Forget(string account)
        {
            Locked(delegate {
                SavedAccounts state; if (!TryRead(out state)) return;
                var rows = new System.Collections.Generic.List<SavedLogin>(state.Accounts);
                if (rows.RemoveAll(delegate(SavedLogin row) { return string.Equals(row.Account, account, StringComparison.OrdinalIgnoreCase); }) == 0) return;
                if (rows.Count == 0) { if (File.Exists(FilePath)) File.Delete(FilePath); return; }
                if (string.Equals(state.SelectedAccount, account, StringComparison.OrdinalIgnoreCase)) state.SelectedAccount = rows[0].Account;
                state.Accounts = rows.ToArray(); Write(state);
            });
        }
        /// <summary>
        /// The mutex name uses the SHA-256 hex of the uppercased full path, so paths differing only
        /// in case share one lock, and the Local\ prefix limits it to the session. The wait lasts
        /// up to 5 seconds and then throws IOException; an abandoned mutex is treated as acquired.
        /// </summary>
        private void Locked(Action action)
        {
            string suffix;
            using (var sha = SHA256.Create()) suffix = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(FilePath.ToUpperInvariant()))).Replace("-", "");
            using (var mutex = new System.Threading.Mutex(false, "Local\\LorroMex.Credentials." + suffix))
            {
                bool owns = false;
                // Only an owned mutex is released, because ReleaseMutex throws when the caller
                // does not hold it.
                try { try { owns = mutex.WaitOne(5000); } catch (System.Threading.AbandonedMutexException) { owns = true; } if (!owns) throw new IOException("账号记录正在使用，请稍后重试。"); action(); }
                finally { if (owns) mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Serializes, checks size, encrypts and zeroes the plaintext, then writes a uniquely named
        /// temporary file beside the target and swaps it in. Readers therefore see the previous
        /// complete file or the new one.
        /// </summary>
        private void Write(SavedAccounts state)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = MaximumBytes };
            var data = Encoding.UTF8.GetBytes(serializer.Serialize(state));
            if (data.Length > MaximumBytes - 4096) { Array.Clear(data, 0, data.Length); throw new IOException("保存的账号记录过多。"); }
            byte[] protectedData;
            try { protectedData = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser); }
            finally { Array.Clear(data, 0, data.Length); }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, protectedData);
                // File.Replace needs an existing destination, so a first save moves the temporary
                // file instead.
                if (File.Exists(FilePath)) File.Replace(temporary, FilePath, null);
                else File.Move(temporary, FilePath);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); Array.Clear(protectedData, 0, protectedData.Length); }
        }
        /// <summary>
        /// Removes every saved account under the lock; a missing file is not an error.
        /// </summary>
        public void Clear()
        {
            Locked(delegate { if (File.Exists(FilePath)) File.Delete(FilePath); });
        }
    }
}
