/*
 * Builds a fixed-width account window that either asks for email and password or, once a session
 * exists, shows the account identity with sync and sign-out buttons. The shared sync object drives
 * it: its Changed event queues RefreshStatus on the UI thread, RefreshStatus works out which
 * sections are visible and what the status line says, and then calls ArrangeContent, which places
 * every control by hand in DPI-scaled pixels and resizes the window to fit. Login posts the
 * credentials through the API client, builds a session from the reply and passes it to
 * sync.SignIn. The form disposes the API client it holds, its cancellation source, its three base
 * fonts and the DPI-specific font copies it creates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelleTix.utils;

namespace VelleTix.settings
{
    internal sealed class AccountForm : AppWindow
    {
        private static readonly Color TextColor = Color.FromArgb(43, 47, 54), MutedColor = Color.FromArgb(126, 136, 149), AccentColor = Color.FromArgb(74, 127, 193);
        private readonly CloudSync sync;
        internal const string RegisterUrl = "https://app.example/login/?mode=register";
        /// <summary>
        /// Its token is passed to the login request, and Dispose cancels it so a request still
        /// running when the window closes is abandoned.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly CloudApi api;
        private readonly Label account, description, emailLabel, passwordLabel, status, registerHint;
        private readonly AccountAvatar avatar;
        private readonly TextBox email, password;
        private readonly Button login, syncButton, logout;
        private readonly Panel chrome, body, loginPanel, actions, footer;
        private readonly AccountField emailField, passwordField;
        private readonly LinkLabel register;
        private readonly LinkLabel profileLink;
        /// <summary>
        /// These are logical fonts; controls never keep them for display, because ApplyFonts swaps
        /// each one for a DPI-scaled copy.
        /// </summary>
        private readonly Font ownedFont = new Font("Microsoft YaHei UI", 9f), titleFont = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold), smallFont = new Font("Microsoft YaHei UI", 8.5f);
        /// <summary>
        /// Maps every control in the tree to the font it had when RememberFonts ran, so rescaling
        /// always starts from the logical size and never compounds an earlier scale.
        /// </summary>
        private readonly Dictionary<Control, Font> logicalFonts = new Dictionary<Control, Font>();
        /// <summary>
        /// One scaled copy per distinct logical font, shared by every control that uses that
        /// logical font.
        /// </summary>
        private readonly Dictionary<Font, Font> deviceFonts = new Dictionary<Font, Font>();
        /// <summary>
        /// DPI the current deviceFonts were built for; it starts at zero, so the first ApplyFonts
        /// always builds them.
        /// </summary>
        private int fontDpi;
        /// <summary>
        /// working covers a sign-in or sign-out in progress; arranging and refreshing stop
        /// re-entry, because setting bounds or text raises layout events that call back in;
        /// cloudRefreshQueued merges bursts of Changed events into one refresh.
        /// </summary>
        private bool working, released, layoutReady, arranging, refreshing, cloudRefreshQueued;
        /// <summary>
        /// Both visibility flags are set by RefreshStatus and only read by ArrangeContent.
        /// </summary>
        private bool showLogin = true;
        private bool showActions;
        internal AccountForm(CloudSync sync, CloudApi api = null)
        {
            // layoutReady stays false until the tree is built, so the OnLayout calls raised while
            // controls are added return at once from ArrangeContent.
            SuspendLayout();
            this.sync = sync;
            this.api = api ?? new CloudApi(null);
            Text = "账号";
            Icon = FormChrome.AppIcon;
            Font = ownedFont;
            BackColor = Color.White;
            StartPosition = FormStartPosition.CenterScreen;
            // Automatic scaling is off because ArrangeContent scales every size through Dpi
            // itself; both together would scale twice.
            AutoScaleMode = AutoScaleMode.None;
            MaximizeBox = MinimizeBox = false;
            chrome = FormChrome.Apply(this, Text, false, null, Color.White, TextColor);
            // Undocked so ArrangeContent can set the title bar's bounds directly above the body.
            chrome.Dock = DockStyle.None;
            body = new Panel { BackColor = Color.White };
            account = Label("登录小羊账号", titleFont, TextColor);
            account.AutoEllipsis = true;
            avatar = new AccountAvatar { Name = "account-avatar" };
            description = Label("便签和图片，换台电脑也在。", smallFont, MutedColor);
            profileLink = new LinkLabel { Name = "account-profile", Text = "编辑资料", AutoSize = true, Font = smallFont, LinkColor = AccentColor, ActiveLinkColor = AccentColor, VisitedLinkColor = AccentColor, LinkBehavior = LinkBehavior.HoverUnderline, Visible = false };
            profileLink.LinkClicked += (s, e) => OpenProfile();
            // The avatar links to the profile only while the login section is hidden, that is,
            // when signed in.
            avatar.Click += (s, e) => { if (!showLogin) OpenProfile(); };
            loginPanel = new Panel { TabIndex = 0 };
            emailLabel = Label("邮箱", smallFont, TextColor);
            passwordLabel = Label("密码", smallFont, TextColor);
            emailField = new AccountField(false) { TabIndex = 0 };
            passwordField = new AccountField(true) { TabIndex = 1 };
            email = emailField.Input;
            email.Name = "account-email"; email.MaxLength = 254;
            password = passwordField.Input;
            password.Name = "account-password"; password.MaxLength = 128;
            email.AccessibleName = "邮箱";
            password.AccessibleName = "密码";
            login = new AccountButton(true) { Text = "登录并同步", TabIndex = 2, Name = "account-login" };
            login.Click += async (s, e) => await Login();
            loginPanel.Controls.AddRange(new Control[] { emailLabel, emailField, passwordLabel, passwordField, login });
            actions = new Panel { TabIndex = 1 };
            syncButton = new AccountButton(true) { Text = "立即同步", TabIndex = 0 };
            logout = new AccountButton(false) { Text = "退出账号", TabIndex = 1 };
            syncButton.Click += async (s, e) => await sync.SyncNow(true);
            logout.Click += async (s, e) =>
            {
                // A second click while an operation runs, or a cancelled confirmation, leaves the
                // session as it is.
                if (working || MessageBox.Show(this, "退出后停止同步，本地副本会保留；重新登录原账号后可继续查看。", "退出账号", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                // Setting working first makes RefreshStatus disable the sync and sign-out buttons
                // for the duration.
                working = true; RefreshStatus();
                // The error is shown after the closing refresh, which would otherwise overwrite it.
                string error = null;
                try { await sync.SignOut(); }
                catch (Exception ex) { error = ex.Message; }
                finally { working = false; if (!IsDisposed) { RefreshStatus(); if (error != null) SetStatus(error, true); } }
            };
            actions.Controls.AddRange(new Control[] { syncButton, logout });
            status = Label("", smallFont, MutedColor);
            status.Name = "account-status";
            // The status label's height depends on how its text wraps, so a new message relaxes
            // the window; while RefreshStatus is running the guard in ArrangeContent defers this
            // to its final call.
            status.TextChanged += delegate { ArrangeContent(); };
            footer = new Panel { TabIndex = 2 };
            footer.Paint += delegate(object s, PaintEventArgs e)
            {
                // Draws a one-pixel divider along the footer's top edge.
                using (var pen = new Pen(Color.FromArgb(236, 239, 243))) e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };
            registerHint = Label("还没有账号？", smallFont, MutedColor);
            register = new LinkLabel
            {
                Text = "注册账号", Name = "account-register", Font = smallFont, AutoSize = true,
                LinkColor = AccentColor, ActiveLinkColor = AccentColor,
                LinkBehavior = LinkBehavior.HoverUnderline, TabIndex = 0
            };
            register.LinkClicked += delegate(object s, LinkLabelLinkClickedEventArgs e)
            {
                // UseShellExecute makes the OS open the URL in the default browser instead of
                // treating it as an executable.
                try { Process.Start(new ProcessStartInfo(RegisterUrl) { UseShellExecute = true }); }
                catch (Exception ex) { Program.LogError(ex); SetStatus("未能打开浏览器，请访问 app.example 注册。", true); }
            };
            footer.Controls.AddRange(new Control[] { registerHint, register });
            body.Controls.AddRange(new Control[] { avatar, account, description, profileLink, loginPanel, actions, status, footer });
            // RememberFonts runs after every control, the title bar included, is in the tree; a
            // control added later would not be recorded and would keep its logical font.
            Controls.Add(body); body.BringToFront(); RememberFonts(this);
            // From here on, layout events really arrange the window.
            layoutReady = true;
            // Removed again in Dispose, so the sync object does not keep a reference to a closed
            // form.
            sync.Changed += OnCloudChanged;
            Shown += delegate
            {
                RefreshStatus();
                // Focus can only move once the window is showing; it goes to the email box only
                // when the login section is visible.
                if (loginPanel.Visible) email.Focus();
            };
            ResumeLayout(true);
            // Sets the initial visibility and text, which also triggers the first full
            // arrangement.
            RefreshStatus();
        }

        /// <summary>
        /// AutoSize is off because ArrangeContent sets every label's bounds; UseMnemonic is off so
        /// an ampersand in a message is shown literally.
        /// </summary>
        private static Label Label(string text, Font font, Color color) { return new Label { Text = text, Font = font, ForeColor = color, AutoSize = false, UseMnemonic = false }; }
        /// <summary>
        /// Scales a 96-DPI pixel value and rounds it: at 144 DPI Dpi(24) = 36, and at 120 DPI
        /// Dpi(36) = 45.
        /// </summary>
        private int Dpi(int value) { return (int)Math.Round(value * DeviceDpi / 96f); }
        /// <summary>
        /// Dictionary.Add throws on a control already recorded, so this walk runs only once, from
        /// the constructor.
        /// </summary>
        private void RememberFonts(Control control) { logicalFonts.Add(control, control.Font); foreach (Control child in control.Controls) RememberFonts(child); }

        private void ApplyFonts()
        {
            // Fonts being replaced are disposed only at the end, after every control has moved to
            // its new font, so no control ever paints with a disposed font.
            var obsolete = new List<Font>();
            if (fontDpi != DeviceDpi)
            {
                obsolete.AddRange(deviceFonts.Values);
                deviceFonts.Clear();
                // The point size is multiplied by DeviceDpi / (96 × UiDpi.Factor); for example, if
                // UiDpi.Factor were 1 at 144 DPI, the 9-point font would become 13.5 points.
                float factor = DeviceDpi / (96f * UiDpi.Factor);
                foreach (KeyValuePair<Control, Font> pair in logicalFonts)
                    if (!deviceFonts.ContainsKey(pair.Value)) deviceFonts.Add(pair.Value, new Font(pair.Value.FontFamily, pair.Value.SizeInPoints * factor, pair.Value.Style, GraphicsUnit.Point));
                fontDpi = DeviceDpi;
            }
            foreach (KeyValuePair<Control, Font> pair in logicalFonts)
            {
                Font exact = deviceFonts[pair.Value];
                // Assigning only when the reference differs avoids font-change events and extra
                // layout on passes where nothing changed.
                if (!ReferenceEquals(pair.Key.Font, exact)) pair.Key.Font = exact;
            }
            foreach (Font font in obsolete) font.Dispose();
        }

        protected override CreateParams CreateParams { get { return FormChrome.WithShadow(base.CreateParams); } }
        protected override void OnLayout(LayoutEventArgs e) { base.OnLayout(e); ArrangeContent(); }
        /// <summary>
        /// Defers the arrangement until the DPI change has been fully handled and DeviceDpi reports
        /// the new value.
        /// </summary>
        protected override void OnDpiChanged(DpiChangedEventArgs e) { base.OnDpiChanged(e); if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(ArrangeContent)); }
        protected override void OnLoad(EventArgs e) { base.OnLoad(e); ArrangeContent(); }

        /// <summary>
        /// Stacks the header, the login section, the actions, the status line and the footer with a
        /// running top offset, then sizes the window to the final offset plus the title bar height.
        /// </summary>
        private void ArrangeContent()
        {
            if (!layoutReady || arranging || refreshing || IsDisposed) return;
            arranging = true;
            try
            {
                ApplyFonts();
                // At 96 DPI the window is 320 wide, with 24 padding on each side, leaving 272 for
                // fields.
                int width = Dpi(320), pad = Dpi(24), field = width - pad * 2;
                int textHeight = TextRenderer.MeasureText("邮箱", emailLabel.Font).Height;
                // Header text begins after the avatar and a gap: 24 + 38 + 10 = 72 at 96 DPI.
                int top = Dpi(18), avatarSize = Dpi(38), textLeft = pad + avatarSize + Dpi(10);
                avatar.Bounds = new Rectangle(pad, top, avatarSize, avatarSize);
                int titleHeight = TextRenderer.MeasureText("登录小羊账号", account.Font).Height + Dpi(3);
                profileLink.Location = new Point(width - pad - profileLink.Width, top + (titleHeight - profileLink.Height) / 2);
                // When signed in the profile link sits at the right, so the title stops 7 pixels
                // left of it and its ellipsis takes over.
                int titleRight = this.showLogin ? width - pad : profileLink.Left - Dpi(7);
                account.Bounds = new Rectangle(textLeft, top, Math.Max(1, titleRight - textLeft), titleHeight);
                description.Bounds = new Rectangle(textLeft, account.Bottom + Dpi(4), width - pad - textLeft, textHeight);
                // The next section begins 20 below whichever is lower, the avatar or the
                // description.
                top = Math.Max(avatar.Bottom, description.Bottom) + Dpi(20);
                bool showLogin = this.showLogin;
                if (showLogin)
                {
                    int inputHeight = Math.Max(Dpi(36), email.PreferredHeight + Dpi(14));
                    emailLabel.Bounds = new Rectangle(0, 0, field, textHeight);
                    emailField.Bounds = new Rectangle(0, emailLabel.Bottom + Dpi(6), field, inputHeight);
                    passwordLabel.Bounds = new Rectangle(0, emailField.Bottom + Dpi(12), field, textHeight);
                    passwordField.Bounds = new Rectangle(0, passwordLabel.Bottom + Dpi(6), field, inputHeight);
                    login.Bounds = new Rectangle(0, passwordField.Bottom + Dpi(16), field, Dpi(36));
                    // Children are placed from zero, so the panel's height is simply the login
                    // button's bottom.
                    loginPanel.Bounds = new Rectangle(pad, top, field, login.Bottom);
                    top = loginPanel.Bottom + Dpi(12);
                }
                if (showActions)
                {
                    int gap = Dpi(10), half = (field - gap) / 2;
                    syncButton.Bounds = new Rectangle(0, 0, half, Dpi(36));
                    // With a session that still needs a login, the sync button is hidden and
                    // sign-out takes the full width below the form; otherwise the two share a row,
                    // 131 and 131 wide with a 10 gap at 96 DPI.
                    logout.Bounds = showLogin ? new Rectangle(0, 0, field, Dpi(32)) : new Rectangle(half + gap, 0, field - half - gap, Dpi(36));
                    actions.Bounds = new Rectangle(pad, top, field, Dpi(36)); top = actions.Bottom + Dpi(12);
                }
                // Measures the message wrapped to the field width; the label then reserves at
                // least two lines so short messages don't make the window jump.
                Size statusSize = TextRenderer.MeasureText(status.Text, status.Font, new Size(field, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                status.Bounds = new Rectangle(pad, top, field, Math.Max(textHeight * 2, statusSize.Height));
                top = status.Bottom + Dpi(16);
                footer.Visible = showLogin;
                if (showLogin)
                {
                    footer.Bounds = new Rectangle(pad, top, field, textHeight + Dpi(18));
                    int hintWidth = TextRenderer.MeasureText(registerHint.Text, registerHint.Font).Width;
                    int registerWidth = register.PreferredWidth;
                    // Centres the hint and link together; Max(0) pins them to the left edge when
                    // they are wider than the field.
                    int left = Math.Max(0, (field - hintWidth - registerWidth - Dpi(2)) / 2);
                    registerHint.Bounds = new Rectangle(left, Dpi(15), hintWidth, textHeight);
                    register.Location = new Point(registerHint.Right + Dpi(2), Dpi(15));
                    // Shrinks the footer to its content, overriding the height set just above.
                    footer.Height = Math.Max(registerHint.Bottom, register.Bottom);
                    top = footer.Bottom + Dpi(18);
                }
                else top += Dpi(6);
                int chromeHeight = Dpi(36), bodyHeight = top;
                Size client = new Size(width, chromeHeight + bodyHeight);
                // A leftover minimum size would stop the window from shrinking when a section is
                // hidden.
                if (!MinimumSize.IsEmpty) MinimumSize = Size.Empty;
                // Assigning only on change avoids another round of layout events for an unchanged
                // size.
                if (ClientSize != client) ClientSize = client;
                body.Bounds = new Rectangle(0, chromeHeight, width, bodyHeight);
                chrome.Bounds = new Rectangle(0, 0, width, chromeHeight);
                // Title bar children are found by type: the picture box as the icon, the tool
                // button as the close button at the right, and the label as the title, centred
                // vertically.
                foreach (Control child in chrome.Controls)
                    if (child is PictureBox) child.Bounds = new Rectangle(Dpi(10), Dpi(9), Dpi(18), Dpi(18));
                    else if (child is ToolIconButton) child.Bounds = new Rectangle(width - Dpi(38), Dpi(3), Dpi(32), Dpi(30));
                    else if (child is Label) child.Location = new Point(Dpi(35), (chromeHeight - child.PreferredSize.Height) / 2);
            }
            finally { arranging = false; }
        }

        /// <summary>
        /// Error text is shown in red; every other message in the muted grey.
        /// </summary>
        private void SetStatus(string text, bool error = false) { status.ForeColor = error ? Color.FromArgb(182, 74, 64) : MutedColor; status.Text = text; }
        private void OnCloudChanged()
        {
            // BeginInvoke needs a window handle, and while a refresh is already queued further
            // events are dropped because that refresh will read the latest state anyway.
            if (IsDisposed || Disposing || cloudRefreshQueued || !IsHandleCreated) return;
            cloudRefreshQueued = true;
            BeginInvoke(new Action(() =>
            {
                // Cleared before refreshing, so a change raised during the refresh queues another
                // pass.
                cloudRefreshQueued = false;
                if (!IsDisposed) RefreshStatus();
            }));
        }
        private void RefreshStatus()
        {
            // The refreshing flag blocks re-entry from events raised while controls are updated.
            if (IsDisposed || refreshing) return;
            refreshing = true;
            body.SuspendLayout();
            try
            {
                // A session that needs a login counts as signed out: the login section shows again
                // while the sign-out button stays available.
                bool signedIn = sync.Session != null && !sync.NeedsLogin;
                avatar.SetIdentity(sync.Session, signedIn);
                profileLink.Visible = signedIn;
                avatar.Cursor = signedIn ? Cursors.Hand : Cursors.Default;
                showLogin = !signedIn;
                showActions = sync.Session != null;
                account.Text = signedIn ? string.IsNullOrWhiteSpace(sync.Session.Nickname) ? "小羊用户" : sync.Session.Nickname : "登录小羊账号";
                description.Text = signedIn ? sync.Session.Email : "便签和图片，换台电脑也在。";
                description.AutoEllipsis = true;
                loginPanel.Visible = showLogin; syncButton.Visible = signedIn; logout.Visible = showActions; actions.Visible = showActions;
                footer.Visible = showLogin;
                syncButton.Enabled = !sync.Busy && !working; logout.Enabled = !working;
                // Enter runs sync when signed in and login otherwise.
                login.Enabled = !working && !Storage.Incognito; AcceptButton = signedIn ? syncButton : login;
                // Priority: incognito mode, then the sync status with the last sync time in local
                // time, then the in-progress note, then the sign-in hint.
                string message = Storage.Incognito ? "无痕模式下不登录、不上传便签。"
                    : sync.Session != null
                            ? sync.Status + (sync.LastSyncUtc.HasValue ? "\n上次同步：" + sync.LastSyncUtc.Value.ToLocalTime().ToString("MM-dd HH:mm") : "")
                            : working ? "正在验证账号，请稍候…" : "登录后自动同步本机便签、图片和待办。\n待办可在官网查看，离线修改会在联网后同步。";
                SetStatus(message, sync.NeedsLogin);
            }
            finally { body.ResumeLayout(false); refreshing = false; ArrangeContent(); }
        }

        private void OpenProfile()
        {
            try { Process.Start(new ProcessStartInfo("https://app.example/notes/?panel=profile") { UseShellExecute = true }); }
            catch (Exception ex) { Program.LogError(ex); SetStatus("无法打开浏览器，请在官网编辑个人资料。", true); }
        }

        private async Task Login()
        {
            // Skips a second login while one runs and any login in incognito mode.
            if (working || Storage.Incognito) return;
            // The email may not be blank even after trimming, but any non-empty password is
            // accepted as typed; focus goes to the first empty box.
            if (string.IsNullOrWhiteSpace(email.Text) || string.IsNullOrEmpty(password.Text))
            {
                SetStatus("请输入邮箱和密码。", true);
                (string.IsNullOrWhiteSpace(email.Text) ? email : password).Focus();
                return;
            }
            // Disabling the password panel also disables its reveal button.
            working = true; login.Enabled = email.Enabled = passwordField.Enabled = false; login.Text = "正在登录…"; SetStatus("正在登录，随后自动同步…");
            try
            {
                // A new device identifier is made for each attempt and passed both in the request
                // and to FromResponse.
                string deviceId = Guid.NewGuid().ToString();
                CloudSession session = CloudSession.FromResponse(await api.Json("/auth/desktop/login", new { email = email.Text.Trim(), password = password.Text, deviceName = Environment.MachineName, deviceId }, null, null, lifetime.Token), deviceId);
                // The password box is cleared once the server has answered, before the session is
                // handed to sync.
                password.Clear(); await sync.SignIn(session);
            }
            catch (Exception ex) { Program.LogError(ex); if (!IsDisposed) SetStatus(ex is CloudApiException ? ex.Message : "登录未完成，请检查网络后重试。", true); }
            finally { working = false; if (!IsDisposed) { login.Text = "登录并同步"; email.Enabled = passwordField.Enabled = true; login.Enabled = !Storage.Incognito; if (sync.Session != null && !sync.NeedsLogin) RefreshStatus(); } }
        }

        protected override void Dispose(bool disposing)
        {
            // Captured before released changes, so the fonts below are disposed only on the first
            // disposing call.
            bool ownedResources = disposing && !released;
            if (disposing && !released)
            {
                released = true;
                sync.Changed -= OnCloudChanged;
                // Cancelling before disposal ends a running login before its client and token
                // source go away.
                lifetime.Cancel();
                api.Dispose(); lifetime.Dispose();
            }
            base.Dispose(disposing);
            if (ownedResources)
            {
                // Fonts are disposed after base.Dispose has released the child controls that still
                // reference them.
                foreach (Font font in deviceFonts.Values) font.Dispose();
                ownedFont.Dispose(); titleFont.Dispose(); smallFont.Dispose();
            }
        }

        /// <summary>
        /// Rounded input box around a borderless TextBox; the border turns to the accent colour
        /// while the box has focus, and password fields get a show/hide button.
        /// </summary>
        private sealed class AccountField : Panel
        {
            private static readonly Color Fill = Color.FromArgb(247, 249, 251);
            internal readonly TextBox Input;
            private readonly RevealButton reveal;

            internal AccountField(bool secret)
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Input = new TextBox { BorderStyle = BorderStyle.None, BackColor = Fill, ForeColor = TextColor, UseSystemPasswordChar = secret, TabIndex = 0 };
                Input.GotFocus += delegate { Invalidate(); }; Input.LostFocus += delegate { Invalidate(); };
                Controls.Add(Input);
                if (secret)
                {
                    reveal = new RevealButton { TabIndex = 1, Name = "account-reveal", AccessibleName = "显示密码", BackColor = Fill };
                    reveal.Click += delegate
                    {
                        // Switching the password mask resets the caret, so the selection is saved
                        // and restored, and focus returns to the box.
                        int start = Input.SelectionStart, length = Input.SelectionLength;
                        Input.UseSystemPasswordChar = !Input.UseSystemPasswordChar;
                        reveal.Revealed = !Input.UseSystemPasswordChar;
                        reveal.AccessibleName = reveal.Revealed ? "隐藏密码" : "显示密码";
                        Input.Focus(); Input.Select(start, length);
                    };
                    Controls.Add(reveal);
                }
                // Clicking the padding around the text focuses the input.
                MouseDown += delegate { Input.Focus(); };
            }

            protected override void OnLayout(LayoutEventArgs e)
            {
                base.OnLayout(e);
                // Layout can run before the constructor has assigned Input, so it is skipped until
                // then.
                if (Input == null) return;
                // At 96 DPI the text is inset 12 from the left, and 12 from the right, or 38 when
                // a reveal button takes that space.
                int pad = (int)Math.Round(12 * DeviceDpi / 96f), rightButton = reveal == null ? pad : (int)Math.Round(38 * DeviceDpi / 96f);
                Input.Bounds = new Rectangle(pad, Math.Max(1, (Height - Input.PreferredHeight) / 2), Math.Max(1, Width - pad - rightButton), Input.PreferredHeight);
                if (reveal != null) reveal.Bounds = new Rectangle(Width - rightButton, 1, rightButton - 2, Math.Max(1, Height - 2));
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Corner radius is 7 at 96 DPI, never below 4.
                using (GraphicsPath path = ToolIconButton.RoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), Math.Max(4, (int)(7 * DeviceDpi / 96f))))
                using (SolidBrush fill = new SolidBrush(Fill))
                using (Pen pen = new Pen(Input.ContainsFocus ? AccentColor : Color.FromArgb(225, 230, 236))) { e.Graphics.FillPath(fill, path); e.Graphics.DrawPath(pen, path); }
            }
        }

        /// <summary>
        /// Owner-drawn rounded button, filled with the accent colour when primary and white with a
        /// border otherwise; hover and pressed state come from mouse events.
        /// </summary>
        private sealed class AccountButton : Button
        {
            private readonly bool primary;
            private bool hover, pressed;
            internal AccountButton(bool primary)
            {
                this.primary = primary;
                FlatStyle = FlatStyle.Flat;
                FlatAppearance.BorderSize = 0;
                Cursor = Cursors.Hand;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                MouseEnter += delegate { hover = true; Invalidate(); };
                MouseLeave += delegate { hover = pressed = false; Invalidate(); };
                MouseDown += delegate(object s, MouseEventArgs e) { pressed = e.Button == MouseButtons.Left; Invalidate(); };
                MouseUp += delegate { pressed = false; Invalidate(); };
            }
            /// <summary>
            /// Clearing to the parent's colour hides the corners outside the rounded shape.
            /// </summary>
            protected override void OnPaintBackground(PaintEventArgs e) { e.Graphics.Clear(Parent != null ? Parent.BackColor : Color.White); }
            protected override void OnPaint(PaintEventArgs e)
            {
                // For primary buttons a disabled state wins over pressed, pressed over hover, and
                // hover over normal.
                Color fill = primary
                    ? !Enabled ? Color.FromArgb(158, 185, 219) : pressed ? Color.FromArgb(53, 99, 158) : hover ? Color.FromArgb(63, 112, 177) : AccentColor
                    : hover ? Color.FromArgb(246, 248, 251) : Color.White;
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath path = ToolIconButton.RoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), Math.Max(4, (int)(7 * DeviceDpi / 96f))))
                using (SolidBrush brush = new SolidBrush(fill))
                using (Pen pen = new Pen(primary ? fill : Color.FromArgb(225, 230, 236))) { e.Graphics.FillPath(brush, path); e.Graphics.DrawPath(pen, path); }
                TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, primary ? Color.White : Enabled ? TextColor : MutedColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -4, -4), primary ? Color.White : AccentColor, fill);
            }
        }

        /// <summary>
        /// Draws an eye icon on a 24-unit grid scaled to 16 pixels at 96 DPI, with a slash across
        /// it while the password is shown.
        /// </summary>
        private sealed class RevealButton : Button
        {
            internal bool Revealed { get; set; }
            internal RevealButton()
            {
                FlatStyle = FlatStyle.Flat;
                FlatAppearance.BorderSize = 0;
                Cursor = Cursors.Hand;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.Clear(BackColor); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The scale is 16 / 24 ≈ 0.67 at 96 DPI and exactly 1 at 144 DPI.
                GraphicsState state = e.Graphics.Save(); float scale = 16 * DeviceDpi / 96f / 24f;
                // Moves the grid centre (12, 12) onto the button centre.
                e.Graphics.TranslateTransform(Width / 2f, Height / 2f); e.Graphics.ScaleTransform(scale, scale); e.Graphics.TranslateTransform(-12, -12);
                using (Pen pen = new Pen(Enabled ? MutedColor : Color.LightGray, 1.7f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                using (GraphicsPath eye = new GraphicsPath())
                {
                    eye.AddBezier(2, 12, 7, 4, 17, 4, 22, 12); eye.AddBezier(22, 12, 17, 20, 7, 20, 2, 12);
                    e.Graphics.DrawPath(pen, eye); e.Graphics.DrawEllipse(pen, 9, 9, 6, 6);
                    if (Revealed) e.Graphics.DrawLine(pen, 4, 21, 20, 3);
                }
                // The transform is undone before the focus rectangle is drawn, so that rectangle
                // uses plain pixels.
                e.Graphics.Restore(state);
                if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -4, -4));
            }
        }
    }
}
