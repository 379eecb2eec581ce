/*
 * Builds a modal dialog that either registers a new account (edit false) or changes an existing
 * account's password (edit true). It exposes the entered values through read-only properties. In
 * registration mode, the submit button stays disabled until a registration code has been fetched
 * for the current QQ number through the applyCode delegate, and any edit of the QQ field clears
 * that code and disables submit again. The submit handler re-checks every field and sets
 * DialogResult to OK only when all checks pass.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FreeStyle.Launcher
{
    public sealed class AccountDialog : Form
    {
        /// <summary>
        /// In registration mode next holds the password confirmation and repeat is never added to
        /// the form; in edit mode next is the new password and repeat confirms it.
        /// </summary>
        readonly TextBox user = new TextBox(), current = new TextBox(), next = new TextBox(), repeat = new TextBox();
        /// <summary>
        /// Filled only by a successful apply; it is read-only in registration mode and not placed
        /// on the form in edit mode.
        /// </summary>
        readonly TextBox registrationCode = new TextBox();
        /// <summary>The QQ number is also its game account.</summary>
        public string QQ { get { return Account; } }
        public string RegistrationCode { get { return registrationCode.Text.Trim(); } }
        public string Account { get { return user.Text.Trim(); } set { user.Text = value; } }
        /// <summary>
        /// Not trimmed, unlike Account, so leading or trailing spaces count toward the 8 to 72
        /// length check.
        /// </summary>
        public string Password { get { return current.Text; } }
        public string NewPassword { get { return next.Text; } }
        /// <summary>
        /// Uses RegistrationCodeClient.Apply for code requests; the internal overload accepts any
        /// delegate with the same signature.
        /// </summary>
        public AccountDialog(bool edit)
            : this(edit, RegistrationCodeClient.Apply)
        {
        }

        internal AccountDialog(bool edit, Func<string, Task<RegistrationCodeReply>> applyCode)
        {
            Text = edit ? "账号设置" : "注册账号"; ClientSize = new Size(460, edit ? 300 : 340); Font = new Font("Microsoft YaHei UI", 10F);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
            // MaxLength 12 matches the longest QQ the pattern accepts: one nonzero digit plus up
            // to 11 more.
            Field("QQ号（账号）", user, 22, 14); user.Name = "RegistrationQQ"; user.MaxLength = 12;
            Field(edit ? "当前密码" : "密码", current, 22, 58); current.UseSystemPasswordChar = true; current.MaxLength = 72;
            Field(edit ? "新密码" : "再次输入密码", next, 22, 102); next.UseSystemPasswordChar = true; next.MaxLength = 72;
            if (edit) { Field("再次输入新密码", repeat, 22, 146); repeat.UseSystemPasswordChar = true; repeat.MaxLength = 72; }
            else
            {
                Field("注册码", registrationCode, 22, 146);
                registrationCode.Name = "RegistrationCode";
                registrationCode.MaxLength = 32;
                registrationCode.ReadOnly = true;
                registrationCode.BackColor = SystemColors.Control;
                registrationCode.Width = 170;
            }
            var tip = new Label { Name = "RegistrationStatus", Text = edit ? "账号直接使用 QQ 号码。密码：8 至 72 位。" : "账号直接使用 QQ 号码。密码：8 至 72 位。\n填写 QQ 号后，点击“自动申请”获取注册码。", Location = new Point(23, 195), Size = new Size(420, 70) }; Controls.Add(tip);
            // Enabled from the start only in edit mode; in registration mode a successful apply is
            // what enables it.
            var submit = new Button { Name = "SubmitAccount", Text = edit ? "保存" : "注册", Enabled = edit, Location = new Point(280, edit ? 255 : 285), Size = new Size(145, 31) };
            submit.Click += delegate
            {
                // Accepts 5 to 12 digits with no leading zero, e.g. 10001 passes while 01234 and
                // 1234 fail.
                if (!Regex.IsMatch(Account, @"\A[1-9][0-9]{4,11}\z")) { MessageBox.Show(this, "账号直接使用 5 至 12 位 QQ 号码。"); return; }
                if (Password.Length < 8 || Password.Length > 72) { MessageBox.Show(this, "密码长度为 8 至 72 位。"); return; }
                if (!edit && Password != NewPassword) { MessageBox.Show(this, "两次输入的密码不一致。"); return; }
                // QQ returns the same trimmed text as Account, so this adds the requirement that
                // the code field holds exactly 32 hex characters.
                if (!edit && (!Regex.IsMatch(QQ, @"\A[1-9][0-9]{4,11}\z") || !Regex.IsMatch(RegistrationCode, @"\A[0-9a-fA-F]{32}\z"))) { MessageBox.Show(this, "请填写正确的 QQ 号及 32 位注册码。"); return; }
                if (edit && (NewPassword.Length < 8 || NewPassword.Length > 72 || NewPassword != repeat.Text)) { MessageBox.Show(this, "请填写一致的新密码，长度 8 至 72 位。"); return; }
                // Every failed check above returns first and leaves the dialog open; only this
                // line ends it with OK.
                DialogResult = DialogResult.OK;
            };
            Controls.Add(submit); AcceptButton = submit;

            if (!edit)
            {
                // Captured by both handlers below, so there is one flag per dialog; it blocks a
                // second request while one is pending.
                bool applying = false;
                var apply = new Button
                {
                    Name = "ApplyRegistrationCode",
                    Text = "自动申请",
                    Enabled = false,
                    Location = new Point(322, 146),
                    Size = new Size(103, 29)
                };
                Controls.Add(apply);
                // A fetched code belongs to the QQ it was requested for, so any QQ edit
                // invalidates it and resets the status text.
                user.TextChanged += delegate
                {
                    registrationCode.Clear();
                    submit.Enabled = false;
                    tip.Text = "账号直接使用 QQ 号码。密码：8 至 72 位。\n填写 QQ 号后，点击“自动申请”获取注册码。";
                    apply.Enabled = !applying && Regex.IsMatch(QQ, @"\A[1-9][0-9]{4,11}\z");
                };
                apply.Click += async delegate
                {
                    if (applying) return;
                    // Captured before the await so the reply can be matched against both the
                    // field's later value and the QQ the server echoes.
                    string applied = QQ;
                    if (!Regex.IsMatch(applied, @"\A[1-9][0-9]{4,11}\z")) return;
                    applying = true;
                    apply.Enabled = submit.Enabled = false;
                    tip.Text = "正在申请注册码……";
                    try
                    {
                        RegistrationCodeReply reply = await applyCode(applied);
                        // The await can resume after the dialog has closed, and touching disposed
                        // controls would throw.
                        if (IsDisposed || Disposing) return;
                        // The TextChanged handler has already cleared the code and disabled
                        // submit, so only the status needs updating.
                        if (QQ != applied) { tip.Text = "QQ 号已变更，请为当前 QQ 号重新申请。"; return; }
                        // Re-checks the reply here because applyCode can be any delegate, not only
                        // the validating default client.
                        if (reply == null || !reply.Ok || reply.QQ != applied || !Regex.IsMatch(reply.Code ?? "", @"\A[0-9a-fA-F]{32}\z"))
                            throw new IOException("注册码服务回复不匹配，请重新申请。");
                        registrationCode.Text = reply.Code;
                        submit.Enabled = true;
                        tip.Text = "注册码已自动填入，确认密码后点击注册。";
                    }
                    catch (Exception error)
                    {
                        // The exception message becomes the status text, so errors thrown by the
                        // client, including timeouts and rejections, reach the user as written.
                        if (!IsDisposed && !Disposing)
                        {
                            registrationCode.Clear();
                            submit.Enabled = false;
                            tip.Text = error.Message;
                        }
                    }
                    finally
                    {
                        // Reset in finally so early returns for disposal or a changed QQ still
                        // allow a new request.
                        applying = false;
                        if (!IsDisposed && !Disposing)
                        {
                            // Checked against the current QQ, which may differ from the one just
                            // applied.
                            apply.Enabled = Regex.IsMatch(QQ, @"\A[1-9][0-9]{4,11}\z");
                        }
                    }
                };
            }
        }
        /// <summary>
        /// Places the label 5 pixels lower than the box for alignment; x moves only the label, and
        /// every box starts at x 145 with width 280 until a caller overrides it, as the code box
        /// does.
        /// </summary>
        void Field(string label, TextBox field, int x, int y)
        {
            Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(x, y + 5) });
            field.SetBounds(145, y, 280, 29);
            Controls.Add(field);
        }
    }
}
