namespace DravaLia;

internal sealed class AccountImportPlan
{
    public List<AccountProfile> NewProfiles { get; } = [];
    /// <summary>Labels of imported lines that match an account already present (or an earlier line).</summary>
    public List<string> ExistingAccounts { get; } = [];
}

internal static class AccountImport
{
    /// <summary>
    /// One account per line: "tên tab|tài khoản|mật khẩu", or "tài khoản|mật khẩu" with the account
    /// as the tab name; fields are trimmed. Blank lines are skipped; the 1-based numbers of other lines that do not fit
    /// go to invalidLines.
    /// </summary>
    internal static List<AccountProfile> Parse(string text, List<int> invalidLines)
    {
        var result = new List<AccountProfile>();
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            var fields = lines[i].Split('|').Select(x => x.Trim()).ToArray();
            if (fields.Length is < 2 or > 3 || fields.Any(x => x.Length == 0))
            {
                invalidLines.Add(i + 1);
                continue;
            }
            result.Add(new AccountProfile { Label = fields[0], GameUsername = fields[^2], GamePassword = fields[^1] });
        }
        return result;
    }

    /// <summary>
    /// An imported account already present (same game username or same tab name, ignoring case)
    /// keeps its data and is only listed. Each new one becomes a fresh profile on the direct network
    /// with its game login remembered.
    /// </summary>
    internal static AccountImportPlan CreatePlan(List<AccountProfile> imported, AccountProfile[] existing)
    {
        var plan = new AccountImportPlan();
        var usernames = new HashSet<string>(existing.Select(p => p.GameUsername).Where(u => u.Length > 0), StringComparer.OrdinalIgnoreCase);
        var labels = new HashSet<string>(existing.Select(p => p.Label), StringComparer.OrdinalIgnoreCase);
        foreach (var account in imported)
        {
            if (usernames.Contains(account.GameUsername) || labels.Contains(account.Label))
            {
                plan.ExistingAccounts.Add(account.Label);
                continue;
            }
            usernames.Add(account.GameUsername);
            labels.Add(account.Label);
            plan.NewProfiles.Add(new AccountProfile
            {
                Label = account.Label, GameUsername = account.GameUsername, GamePassword = account.GamePassword,
                RememberGameLogin = true, ProxyMode = "direct"
            });
        }
        return plan;
    }
}

/// <summary>
/// Pasted list of accounts. Result (set only on OK) holds the parsed lines; MainForm plans and saves them.
/// </summary>
internal sealed class AccountImportDialog : Form
{
    private readonly AccountProfile[] _existing;
    private readonly TextBox _lines;
    private readonly Label _summary;
    public List<AccountProfile>? Result { get; private set; }

    public AccountImportDialog(IEnumerable<AccountProfile> existing)
    {
        _existing = existing.ToArray();
        Text = "Nhập nhiều tài khoản";
        ClientSize = new(640, 520);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = StudioTheme.Surface;
        ForeColor = StudioTheme.Text;
        Font = new("Segoe UI", 10);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(22), ColumnCount = 1, RowCount = 5 };
        foreach (var (type, height) in new[] { (SizeType.Absolute, 40f), (SizeType.Absolute, 70f), (SizeType.Percent, 100f), (SizeType.Absolute, 50f), (SizeType.Absolute, 50f) })
            root.RowStyles.Add(new(type, height));
        root.Controls.Add(StudioTheme.Label("Nhập nhiều tài khoản", 17, true), 0, 0);
        root.Controls.Add(StudioTheme.Label("Mỗi dòng một tài khoản:  tên tab|tài khoản|mật khẩu   hoặc   tài khoản|mật khẩu\n" +
            "Acc đã có (trùng tài khoản hoặc tên tab) được bỏ qua và giữ nguyên dữ liệu.\nAcc mới dùng mạng gốc và nhớ mật khẩu game (lưu mã hóa).", 9, color: StudioTheme.Muted), 0, 1);
        _lines = new TextBox
        {
            Name = "lines", Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.FixedSingle, BackColor = StudioTheme.Raised, ForeColor = StudioTheme.Text, Font = new("Consolas", 10)
        };
        _lines.TextChanged += (_, _) => Check();
        root.Controls.Add(_lines, 0, 2);
        _summary = StudioTheme.Label("", 9, color: StudioTheme.Muted);
        _summary.Name = "summary";
        root.Controls.Add(_summary, 0, 3);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var save = StudioTheme.Button("Nhập", (_, _) => Accept(), 110, true);
        save.Name = "save";
        buttons.Controls.Add(save);
        buttons.Controls.Add(StudioTheme.Button("Hủy", (_, _) => DialogResult = DialogResult.Cancel, 100));
        root.Controls.Add(buttons, 0, 4);
        Controls.Add(root);
        Check();
    }

    /// <summary>Parses the text and shows the counts; null while a line does not fit.</summary>
    private List<AccountProfile>? Check()
    {
        var invalid = new List<int>();
        var parsed = AccountImport.Parse(_lines.Text, invalid);
        var plan = AccountImport.CreatePlan(parsed, _existing);
        _summary.Text = invalid.Count > 0
            ? "Dòng sai định dạng: " + string.Join(", ", invalid.Take(10)) + (invalid.Count > 10 ? "…" : "")
            : $"Mới: {plan.NewProfiles.Count} · Đã có (bỏ qua): {plan.ExistingAccounts.Count}";
        return invalid.Count == 0 ? parsed : null;
    }

    private void Accept()
    {
        var parsed = Check();
        if (parsed == null || parsed.Count == 0) return;
        Result = parsed;
        DialogResult = DialogResult.OK;
    }
}
