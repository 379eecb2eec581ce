/*
 * Runs a launcher window that gathers a connection node, account, password, resolution and a
 * remember choice, then drives client update, route selection, login and game start through Api. A
 * shared loading flag mutes the change handlers while the code fills controls itself, so those
 * updates never save a node preference, reload saved credentials or forget a login. Every long
 * operation goes through Busy, which disables input and blocks re-entry, and all of them share one
 * cancellation source. When an update replaces the launcher, the form state is packed into a
 * LauncherResume, and RestoreAfterUpdate plus the Shown handler continue the login or update after
 * the restart.
 */
namespace FreeStyle.Launcher;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using FreeStyle.Update;

public sealed class LauncherForm : Form {
    readonly Api api;
    readonly Profile profile;
    readonly CredentialStore credentials;
    readonly ComboBox account;
    readonly TextBox password = new TextBox();
    readonly CheckBox remember;
    readonly Label status;
    readonly Button login = new Button(), register = new Button(), changePassword = new Button(), gameSettings = new Button();
    readonly UpdateProgressBar updateProgress;
    /// <summary>
    /// One token is shared by measuring, updating and logging in, and it is never reset. Once a
    /// close has cancelled it, each operation's finally block closes the form as it unwinds.
    /// </summary>
    readonly CancellationTokenSource cancelUpdate = new CancellationTokenSource();
    /// <summary>
    /// True while an async operation runs. Entry points return early on it, and FormClosing turns a
    /// close into a cancellation request instead.
    /// </summary>
    bool busy;
    readonly ComboBox resolution;
    DisplaySettings display;
    readonly ComboBox node;
    readonly Button measure = new Button();
    readonly RouteNode[] nodes;
    readonly string nodeSettings;
    readonly Image background;
    /// <summary>
    /// Starts true so that handlers attached during construction ignore the initial filling of
    /// controls. It is cleared once construction is done.
    /// </summary>
    bool loading = true;
    readonly string legacyAccount;
    /// <summary>
    /// A non-null web code, or resumeLogin, makes the Shown handler run Launch instead of the
    /// update-on-open check.
    /// </summary>
    string webCode;
    bool resumeLogin;

