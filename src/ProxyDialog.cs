/*
 * Builds a two-column form of caption and control rows for one account profile. The mode combo
 * enables the proxy fields only for HTTP and SOCKS5. Both Lưu and Kiểm tra proxy run Build, which
 * copies the fields into a profile and rejects a bad host. Lưu then also requires a tab name
 * before setting Result and closing with OK, while the test shows ProxyDiagnostics' message in the
 * note row.
 */
using System.Text.Json;

namespace DravaLia;

/// <summary>
/// Adds or edits one account: tab name, character, proxy and run options. Result is a copy (the
/// existing profile's Id, or a fresh one) set only on Lưu; the caller copies it back.
/// </summary>
internal sealed class ProxyDialog : Form
{
    /// <summary>
    /// The order matches the combo items, so index 0 (Mạng gốc) is direct, 1 is http and 2 is
    /// socks5.
    /// </summary>
    private static readonly string[] Modes = ["direct", "http", "socks5"];
    private readonly AccountProfile? _existing;
    private readonly TextBox _label, _nickname, _host, _user, _password;
    private readonly ComboBox _mode;
    private readonly NumericUpDown _port, _fpsBoost;
    private readonly CheckBox _remember, _timers, _native, _fps15, _priority, _skipDraws, _lowMemory, _ram170;
    private readonly Label _note;
    private readonly Button _test;
    /// <summary>
    /// Stays null on Hủy or when validation fails.
    /// </summary>
    public AccountProfile? Result { get; private set; }

