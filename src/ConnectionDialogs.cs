/*
 * Two account dialogs. ConnectionHistoryDialog reads the connection state and event log through
 * delegates on every reload, so refresh and clear show current data without keeping copies; the
 * clear delegate runs only after a Yes confirmation, followed by a reload. GameLoginDialog only
 * reads the profile it is given and puts the edited values in its own properties, which the caller
 * applies after an OK result.
 */
namespace DravaLia;

/// <summary>
/// The disconnection and party log of one account, newest first.
/// </summary>
internal sealed class ConnectionHistoryDialog : Form
{
    /// <summary>
    /// Delegates rather than snapshots, so each Reload asks the owner for fresh data.
    /// </summary>
    private readonly Func<ConnectionInfo> _info;
    private readonly Func<IReadOnlyList<ConnectionEvent>> _events;
    private readonly Label _summary;
    private readonly ListView _list;

    public ConnectionHistoryDialog(string account, Func<ConnectionInfo> info,
        Func<IReadOnlyList<ConnectionEvent>> events, Action clear)
    {
        _info = info;
        _events = events;
        Text = "Nhật ký mất kết nối / PT · " + account;
        ClientSize = new(760, 520); MinimumSize = new(560, 360);
        StartPosition = FormStartPosition.CenterParent; BackColor = StudioTheme.Surface;
        ForeColor = StudioTheme.Text; Font = new("Segoe UI", 9.5f); ShowInTaskbar = false;
        _summary = StudioTheme.Label("", 10, true, StudioTheme.Accent);
        _summary.Dock = DockStyle.Top; _summary.Height = 34;
        _list = new ListView { Name = "connectionEvents", Dock = DockStyle.Fill, View = View.Details,
            FullRowSelect = true, BackColor = StudioTheme.Background, ForeColor = StudioTheme.Text,
            BorderStyle = BorderStyle.None, HeaderStyle = ColumnHeaderStyle.Nonclickable };
        _list.Columns.Add("Thời gian", 150);
        _list.Columns.Add("Loại", 100);
        _list.Columns.Add("Nội dung", 480);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, Padding = new(8),
            FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.Add(StudioTheme.Button("Đóng", (_, _) => Close(), 90));
        buttons.Controls.Add(StudioTheme.Button("Xóa nhật ký", (_, _) =>
        {
            if (MessageBox.Show(this, "Xóa toàn bộ nhật ký của tài khoản này?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            clear();
            Reload();
        }, 120));
        buttons.Controls.Add(StudioTheme.Button("Làm mới", (_, _) => Reload(), 100, true));
        // Windows Forms docks the last-added control first, so the summary and buttons claim their
        // edges and the list, added first, fills what remains.
        Controls.Add(_list);
        Controls.Add(_summary);
        Controls.Add(buttons);
        Reload();
    }

    private void Reload()
    {
        var info = _info();
        var events = _events();
        // An empty Phase means no session is open; the party status is appended only when set,
        // then the event count.
        _summary.Text = (info.Phase.Length > 0 ? info.Display(DateTime.UtcNow) : "Chưa mở phiên") +
            (info.PartyStatus.Length > 0 ? " · " + info.PartyStatus : "") + $" · {events.Count} sự kiện";
        // BeginUpdate and EndUpdate suppress redrawing while the list is cleared and refilled.
        _list.BeginUpdate();
        _list.Items.Clear();
        // Lists events in reverse of the delegate's order, so an oldest-first log appears newest
        // first.
        foreach (var e in events.Reverse())
            _list.Items.Add(new ListViewItem(new[] { e.AtUtc.ToLocalTime().ToString("dd/MM HH:mm:ss"), e.Kind, e.Message }));
        _list.EndUpdate();
    }
}

/// <summary>
/// The saved game login of one tab and its reconnect and party options.
/// </summary>
internal sealed class GameLoginDialog : Form
{
    public GameLoginDialog(AccountProfile profile)
    {
        Text = "Đăng nhập game · " + profile.Label;
        ClientSize = new(460, 330); FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false; StartPosition = FormStartPosition.CenterParent;
        BackColor = StudioTheme.Surface; ForeColor = StudioTheme.Text; Font = new("Segoe UI", 10);
        ShowInTaskbar = false;
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, Padding = new(18) };
        // Adds a caption then the box to the top-down panel, so call order sets the order on
        // screen.
        TextBox Box(string caption, string text, bool secret)
        {
            var label = StudioTheme.Label(caption, 9, false, StudioTheme.Muted);
            label.Dock = DockStyle.None; label.AutoSize = true;
            panel.Controls.Add(label);
            var box = new TextBox { Text = text, Width = 400, UseSystemPasswordChar = secret,
                BackColor = StudioTheme.Raised, ForeColor = StudioTheme.Text, Margin = new(0, 2, 0, 10) };
            panel.Controls.Add(box);
            return box;
        }
        CheckBox Check(string caption, bool value)
        {
            var box = new CheckBox { Text = caption, Checked = value, AutoSize = true, Margin = new(0, 2, 0, 6) };
            panel.Controls.Add(box);
            return box;
        }
        var user = Box("Tài khoản game", profile.GameUsername, false);
        var pass = Box("Mật khẩu (để trống nếu không lưu)", profile.GamePassword, true);
        var remember = Check("Nhớ đăng nhập cho tab này", profile.RememberGameLogin);
        var reconnect = Check("Tự đăng nhập và nối lại khi mất kết nối", profile.AutoReconnect);
        var party = Check("Tự khôi phục PT đã nhớ", profile.AutoRestoreParty);
        var clear = Check("Xóa mật khẩu đã lưu", false);
        // While clearing is ticked the password box is disabled and its text is ignored on save.
        clear.CheckedChanged += (_, _) => pass.Enabled = !clear.Checked;
        var ok = StudioTheme.Button("Lưu", (_, _) =>
        {
            // Checked only when remembering without clearing: the trimmed username and the
            // untrimmed password must both be non-empty. Example: remember ticked with a blank
            // password shows the warning and keeps the dialog open.
            if (remember.Checked && !clear.Checked && (user.Text.Trim().Length == 0 || pass.Text.Length == 0))
            {
                MessageBox.Show(this, "Nhớ đăng nhập cần tài khoản và mật khẩu.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            GameUsername = user.Text.Trim();
            ClearSavedPassword = clear.Checked;
            // Clearing wins: the password becomes "" and RememberGameLogin false even if remember
            // is ticked.
            GamePassword = clear.Checked ? "" : pass.Text;
            RememberGameLogin = remember.Checked && !clear.Checked;
            AutoReconnect = reconnect.Checked;
            AutoRestoreParty = party.Checked;
            DialogResult = DialogResult.OK;
        }, 110, true);
        ok.Margin = new(0, 10, 0, 0);
        panel.Controls.Add(ok);
        Controls.Add(panel);
        AcceptButton = ok;
    }

    /// <summary>
    /// These hold the edited values only after Save succeeds; before that they keep their defaults,
    /// false and "".
    /// </summary>
    public bool ClearSavedPassword { get; private set; }
    public bool RememberGameLogin { get; private set; }
    public bool AutoReconnect { get; private set; }
    public bool AutoRestoreParty { get; private set; }
    public string GameUsername { get; private set; } = "";
    public string GamePassword { get; private set; } = "";
}
