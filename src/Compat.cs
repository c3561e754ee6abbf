// What .NET 8 has and net48 (with Polyfill) lacks, so the call sites stay as they are.
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace DravaLia;

internal static class ApplicationConfiguration
{
    // What the .NET Windows Forms generator emits.
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class FrameworkCompat
{
    // Windows shows the cue banner through EM_SETCUEBANNER; elsewhere the hint is not drawn. It never
    // becomes the box's Text.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : "";
            set
            {
                Placeholders.Remove(box);
                Placeholders.Add(box, value ?? "");
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    box.HandleCreated += (_, _) => SendMessage(box.Handle, 0x1501, (IntPtr)1, value ?? "");
            }
        }
    }

    extension(PipeOptions)
    {
        // net48 has no such flag and throws on unknown ones; a pipe is already limited to the
        // creating user's rights by its default security there.
        public static PipeOptions CurrentUserOnly => PipeOptions.None;
    }

    extension(TcpListener listener)
    {
        public async Task<TcpClient> AcceptTcpClientAsync(CancellationToken token)
        {
            using (token.Register(listener.Stop))
            {
                try { return await listener.AcceptTcpClientAsync(); }
                catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
            }
        }
    }

    extension(string text)
    {
        public string Replace(string oldValue, string newValue, StringComparison comparison)
        {
            var result = new System.Text.StringBuilder();
            int start = 0, found;
            while (oldValue.Length > 0 && (found = text.IndexOf(oldValue, start, comparison)) >= 0)
            {
                result.Append(text, start, found - start).Append(newValue);
                start = found + oldValue.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
}
