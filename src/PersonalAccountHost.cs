/*
 * Runs one account's recovery window as its own process: it checks the profile id, loads that
 * profile and claims a per-profile lock, so a second window for the same account is refused. It
 * then builds a SessionPane with a tray icon, a menu and a two-second timer that refreshes the
 * pane and writes a live status JSON file. Closing the window and the exit menu item both go
 * through one End step that stops the timer, hides the icon, stops the pane and ends the message
 * loop.
 */
using System.Security.Principal;
using System.Text.Json;

namespace DravaLia;

internal static class PersonalAccountHost
{
    internal static void Run(string profileId)
    {
        // An id that is not a 32-digit hex Guid ends the process quietly, with no message.
        if (!Guid.TryParseExact(profileId, "N", out _))
        {
            return;
        }
        List<AccountProfile> profileData;
        try { profileData = ProfileStore.Load(); }
        catch (IOException ex) { MessageBox.Show(ex.Message); return; }
        // SingleOrDefault throws if two profiles share this id.
        var profile = profileData.SingleOrDefault(p => p.Id == profileId);
        if (profile is null)
        {
            return;
        }
        // The mutex is requested at creation; own comes back false when another holder already has
        // it.
        using var mutex = new Mutex(true, "Local\\MelriRix.PersonalAccount." + profileId, out bool own);
        // Off Windows the mutex holds only inside this process; a byte-range lock on a file, as
        // ProfileStore takes, keeps out a second process.
        FileStream? held = null;
        // A failure to take the file lock is treated the same as another instance owning the
        // account.
        try { if (own && !ProfileStore.IsWindows) held = ProfileStore.LockFile("personal." + profileId + ".lock", 0); }
        catch (IOException) { own = false; }
        using var fileLock = held;
        // Reached when either lock belongs to someone else; the user is told this account's
        // recovery window is already open.
        if (!own)
        {
            MessageBox.Show("Cửa sổ khôi phục của tài khoản này đang mở.");
            return;
        }
        using var budget = BrowserCpuLimiter.ForDedicatedWorker();
        var pane = new SessionPane(profile) { IsDedicatedWorker = true };
        pane.AttachWorkerBudget(budget);
        using var window = pane.EnsureAccountWindow();
        using var context = new ApplicationContext(window);
        using var timer = new System.Windows.Forms.Timer { Interval = 2000 };
        using var menu = new ContextMenuStrip();
        using var tray = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = ("Yulgang cá nhân v2.5.13 · " + profile.Label)
                .Substring(0, Math.Min(63, ("Yulgang cá nhân v2.5.13 · " + profile.Label).Length)),
            ContextMenuStrip = menu,
            Visible = true
        };
        // ending lets End run only once, even when FormClosed follows the exit item; reading keeps
        // ticks from overlapping while their awaits are pending.
        bool ending = false;
        bool reading = false;
        void End()
        {
            if (ending) return;
            ending = true;
            timer.Stop();
            tray.Visible = false;
            pane.StopSilently();
            pane.DisposeAccountWindow();
            context.ExitThread();
        }
        tray.ContextMenuStrip.Items.Add("Hiện cửa sổ tài khoản", null, (_, _) => pane.ShowGame());
        tray.ContextMenuStrip.Items.Add("Sửa tải / nối lại", null, async (_, _) => await pane.RetryConnectionAsync());
        tray.ContextMenuStrip.Items.Add("Nhật ký kết nối", null, (_, _) => pane.ShowConnectionHistory());
        tray.ContextMenuStrip.Items.Add("Thoát riêng tài khoản này", null, (_, _) => End());
        tray.DoubleClick += (_, _) => pane.ShowGame();
        timer.Tick += async (_, _) =>
        {
            if (reading || ending) return;
            reading = true;
            try
            {
                await pane.RefreshNpcTripAsync();
                await pane.RefreshBackgroundRecoveryAsync();
                await pane.RefreshConnectionAsync();
                await PartyPresenceCoordinator.RefreshAsync(pane);
                pane.UpdateResourceStats();
                await pane.RefreshAutoSaleStatusAsync();
                string path = Path.Combine(ProfileStore.Root, "diagnostics", "connections", profile.Id + ".live.json");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var live = new
                {
                    UpdatedUtc = DateTime.UtcNow, ProcessId = Environment.ProcessId, AppVersion = "2.5.13",
                    Connection = pane.Connection, pane.LiveConnection.Phase, pane.LiveConnection.ModuleFailed,
                    pane.LiveConnection.ModuleAsset, pane.LiveConnection.Error, pane.LiveConnection.Paused,
                    pane.LiveConnection.PartyActive, pane.BrowserProcessId, Status = pane.StatusText, Sale = pane.SaleStatusText
                };
                // Writing to a .tmp file and then moving it over the target keeps readers from
                // seeing a half-written status file.
                File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(live));
                File.Move(path + ".tmp", path, true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException
                or System.Runtime.InteropServices.COMException) {}
            finally { reading = false; }
        };
        // The timer starts only after the pane has started, so no refresh tick runs before that.
        window.Shown += async (_, _) => { await pane.StartOrShowAsync(); timer.Start(); };
        window.FormClosed += (_, _) => End();
        Application.Run(context);
        tray.Visible = false;
    }
}
