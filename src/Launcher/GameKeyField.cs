/*
 * A text box that captures a single key press and reports it as a game scan code instead of typing
 * it. PreProcessMessage takes each key-down message and lets GameKeys check the held modifiers and
 * convert the message. It then raises Assigned with the code, or raises Cleared for a plain
 * Backspace or Escape when AllowClear is set.
 */
using System;
using System.Windows.Forms;

namespace FreeStyle.Launcher
{
    public sealed class GameKeyField : TextBox
    {
        public Action<int> Assigned;
        public Action Cleared;
        public bool AllowClear;

        /// <summary>
        /// Tab, the arrows, Backspace and Escape count as input keys here, so they reach this box
        /// instead of being handled as dialog navigation.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            var key = keyData & Keys.KeyCode;
            if (key == Keys.Tab || key == Keys.Up || key == Keys.Down
                || key == Keys.Left || key == Keys.Right || key == Keys.Back
                || key == Keys.Escape)
                return true;
            return base.IsInputKey(keyData);
        }

        public override bool PreProcessMessage(ref Message message)
        {
            // 0x100 is WM_KEYDOWN and 0x104 is WM_SYSKEYDOWN, which Windows sends for Alt and for
            // Alt combinations.
            if (message.Msg == 0x100 || message.Msg == 0x104)
            {
                var sysKeyDown = message.Msg == 0x104;
                var key = (Keys)(int)message.WParam & Keys.KeyCode;
                var modifiers = ModifierKeys;

                // Only an unmodified, non-system press clears. With AllowClear off, Backspace and
                // Escape have no scan code, so they go on to default handling.
                if (AllowClear && !sysKeyDown && modifiers == Keys.None)
                {
                    if (key == Keys.Back || key == Keys.Escape)
                    {
                        if (Cleared != null) Cleared();
                        return true;
                    }
                }

                if (GameKeys.SingleKeyModifiersAllowed(key, modifiers, sysKeyDown))
                {
                    var scan = GameKeys.MessageScan(key, message.LParam.ToInt64());
                    if (scan >= 0)
                    {
                        if (Assigned != null) Assigned(scan);
                        return true;
                    }
                }
                // Tab and modifier presses that were not bound, such as Shift while Ctrl is held,
                // are still swallowed, so they never move focus.
                if (key == Keys.Tab || GameKeys.IsModifierKey(key)) return true;
            }
            return base.PreProcessMessage(ref message);
        }
    }
}
