/*
 * A modal dialog for choosing which of eight skill categories get a preview, kept as an 8-bit mask
 * where bit i stands for Categories[i]. The checkboxes start from the given mask, and the preset
 * buttons only change which boxes are checked. SelectedMask is rebuilt from the boxes only when
 * the confirm button is clicked; cancelling leaves the starting mask.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FreeStyle.Launcher
{
    public sealed class SkillCycleSettingsDialog : Form
    {
        public static readonly string[] Categories =
        {
            "左侧运球", "右侧运球", "中投", "三分",
            "近距离上篮", "远距离上篮", "近距离扣篮", "远距离扣篮"
        };
        /// <summary>
        /// Sets the order of rows on screen: the first row shows category 4 and the last shows
        /// category 0. The choices array stays indexed by category, so each bit keeps its meaning.
        /// </summary>
        public static readonly int[] DisplayOrder = { 4, 5, 6, 7, 2, 3, 1, 0 };

        public int SelectedMask { get; private set; }
        private readonly CheckBox[] choices = new CheckBox[8];

        public SkillCycleSettingsDialog(int mask)
        {
            SelectedMask = mask & 255;
            Text = "花式技能预览";
            ClientSize = new Size(430, 420);
            Font = new Font("Microsoft YaHei UI", 10F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Controls.Add(new Label { Text = "比赛中按住 Esc 下方的 · / ~ 键显示，松开隐藏。\n只显示已勾选项目的下一次动作，不改变技能循环。", AutoSize = true, Location = new Point(18, 16) });
            for (int row = 0; row < DisplayOrder.Length; row++)
            {
                var i = DisplayOrder[row];
                // The box for category i goes into choices[i] and starts checked when bit i is
                // set; for example, mask 3 checks categories 0 and 1.
                choices[i] = new CheckBox { Name = "Cycle" + i, Text = Categories[i], AutoSize = true, Location = new Point(35, 80 + row * 29), Checked = (SelectedMask & (1 << i)) != 0 };
                Controls.Add(choices[i]);
            }
            var guard = new Button { Name = "GuardPreset", Text = "后卫方案", Location = new Point(230, 95), Size = new Size(160, 32) };
            // 15 sets bits 0 to 3, which are the first four categories.
            guard.Click += (s, e) => SetMask(15);
            Controls.Add(guard);
            var inside = new Button { Name = "InsidePreset", Text = "内线方案", Location = new Point(230, 140), Size = new Size(160, 32) };
            // 244 sets bits 2, 4, 5, 6 and 7: category 2 plus categories 4 to 7.
            inside.Click += (s, e) => SetMask(244);
            Controls.Add(inside);
            var clear = new Button { Name = "ClearPreview", Text = "全部取消", Location = new Point(230, 185), Size = new Size(160, 32) };
            clear.Click += (s, e) => SetMask(0);
            Controls.Add(clear);
            var save = new Button { Name = "Save", Text = "确定", Location = new Point(230, 365), Size = new Size(75, 32) };
            save.Click += (s, e) =>
            {
                SelectedMask = 0;
                // The mask is rebuilt from zero, so it counts both presets and manual edits.
                for (int i = 0; i < 8; i++) if (choices[i].Checked) SelectedMask |= 1 << i;
                // Setting DialogResult closes a dialog that was opened with ShowDialog.
                DialogResult = DialogResult.OK;
            };
            Controls.Add(save);
            var cancel = new Button { Name = "Cancel", Text = "取消", Location = new Point(320, 365), Size = new Size(75, 32), DialogResult = DialogResult.Cancel };
            Controls.Add(cancel); AcceptButton = save; CancelButton = cancel;
        }

        private void SetMask(int mask)
        {
            // Changes only the checkboxes; SelectedMask stays as it was until the dialog is
            // confirmed.
            for (int i = 0; i < 8; i++) choices[i].Checked = (mask & (1 << i)) != 0;
        }
    }
}
