/*
 * Shows a modal editor for launcher options: display toggles, two parallel key-binding columns, a
 * skill preview mask, fullscreen, vsync and crash-report choices, all seeded from a GameSettings
 * instance. Edits stay in the local keys, secondaryKeys and previewMask copies and the checkbox
 * states until Save is clicked. Each key change, whether typed, assigned through a field callback,
 * cleared or reset by a button, writes one array slot and then calls RefreshKeys. RefreshKeys
 * redraws both columns and marks duplicate bindings.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
namespace FreeStyle.Launcher {
public sealed class GameSettingsDialog : Form {
    readonly GameSettings settings;
    readonly CheckBox guides=new CheckBox(), fps=new CheckBox(), latency=new CheckBox();
    readonly CheckBox reports=new CheckBox(), fullscreen=new CheckBox(), vsync=new CheckBox();
    readonly TextBox[] fields=new TextBox[GameKeys.Names.Length];
    readonly TextBox[] secondaryFields=new TextBox[GameKeys.Names.Length];
    /// <summary>
    /// These are working copies of scan codes, where 0 in secondaryKeys means unbound. The
    /// constructor loops over keys.Length to index fields, and RefreshKeys loops over fields.Length
    /// to index both arrays, so the loaded arrays must be exactly as long as GameKeys.Names.
    /// </summary>
    readonly int[] keys, secondaryKeys;
    /// <summary>
    /// This is replaced only when the preview dialog returns OK, and it is written out only on
    /// Save.
    /// </summary>
    int previewMask=0;
    public GameSettingsDialog(GameSettings value){ settings=value; keys=settings.LoadKeys(); secondaryKeys=settings.LoadSecondaryKeys(); previewMask=settings.PreviewMask; Text="游戏设置"; ClientSize=new Size(610,705); Font=new Font("Microsoft YaHei UI",10); FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false; StartPosition=FormStartPosition.CenterParent;
        guides.Name="CourtGuides"; guides.Text="辅助线"; guides.AutoSize=true; guides.Location=new Point(24,18); guides.Checked=settings.CourtGuides; Controls.Add(guides);
        fps.Name="ShowFPS"; fps.Text="显示帧率"; fps.AutoSize=true; fps.Location=new Point(170,18); fps.Checked=settings.ShowFPS; Controls.Add(fps);
        latency.Name="ShowLatency"; latency.Text="显示延迟"; latency.AutoSize=true; latency.Location=new Point(330,18); latency.Checked=settings.ShowLatency; Controls.Add(latency);
        Controls.Add(new Label{Text="帧率和延迟显示在左上角；无对局应答时延迟为 --。",AutoSize=true,Location=new Point(24,50)});
        Controls.Add(new Label{Text="点击按键框按单键（支持 Ctrl/Shift/Alt/空格/Tab，不支持组合键）；设置 2 按退格清空。",AutoSize=true,Location=new Point(24,80)});
        Controls.Add(new Label{Text="动作",AutoSize=true,Location=new Point(35,112)});
        Controls.Add(new Label{Text="设置 1（主）",AutoSize=true,Location=new Point(182,112)});
        Controls.Add(new Label{Text="设置 2（副）",AutoSize=true,Location=new Point(304,112)});
        // index is a per-iteration copy of i. A for loop shares one variable across iterations, so
        // handlers that captured i would all see its final value and index past the arrays. Rows
        // sit 28 pixels apart.
        for(int i=0;i<keys.Length;i++){ int index=i; Controls.Add(new Label{Text=GameKeys.Labels[i],AutoSize=true,Location=new Point(35,140+i*28)});
            GameKeyField field=new GameKeyField{Name="Key"+GameKeys.Names[i],ReadOnly=true,ShortcutsEnabled=false,TextAlign=HorizontalAlignment.Center,Location=new Point(175,136+i*28),Size=new Size(112,26)}; field.Assigned=scan=>{ keys[index]=scan; RefreshKeys(); };
            // The key is swallowed so the read-only box never shows typed text. A key with
            // disallowed modifiers, or one that GameKeys.Scan maps to a negative value, leaves the
            // binding unchanged.
            field.KeyDown+=delegate(object sender,KeyEventArgs e){ e.SuppressKeyPress=true; e.Handled=true; if(!GameKeys.SingleKeyModifiersAllowed(e.KeyCode,e.Modifiers,false)) return; int scan=GameKeys.Scan(e.KeyCode); if(scan>=0){ keys[index]=scan; RefreshKeys(); } }; fields[i]=field; Controls.Add(field);
            GameKeyField field2=new GameKeyField{Name="Key2"+GameKeys.Names[i],AllowClear=true,ReadOnly=true,ShortcutsEnabled=false,TextAlign=HorizontalAlignment.Center,Location=new Point(297,136+i*28),Size=new Size(112,26)}; field2.Assigned=scan=>{ secondaryKeys[index]=scan; RefreshKeys(); }; field2.Cleared=delegate{ secondaryKeys[index]=0; RefreshKeys(); };
            // Unmodified Backspace or Escape clears the slot to 0 before any scan lookup, so
            // neither can be bound in the secondary column.
            field2.KeyDown+=delegate(object sender,KeyEventArgs e){ e.SuppressKeyPress=true; e.Handled=true; if(e.Modifiers==Keys.None && (e.KeyCode==Keys.Back || e.KeyCode==Keys.Escape)){ secondaryKeys[index]=0; RefreshKeys(); return; } if(!GameKeys.SingleKeyModifiersAllowed(e.KeyCode,e.Modifiers,false)) return; int scan=GameKeys.Scan(e.KeyCode); if(scan>=0){ secondaryKeys[index]=scan; RefreshKeys(); } };
            ContextMenuStrip menu=new ContextMenuStrip();
            menu.Items.Add("清空此设置 2",null,delegate{ secondaryKeys[index]=0; RefreshKeys(); });
            field2.ContextMenuStrip=menu;
            secondaryFields[i]=field2; Controls.Add(field2); }
        Button defaults=new Button{Name="DefaultKeys",Text="默认按键",Location=new Point(436,136),Size=new Size(140,32)}, wasd=new Button{Name="WasdKeys",Text="WASD 移动",Location=new Point(436,176),Size=new Size(140,32)}, clear2=new Button{Name="ClearSecondaryKeys",Text="清空设置 2",Location=new Point(436,216),Size=new Size(140,32)};
        // Both presets overwrite every primary slot and unbind every secondary one.
        // GameKeys.Defaults and GameKeys.Wasd need at least keys.Length entries, or Array.Copy
        // throws.
        defaults.Click+=delegate{ Array.Copy(GameKeys.Defaults,keys,keys.Length); Array.Clear(secondaryKeys,0,secondaryKeys.Length); RefreshKeys(); };
        wasd.Click+=delegate{ Array.Copy(GameKeys.Wasd,keys,keys.Length); Array.Clear(secondaryKeys,0,secondaryKeys.Length); RefreshKeys(); };
        clear2.Click+=delegate{ Array.Clear(secondaryKeys,0,secondaryKeys.Length); RefreshKeys(); };
        Controls.Add(defaults); Controls.Add(wasd); Controls.Add(clear2);
        Controls.Add(new Label{Text="双按键说明：\n设置 1 与设置 2\n按任一键均可触发。\n\nWASD 动作键：\nQ / I / E\nJ / K / L / F\n\nC、Z、回车、Esc、\n退格、~ 保留。",AutoSize=true,Location=new Point(436,258)});
        Button selectSkills=new Button { Name="SkillCycleSettings", Text="花式预览设置", Location=new Point(436,466), Size=new Size(140,32) };
        // If the preview dialog is cancelled, the previous mask is kept. The using block disposes
        // the dialog after it closes.
        selectSkills.Click+=delegate{ using(SkillCycleSettingsDialog dialog=new SkillCycleSettingsDialog(previewMask)) { if(dialog.ShowDialog(this)==DialogResult.OK) previewMask=dialog.SelectedMask; } };
        Controls.Add(selectSkills);
        fullscreen.Name="Fullscreen"; fullscreen.Text="全屏拉伸（Alt+Enter 可切换）"; fullscreen.AutoSize=true; fullscreen.Location=new Point(24,520); fullscreen.Checked=settings.Fullscreen; Controls.Add(fullscreen);
        vsync.Name="VSync"; vsync.Text="垂直同步（关闭可降低 8~16ms 画面延迟）"; vsync.AutoSize=true; vsync.Location=new Point(24,550); vsync.Checked=settings.VSync; Controls.Add(vsync);
        reports.Name="CrashReports"; reports.Text="自动提交技术错误信息（不含账号和聊天）"; reports.AutoSize=true; reports.Location=new Point(24,580);
        reports.Checked=settings.CrashReports; Controls.Add(reports);
        Controls.Add(new Label{Text="保存后下次启动游戏生效，仅影响本机。",AutoSize=true,Location=new Point(24,610)});
        Button save=new Button{Name="Save",Text="保存",Location=new Point(402,652),Size=new Size(84,32)};
        Button cancel=new Button{Name="Cancel",Text="取消",Location=new Point(496,652),Size=new Size(84,32),DialogResult=DialogResult.Cancel};
        // IOException and ArgumentException are shown in a message box and the form stays open for
        // another try. Any other exception is rethrown.
        save.Click+=delegate{
            // DialogResult is set only after both save calls succeed, which closes the modal form
            // with OK.
            try { settings.Save(guides.Checked,fps.Checked,latency.Checked,keys,secondaryKeys,reports.Checked,fullscreen.Checked,vsync.Checked);
                settings.SavePreviewMask(previewMask);
                DialogResult=DialogResult.OK;
            } catch(Exception error){ if(!(error is IOException || error is ArgumentException)) throw; MessageBox.Show(this,error.Message,"保存未完成",MessageBoxButtons.OK,MessageBoxIcon.Asterisk); }
        };
        // RefreshKeys runs last because it writes into every field. If it ran before the loop
        // filled the arrays, it would hit null entries.
        Controls.Add(save); Controls.Add(cancel); AcceptButton=save; CancelButton=cancel; RefreshKeys(); }
    /// <summary>
    /// This counts each scan code across all primary slots plus the bound secondary slots. For
    /// example, keys[0]=30 and secondaryKeys[3]=30 give counts[30]=2, which paints both boxes
    /// MistyRose. Unbound secondary slots are left out of the count and drawn light grey. Every
    /// lookup finds its key because each looked-up value was added to counts.
    /// </summary>
    void RefreshKeys(){ var counts=keys.Concat(secondaryKeys.Where(k=>k!=0)).GroupBy(k=>k).ToDictionary(g=>g.Key,g=>g.Count()); for(int i=0;i<fields.Length;i++){ fields[i].Text=GameKeys.Label(keys[i]); fields[i].BackColor=counts[keys[i]]>1 ? Color.MistyRose : SystemColors.Window; secondaryFields[i].Text=GameKeys.Label(secondaryKeys[i]); secondaryFields[i].BackColor=secondaryKeys[i]==0 ? Color.FromArgb(247,248,250) : counts[secondaryKeys[i]]>1 ? Color.MistyRose : SystemColors.Window; } }
}
}
