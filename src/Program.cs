/*
 * Chooses one of three start modes from the command line: a session worker, a per-account recovery
 * window, or the main manager, each run only after a licence check. In manager mode a one-second
 * timer polls the licence and closes the main form once it is no longer current.
 */
namespace DravaLia;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // Only an exact two-argument form selects a special mode; any other arguments fall through
        // to the manager.
        if (args.Length == 2 && args[0] == "--session-worker")
        {
            if (!CommercialLicense.TryLoad(out var workerLicense, out _)) return;
            SessionWorker.Run(args[1], workerLicense.IsCurrent);
            return;
        }
        // The per-account recovery window, started with the profile id, behind the licence too.
        if (args.Length == 2 && args[0] == "--personal-account")
        {
            if (CommercialLicense.TryLoad(out _, out _)) PersonalAccountHost.Run(args[1]);
            return;
        }
        if (!CommercialLicense.OpenManager(out var license)) return;
        using var main = new MainForm();
        using var timer = new System.Windows.Forms.Timer { Interval = 1000 };
        timer.Tick += (_, _) =>
        {
            // The first failed check stops the timer before closing, so the expiry message is
            // shown once.
            if (license.IsCurrent()) return;
            timer.Stop();
            main.CloseForLicense();
            MessageBox.Show("Key đã hết hạn. Mở lại ứng dụng để nhập key mới.", "ZaLo+84000000000 · LINE:SampleVendor");
        };
        timer.Start();
        Application.Run(main);
    }
}
