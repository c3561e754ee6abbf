/*
 * Builds a text report comparing the last two manual checkpoints saved for one account.
 * CreateReport filters the CSV rows, ParseTime turns both timestamps into elapsed hours, Describe
 * prints each row and Difference prints each numeric change. Difference adds a per-hour rate only
 * when the hours are positive. Read errors and too few rows return message text instead of a
 * report.
 */
using System.Globalization;
using System.Text;

namespace DravaLia;

/// <summary>Compares the last two manual checkpoints of one account in the FarmCheckpointHistory CSV.</summary>
internal static class FarmComparison
{
    internal static string CreateReport(string account)
    {
        var path = FarmCheckpointHistory.PathOnDisk;
        List<string[]> rows;
        // Skip(1) drops the header. Keeping only rows with at least eight fields lets every later
        // index up to [7] succeed.
        try
        {
            // Columns: timestamp_utc, tab_name, visibility, manual_exp, manual_items, comment, working_set_mb, private_mb.
            rows = File.Exists(path)
                ? File.ReadAllLines(path, Encoding.UTF8).Skip(1).Select(ParseCsv).Where(r => r.Length >= 8 && r[1] == account).ToList()
                : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "Không đọc được file mốc: " + ex.Message + "\r\n" + path;
        }
        if (rows.Count < 2)
            return $"Cần ít nhất hai mốc thủ công của {account} để so sánh (hiện có {rows.Count}).\r\n" +
                   "Bấm \"Mốc farm…\" để lưu mốc.\r\nFile: " + path;
        // Rows are taken in file order, not sorted by time. A later row with an earlier timestamp
        // gives negative hours, so no duration or rates are printed.
        var before = rows[rows.Count - 2];
        var after = rows[rows.Count - 1];
        var start = ParseTime(before[0]);
        var end = ParseTime(after[0]);
        // Hours stays 0 if either timestamp fails to parse.
        var hours = start is { } s && end is { } e ? (e - s).TotalHours : 0;
        var report = new StringBuilder();
        report.AppendLine("Tài khoản: " + account);
        report.AppendLine($"Mốc trước: {Describe(before, start)}");
        report.AppendLine($"Mốc sau:   {Describe(after, end)}");
        // Example: 2.75 hours prints 2 giờ 45 phút, since the fraction 0.75 times 60 is 45.
        report.AppendLine(hours > 0 ? $"Khoảng cách: {(int)hours} giờ {(int)((hours - (int)hours) * 60)} phút" : "Khoảng cách: không tính được");
        report.AppendLine(Difference("EXP", before[3], after[3], hours));
        report.AppendLine(Difference("Vật phẩm", before[4], after[4], hours));
        // Memory columns pass 0 hours, so they show only the change and never a per-hour rate.
        report.AppendLine(Difference("RAM WS (MB)", before[6], after[6], 0));
        report.AppendLine(Difference("Private (MB)", before[7], after[7], 0));
        if (before[2] != after[2]) report.AppendLine($"Lưu ý: chế độ khác nhau ({Mode(before[2])} → {Mode(after[2])}).");
        report.AppendLine("Số liệu do người dùng tự nhập; chương trình không đọc EXP hay túi đồ từ game.");
        report.Append("File: " + path);
        return report.ToString();
    }

    /// <summary>
    /// A time that does not parse falls back to the raw CSV text.
    /// </summary>
    private static string Describe(string[] row, DateTime? time) =>
        (time?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? row[0]) +
        $" · {Mode(row[2])} · EXP {Value(row[3])} · đồ {Value(row[4])}" + (row[5].Length > 0 ? " · " + row[5] : "");

    private static string Mode(string visibility) => visibility == "hidden" ? "ẩn" : "hiện";

    private static string Value(string raw) => raw.Length > 0 ? raw : "—";

    private static string Difference(string name, string before, string after, double hours)
    {
        // Invariant parsing expects a decimal point. A blank or non-numeric cell in either row
        // gives the missing-number line.
        if (!double.TryParse(before, NumberStyles.Float, CultureInfo.InvariantCulture, out var a) ||
            !double.TryParse(after, NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
            return $"{name}: thiếu số ở một trong hai mốc";
        var delta = b - a;
        var text = $"{name}: {a.ToString("0.#", CultureInfo.InvariantCulture)} → {b.ToString("0.#", CultureInfo.InvariantCulture)} " +
                   $"({delta.ToString("+0.#;-0.#;0", CultureInfo.InvariantCulture)})";
        return hours > 0 ? text + $" · ≈ {(delta / hours).ToString("0.#", CultureInfo.InvariantCulture)}/giờ" : text;
    }

    private static DateTime? ParseTime(string raw) =>
        DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time) ? time : null;

    /// <summary>One CSV line: fields in double quotes may hold commas and doubled quotes.</summary>
    private static string[] ParseCsv(string line)
    {
        // Example: a,"b,""c""",d gives three fields: a, b,"c" and d.
        var fields = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                // Inside quotes, a doubled quote becomes one literal quote and skips its partner.
                // A lone quote ends quoting.
                if (c != '"') field.Append(c);
                else if (i + 1 < line.Length && line[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { fields.Add(field.ToString()); field.Clear(); }
            else field.Append(c);
        }
        // The last field is added after the loop, so a trailing comma gives an empty final field
        // and an empty line gives one empty field.
        fields.Add(field.ToString());
        return fields.ToArray();
    }
}
