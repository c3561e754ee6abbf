/*
 * Lets the user record hand-read EXP and item counts for a session and compare them later.
 * FarmCheckpointDialog collects two optional non-negative whole numbers and a note, and after an
 * OK result its properties hold the parsed values for a caller to pass to
 * FarmCheckpointHistory.Append. That method adds a CSV row that also captures the pane's current
 * memory readings. FarmComparisonDialog shows the text FarmComparison.CreateReport returns for an
 * account, once on open and again on each refresh.
 */
using System.Globalization;
using System.IO;
using System.Text;
using WinForms = System.Windows.Forms;

namespace DravaLia;

internal sealed class FarmCheckpointDialog : WinForms.Form
{
    private readonly WinForms.TextBox _exp = new() { Width = 290, PlaceholderText = "Ví dụ: 1051476 (để trống nếu không rõ)" };
    private readonly WinForms.TextBox _items = new() { Width = 290, PlaceholderText = "Ví dụ: 20 (nếu đã tự đếm)" };
    private readonly WinForms.TextBox _note = new() { Width = 290, PlaceholderText = "Ví dụ: đồ còn nằm đất; auto nhặt chậm" };

    /// <summary>
    /// Null means the field was left blank; both values are set only when ValidateAndSave accepts
    /// the input.
    /// </summary>
    public long? ExpObserved { get; private set; }
    public long? ItemsObserved { get; private set; }
    public string Note => _note.Text.Trim();

    public FarmCheckpointDialog(string account, bool isHidden)
    {
        Text = "Mốc EXP / nhặt đồ · " + account;
        ClientSize = new System.Drawing.Size(530, 330);
        StartPosition = WinForms.FormStartPosition.CenterParent;
        FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = System.Drawing.Color.FromArgb(22, 34, 51);
        ForeColor = System.Drawing.Color.WhiteSmoke;
        Font = new System.Drawing.Font("Segoe UI", 9F);
        Controls.Add(new WinForms.Label
        {
            Text = "Chế độ hiện tại: " + (isHidden ? "Ẩn 3D" : "Hiện 3D") + ". Ghi lại chỉ số ANH TỰ XEM trong game.",
            Left = 20,
            Top = 15,
            Width = 490,
            Height = 30,
            ForeColor = System.Drawing.Color.Aquamarine
        });
        // Rows sit 52 pixels apart; AddInput puts each label at the given top and its box 3 pixels
        // higher so the text lines up.
        AddInput("EXP đã nhận / chỉ số EXP", _exp, 60);
        AddInput("Tổng số vật phẩm (tự đếm)", _items, 112);
        AddInput("Ghi chú", _note, 164);
        Controls.Add(new WinForms.Label
        {
            Text = "Không gửi dữ liệu game hay token. Cùng một kiểu số liệu tại các mốc để so sánh.\nĐể trống trường chưa biết; bản này CHƯA tự đọc EXP hoặc túi đồ.",
            Left = 20,
            Top = 218,
            Width = 486,
            Height = 43,
            ForeColor = System.Drawing.Color.LightGray
        });
        var save = new WinForms.Button { Text = "Lưu mốc", Left = 303, Top = 280, Width = 100, Height = 31 };
        // Cancel closes through its DialogResult alone, while Save has none, so the form stays
        // open until ValidateAndSave accepts the input.
        var cancel = new WinForms.Button { Text = "Hủy", Left = 411, Top = 280, Width = 95, Height = 31, DialogResult = WinForms.DialogResult.Cancel };
        save.Click += (_, _) => ValidateAndSave();
        Controls.Add(save);
        Controls.Add(cancel);
        // Enter runs Save's validation and Escape cancels.
        AcceptButton = save;
        CancelButton = cancel;
    }

    private void AddInput(string title, WinForms.Control input, int y)
    {
        Controls.Add(new WinForms.Label { Text = title, Left = 20, Top = y, Width = 210, Height = 24 });
        input.Left = 230; input.Top = y - 3; input.Height = 30;
        Controls.Add(input);
    }

    /// <summary>
    /// Blank or whitespace input is valid and yields null. Otherwise dots, commas and spaces are
    /// stripped as thousands separators, so "1.051.476" and "1,051,476" both become 1051476. Only
    /// digits may remain, which rejects signs and decimals; TryParse still fails for values above
    /// long.MaxValue.
    /// </summary>
    private static bool TryOptionalNonNegativeLong(string raw, out long? result)
    {
        result = null;
        if (string.IsNullOrWhiteSpace(raw)) return true;
        var compact = raw.Trim().Replace(".", "").Replace(",", "").Replace(" ", "");
        // Input made only of separators, such as "...", compacts to empty and counts as invalid,
        // not blank.
        if (compact.Length == 0 || !compact.All(c => c >= '0' && c <= '9')) return false;
        if (!long.TryParse(compact, NumberStyles.None, CultureInfo.InvariantCulture, out var value)) return false;
        result = value;
        return true;
    }

