/*
 * Verifies a licence key by posting it with the machine name to a server taken from app settings,
 * and keeps the expiry the server granted in an instance only Check can create. The key is kept
 * per user, encrypted with DPAPI under the profile root, and LoadKey turns any read or decrypt
 * failure into "", which every caller treats as no key. TryLoad checks the saved key silently;
 * OpenManager falls back to KeyDialog and saves a key only after the server accepts it. Both set
 * the static _active that ShowStatus reports.
 */
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DravaLia;

/// <summary>
/// A key checked with the vendor's licence server (app setting LicenseServer, no default). The
/// instance holds the expiry the server granted; nothing else makes one.
/// </summary>
internal sealed class CommercialLicense
{
    private const string Contact = "ZaLo+84000000000 · LINE:SampleVendor";
    /// <summary>
    /// The last licence accepted in this process; ShowStatus shows its expiry only while it is
    /// still current.
    /// </summary>
    private static CommercialLicense? _active;
    private readonly DateTime _expiresUtc;

    private CommercialLicense(DateTime expiresUtc) => _expiresUtc = expiresUtc;

    private static string KeyPath => Path.Combine(ProfileStore.Root, "license.dat");

    /// <summary>
    /// Compares against the clock on every call, so an instance becomes stale once its expiry
    /// passes; nothing renews it.
    /// </summary>
    public bool IsCurrent() => DateTime.UtcNow < _expiresUtc;

    /// <summary>Checks the saved key with the server, without UI.</summary>
    public static bool TryLoad([MaybeNullWhen(false)] out CommercialLicense license, out string message)
    {
        license = null;
        var key = LoadKey();
        // With no saved key no request is made.
        if (key == "") { message = "Chưa có key đã lưu."; return false; }
        if (!Check(ConfigurationManager.AppSettings["LicenseServer"], key, out license, out message)) return false;
        _active = license;
        return true;
    }

