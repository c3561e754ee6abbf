using System.IO;

namespace DravaLia;

/// <summary>
/// The saved gift-code list: one code per line in giftcodes.txt under ProfileStore.Root.
/// </summary>
internal static class GiftCodeListStore
{
    private const int MaxCodes = 100;
    internal const int MaxLength = 128;

    internal static string FileAt(string root) => Path.Combine(root, "giftcodes.txt");

    /// <summary>
    /// Trims every line and skips blank ones. A code is 1..128 letters (A-Z, a-z), digits, '-' or '_';
    /// duplicates are merged case-insensitively (the first spelling is kept) and counted.
    /// </summary>
    internal static GiftCodeListParse Parse(string text)
    {
        var result = new GiftCodeListParse();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var lines = (text ?? "").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var code = lines[i].Trim();
            if (code.Length == 0) continue;
            if (code.Length > MaxLength || !code.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_'))
                result.Errors.Add($"Dòng {i + 1}: giftcode chỉ gồm chữ, số, - hoặc _ và dài tối đa {MaxLength} ký tự.");
            else if (!seen.Add(code)) result.DuplicateCount++;
            else result.Codes.Add(code);
        }
        if (result.Codes.Count > MaxCodes)
            result.Errors.Add($"Tối đa {MaxCodes} giftcode; danh sách đang có {result.Codes.Count} mã.");
        return result;
    }

    internal static IEnumerable<string> Load() => LoadAt(ProfileStore.Root);

    /// <summary>
    /// Returns the saved lines as they are (trimmed, blank lines skipped); a missing file gives an
    /// empty list.
    /// </summary>
    internal static IEnumerable<string> LoadAt(string root)
    {
        var path = FileAt(root);
        if (!File.Exists(path)) return [];
        return File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
    }

    internal static void Save(List<string> codes) => SaveAt(codes, ProfileStore.Root);

    /// <summary>
    /// Writes a temp file and moves it over the list, so a failed write leaves the old list whole.
    /// </summary>
    internal static void SaveAt(List<string> codes, string root)
    {
        Directory.CreateDirectory(root);
        var path = FileAt(root);
        var temp = path + ".tmp";
        File.WriteAllLines(temp, codes);
        File.Move(temp, path, true);
    }
}