    /// <summary>
    /// The public entry reads the legacy account file and checks for updates as soon as the form is
    /// shown.
    /// </summary>
    public LauncherForm(Api client, string initialAccount, string initialClient) : this(client, initialAccount, initialClient, new CredentialStore(), true, true) { }
    /// <summary>
    /// The code is stored after the chained constructor returns, but before Shown fires, so the
    /// first Shown event launches with it.
    /// </summary>
    public LauncherForm(Api client, string initialAccount, string initialClient, string code)
        : this(client, initialAccount, initialClient) { webCode = code; }
    /// <summary>
    /// These internal variants read the legacy account from a file placed next to the credential
    /// store, not from the user's application data folder.
    /// </summary>
    internal LauncherForm(Api client, string initialAccount, string initialClient, CredentialStore store)
        : this(client, initialAccount, initialClient, store, false, false) { }
    internal LauncherForm(Api client, string initialAccount, string initialClient, CredentialStore store, bool updateOnOpen)
        : this(client, initialAccount, initialClient, store, false, updateOnOpen) { }
    LauncherForm(Api client, string initialAccount, string initialClient, CredentialStore store, bool importLegacy,
        bool updateOnOpen) {
        api = client; credentials = store; profile = SelectProfile(api.Config, initialClient);
        legacyAccount = importLegacy
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LandeNix", "account.txt")
            : Path.Combine(Path.GetDirectoryName(store.FilePath), "legacy-account-test.txt");
        nodes = NodeRouting.Nodes(api.Config);
        // The node preference lives beside the credentials file, with a ".node" suffix added to
        // its path.
        nodeSettings = credentials.FilePath + ".node";
        Text = "LorroMex"; ClientSize = new Size(660, 528);
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Microsoft YaHei UI", 10F); BackColor = Color.FromArgb(23, 29, 34);
        DoubleBuffered = true;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        // The resource image is copied into a new Bitmap because GDI+ needs the source stream open
        // for as long as an image loaded from it is used. The copy lets the stream be disposed
        // here. A missing resource leaves background null, and painting then skips it.
        Stream picture = Assembly.GetExecutingAssembly().GetManifestResourceStream("LorroMex.Background.png");
        try {
            if (picture != null) using (Image source = Image.FromStream(picture)) {
                background = new Bitmap(source);
            }
        } finally { picture?.Dispose(); }
        Controls.Add(new Label { Text = "LorroMex", Font = new Font("Segoe UI", 27F, FontStyle.Bold),
            AutoSize = true, Location = new Point(28, 34), ForeColor = Color.White, BackColor = Color.Transparent });
        Controls.Add(new Label { Name = "Attribution", Text = "老周 优化制作  |  免费游玩", Font = new Font("Microsoft YaHei UI", 9F),
            Location = new Point(32, 111), Size = new Size(596, 20), ForeColor = Color.FromArgb(217, 222, 226), BackColor = Color.Transparent });

        AddLabel("节点", 32, 146);
        node = new ComboBox { Name = "Node", AccessibleName = "连接节点",
            DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(132, 138, 192, 36),
            Font = new Font("Microsoft YaHei UI", 11F), TabIndex = 0 };
        foreach (RouteNode route in nodes) node.Items.Add(route);
        var savedNode = NodeRouting.Load(nodeSettings, nodes);
        // Array.Find returns null when the saved id matches no current node, which leaves the list
        // with no selection.
        node.SelectedItem = Array.Find(nodes, n => n.Id == savedNode);
        Controls.Add(node);
        node.SelectedIndexChanged += (s, e) => {
            // Only user changes are saved. A failed write changes the status text only, and the
            // selection still applies for this session.
            if (!loading) { try { NodeRouting.Save(nodeSettings, ((RouteNode)node.SelectedItem).Id); }
                catch (IOException) { status.Text = "本次节点已选择，未能保存偏好。"; }
                catch (UnauthorizedAccessException) { status.Text = "本次节点已选择，未能保存偏好。"; } }
        };
        StyleButton(measure, "MeasureNodes", "测速", 330, false);
        measure.Bounds = new Rectangle(330, 138, 64, 30);
        measure.TabIndex = 9;
        measure.Click += async (s, e) => await MeasureNodes();
        Controls.Add(new Label { Name = "NodeGuidance", Text = "*尽量选用近的节点，延迟仅供参考", Font = new Font("Microsoft YaHei UI", 8.5F),
            Location = new Point(402, 145), Size = new Size(226, 22), ForeColor = Color.FromArgb(217, 222, 226), BackColor = Color.Transparent });

        AddLabel("QQ号", 32, 200);
        account = new ComboBox {
            Name = "Account", AccessibleName = "QQ号，可选择已记住的账号",
            Bounds = new Rectangle(132, 192, 496, 36), Font = new Font("Microsoft YaHei UI", 12F),
            DropDownStyle = ComboBoxStyle.DropDown, AutoCompleteMode = AutoCompleteMode.Suggest,
            AutoCompleteSource = AutoCompleteSource.ListItems, TabIndex = 1 };
        Controls.Add(account);
        RefreshSavedAccounts();
        // Typing or picking an account reloads that account's saved password and remember state.
        // This is suppressed while loading.
        account.TextChanged += (s, e) => { if (!loading) LoadSavedAccount(); };

        AddLabel("密码", 32, 260);
        Field(password, "Password", 132, 252, true);
        account.MaxLength = 12;
        password.MaxLength = 72;

        AddLabel("分辨率", 32, 312);
        resolution = new ComboBox { Name = "Resolution", AccessibleName = "分辨率", DropDownStyle = ComboBoxStyle.DropDownList,
            Bounds = new Rectangle(132, 304, 496, 36), Font = new Font("Microsoft YaHei UI", 11F), TabIndex = 3 };
        foreach (DisplayMode display in DisplaySettings.Modes) resolution.Items.Add(display);
        if (profile != null) {
            // Game files are resolved relative to the launcher's base directory using the
            // profile's directory.
            display = new DisplaySettings(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, profile.Directory)), profile.Executable);
            resolution.SelectedItem = display.Load();
        } else resolution.SelectedIndex = 0;
        // With no profile, display stays null and the null-conditional yields false, so the
        // resolution list stays disabled.
        resolution.Enabled = display?.SupportsHD == true;
        Controls.Add(resolution);
        // A resolution change is written at once. Any exception shows as status text and does not
        // revert the selection.
        resolution.SelectedIndexChanged += (s, e) => { if (!loading && display?.SupportsHD == true) {
            try { display.Apply((DisplayMode)resolution.SelectedItem); status.Text = "分辨率已保存，下次启动游戏生效。"; }
            catch (Exception ex) { status.Text = ex.Message; } } };

        remember = new CheckBox { Name = "RememberCredentials", Text = "记住账号密码", AutoSize = true,
            Location = new Point(132, 352), ForeColor = Color.FromArgb(235, 238, 240), BackColor = Color.Transparent, TabIndex = 4 };
        Controls.Add(remember);
        // Unchecking forgets the stored login at once. Checking saves nothing until the next
        // successful login calls SaveLogin.
        remember.CheckedChanged += (s, e) => { if (!loading && !remember.Checked) ForgetSavedLogin(); };

        StyleButton(login, "Login", "登录并启动", 32, true);
        login.TabIndex = 5;
        login.Click += async (s, e) => await Launch();
        AcceptButton = login;
        StyleButton(register, "Register", "注册账号", 236, false);
        register.TabIndex = 6;
        register.Click += async (s, e) => await Register();
        StyleButton(changePassword, "ChangePassword", "修改密码", 440, false);
        changePassword.TabIndex = 7;
        changePassword.Click += async (s, e) => await ChangePassword();
        StyleButton(gameSettings, "GameSettings", "设置", 540, false);
        gameSettings.Bounds = new Rectangle(540, 44, 88, 32);
        gameSettings.TabIndex = 8;
        gameSettings.Enabled = display?.SupportsHD == true;
        gameSettings.Click += (s, e) => {
            if (profile == null) return;
            using (GameSettingsDialog dialog = new GameSettingsDialog(new GameSettings(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, profile.Directory)))))
                if (dialog.ShowDialog(this) == DialogResult.OK) status.Text = "游戏设置已保存，下次启动游戏生效。";
        };

        status = new Label { Name = "Status", Text = "请选择节点，再输入 QQ 号和密码。", Bounds = new Rectangle(32, 474, 596, 28),
            ForeColor = Color.FromArgb(217, 222, 226), BackColor = Color.Transparent }; Controls.Add(status);
        updateProgress = new UpdateProgressBar { Name = "UpdateProgress", AccessibleName = "客户端更新进度",
            Bounds = new Rectangle(32, 505, 596, 12) };
        Controls.Add(updateProgress);

        // Precedence: a stored login supplies both account and password, otherwise the legacy file
        // supplies only the account. A differing initialAccount then wins and clears the password.
        // For example, if the stored account is 123 and initialAccount is 456, the result is 456,
        // an empty password and remember unchecked.
        if (credentials.TryLoad(out SavedLogin saved)) {
            account.Text = saved.Account; password.Text = saved.Password; remember.Checked = true;
        } else {
            if (File.Exists(legacyAccount)) try { account.Text = File.ReadAllText(legacyAccount).Trim(); } catch (IOException) { }
        }
        if (!string.IsNullOrEmpty(initialAccount) &&
            !string.Equals(initialAccount, account.Text, StringComparison.OrdinalIgnoreCase)) {
            account.Text = initialAccount; password.Clear(); remember.Checked = false;
        }
        // From here on, control changes are treated as user actions.
        loading = false;

        // RestoreAfterUpdate must run before the form is shown for its web code or resume flag to
        // be seen here.
        Shown += async (s, e) => {
            if (webCode != null || resumeLogin) await Launch();
            else if (updateOnOpen) await UpdateOnOpen();
        };
        FormClosing += (s, e) => {
            // Closing mid-operation is refused and turned into a cancel request. The running
            // operation closes the form from its finally block.
            if (busy) { e.Cancel = true; cancelUpdate.Cancel(); status.Text = "正在安全停止更新，请稍候……"; }
        };
    }

    /// <summary>
    /// Returns null when there are no clients. "original" picks the first profile without Handoff,
    /// and any other request picks the first with Handoff. For example, with clients [A (no
    /// handoff), B (handoff)], "original" gives A and "tw" gives B. With only A, "tw" falls through
    /// to Clients[0] and gives A.
    /// </summary>
    public static Profile SelectProfile(Configuration config, string requested) {
        if (config.Clients == null || config.Clients.Length == 0) return null;
        if (requested == "original") foreach (Profile client in config.Clients) if (!client.Handoff) return client;
        foreach (Profile client in config.Clients) if (client.Handoff) return client;
        return config.Clients[0];
    }

    internal void RestoreAfterUpdate(LauncherResume state) {
        // Loading is held so that restoring the account does not reload a saved password over the
        // restored one, and restoring remember does not forget the login.
        loading = true;
        account.Text = state.Account ?? "";
        password.Text = state.Password ?? "";
        remember.Checked = state.Remember;
        if (state.Resolution >= 0 && state.Resolution < resolution.Items.Count) resolution.SelectedIndex = state.Resolution;
        // An unknown saved node falls back to "direct". If that id is also absent, the selection
        // becomes null.
        if (state.Node != null) node.SelectedItem = Array.Find(nodes, n => n.Id == state.Node) ?? Array.Find(nodes, n => n.Id == "direct");
        loading = false;
        webCode = state.WebCode; resumeLogin = !state.UpdateOnly;
        status.Text = state.UpdateOnly ? "登录器已更新，正在继续更新资源……" : "登录器已更新，正在继续登录……";
    }

    /// <summary>
    /// The background is stretched to the client area and covered by a dark horizontal wash, with
    /// alpha rising from 190 to 235. A small accent bar is drawn over both.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) {
        base.OnPaintBackground(e);
        if (background != null) {
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(background, ClientRectangle);
        }
        using (LinearGradientBrush wash = new LinearGradientBrush(ClientRectangle,
            Color.FromArgb(190, 15, 20, 25), Color.FromArgb(235, 15, 20, 25), LinearGradientMode.Horizontal))
            e.Graphics.FillRectangle(wash, ClientRectangle);
        using (SolidBrush accent = new SolidBrush(Color.FromArgb(246, 183, 45)))
            e.Graphics.FillRectangle(accent, 32, 96, 48, 4);
    }

    protected override void Dispose(bool disposing) {
        if (disposing && background != null) background.Dispose();
        base.Dispose(disposing);
    }

    void AddLabel(string text, int x, int y) {
        Controls.Add(new Label { Text = text, Location = new Point(x, y), AutoSize = true, ForeColor = Color.White, BackColor = Color.Transparent });
    }
    void Field(TextBox field, string name, int x, int y, bool secret) {
        field.Name = name; field.Bounds = new Rectangle(x, y, 496, 36);
        field.Font = new Font("Microsoft YaHei UI", 12F); field.BorderStyle = BorderStyle.FixedSingle;
        field.BackColor = Color.FromArgb(247, 248, 249); field.UseSystemPasswordChar = secret;
        field.TabIndex = secret ? 2 : 1;
        Controls.Add(field);
    }
    void StyleButton(Button button, string name, string text, int x, bool primary) {
        button.Name = name; button.Text = text; button.Bounds = new Rectangle(x, 406, 188, 44);
        button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 1;
        button.BackColor = primary ? Color.FromArgb(246, 183, 45) : Color.FromArgb(45, 53, 61);
        button.ForeColor = primary ? Color.FromArgb(22, 26, 29) : Color.White;
        button.FlatAppearance.BorderColor = primary ? button.BackColor : Color.FromArgb(100, 110, 120);
        button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(255, 199, 73) : Color.FromArgb(60, 70, 80);
        button.Cursor = Cursors.Hand; Controls.Add(button);
    }
    string LegacyAccount() => legacyAccount;
    /// <summary>
    /// Clearing Items can alter the combo text, so the typed text is captured and put back. The
    /// previous loading value is restored rather than reset to false, because callers may already
    /// hold loading.
    /// </summary>
    void RefreshSavedAccounts() {
        bool previous = loading;
        loading = true;
        string typed = account.Text;
        try {
            account.Items.Clear();
            foreach (SavedLogin login in credentials.LoadAll()) account.Items.Add(login.Account);
            account.Text = typed;
        } finally { loading = previous; }
    }
    /// <summary>
    /// An account with no stored login gets an empty password and remember unchecked. Loading stops
    /// that uncheck from triggering ForgetSavedLogin.
    /// </summary>
    void LoadSavedAccount() {
        loading = true;
        try {
            if (credentials.TryLoad(account.Text.Trim(), out SavedLogin login)) {
                password.Text = login.Password; remember.Checked = true;
            } else { password.Clear(); remember.Checked = false; }
        } finally { loading = false; }
    }
    /// <summary>
    /// Forgetting also deletes the legacy account file, so the account is not refilled from it on
    /// the next start.
    /// </summary>
    void ForgetSavedLogin() {
        try { credentials.Forget(account.Text.Trim()); RefreshSavedAccounts(); string legacy = LegacyAccount();
            if (File.Exists(legacy)) File.Delete(legacy); }
        catch (IOException) { status.Text = "未能清除记住的信息，请退出后重试。"; }
        catch (UnauthorizedAccessException) { status.Text = "未能清除记住的信息，请检查文件权限。"; }
    }
    /// <summary>
    /// Storage failures are reported only as status text, so a successful login still goes on to
    /// start the game.
    /// </summary>
    void SaveLogin(string user, string secret) {
        try {
            if (remember.Checked) { credentials.Save(user, secret); RefreshSavedAccounts(); }
            else ForgetSavedLogin();
        } catch (IOException) { status.Text = "登录成功，但未能记住账号密码。"; }
        catch (UnauthorizedAccessException) { status.Text = "登录成功，但未能记住账号密码。"; }
        catch (CryptographicException) { status.Text = "登录成功，但未能记住账号密码。"; }
    }
    /// <summary>
    /// Resolution and settings stay disabled after Busy(false) unless the current display supports
    /// HD.
    /// </summary>
    void Busy(bool value, string message) {
        busy = value; node.Enabled = measure.Enabled = login.Enabled = register.Enabled = changePassword.Enabled = account.Enabled = password.Enabled = remember.Enabled = !value; resolution.Enabled = gameSettings.Enabled = !value && display?.SupportsHD == true; status.Text = message; UseWaitCursor = value;
    }
    /// <summary>
    /// Writing each item back makes the combo box redraw entries after their state changed in
    /// Measure or Choose. This relies on Items matching nodes index for index, as filled in the
    /// constructor.
    /// </summary>
    void RefreshNodes() {
        int selected = node.SelectedIndex;
        bool previous = loading;
        loading = true;
        try { for (int i = 0; i < nodes.Length; i++) node.Items[i] = nodes[i]; node.SelectedIndex = selected; }
        finally { loading = previous; }
    }
    async Task MeasureNodes() {
        if (busy) return;
        Busy(true, "正在测量各节点往返延迟……");
        // A failure is reported but not fatal, because the user can still pick a node by hand.
        try { await NodeRouting.Measure(api.Config, nodes, cancelUpdate.Token); RefreshNodes(); status.Text = "测速完成。数值为连接服务器的往返延迟。"; }
        catch (OperationCanceledException) { status.Text = "测速已停止。"; }
        catch (Exception ex) { Failure(ex); status.Text = "测速未完成，可选择广州直连。"; }
        finally { Busy(false, status.Text); if (cancelUpdate.IsCancellationRequested) Close(); }
    }
    /// <summary>
    /// The chosen node is applied to api before any login call, so login traffic uses that route.
    /// </summary>
    async Task SelectRoute() {
        status.Text = "正在确认连接节点……";
        RouteChoice choice = await NodeRouting.Choose(api.Config, nodes,
            ((RouteNode)node.SelectedItem).Id, cancelUpdate.Token);
        api.UseRoute(choice.Node);
        RefreshNodes();
        // If the chosen node was unavailable, the list follows the fallback to "direct", with
        // loading held so the saved node preference stays the user's choice.
        if (choice.FellBack) {
            bool previous = loading;
            loading = true;
            try { node.SelectedItem = Array.Find(nodes, n => n.Id == "direct"); }
            finally { loading = previous; }
            status.Text = "加速节点不可用，已切换广州直连。";
        } else status.Text = "当前连接：" + choice.Node.Name;
    }
    /// <summary>
    /// A wrapped invocation error shows its inner message. Any other error shows its own message.
    /// </summary>
    void Failure(Exception e) {
        Exception error = e as TargetInvocationException;
        MessageBox.Show(this, error?.InnerException == null ? e.Message : error.InnerException.Message, "操作未完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
    /// <summary>
    /// The Client value mirrors SelectProfile: "original" selects a non-handoff profile and any
    /// other value selects a handoff one, so "tw" restores the same kind of profile. This assumes a
    /// profile exists, which both callers check.
    /// </summary>
    async Task RestartAfterUpdate(bool updateOnly) {
        status.Text = "登录器已更新，正在自动重启……";
        try {
            LauncherResume state = new LauncherResume { Account = account.Text.Trim(),
                Password = password.Text, Remember = remember.Checked, WebCode = webCode,
                Client = profile.Handoff ? "tw" : "original",
                Resolution = resolution.SelectedIndex, Node = ((RouteNode)node.SelectedItem).Id,
                UpdateOnly = updateOnly };
            await LauncherRestart.Restart(state);
            // Busy is cleared first so that FormClosing lets this Close through instead of
            // cancelling it.
            busy = false;
            Close();
        } catch (Exception ex) { Failure(ex); status.Text = "登录器已更新，请关闭后重新打开。"; }
        finally {
            Busy(false, status.Text);
            if (cancelUpdate.IsCancellationRequested) Close();
        }
    }

    /// <summary>
    /// Display settings are rebuilt after preparation so that the resolution list and the settings
    /// button reflect the client files as they now stand.
    /// </summary>
    void RefreshDisplayControls() {
        if (profile == null) return;
        bool previous = loading;
        loading = true;
        try {
            display = new DisplaySettings(
                Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, profile.Directory)),
                profile.Executable);
            resolution.SelectedItem = display.Load();
            resolution.Enabled = !busy && display.SupportsHD;
            gameSettings.Enabled = !busy && display.SupportsHD;
        } finally { loading = previous; }
    }

    internal async Task UpdateOnOpen() {
        if (busy || profile == null) return;
        Busy(true, "正在自动检查更新……");
        updateProgress.Value = 0;
        bool restartAfter = false;
        bool progressVisible = true;
        // Progress<T> posts reports to the UI thread. Once progressVisible is false, late reports
        // cannot overwrite the final status, and the IsDisposed check skips reports after the form
        // is gone.
        Progress<UpdateProgress> progress = new Progress<UpdateProgress>(p => {
            if (progressVisible && !IsDisposed) {
                status.Text = p.Message;
                updateProgress.Value = p.Percent;
            }
        });
        try {
            await api.Prepare(profile, progress, cancelUpdate.Token);
            progressVisible = false;
            // A required restart, whether reported by Required() or thrown as
            // LauncherUpdatedException, leads to the same restart path.
            if (LauncherRestart.Required()) restartAfter = true;
            else {
                updateProgress.Value = 100;
                RefreshDisplayControls();
                status.Text = "更新已完成，请登录并启动。";
            }
        } catch (LauncherUpdatedException) { restartAfter = true; }
        catch (OperationCanceledException) { status.Text = "更新已停止，客户端未启动。"; }
        catch (Exception) {
            status.Text = "更新未完成，请检查网络后重新打开或点击登录重试。";
        }
        finally {
            progressVisible = false;
            // On restart, Busy stays set so the controls remain locked until the new launcher
            // takes over.
            if (!restartAfter) {
                Busy(false, status.Text);
                if (cancelUpdate.IsCancellationRequested) Close();
            }
        }
        if (restartAfter) await RestartAfterUpdate(true);
    }

    async Task Launch() {
        if (profile == null) { MessageBox.Show(this, "没有可用的客户端配置。"); return; }
        if (busy) return;
        // An already prepared profile starts the progress bar at 100 and shows the version-check
        // message instead.
        bool alreadyPrepared = api.PreparedFor(profile);
        Busy(true, alreadyPrepared ? "正在检查版本号……" : "正在检查客户端更新……");
        updateProgress.Value = alreadyPrepared ? 100 : 0;
        bool restartAfter = false;
        bool progressVisible = true;
        Progress<UpdateProgress> progress = new Progress<UpdateProgress>(p => {
            if (progressVisible && !IsDisposed) {
                status.Text = p.Message;
                updateProgress.Value = p.Percent;
            }
        });
        try {
            // The callback stops progress reports, selects a route, then either redeems the web
            // code and registers its ticket with the profile endpoint, or logs in with the typed
            // account and password.
            Login login = await api.PrepareAndLogin(profile, progress, cancelUpdate.Token, async () => {
                progressVisible = false;
                updateProgress.Value = 100;
                await SelectRoute();
                // The text is appended to the route message that SelectRoute just set.
                status.Text += "，正在校验账号授权……";
                Login result = webCode != null
                    ? await WebProtocol.Redeem(webCode)
                    : await api.Call("/v1/login", new { Account = account.Text.Trim(), Password = password.Text, Transport = "original" });
                if (webCode != null) await api.Call("/v1/profile", new { Account = result.Account, Ticket = result.Ticket });
                return result;
            });
            // Web-code logins are never stored, because no password was typed.
            if (webCode == null) SaveLogin(login.Account, password.Text);
            await api.Start(profile, login, (DisplayMode)resolution.SelectedItem);
            // The password field is kept only when remembering is on.
            if (!remember.Checked) password.Clear();
            updateProgress.Value = 100;
            status.Text = "游戏已启动。";
        } catch (LauncherUpdatedException) {
            restartAfter = true;
        } catch (OperationCanceledException) {
            status.Text = "更新已停止，客户端未启动。";
        }
        catch (Exception ex) { if (!cancelUpdate.IsCancellationRequested) Failure(ex); status.Text = "更新或登录未完成，客户端未启动。"; }
        finally {
            progressVisible = false;
            if (!restartAfter) {
                Busy(false, status.Text);
                if (cancelUpdate.IsCancellationRequested) Close();
            }
        }
        if (restartAfter) await RestartAfterUpdate(false);
    }
    /// <summary>
    /// A cancelled dialog returns before Busy, so no state changes.
    /// </summary>
    async Task Register() {
        using (AccountDialog dialog = new AccountDialog(false)) {
            dialog.Account = account.Text.Trim();
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            Busy(true, "正在注册……");
            try {
                Login result = await api.Call("/v1/register", new {
                    Account = dialog.Account, Password = dialog.Password, QQ = dialog.QQ,
                    RegistrationCode = dialog.RegistrationCode });
                // Setting the account first fires LoadSavedAccount, which may clear the password.
                // Setting the password afterwards keeps the new one.
                account.Text = dialog.Account;
                password.Text = dialog.Password;
                MessageBox.Show(this, result.Message, "注册成功");
                status.Text = "注册成功，点击登录并启动。";
            } catch (Exception ex) { Failure(ex); status.Text = "注册未完成。"; }
            finally { Busy(false, status.Text); if (cancelUpdate.IsCancellationRequested) Close(); }
        }
    }

    async Task ChangePassword() {
        using (AccountDialog dialog = new AccountDialog(true)) {
            dialog.Account = account.Text.Trim();
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            Busy(true, "正在保存……");
            try {
                Login result = await api.Call("/v1/password", new {
                    Account = dialog.Account, Password = dialog.Password, NewPassword = dialog.NewPassword });
                // Local fields and stored credentials change only when the edited account is the
                // one currently entered, compared case-insensitively.
                if (string.Equals(account.Text.Trim(), dialog.Account, StringComparison.OrdinalIgnoreCase)) {
                    // The password box keeps the new password only when remembering is on.
                    // SaveLogin then stores it or forgets the login.
                    password.Text = remember.Checked ? dialog.NewPassword : "";
                    SaveLogin(dialog.Account, dialog.NewPassword);
                }
                MessageBox.Show(this, result.Message, "修改成功");
                status.Text = "密码已更新。";
            } catch (Exception ex) { Failure(ex); status.Text = "修改未完成。"; }
            finally { Busy(false, status.Text); if (cancelUpdate.IsCancellationRequested) Close(); }
        }
    }

}
