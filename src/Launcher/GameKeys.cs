/*
 * Defines thirteen bindable game actions and converts between Windows key messages, scan codes and
 * display labels. Names, Labels and Defaults are parallel arrays indexed by action. A binding is
 * stored as the code Scan gives for a key, such as 200 for Keys.Up, or as 0 for an unused
 * second-set slot. GameKeyField sends key-down messages through SingleKeyModifiersAllowed and
 * MessageScan, and Label turns a stored code back into text. Validate checks a full set, alone or
 * together with a second set, before GameSettings loads or saves it.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace FreeStyle.Launcher
{
    public static class GameKeys
    {
        /// <summary>
        /// These are also the INI key names; the second set appends "2". Their order fixes what
        /// each index means in Labels, Defaults and every key array, and GameSettings treats index
        /// 11 as X and index 12 as R.
        /// </summary>
        public static readonly string[] Names =
        {
            "MoveUp", "MoveDown", "MoveLeft", "MoveRight",
            "Q", "W", "E", "A", "S", "D", "F", "X", "R"
        };

        public static readonly string[] Labels =
        {
            "向上移动", "向下移动", "向左移动", "向右移动",
            "原 Q 动作", "原 W 动作", "原 E 动作",
            "原 A 动作", "原 S 动作", "原 D 动作", "原 F 动作",
            "快速回防（原 X）", "预留技能（原 R）"
        };

        /// <summary>
        /// Defaults are listed in Names order. The moves use the arrow codes from Scan, and each
        /// letter action takes its own letter's code from Letters; for example, Q is Letters[16],
        /// which is 16.
        /// </summary>
        public static readonly int[] Defaults =
        {
            200, 208, 203, 205, 16, 17, 18, 30, 31, 32, 33, 45, 19
        };

        /// <summary>
        /// An alternative layout in Names order. It puts the moves on W, S, A and D (17, 31, 30,
        /// 32) and moves the displaced W, A, S and D actions to I, J, K and L (23, 36, 37, 38).
        /// </summary>
        public static readonly int[] Wasd =
        {
            17, 31, 30, 32, 16, 23, 18, 36, 37, 38, 33, 45, 19
        };

        /// <summary>
        /// An all-zero set means no action has a second key; Label shows 0 as blank, and Validate
        /// skips zeros in the second set.
        /// </summary>
        public static int[] EmptySecondary()
        {
            return new int[Names.Length];
        }

        /// <summary>
        /// Picks a key for the action at index assigned that does not clash with keys[0] to
        /// keys[assigned-1]. It tries preferred first, then the fixed letter codes, and returns
        /// preferred anyway if every candidate is taken. For example, if 45 is among the first 11
        /// keys, FallbackKey(keys, 11, 45) skips both 45 entries and returns 47 if that is free.
        /// </summary>
        public static int FallbackKey(int[] keys, int assigned, int preferred)
        {
            var used = keys.Take(assigned);
            var candidates = new[] { preferred, 45, 47, 48, 49, 50, 34, 35, 23, 24, 25, 19, 20, 22 };
            foreach (var candidate in candidates)
                if (!used.Contains(candidate)) return candidate;
            return preferred;
        }

        /// <summary>
        /// Fallback for the X action at index 11, checked against the eleven keys before it.
        /// </summary>
        public static int FallbackX(int[] keys)
        {
            return FallbackKey(keys, 11, 45);
        }

        /// <summary>
        /// Codes for A to Z in alphabetical order, so Letters[key - Keys.A] gives a letter's code
        /// and Label maps back by position. Index 2 (46) is C and index 25 (44) is Z; Scan and
        /// Allowed both exclude these two.
        /// </summary>
        private static readonly int[] Letters =
        {
            30, 48, 46, 32, 18, 33, 34, 35, 23, 36, 37, 38, 50, 49, 24,
            25, 16, 19, 31, 20, 22, 47, 17, 45, 21, 44
        };
        /// <summary>
        /// Top-row digit codes indexed by digit value, so Digits[0] is 11, the code for the 0 key.
        /// </summary>
        private static readonly int[] Digits = { 11, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
        /// <summary>
        /// Number pad 0 to 9 codes indexed by digit, used this way by Scan, Label and MessageScan.
        /// </summary>
        private static readonly int[] Numpad = { 82, 79, 80, 81, 75, 76, 77, 71, 72, 73 };
        /// <summary>
        /// Number pad plus, minus, multiply and decimal, in the same order as Scan's values for
        /// Keys.Add, Subtract, Multiply and Decimal.
        /// </summary>
        private static readonly int[] NumpadOpsNonExt = { 78, 74, 55, 83 };
        /// <summary>
        /// Every code Scan's switch can return besides the arrows: the modifiers, space, Tab,
        /// CapsLock, punctuation, the number pad operators and the Insert to PageDown block.
        /// </summary>
        private static readonly int[] Specials =
        {
            42, 54, 29, 157, 56, 184, 57, 15, 58, 12, 13, 26, 27,
            43, 39, 40, 51, 52, 53, 78, 74, 55, 181, 83,
            210, 211, 199, 207, 201, 209
        };

        /// <summary>
        /// Accepts exactly the codes that Scan and MessageScan can produce. 0 fails, so a primary
        /// binding can never be empty.
        /// </summary>
        public static bool Allowed(int scan)
        {
            if (scan == 200 || scan == 208 || scan == 203 || scan == 205)
                return true;
            if (Digits.Contains(scan) || Numpad.Contains(scan) || Specials.Contains(scan))
                return true;
            // Letters still contains C (46) and Z (44), so both are excluded here to match Scan.
            return Letters.Contains(scan) && scan != 46 && scan != 44;
        }

        public static bool IsModifierKey(Keys key)
        {
            return key == Keys.ShiftKey || key == Keys.LShiftKey || key == Keys.RShiftKey
                || key == Keys.ControlKey || key == Keys.LControlKey || key == Keys.RControlKey
                || key == Keys.Menu || key == Keys.LMenu || key == Keys.RMenu;
        }

        /// <summary>
        /// Decides whether a key-down counts as a single key press. While a modifier key is held,
        /// its own flag shows in ModifierKeys, so Shift may carry Shift and Ctrl may carry Control,
        /// but no other modifier may be held at the same time.
        /// </summary>
        public static bool SingleKeyModifiersAllowed(Keys key, Keys modifiers, bool sysKeyDown)
        {
            if (key == Keys.ShiftKey || key == Keys.LShiftKey || key == Keys.RShiftKey)
                return !sysKeyDown && (modifiers & (Keys.Control | Keys.Alt)) == Keys.None;
            if (key == Keys.ControlKey || key == Keys.LControlKey || key == Keys.RControlKey)
                return !sysKeyDown && (modifiers & (Keys.Shift | Keys.Alt)) == Keys.None;
            // Alt alone arrives as a system key-down, so sysKeyDown is accepted only for the Alt
            // keys.
            if (key == Keys.Menu || key == Keys.LMenu || key == Keys.RMenu)
                return (modifiers & (Keys.Shift | Keys.Control)) == Keys.None;
            // Every other key must be pressed with nothing held, so a press such as Shift+= is
            // rejected rather than bound.
            return !sysKeyDown && modifiers == Keys.None;
        }

        public static int Scan(Keys key)
        {
            // C and Z skip this branch and reach the default case, which returns -1, so they
            // cannot be bound.
            if (key >= Keys.A && key <= Keys.Z && key != Keys.C && key != Keys.Z)
                return Letters[(int)key - (int)Keys.A];
            if (key >= Keys.D0 && key <= Keys.D9)
                return Digits[(int)key - (int)Keys.D0];
            if (key >= Keys.NumPad0 && key <= Keys.NumPad9)
                return Numpad[(int)key - (int)Keys.NumPad0];

            switch (key)
            {
                case Keys.Up:
                    return 200;
                case Keys.Down:
                    return 208;
                case Keys.Left:
                    return 203;
                case Keys.Right:
                    return 205;
                case Keys.ShiftKey:
                case Keys.LShiftKey:
                    return 42;
                case Keys.RShiftKey:
                    return 54;
                case Keys.ControlKey:
                case Keys.LControlKey:
                    return 29;
                case Keys.RControlKey:
                    return 157;
                case Keys.Menu:
                case Keys.LMenu:
                    return 56;
                case Keys.RMenu:
                    return 184;
                case Keys.Space:
                    return 57;
                case Keys.Tab:
                    return 15;
                case Keys.CapsLock:
                    return 58;
                case Keys.OemMinus:
                    return 12;
                case Keys.Oemplus:
                    return 13;
                case Keys.OemOpenBrackets:
                    return 26;
                case Keys.OemCloseBrackets:
                    return 27;
                case Keys.OemPipe:
                    return 43;
                case Keys.OemSemicolon:
                    return 39;
                case Keys.OemQuotes:
                    return 40;
                case Keys.Oemcomma:
                    return 51;
                case Keys.OemPeriod:
                    return 52;
                case Keys.OemQuestion:
                    return 53;
                case Keys.Add:
                    return 78;
                case Keys.Subtract:
                    return 74;
                case Keys.Multiply:
                    return 55;
                case Keys.Divide:
                    return 181;
                case Keys.Decimal:
                    return 83;
                case Keys.Insert:
                    return 210;
                case Keys.Delete:
                    return 211;
                case Keys.Home:
                    return 199;
                case Keys.End:
                    return 207;
                case Keys.PageUp:
                    return 201;
                case Keys.PageDown:
                    return 209;
                // -1 means the key has no bindable code, and GameKeyField then leaves the message
                // to default handling.
                default:
                    return -1;
            }
        }

        // WPARAM 只有虚拟键码，无法区分 Shift 加号/等号这类共享一个 VK 的组合；
        // 以 LPARAM 的物理扫描码为优先，原生扩展位同时覆盖左右 Ctrl / Alt。
        public static int MessageScan(Keys key, long bits)
        {
            // In a key message's lParam, bits 16 to 23 hold the hardware scan code and bit 24 is
            // the extended-key flag.
            var physical = (int)((bits >> 16) & 0xff);
            var extended = (bits & 0x01000000) != 0;
            switch (key)
            {
                case Keys.ShiftKey:
                case Keys.LShiftKey:
                case Keys.RShiftKey:
                    // The generic Shift virtual key does not tell which side was pressed, so a
                    // physical 54 picks right Shift. For example, Keys.ShiftKey with physical 54
                    // gives 54, and with any other physical code gives 42.
                    return (physical == 54 || key == Keys.RShiftKey) ? 54 : 42;
                case Keys.ControlKey:
                case Keys.LControlKey:
                case Keys.RControlKey:
                    // For example, Keys.ControlKey with the extended flag set gives 157, and
                    // without the flag gives 29.
                    return (!extended && key != Keys.RControlKey) ? 29 : 157;
                case Keys.Menu:
                case Keys.LMenu:
                case Keys.RMenu:
                    return (!extended && key != Keys.RMenu) ? 56 : 184;
            }

            // 保持数字键盘非扩展组合，方向键/Home/End/PageUp/PageDown 继续走扩展分支。
            if (!extended && (Digits.Contains(physical) || Numpad.Contains(physical) || NumpadOpsNonExt.Contains(physical)))
                return physical;
            // With the extended flag set, these physical codes belong to the arrow and navigation
            // keys. Extended 72 becomes Up (200), whereas a non-extended 72 was already returned
            // above as number pad 8. Extended 53 is number pad divide (181), not the / key.
            if (extended)
                switch (physical)
                {
                    case 53:
                        return 181;
                    case 72:
                        return 200;
                    case 80:
                        return 208;
                    case 75:
                        return 203;
                    case 77:
                        return 205;
                    case 82:
                        return 210;
                    case 83:
                        return 211;
                    case 71:
                        return 199;
                    case 79:
                        return 207;
                    case 73:
                        return 201;
                    case 81:
                        return 209;
                }
            // Letters, punctuation and the remaining keys use the virtual-key mapping, so C, Z and
            // unlisted keys give -1.
            return Scan(key);
        }

        /// <summary>
        /// Turns a stored code into display text and shows "?" for any code not listed.
        /// </summary>
        public static string Label(int scan)
        {
            // 0 is an empty second-set slot and shows as blank.
            if (scan == 0) return "";
            // The label comes from the position in Letters, so 30 at index 0 becomes "A".
            for (var i = 0; i < Letters.Length; i++)
                if (Letters[i] == scan) return ((char)('A' + i)).ToString();
            for (var i = 0; i < 10; i++)
            {
                if (Digits[i] == scan) return i.ToString();
                // Digits and Numpad share one index, so 11 shows as "0" and 82 as number pad 0.
                if (Numpad[i] == scan) return "小键盘 " + i;
            }
            switch (scan)
            {
                case 200:
                    return "↑";
                case 208:
                    return "↓";
                case 203:
                    return "←";
                case 205:
                    return "→";
                case 42:
                    return "左 Shift";
                case 54:
                    return "右 Shift";
                case 29:
                    return "左 Ctrl";
                case 157:
                    return "右 Ctrl";
                case 56:
                    return "左 Alt";
                case 184:
                    return "右 Alt";
                case 57:
                    return "空格";
                case 15:
                    return "Tab";
                case 58:
                    return "CapsLock";
                case 12:
                    return "-";
                case 13:
                    return "=";
                case 26:
                    return "[";
                case 27:
                    return "]";
                case 43:
                    return "\\";
                case 39:
                    return ";";
                case 40:
                    return "'";
                case 51:
                    return ",";
                case 52:
                    return ".";
                case 53:
                    return "/";
                case 78:
                    return "小键盘 +";
                case 74:
                    return "小键盘 -";
                case 55:
                    return "小键盘 *";
                case 181:
                    return "小键盘 /";
                case 83:
                    return "小键盘 .";
                case 210:
                    return "Insert";
                case 211:
                    return "Delete";
                case 199:
                    return "Home";
                case 207:
                    return "End";
                case 201:
                    return "PageUp";
                case 209:
                    return "PageDown";
                default:
                    return "?";
            }
        }

        public static void Validate(int[] keys)
        {
            Validate(keys, null);
        }

        /// <summary>
        /// Throws an ArgumentException with a user-facing message at the first rule that fails. The
        /// checks run in order: the primary set has 13 entries, all Allowed; the second set has 13
        /// entries, all zero or Allowed; and no code appears twice across both sets.
        /// </summary>
        public static void Validate(int[] keys, int[] secondary)
        {
            if (keys == null || keys.Length != Names.Length) throw new ArgumentException("按键设置不完整。");
            if (keys.Any(k => !Allowed(k)))
                throw new ArgumentException("请选择字母键（C、Z 保留）、数字键、小键盘键、方向键或 Ctrl / Shift / Alt / 空格 / Tab 等单键。");
            if (secondary != null)
            {
                if (secondary.Length != Names.Length)
                    throw new ArgumentException("设置 2 按键不完整。");
                if (secondary.Any(k => k != 0 && !Allowed(k)))
                    throw new ArgumentException("设置 2 包含不支持的按键，请使用单键（C、Z、回车、Esc、退格、~ 保留）。");
            }
            // 设置 1 与设置 2 共用同一个物理键池，两组之间也必须互不冲突。
            var all = secondary == null ? keys : keys.Concat(secondary.Where(k => k != 0)).ToArray();
            // Zeros were removed first, so any number of empty slots pass. A code used twice still
            // fails; for example, 16 for Q in set 1 and 16 for W2 in set 2.
            if (all.Distinct().Count() != all.Length)
                throw new ArgumentException("按键有重复（设置 1 与设置 2 不可重复分配同一按键），请修改后再保存。");
        }
    }
}
