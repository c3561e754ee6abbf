/*
 * Records per-session resource readings as CSV rows under the profile root and builds a plain-text
 * report across sessions. Append writes one row per call for a started pane, creating the
 * diagnostics folder and header on first use and rotating the file once it grows past 10 MiB.
 * Summary reads the same pane and profile properties to describe each session, then points at both
 * this CSV and the farm checkpoint CSV. Both methods read the clock and pane state at call time
 * and keep no state between calls.
 */
using System.IO;
using System.Text;

namespace DravaLia;

internal static class DiagnosticsHistory
{
    public static string PathOnDisk => Path.Combine(ProfileStore.Root, "diagnostics", "memory-history.csv");

    /// <summary>
    /// Wraps a field in double quotes and doubles any embedded quote, so commas and quotes in a tab
    /// label stay inside one column; line breaks are left as they are.
    /// </summary>
    private static string Csv(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    public static void Append(SessionPane pane)
    {
        // A pane that has not started produces no row, and the folder and file are not created
        // either.
        if (!pane.IsStarted) return;
        var path = PathOnDisk;
        // CreateDirectory does nothing when the folder already exists, so running it on every
        // append costs only a check.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The header is written only when the file is missing; a file that exists but is empty
        // gets no header.
        if (!File.Exists(path))
            File.WriteAllText(path, "timestamp_utc,tab_name,mode,working_set_mb,private_mb,cpu_percent,auto_confirmed_by_user\r\n", Encoding.UTF8);
        var mode = pane.IsHidden ? "hidden" : "visible";
        // 10 * 1024 * 1024 = 10,485,760 bytes. A larger file is moved to the .previous name,
        // replacing any earlier one, so at most two files exist. A fresh file holding only the
        // header then takes its place before this row is appended.
        if (new FileInfo(path).Length > 10 * 1024 * 1024)
        {
            var previous = path + ".previous";
            File.Move(path, previous, overwrite: true);
            File.WriteAllText(path, "timestamp_utc,tab_name,mode,working_set_mb,private_mb,cpu_percent,auto_confirmed_by_user\r\n", Encoding.UTF8);
        }
        // Invariant formatting keeps a dot as the decimal mark in any culture, so 412.35 MB is
        // written as 412.4 and not 412,4, which would split the column. The auto_confirmed_by_user
        // column is left empty, so the row ends with a trailing comma.
        var row = FormattableString.Invariant($"{DateTime.UtcNow:O},{Csv(pane.Profile.Label)},{mode},{pane.EstimatedMemoryMb:0.0},{pane.PrivateMemoryMb:0.0},{pane.EstimatedCpuPercent:0.0},\r\n");
        File.AppendAllText(path, row, Encoding.UTF8);
    }

    /// <summary>
    /// Builds fixed header lines that explain what each metric does and does not mean, then one
    /// block per pane in the order given, then the paths of both history files.
    /// </summary>
    public static string Summary(IEnumerable<SessionPane> sessions)
    {
        var builder = new StringBuilder();
        builder.AppendLine("MelriRix · Multi Proxy V0.7.3 — báo cáo tài nguyên");
        builder.AppendLine("UTC: " + DateTime.UtcNow.ToString("O"));
        builder.AppendLine("Mục tiêu người dùng: khoảng 400 MB/acc; KHÔNG phải giới hạn cứng hay mức đã đạt.");
        builder.AppendLine("Working set: tổng bộ nhớ thường trú của các tiến trình WebView2, có thể tính trùng vùng dùng chung.");
        builder.AppendLine("Private bytes: bộ nhớ riêng đã cấp cho tiến trình, KHÔNG giống RAM hệ thống thực dùng.");
        builder.AppendLine("Auto server: chỉ báo xác nhận chuyển giao của server; không xác minh đang đánh/hồi máu liên tục.");
        builder.AppendLine();
        foreach (var pane in sessions)
        {
            builder.AppendLine($"Tab: {pane.Profile.Label}");
            // Only the proxy scheme is printed and never the host, so the report does not expose
            // the proxy address; direct mode gets its own wording.
            builder.AppendLine($"  Proxy: {(pane.Profile.ProxyMode == "direct" ? "trực tiếp" : pane.Profile.ProxyMode.ToUpperInvariant() + " (đã ẩn IP)")}");
            builder.AppendLine($"  Trạng thái: {pane.StatusText}");
            // Hidden takes precedence over started, and a pane that is neither is reported as not
            // yet opened.
            builder.AppendLine($"  Chế độ: {(pane.IsHidden ? "ẩn" : pane.IsStarted ? "hiện" : "chưa mở")}");
            // These interpolations use the current culture, unlike Append, so numbers here follow
            // the user's regional format; the report is meant for reading, not parsing.
            builder.AppendLine($"  RAM working set: {pane.EstimatedMemoryMb:0} MB (đỉnh {pane.PeakMemoryMb:0} MB)");
            builder.AppendLine($"  Bộ nhớ private: {pane.PrivateMemoryMb:0} MB (đỉnh {pane.PeakPrivateMemoryMb:0} MB)");
            builder.AppendLine($"  CPU: {pane.EstimatedCpuPercent:0.0}% tổng máy");
            builder.AppendLine($"  Trần CPU nền: {pane.Profile.BackgroundCpuPercent}% · {pane.CpuLimitStatus}");
            builder.AppendLine($"  Nền trình duyệt: {pane.Profile.NativeBackgroundMode} (không ép rAF/FPS, timer hoặc WebGL; thay đổi cần mở lại phiên)");
            builder.AppendLine($"  Giữ nhịp Auto nền: {pane.Profile.BackgroundAutoPriority} (vẫn trần CPU, giữ hàm game, chặn WebGL ra màn hình)");
            builder.AppendLine($"  FPS nền tăng thêm: {pane.Profile.BackgroundFpsBoost} (mục tiêu, không phải FPS đo thực tế)");
            builder.AppendLine($"  Tiến trình trong nhóm CPU riêng: {pane.RemoteCpuGroupCount}");
            builder.AppendLine($"  Thử ưu tiên timer nền: {pane.Profile.KeepBackgroundTimers}");
            builder.AppendLine($"  RAM thấp khi ẩn (đặt cấu hình): {pane.Profile.LowMemoryWhenHidden}");
            builder.AppendLine($"  RAM thấp đã đặt mức API: {pane.MemoryLowApplied} (không xác nhận RAM đã xuống 400 MB)");
            builder.AppendLine($"  Nền nhẹ bỏ vẽ 3D: {pane.Profile.BackgroundCpuSaver} · {pane.PerformanceStatusText}");
            // DateTime.MinValue marks a pane that has never been probed, and it is shown as a
            // placeholder instead of a year-one timestamp.
            builder.AppendLine($"  Kiểm tra phản hồi trang lúc: {(pane.LastBackgroundProbeUtc == DateTime.MinValue ? "chưa có" : pane.LastBackgroundProbeUtc.ToString("O"))}");
            builder.AppendLine($"  Phản hồi renderer: {pane.LastBackgroundProbe} (KHÔNG xác minh Auto/nhặt)");
            builder.AppendLine("  " + pane.SaleStatusText);
            builder.AppendLine("  " + pane.ExitIpStatus + " (thời điểm: " + pane.ExitIpCheckedUtc.ToString("O") + ")");
        }
        builder.AppendLine();
        builder.AppendLine("Lịch sử: " + PathOnDisk);
        builder.AppendLine("Mốc EXP/đồ (thủ công, không tự đọc server): " + FarmCheckpointHistory.PathOnDisk);
        return builder.ToString();
    }
}