    private void ValidateAndSave()
    {
        // Evaluation short-circuits, so when EXP fails the items field is not parsed; one warning
        // covers either field.
        if (!TryOptionalNonNegativeLong(_exp.Text, out var exp) ||
            !TryOptionalNonNegativeLong(_items.Text, out var items))
        {
            WinForms.MessageBox.Show(this, "Chỉ nhập số nguyên không âm hoặc để trống; dấu chấm/phẩy ngăn cách hàng nghìn được chấp nhận.", "Dữ liệu chưa hợp lệ", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
            return;
        }
        ExpObserved = exp;
        ItemsObserved = items;
        // OK is set before closing so the caller's ShowDialog sees an accepted result.
        DialogResult = WinForms.DialogResult.OK;
        Close();
    }
}

internal static class FarmCheckpointHistory
{
    public static string PathOnDisk => Path.Combine(ProfileStore.Root, "diagnostics", "manual-farm-checkpoints.csv");

    /// <summary>
    /// Besides doubling quotes, CR and LF become spaces so a multi-line note or label stays on a
    /// single CSV line.
    /// </summary>
    private static string Csv(string value) => "\"" + value.Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\"";

    /// <summary>
    /// Unlike DiagnosticsHistory.Append, this writes whether or not the pane has started, and the
    /// file is never rotated.
    /// </summary>
    public static void Append(SessionPane pane, long? exp, long? items, string note)
    {
        var path = PathOnDisk;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!File.Exists(path))
            File.WriteAllText(path, "timestamp_utc,tab_name,visibility,manual_exp,manual_items,comment,working_set_mb,private_mb\r\n", Encoding.UTF8);
        var mode = pane.IsHidden ? "hidden" : "visible";
        // Null counts become empty fields, keeping unknown distinct from 0. The timestamp and
        // memory figures use invariant culture, so decimals use a dot.
        var row = string.Join(",",
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            Csv(pane.Profile.Label),
            mode,
            exp?.ToString(CultureInfo.InvariantCulture) ?? "",
            items?.ToString(CultureInfo.InvariantCulture) ?? "",
            Csv(note),
            pane.EstimatedMemoryMb.ToString("0.0", CultureInfo.InvariantCulture),
            pane.PrivateMemoryMb.ToString("0.0", CultureInfo.InvariantCulture));
        File.AppendAllText(path, row + "\r\n", Encoding.UTF8);
    }
}

internal sealed class FarmComparisonDialog : WinForms.Form
{
    public FarmComparisonDialog(string account)
    {
        Text = "So sánh EXP và nhặt đồ · " + account;
        ClientSize = new System.Drawing.Size(695, 465);
        StartPosition = WinForms.FormStartPosition.CenterParent;
        BackColor = System.Drawing.Color.FromArgb(18, 31, 49);
        ForeColor = System.Drawing.Color.WhiteSmoke;
        Font = new System.Drawing.Font("Segoe UI", 10F);
        Controls.Add(new WinForms.Label { Text = "TỐC ĐỘ FARM — SO SÁNH HAI MỐC NHẬP THỦ CÔNG", Left = 18, Top = 18, Width = 660, Height = 27, ForeColor = System.Drawing.Color.Aquamarine });
        var output = new WinForms.TextBox { Left = 18, Top = 55, Width = 658, Height = 330, Multiline = true, ScrollBars = WinForms.ScrollBars.Vertical, ReadOnly = true, BackColor = System.Drawing.Color.FromArgb(9, 18, 30), ForeColor = System.Drawing.Color.Gainsboro, Font = new System.Drawing.Font("Consolas", 10F) };
        Controls.Add(output);
        var refresh = new WinForms.Button { Text = "Tính lại", Left = 452, Top = 402, Width = 104, Height = 34 };
        var close = new WinForms.Button { Text = "Đóng", Left = 565, Top = 402, Width = 110, Height = 34 };
        // Recomputes the report from scratch, picking up checkpoints saved since the dialog
        // opened.
        refresh.Click += (_, _) => output.Text = FarmComparison.CreateReport(account);
        close.Click += (_, _) => Close();
        Controls.Add(refresh); Controls.Add(close);
        output.Text = FarmComparison.CreateReport(account);
    }
}