    /// <summary>
    /// Uses the saved key if the server accepts it; otherwise asks for one. False when the dialog
    /// is cancelled or the key is refused (the reason is shown).
    /// </summary>
    public static bool OpenManager([MaybeNullWhen(false)] out CommercialLicense license)
    {
        var saved = LoadKey();
        var note = "";
        // If the server refuses the saved key, note carries the reason into the dialog, which
        // opens with that key filled in.
        if (saved != "" && TryLoad(out license, out note)) return true;
        using var dialog = new KeyDialog(saved, note);
        license = null;
        if (dialog.ShowDialog() != DialogResult.OK) return false;
        // The typed key is checked once; on refusal a warning shows the reason and nothing is
        // saved, so any earlier saved key stays on disk.
        if (!Check(ConfigurationManager.AppSettings["LicenseServer"], dialog.Key, out license, out var message))
        {
            MessageBox.Show(message, Contact, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // Saved only after acceptance; SaveKey stores the trimmed key.
        SaveKey(dialog.Key);
        _active = license;
        return true;
    }

    public static void ShowStatus(IWin32Window owner)
    {
        var key = LoadKey();
        // False when no licence was accepted or it has expired.
        var active = _active?.IsCurrent() == true;
        var text = $"Key: {(key == "" ? "(chưa có)" : Mask(key))}\n"
            + $"Trạng thái: {(active ? "Đang hoạt động" : "Chưa có bản quyền đang hoạt động")}\n"
            + $"Hết hạn: {(active ? _active!._expiresUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : "—")}\n"
            + $"Liên hệ: {Contact}";
        MessageBox.Show(owner, text, "Thông tin bản quyền", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Asks <paramref name="server"/> about <paramref name="key"/>. Only valid:true with a future
    /// expiry passes; a missing server refuses without a request.
    /// </summary>
    internal static bool Check(string? server, string key, [MaybeNullWhen(false)] out CommercialLicense license, out string message)
    {
        license = null;
        if (string.IsNullOrWhiteSpace(key)) { message = "Chưa nhập key."; return false; }
        if (string.IsNullOrWhiteSpace(server)) { message = "Key bị từ chối: chưa cấu hình máy chủ bản quyền (LicenseServer)."; return false; }
        HttpResponseMessage response;
        string body;
        try
        {
            // Task.Run keeps the wait off the UI thread's synchronization context.
            (response, body) = Task.Run(async () =>
            {
                // After 10 seconds the request is cancelled; the timeout surfaces as
                // TaskCanceledException and is reported as a connection failure.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                // Trailing slashes are stripped so the path is joined with exactly one slash; the
                // key is trimmed before sending.
                var r = await http.PostAsJsonAsync(server!.TrimEnd('/') + "/api/license/verify",
                    new { key = key.Trim(), machine = Environment.MachineName }).ConfigureAwait(false);
                return (r, await r.Content.ReadAsStringAsync().ConfigureAwait(false));
            }).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException or InvalidOperationException)
        {
            message = $"Không kết nối được máy chủ bản quyền: {ex.Message}";
            return false;
        }
        using (response)
        {
            try
            {
                // The body is parsed whatever the status code, so a message the server sends with
                // an error response still reaches the user.
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                var serverMessage = root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
                // All four conditions must hold: success status, valid exactly true, expiresUtc a
                // parseable date string, and that date in the future. Example: valid true with a
                // past expiry is refused.
                if (response.IsSuccessStatusCode
                    && root.TryGetProperty("valid", out var valid) && valid.ValueKind == JsonValueKind.True
                    && root.TryGetProperty("expiresUtc", out var e) && e.ValueKind == JsonValueKind.String
                    && e.TryGetDateTimeOffset(out var expires) && expires.UtcDateTime > DateTime.UtcNow)
                {
                    license = new CommercialLicense(expires.UtcDateTime);
                    message = serverMessage ?? "";
                    return true;
                }
                // With no usable server message the status code is shown instead, e.g. "Key bị từ
                // chối: HTTP 403".
                message = $"Key bị từ chối: {(string.IsNullOrWhiteSpace(serverMessage) ? $"HTTP {(int)response.StatusCode}" : serverMessage)}";
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                // A body that is not JSON, or a root that is not an object, ends here as a
                // refusal.
                message = $"Key bị từ chối: máy chủ trả lời không hợp lệ (HTTP {(int)response.StatusCode}).";
            }
            return false;
        }
    }

    private static string LoadKey()
    {
        try
        {
            if (!File.Exists(KeyPath)) return "";
            // DPAPI with CurrentUser scope: a file written by another Windows user fails to
            // decrypt and reads as no key.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(KeyPath), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return "";
        }
    }

    private static void SaveKey(string key)
    {
        Directory.CreateDirectory(ProfileStore.Root);
        File.WriteAllBytes(KeyPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(key.Trim()), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Keys of up to 8 characters are fully masked; longer ones keep their first and last 4.
    /// Example: a 12-character key shows 4 characters, 4 dots, 4 characters.
    /// </summary>
    private static string Mask(string key) => key.Length <= 8
        ? new string('•', key.Length)
        : key.Substring(0, 4) + new string('•', key.Length - 8) + key.Substring(key.Length - 4);

    private sealed class KeyDialog : Form
    {
        private readonly TextBox _key;
        private readonly Label _note;
        /// <summary>
        /// Trimmed, so a key of only spaces counts as empty in Submit.
        /// </summary>
        public string Key => _key.Text.Trim();

        public KeyDialog(string saved, string note)
        {
            Text = "Bản quyền · " + Contact;
            ClientSize = new(520, 230);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = StudioTheme.Surface;
            ForeColor = StudioTheme.Text;
            Font = new("Segoe UI", 10);
            _key = new() { Text = saved, Dock = DockStyle.Fill, BackColor = StudioTheme.Background, ForeColor = StudioTheme.Text };
            _note = StudioTheme.Label(note, 9, color: StudioTheme.Muted);
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(20), ColumnCount = 1, RowCount = 4 };
            foreach (var height in new[] { 40, 36, 50, 45 })
                root.RowStyles.Add(new(SizeType.Absolute, height));
            root.Controls.Add(StudioTheme.Label("Nhập key bản quyền", 14, true), 0, 0);
            root.Controls.Add(_key, 0, 1);
            root.Controls.Add(_note, 0, 2);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            var ok = StudioTheme.Button("Kích hoạt", (_, _) => Submit(), 120, true);
            var cancel = StudioTheme.Button("Thoát", (_, _) => DialogResult = DialogResult.Cancel, 100);
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            root.Controls.Add(buttons, 0, 3);
            Controls.Add(root);
            // Enter activates, Escape cancels.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        // An empty key stays in the dialog with its message; anything else goes to the server.
        private void Submit()
        {
            if (Key == "") { _note.Text = "Chưa nhập key."; _note.ForeColor = StudioTheme.Accent; return; }
            DialogResult = DialogResult.OK;
        }
    }
}
