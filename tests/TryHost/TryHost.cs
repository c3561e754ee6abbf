// Starts the program behind its licence, for tests and tries: the main window, or a session worker when
// RemoteSession starts this same file with --session-worker.
using DravaLia;

internal static class TryHost
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (args.Length == 2 && args[0] == "--session-worker") { SessionWorker.Run(args[1]); return; }
        if (args.Length == 2 && args[0] == "--personal-account") { PersonalAccountHost.Run(args[1]); return; }
        System.Windows.Forms.Application.Run(new MainForm());
    }
}