    public ProxyDialog(string label, AccountProfile? existing)
    {
        _existing = existing;
        // p only seeds the fields; Build makes its own JSON copy, so editing does not change the
        // existing profile object.
        var p = existing ?? new AccountProfile();
        Text = existing == null ? "Thêm tài khoản" : "Cấu hình tài khoản · " + label;
        ClientSize = new(640, 650);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = StudioTheme.Surface;
        ForeColor = StudioTheme.Text;
        Font = new("Segoe UI", 10);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(22), ColumnCount = 2 };
        // Row 0 holds the title. Field and Check each take the current row and advance it, so
        // controls stack in call order and the note and buttons follow the last one.
        int row = 1;
        root.ColumnStyles.Add(new(SizeType.Absolute, 170));
        root.ColumnStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.Absolute, 44));
        var title = StudioTheme.Label(existing == null ? "Tài khoản mới" : "Tài khoản · " + label, 17, true);
        root.Controls.Add(title, 0, 0);
        root.SetColumnSpan(title, 2);
        _label = Field("Tên tab", Box("label", label));
        _nickname = Field("Nhân vật (#1…#6 = ô)", Box("nickname", p.GameNickname));
        _mode = Field("Kết nối", new ComboBox { Name = "mode", DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 });
        _mode.Items.AddRange(["Mạng gốc", "HTTP", "SOCKS5"]);
        // An unknown stored mode gives IndexOf -1, which is raised to 0, so the dialog opens on
        // direct.
        _mode.SelectedIndex = Math.Max(0, Array.IndexOf(Modes, p.ProxyMode));
        _host = Field("Host proxy", Box("host", p.ProxyHost));
        // NumericUpDown rejects a Value outside its range, so stored values are clamped. A direct
        // profile saved with port 0 opens showing 1.
        _port = Field("Cổng", new NumericUpDown { Name = "port", Minimum = 1, Maximum = 65535, Value = Math.Clamp(p.ProxyPort, 1, 65535), Width = 120 });
        _user = Field("User proxy", Box("user", p.ProxyUser));
        _password = Field("Mật khẩu proxy", Box("password", p.ProxyPassword));
        _password.UseSystemPasswordChar = true;
        _remember = Check("remember", "Nhớ mật khẩu proxy (lưu mã hóa cho người dùng Windows này)", p.RememberProxyPassword);
        _timers = Check("timers", "Thử ưu tiên timer nền", p.KeepBackgroundTimers);
        _native = Check("native", "Nền như Chrome · để game chuyển Auto cho server", p.NativeBackgroundMode);
        _fps15 = Check("fps15", "FPS 15 (thử nghiệm)", p.ExperimentalFps15);
        _priority = Check("priority", "Giữ nhịp Auto nền (vẫn giới hạn CPU)", p.BackgroundAutoPriority);
        _skipDraws = Check("skipDraws", "Giảm vẽ WebGL ra màn hình khi ẩn", p.BackgroundSkipScreenDraws);
        _lowMemory = Check("lowMemory", "RAM thấp khi ẩn", p.LowMemoryWhenHidden);
        _ram170 = Check("ram170", "Ép RAM 170 MB (thử nghiệm)", p.ExperimentalRam170);
        _fpsBoost = Field("Tăng FPS nền (0…5)", new NumericUpDown { Name = "fpsBoost", Minimum = 0, Maximum = 5, Value = Math.Clamp(p.BackgroundFpsBoost, 0, 5), Width = 120 });
        _note = StudioTheme.Label("", 9, color: StudioTheme.Muted);
        _note.Name = "note";
        _note.Height = 60;
        root.Controls.Add(_note, 0, row++);
        root.SetColumnSpan(_note, 2);
        // RightToLeft puts the first added button at the right edge: Lưu, then Hủy, then Kiểm tra
        // proxy.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Height = 46 };
        var save = StudioTheme.Button("Lưu", (_, _) => Save(), 110, true);
        save.Name = "save";
        buttons.Controls.Add(save);
        // Setting DialogResult on a modal form closes it and leaves Result null.
        buttons.Controls.Add(StudioTheme.Button("Hủy", (_, _) => DialogResult = DialogResult.Cancel, 100));
        _test = StudioTheme.Button("Kiểm tra proxy", async (_, _) => await TestAsync(), 150);
        _test.Name = "test";
        buttons.Controls.Add(_test);
        root.Controls.Add(buttons, 0, row);
        root.SetColumnSpan(buttons, 2);
        Controls.Add(root);
        AcceptButton = save;
        _mode.SelectedIndexChanged += (_, _) => UpdateProxyFields();
        // Runs once so the proxy fields start enabled or disabled to match the loaded mode.
        UpdateProxyFields();

        // The caption goes in column 0 and the control in column 1 of the same row.
        T Field<T>(string caption, T control) where T : Control
        {
            var text = StudioTheme.Label(caption, 10);
            root.Controls.Add(text, 0, row);
            root.Controls.Add(control, 1, row++);
            return control;
        }
        CheckBox Check(string name, string caption, bool value)
        {
            var box = new CheckBox { Name = name, Text = caption, Checked = value, AutoSize = true };
            root.Controls.Add(box, 0, row++);
            root.SetColumnSpan(box, 2);
            return box;
        }
        static TextBox Box(string name, string text) => new()
        {
            Name = name, Text = text, Width = 300, BorderStyle = BorderStyle.FixedSingle,
            BackColor = StudioTheme.Raised, ForeColor = StudioTheme.Text
        };
    }

    /// <summary>
    /// A SelectedIndex of -1 reads as direct.
    /// </summary>
    private string Mode => Modes[Math.Max(0, _mode.SelectedIndex)];

    /// <summary>
    /// The chained assignment gives all five proxy controls the same value, so they are disabled in
    /// direct mode.
    /// </summary>
    private void UpdateProxyFields() => _host.Enabled = _port.Enabled = _user.Enabled = _password.Enabled = _remember.Enabled = Mode != "direct";

    /// <summary>
    /// The profile the fields describe, or null with the reason in the note. Mạng gốc keeps no proxy
    /// data.
    /// </summary>
    private AccountProfile? Build()
    {
        // A JSON copy keeps the Id, supply and quick-trade rules of an existing profile.
        var p = _existing == null ? new AccountProfile()
            : JsonSerializer.Deserialize<AccountProfile>(JsonSerializer.Serialize(_existing))!;
        p.Label = _label.Text.Trim();
        p.GameNickname = _nickname.Text.Trim();
        p.ProxyMode = Mode;
        // Direct mode stores no host, user or password, port 0 and remember off, whatever the
        // disabled fields still hold.
        bool proxy = Mode != "direct";
        p.ProxyHost = proxy ? _host.Text.Trim() : "";
        p.ProxyPort = proxy ? (int)_port.Value : 0;
        p.ProxyUser = proxy ? _user.Text.Trim() : "";
        p.ProxyPassword = proxy ? _password.Text : "";
        p.RememberProxyPassword = proxy && _remember.Checked;
        p.KeepBackgroundTimers = _timers.Checked;
        p.NativeBackgroundMode = _native.Checked;
        p.ExperimentalFps15 = _fps15.Checked;
        p.BackgroundAutoPriority = _priority.Checked;
        p.BackgroundSkipScreenDraws = _skipDraws.Checked;
        p.LowMemoryWhenHidden = _lowMemory.Checked;
        p.ExperimentalRam170 = _ram170.Checked;
        p.BackgroundFpsBoost = (int)_fpsBoost.Value;
        if (proxy && (p.ProxyHost.Length == 0 || p.ProxyHost.Any(char.IsWhiteSpace) || p.ProxyHost.Contains('/')))
        {
            _note.Text = "Nhập host proxy hợp lệ (tên miền hoặc IP, không kèm cổng).";
            return null;
        }
        return p;
    }

    private void Save()
    {
        var result = Build();
        if (result == null) return;
        // The tab name is checked only after Build succeeds, so a host error is shown first. The
        // proxy test skips this check.
        if (result.Label.Length == 0) { _note.Text = "Nhập tên tab."; return; }
        Result = result;
        DialogResult = DialogResult.OK;
    }

    private async Task TestAsync()
    {
        var profile = Build();
        if (profile == null) return;
        // The button is disabled during the test so a second click cannot start another run. The
        // finally re-enables it only if the dialog was not closed and disposed meanwhile.
        _test.Enabled = false;
        _note.Text = "Đang kiểm tra " + (profile.ProxyMode == "direct" ? "mạng gốc" : profile.ProxyLabel) + "…";
        try { _note.Text = (await ProxyDiagnostics.TestAsync(profile)).Message; }
        finally { if (!IsDisposed) _test.Enabled = true; }
    }
}
