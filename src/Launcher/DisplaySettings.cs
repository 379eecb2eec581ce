/*
 * Reads and writes a game resolution choice in an ini file beside the client executable through
 * the Windows private-profile API, offering only modes from a fixed table. Higher resolutions are
 * possible only when the adapter DLL exists in the directory and the executable's PE import table
 * names it. Without that, Load always reports the first, disabled mode and Apply refuses enabled
 * modes. Load maps the stored width and height back to a table entry, and Apply writes its keys so
 * the Enabled switch stays off until the other values are in place.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace FreeStyle.Launcher
{
    /// <summary>
    /// Enabled false means Apply writes the ini switch as 0; Label is also what ToString shows.
    /// </summary>
    public sealed class DisplayMode
    {
        public readonly int Width;
        public readonly int Height;
        public readonly bool Enabled;
        public readonly bool Widescreen;
        public readonly string Label;
        internal DisplayMode(int width, int height, bool enabled, bool widescreen, string label)
        {
            Width = width; Height = height; Enabled = enabled; Widescreen = widescreen; Label = label;
        }
        public override string ToString() { return Label; }
    }

    // Shares the shell's FreeStyleHD.ini without giving either process authority
    // over the other; released files continue to use their safe original default.
    public sealed class DisplaySettings
    {
        /// <summary>
        /// Modes[0] is the only disabled entry and is Load's fallback; Apply accepts only these
        /// exact instances. Widescreen marks the 16:9 entries.
        /// </summary>
        public static readonly DisplayMode[] Modes = new[]
        {
            new DisplayMode(800, 600, false, false, "原始分辨率（客户端默认）"),
            new DisplayMode(1280, 720, true, true, "720P 宽屏（1280 × 720，16:9）"),
            new DisplayMode(1600, 900, true, true, "900P 宽屏（1600 × 900，16:9）"),
            new DisplayMode(1920, 1080, true, true, "1080P 宽屏（1920 × 1080，16:9）"),
            new DisplayMode(2560, 1440, true, true, "2K 宽屏（2560 × 1440，16:9）"),
            new DisplayMode(3840, 2160, true, true, "4K 宽屏（3840 × 2160，16:9）"),
            new DisplayMode(1600, 1200, true, false, "1600 × 1200（4:3）"),
            new DisplayMode(1440, 1080, true, false, "1080P档（1440 × 1080，4:3）"),
            new DisplayMode(1920, 1440, true, false, "2K档（1920 × 1440，4:3）"),
            new DisplayMode(2880, 2160, true, false, "4K档（2880 × 2160，4:3）")
        };

        public readonly string FilePath;
        /// <summary>
        /// Computed once in the constructor; later changes to the directory are not seen.
        /// </summary>
        public readonly bool SupportsHD;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetPrivateProfileInt(string section, string key, int fallback, string path);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WritePrivateProfileString(string section, string key, string value, string path);

        public DisplaySettings(string directory, string executable)
        {
            directory = Path.GetFullPath(directory);
            FilePath = Path.Combine(directory, "FreeStyleHD.ini");
            // The runtime alone is not sufficient: the original client starts
            // normally whether or not it imports the adapter. Import the
            // adapter's exact immutable name, and examine no more than 512.
            SupportsHD = File.Exists(Path.Combine(directory, "FSHD.dll")) &&
                         ImportsAdapter(Path.Combine(directory, executable));
        }
        public DisplayMode Load()
        {
            // Anything other than Enabled=1 gives Modes[0], including a missing file or key, which
            // reads as the fallback 0.
            if (!SupportsHD || GetPrivateProfileInt("Display", "Enabled", 0, FilePath) != 1)
                return Modes[0];
            var width = (int)GetPrivateProfileInt("Display", "Width", 0, FilePath);
            var height = (int)GetPrivateProfileInt("Display", "Height", 0, FilePath);
            // Only an exact match with an enabled entry counts: 1280 by 720 gives the 720P entry,
            // while 1280 by 800 falls through to Modes[0].
            foreach (var mode in Modes) if (mode.Enabled && mode.Width == width && mode.Height == height) return mode;
            return Modes[0];
        }
        public void Apply(DisplayMode mode)
        {
            // The lookup compares references, so only objects taken from Modes pass.
            if (Array.IndexOf(Modes, mode) < 0) throw new InvalidOperationException("请选择有效的游戏分辨率。");
            // Without support, choosing Modes[0] returns without touching the ini file.
            if (!SupportsHD) { if (mode.Enabled) throw new InvalidOperationException("当前客户端尚未安装高清支持，请使用原始分辨率。"); return; }
            // Publish a default-off pair before the real request; a crash or
            // permission error cannot leave the enabled switch without a request.
            Write("Enabled", "0");
            Write("Width", mode.Width.ToString(CultureInfo.InvariantCulture));
            Write("Height", mode.Height.ToString(CultureInfo.InvariantCulture));
            Write("Widescreen", mode.Widescreen ? "1" : "0");
            // These two keys are always written as 1, whatever the mode.
            Write("ResizeWindow", "1");
            Write("NativeMouseScaling", "1");
            // For Modes[0] this leaves Enabled at 0, with its width and height still recorded.
            Write("Enabled", mode.Enabled ? "1" : "0");
        }
        private void Write(string key, string value) { if (!WritePrivateProfileString("Display", key, value, FilePath)) throw new IOException("无法保存分辨率，请检查客户端目录的写入权限。"); }

        /// <summary>
        /// Walks a PE32 file's headers and import descriptors by hand, bounds-checking each offset
        /// against the file length. It returns true only when an imported module name equals the
        /// adapter DLL name; any read error or format mismatch gives false.
        /// </summary>
        public static bool ImportsAdapter(string path)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                using (var reader = new BinaryReader(stream))
                {
                    // Files under 256 bytes or without the DOS header signature are rejected.
                    if (stream.Length < 256 || reader.ReadUInt16() != 0x5A4D) return false;
                    // The DWORD at 0x3C locates the PE header, which must leave at least 128 bytes
                    // before the end of the file.
                    stream.Position = 0x3C; var peOffset = reader.ReadUInt32();
                    if (peOffset > stream.Length - 128) return false;
                    stream.Position = peOffset;
                    if (reader.ReadUInt32() != 0x00004550) return false;
                    reader.ReadUInt16();
                    // The file header follows the 4-byte signature: section count at +2, optional
                    // header size at +16.
                    ushort count = reader.ReadUInt16(); stream.Position = peOffset + 20; var optionalSize = reader.ReadUInt16();
                    // Only the PE32 optional header magic is accepted, so 64-bit images return
                    // false. At least 112 bytes are needed to reach the import directory, and more
                    // than 96 sections are refused.
                    long optional = peOffset + 24; stream.Position = optional; if (reader.ReadUInt16() != 0x010B || optionalSize < 112 || count > 96) return false;
                    // In a PE32 optional header, offset 104 holds the import table directory, an
                    // RVA then a size.
                    stream.Position = optional + 104; var importRva = reader.ReadUInt32(); var importSize = reader.ReadUInt32();
                    if (importRva == 0 || importSize < 20) return false;
                    // Maps an RVA to a file offset through the 40-byte section headers; for a
                    // section at RVA 0x2000 with raw data at 0x400, RVA 0x2010 maps to 0x410. It
                    // returns -1 when no section contains the RVA.
                    long sections = optional + optionalSize; Func<uint, long> offset = delegate(uint rva) {
                        for (var i = 0; i < count; i++)
                        {
                            stream.Position = sections + i * 40 + 8;
                            var size = reader.ReadUInt32(); var sectionRva = reader.ReadUInt32(); var raw = reader.ReadUInt32(); var start = reader.ReadUInt32();
                            // The larger of virtual and raw size bounds the section, so the result
                            // must still be checked against the file length.
                            if (rva >= sectionRva && rva < (ulong)sectionRva + Math.Max(size, raw)) {
                                // The section may be loaded beyond what exists on
                                // disk. A genuine import target is therefore a
                                // checked file offset, never accessed blindly.
                                long result = (long)start + rva - sectionRva;
                                return result < 0 || result >= stream.Length ? -1 : result;
                            }
                        }
                        return -1;
                    };
                    long table = offset(importRva); if (table < 0) return false;
                    // Import descriptors are 20 bytes with the name RVA at +12. At most 512 are
                    // examined, and a zero name, the table's terminator, ends the search with
                    // false.
                    for (var i = 0; i < Math.Min(importSize / 20, 512); i++)
                    {
                        long entry = table + i * 20; if (entry > stream.Length - 20) return false;
                        stream.Position = entry + 12; var nameRva = reader.ReadUInt32(); if (nameRva == 0) return false;
                        long name = offset(nameRva); if (name < 0 || name > stream.Length - 9) return false;
                        stream.Position = name; var bytes = reader.ReadBytes(9);
                        // The nine bytes include the terminating NUL, so a longer name that begins
                        // with the same text does not match; case is ignored.
                        if (Encoding.ASCII.GetString(bytes).Equals("FSHD.dll\0", StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
            return false;
        }
    }
}
