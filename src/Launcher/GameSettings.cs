/*
 * Reads and writes FreeStyleHD.ini in a given folder through the Windows profile functions. It
 * covers gameplay, telemetry, diagnostics, display, skill-preview and key settings. Each getter
 * reads the file on every access and falls back to a default when a value is missing. Key sets go
 * through GameKeys.Validate, so a bad file yields the default primary keys or an empty second set.
 * The Save overloads all chain into one method, which fills omitted flags from the file and an
 * omitted second set with zeros.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace FreeStyle.Launcher
{
    public sealed class GameSettings
    {
        private readonly string path;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetPrivateProfileInt(string section, string key, int fallback, string file);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WritePrivateProfileString(string section, string key, string value, string file);

        public GameSettings(string directory)
        {
            path = System.IO.Path.Combine(System.IO.Path.GetFullPath(directory), "FreeStyleHD.ini");
        }

        public bool CourtGuides { get { return Read("Gameplay", "CourtGuides", 0) == 1; } }

        public bool ShowFPS { get { return Read("Telemetry", "ShowFPS", 1) == 1; } }
        public bool ShowLatency { get { return Read("Telemetry", "ShowLatency", 1) == 1; } }
        public bool CrashReports { get { return Read("Diagnostics", "AutoUpload", 1) == 1; } }
        public bool Fullscreen { get { return Read("Display", "Fullscreen", 0) == 1; } }
        /// <summary>
        /// VSync counts as on for any non-zero value, while the other flags need exactly 1.
        /// </summary>
        public bool VSync { get { return Read("Display", "VSync", 1) != 0; } }
        /// <summary>
        /// Only the low 8 bits are kept, one per SkillCycleSettingsDialog category; the default of
        /// 3 selects categories 0 and 1.
        /// </summary>
        public int PreviewMask { get { return Read("SkillCycle", "Categories", 3) & 255; } }

        public void SavePreviewMask(int mask)
        {
            // Rejects any bit above the eight categories, which includes every negative value.
            if ((mask & ~255) != 0) throw new ArgumentException("Invalid preview selection.");
            Write("SkillCycle", "Categories", mask.ToString(CultureInfo.InvariantCulture));
        }

        private int Read(string section, string key, int fallback)
        {
            // GetPrivateProfileInt returns the fallback when the section or key is missing.
            return (int)GetPrivateProfileInt(section, key, fallback, path);
        }

        public int[] LoadKeys()
        {
            // Cloning gives a fresh array, so later edits never change GameKeys.Defaults.
            var keys = (int[])GameKeys.Defaults.Clone();
            // Stored keys are ignored until a save has finished and set Enabled to 1.
            if (Read("Controls", "Enabled", 0) != 1) return keys;

            // Only the first eleven actions fall back to their defaults. X and R instead get
            // fallbacks that avoid the keys read so far; for example, if MoveUp is stored as 45, X
            // falls back to 47.
            for (var i = 0; i < 11; i++)
                keys[i] = Read("Controls", GameKeys.Names[i], keys[i]);
            keys[11] = Read("Controls", "X", GameKeys.FallbackX(keys));
            keys[12] = Read("Controls", "R", GameKeys.FallbackKey(keys, 12, 19));

            try
            {
                GameKeys.Validate(keys);
                return keys;
            }
            catch (ArgumentException)
            {
                // If any rule fails, the whole set is reset, not just the bad entry.
                return (int[])GameKeys.Defaults.Clone();
            }
        }

        // 设置 2 的已保存值。文件尚无这些键、或与设置 1 重复时退回全 0（未启用）。
        public int[] LoadSecondaryKeys()
        {
            var secondary = GameKeys.EmptySecondary();
            if (Read("Controls", "Enabled", 0) != 1) return secondary;
            // The primary set is loaded because the two sets must not share a key.
            var keys = LoadKeys();
            for (var i = 0; i < GameKeys.Names.Length; i++)
                secondary[i] = Read("Controls", GameKeys.Names[i] + "2", 0);
            try
            {
                GameKeys.Validate(keys, secondary);
                return secondary;
            }
            catch (ArgumentException)
            {
                return GameKeys.EmptySecondary();
            }
        }

        private void Write(string section, string key, string value)
        {
            // Each write is checked, so a failure stops the save partway through with an
            // IOException.
            if (!WritePrivateProfileString(section, key, value, path))
                throw new System.IO.IOException("无法保存游戏设置，请检查客户端目录的写入权限。");
        }

        public void Save(bool courtGuides)
        {
            Write("Gameplay", "CourtGuides", courtGuides ? "1" : "0");
        }

        public void Save(bool courtGuides, bool fps, bool latency, int[] keys)
        {
            // Each shorter overload passes along the file's current value for the setting it
            // leaves out.
            Save(courtGuides, fps, latency, keys, CrashReports);
        }

        public void Save(bool courtGuides, bool fps, bool latency, int[] keys, bool reports)
        {
            Save(courtGuides, fps, latency, keys, reports, Fullscreen);
        }

        public void Save(bool courtGuides, bool fps, bool latency, int[] keys, bool reports, bool fullscreen)
        {
            Save(courtGuides, fps, latency, keys, reports, fullscreen, VSync);
        }

        public void Save(bool courtGuides, bool fps, bool latency, int[] keys, bool reports, bool fullscreen, bool vsync)
        {
            // This overload writes an all-zero second set, which clears any saved second keys.
            Save(courtGuides, fps, latency, keys, GameKeys.EmptySecondary(), reports, fullscreen, vsync);
        }

        public void Save(bool courtGuides, bool fps, bool latency, int[] keys, int[] secondaryKeys, bool reports, bool fullscreen, bool vsync)
        {
            var secondary = secondaryKeys ?? GameKeys.EmptySecondary();
            // Validation runs before any write, so bad keys throw without changing the file.
            GameKeys.Validate(keys, secondary);
            // Enabled stays 0 while the keys are written. A save that stops midway therefore
            // leaves LoadKeys returning defaults instead of a mixed set.
            Write("Controls", "Enabled", "0");
            for (var i = 0; i < keys.Length; i++)
            {
                Write("Controls", GameKeys.Names[i], keys[i].ToString(CultureInfo.InvariantCulture));
                Write("Controls", GameKeys.Names[i] + "2", secondary[i].ToString(CultureInfo.InvariantCulture));
            }
            Write("Controls", "Enabled", "1");
            Write("Telemetry", "ShowFPS", fps ? "1" : "0");
            Write("Telemetry", "ShowLatency", latency ? "1" : "0");
            Save(courtGuides);
            Write("Diagnostics", "AutoUpload", reports ? "1" : "0");
            Write("Display", "Fullscreen", fullscreen ? "1" : "0");
            Write("Display", "VSync", vsync ? "1" : "0");
        }
    }
}
