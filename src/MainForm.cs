/*
 * Runs the main WinForms window that manages a list of game account sessions. Each session is a
 * SessionPane with a card on the dashboard, and the profiles are saved as one list through
 * ProfileStore. _sessions, _cards and _selectedPane are shared by every handler: cards, footer,
 * slot dialog and batch commands all read them, and each add or remove path updates them together.
 * A 10-second timer samples resources, appends history every 60 seconds, probes hidden sessions
 * every 120 seconds, refreshes the footer and tries to re-form remembered parties. Async batch
 * commands are kept from overlapping by bool flags or epoch counters. Closing the window hides it
 * to the tray; sessions are torn down only after ExitCompletely or CloseForLicense sets
 * _exitRequested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DravaLia
{
    /// <summary>
    /// Owns every SessionPane it creates: panes are added only through AddProfileTab, removed only
    /// through RemoveSession, and stopped and disposed in the FormClosed handler.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Maps "leaderProfileId:peerProfileId" to the UTC time before which no new invite is sent
        /// for that pair; this class only adds or overwrites entries.
        /// </summary>
        private readonly Dictionary<string, DateTime> _partyRestoreRequests = new();
        /// <summary>
        /// Set while a restore pass runs, so a timer tick that fires during an awaited invite does
        /// not start a second pass over the same peers.
        /// </summary>
        private bool _restoringParties;
        /// <summary>
        /// Imports accounts in two stages: the whole merged list is saved first, and tabs are
        /// created only after the save succeeds, so the UI never shows accounts that are not on
        /// disk.
        /// </summary>
        private void ShowAccountImportDialog()
        {
            // The dialog receives the current profiles so it can take existing accounts into
            // account while the user edits the import.
            using var dialog = new AccountImportDialog(_sessions.Select(s => s.Profile));
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result == null) return;
            // The snapshot is taken after the dialog closes, so the merge plan and the saved list
            // are built from the same set of live profiles.
            var liveSnapshot = _sessions.Select(s => s.Profile).ToArray();
            // The plan separates NewProfiles, which get tabs, from ExistingAccounts, which are
            // only counted in the messages and keep their stored data.
            var plan = AccountImport.CreatePlan(
                dialog.Result,
                liveSnapshot);
            // When every imported account already exists, nothing is saved and no tab is added;
            // the user only sees how many were skipped.
            if (plan.NewProfiles.Count == 0)
            {
                MessageBox.Show(this,
                    $"Không có tài khoản mới. Đã bỏ qua {plan.ExistingAccounts.Count} tài khoản đã có.",
                    "Nhập danh sách");
                return;
            }

            // Keep import transactional: if secure persistence fails, remove
            // only credentials created by this attempt and do not disturb
            // pre-existing accounts that were skipped by the merge plan.
            try
            {
                // The saved list is the live snapshot followed by the new profiles, so a failure
                // leaves the previous file contents as the last successful save.
                ProfileStore.Save(liveSnapshot.Concat(plan.NewProfiles));
            }
            catch (Exception ex)
            {
                // On a failed save, the stored credential of each new profile is deleted and its
                // in-memory password is blanked; a failed delete is swallowed so the loop still
                // reaches every remaining profile.
                foreach (AccountProfile profile in plan.NewProfiles)
                {
                    try { GameCredentialStore.Delete(profile); } catch { }
                    profile.GamePassword = "";
                }
                MessageBox.Show(this,
                    "Chưa lưu được danh sách; chưa thêm tab mới.\nKiểm tra quyền ghi/dung lượng rồi nhập lại.\nLoại lỗi: " + ex.GetType().Name,
                    "Nhập danh sách", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Layout is suspended while many cards are added, so the account list is laid out once
            // instead of once per profile.
            _accounts.SuspendLayout();
            try
            {
                foreach (AccountProfile profile in plan.NewProfiles) AddProfileTab(profile);
            }
            finally
            {
                // ResumeLayout(true) applies the layout that was held back, even when
                // AddProfileTab throws partway through.
                _accounts.ResumeLayout(true);
            }
            // Refreshes the counts and RAM totals once, after all new tabs exist.
            UpdateFooter();
            MessageBox.Show(this,
                $"Đã lưu {plan.NewProfiles.Count} tài khoản mới.\n" +
                $"Bỏ qua {plan.ExistingAccounts.Count} tài khoản đã có; giữ nguyên dữ liệu của các acc đó.\n\n" +
                "Các acc mới dùng mạng gốc. Chọn Proxy để đổi riêng từng acc khi cần.",
                "Nhập danh sách xong",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        /// <summary>
        /// Re-forms a party after reconnects. For each in-world peer that has lost its party, it
        /// finds the single live leader whose authentic member list includes that peer and asks
        /// that leader to invite it, throttled per leader/peer pair.
        /// </summary>
        private async Task RestoreRememberedPartiesAsync()
        {
            // Skips the pass if one is still awaiting an invite or the form is gone; the flag is
            // cleared in finally, so an exception does not block later ticks.
            if (_restoringParties || IsDisposed) return;
            _restoringParties = true;
            try
            {
            // One timestamp is used for every age and throttle comparison in the pass, so all
            // peers are judged against the same moment.
            var now = DateTime.UtcNow;
            // A null preference means any matching leader may invite; otherwise only the preferred
            // leader profile is used.
            var preference = PartyRestorePreference.Load();
            // Candidates must be started, opted in, in world, not paused or failed or loading,
            // with a WorldId in 1..65535, and their saved recovery data must match the live
            // connection.
            var live = _sessions
                .Where(p => p.IsStarted
                    && p.Profile.AutoRestoreParty
                    && p.Connection.InWorld
                    && !p.LiveConnection.PartyPaused
                    && !p.LiveConnection.ModuleFailed
                    && !p.LiveConnection.Loading
                    && p.LiveConnection.WorldId > 0
                    && p.LiveConnection.WorldId <= 65535
                    // A live frame is authoritative; a PT packet that was saved
                    // earlier but stopped decoding must not reinvite someone.
                    && p.LastRecovery.Matches(p.LiveConnection))
                .ToArray();
            // The same filtered set serves as the list of peers to restore and as the pool
            // searched for their leader.
            foreach (SessionPane peer in live)
            {
                var snapshot = peer.LiveConnection;
                var saved = peer.LastRecovery;
                // Skips peers already in a party, peers with an invite pending from some leader,
                // peers with no remembered leader, and peers that were the leader themselves.
                if (snapshot.PartyActive || snapshot.IncomingLeader.Length != 0
                    || saved.PartyLeader.Length == 0 || saved.PartyLeader == snapshot.Character) continue;
                // Give the first inviter eight seconds to send the only invite.
                // Reinviting unconditionally creates duplicate invites from
                // multiple followers. Very stale recovery data is never used.
                if (peer.Connection.ConnectedUtc is not { } connectedUtc
                    || now - connectedUtc < TimeSpan.FromSeconds(8)
                    || now - connectedUtc > TimeSpan.FromMinutes(5)) continue;
                // Example: peer "B" on server 2, channel 3 remembers leader "A"; the only match is
                // a pane whose live character is "A", on another account, on server 2 channel 3,
                // whose own recovery lists leader "A" with "B" as a member, and that is either not
                // in a party or leads one as "A".
                var matches = live.Where(p => p.LiveConnection.Character == saved.PartyLeader
                    && p.LiveConnection.Account != snapshot.Account
                    && p.LiveConnection.ServerId == snapshot.ServerId
                    && p.LiveConnection.ChannelId == snapshot.ChannelId
                    // The leader's last authentic party PLAYER list must contain
                    // this peer.
                    && p.LastRecovery.PartyLeader == saved.PartyLeader
                    && p.LastRecovery.PartyMembers.Contains(snapshot.Character)
                    // The leader row must not disagree with the authentic
                    // PLAYER list already held locally.
                    && (!p.LiveConnection.PartyActive || p.LiveConnection.PartyLeader == saved.PartyLeader))
                    .ToArray();
                // Zero matches means no qualified leader is online; two or more is ambiguous, so
                // no one is invited rather than guessing.
                if (matches.Length != 1) continue;
                var leader = matches[0];
                // With a saved preference, a match from any other leader profile is ignored for
                // this pass.
                if (preference is not null && leader.Profile.Id != preference.LeaderProfileId) continue;
                // The key pairs profile Ids, not character names, so renamed characters still map
                // to the same throttle entry.
                string requestKey = leader.Profile.Id + ":" + peer.Profile.Id;
                // Example: an invite at 12:00:00 stores 12:00:45; ticks at :10, :20, :30 and :40
                // skip this pair, and the tick at about 12:00:50 may invite again if the peer is
                // still outside a party.
                if (_partyRestoreRequests.TryGetValue(requestKey, out var lastRequest)
                    && now < lastRequest) continue;
                // The stamp is written before the await, so an invite that throws or hangs still
                // blocks repeats for 45 seconds.
                _partyRestoreRequests[requestKey] = now.AddSeconds(45);
                // Invites are awaited one at a time, so a single pass sends at most one invite per
                // peer and does not flood one leader with parallel requests.
                await leader.InviteRememberedPartyAsync(new PartyRestorePeer
                {
                    Name = snapshot.Character,
                    WorldId = snapshot.WorldId,
                    ServerId = snapshot.ServerId,
                    ChannelId = snapshot.ChannelId,
                    ConnectedUtc = peer.Connection.ConnectedUtc
                });
            }
            }
            finally { _restoringParties = false; }
        }
        /// <summary>
        /// Sums working-set samples across panes, keeping only the largest value per key, so a key
        /// reported by several panes counts once. Example: pane A reports key 10 at 200 MB and key
        /// 11 at 100 MB, pane B reports key 10 at 210 MB; the total is 210 + 100 = 310 MB.
        /// </summary>
        private double TotalMemoryMb => _sessions
            .SelectMany(p => p.WorkingSetSamples)
            .GroupBy(p => p.Key)
            .Sum(g => g.Max(p => p.Value)) / 1048576.0;
        private static readonly Color Bg = StudioTheme.Background;
        private static readonly Color Surface = StudioTheme.Surface;
        private static readonly Color Accent = StudioTheme.Accent;
        private readonly TabControl _tabs = new StudioTabs();
        /// <summary>
        /// Holds one card per session in _sessions order; its width drives ResizeAccountRows.
        /// </summary>
        private readonly FlowLayoutPanel _accounts = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoScroll = true,
            Padding = new Padding(7),
            BackColor = Surface
        };
        private readonly Label _status = new()
        {
            ForeColor = Color.Gainsboro,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        };
        /// <summary>
        /// Order is insertion order; it sets card order, batch start order and the fallback slot
        /// numbers in RefreshSlotRows.
        /// </summary>
        private readonly List<SessionPane> _sessions = [];
        /// <summary>
        /// Null when nothing is selected or after the selected pane is removed; the footer then
        /// shows the overview label.
        /// </summary>
        private SessionPane? _selectedPane;
        /// <summary>
        /// Tracks exit-IP reservations by profile Id; panes reach it only through the ReserveExitIp
        /// and ReleaseExitIp callbacks set in AddProfileTab.
        /// </summary>
        private readonly ExitIpRegistry _exitIps = new();
        /// <summary>
        /// Stores only the three labels UpdateCard rewrites; the card panel itself is reached
        /// through Name.Parent.
        /// </summary>
        private readonly Dictionary<SessionPane, (Label Name, Label Proxy, Label State)> _cards = new();
        /// <summary>
        /// Drives sampling, history, heartbeat probes, footer updates and party restore every 10
        /// seconds.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 10000 };
        /// <summary>
        /// True while the tick loop updates panes, so pane Changed events during sampling do not
        /// each queue a footer refresh.
        /// </summary>
        private bool _samplingResources;
        /// <summary>
        /// MinValue makes the first tick write a history sample immediately.
        /// </summary>
        private DateTime _lastHistorySampleUtc = DateTime.MinValue;
        private readonly NotifyIcon _tray;
        private bool _exitRequested;
        /// <summary>
        /// Stops a second "start all" run from interleaving with one that is still awaiting a pane.
        /// </summary>
        private bool _batchStarting;
        /// <summary>
        /// Checked between panes by StartAllAsync; set by the cancel menu item and by both exit
        /// paths.
        /// </summary>
        private bool _cancelBatch;
        /// <summary>
        /// True while ProbeHiddenSessionsAsync runs, so a 120-second tick never starts an
        /// overlapping probe.
        /// </summary>
        private bool _heartbeatRunning;
        private bool _footerRefreshQueued;
        private bool _hidingAll;
        /// <summary>
        /// Fires 100 ms after the first queued request, merging a burst of pane changes into one
        /// footer update.
        /// </summary>
        private readonly System.Windows.Forms.Timer _footerRefreshTimer = new() { Interval = 100 };
        private DateTime _lastHeartbeatUtc = DateTime.MinValue;
        private readonly TextBox _search;
        private readonly Label _accountCount;
        private readonly Label[] _metrics;
        private readonly Label _ramSummary;
        private readonly Label _emptyList;
        /// <summary>
        /// Guards ResizeAccountRows against re-entry when changing card widths or AutoScroll raises
        /// SizeChanged again.
        /// </summary>
        private bool _resizingRows;
        /// <summary>
        /// Incremented by each SetAllRam170 call; an older call still looping sees the newer number
        /// and stops.
        /// </summary>
        private int _ram170BatchEpoch;
        /// <summary>
        /// Same role as _ram170BatchEpoch, for SetAllLowMemory.
        /// </summary>
        private int _lowMemoryBatchEpoch;
        /// <summary>
        /// Kept so a second click brings the existing non-modal dialog forward instead of opening
        /// another one.
        /// </summary>
        private GiftCodeDialog? _giftCodesDialog;
        private Form? _launcher;
        private bool _checkingAllIps;
        private Form? _slotActions;
        private FlowLayoutPanel? _slotRows;
        /// <summary>
        /// Builds the window, wires the tray icon, close handling, profile loading on Shown and the
        /// periodic timer, then starts the timer.
        /// </summary>
        public MainForm()
        {
            _search = new TextBox { PlaceholderText = "Tìm tài khoản hoặc proxy…", BorderStyle = BorderStyle.FixedSingle, BackColor = StudioTheme.Raised, ForeColor = StudioTheme.Text, Dock = DockStyle.Fill };
            _accountCount = StudioTheme.Label("TÀI KHOẢN · 0", 9, true, StudioTheme.Muted);
            // Four large labels; RefreshDashboard fills them in this index order: total, in game,
            // hidden, RAM.
            _metrics = Enumerable.Range(0, 4).Select(_ => StudioTheme.Label("0", 25, bold: true)).ToArray();
            _ramSummary = StudioTheme.Label("RAM thấp: 0 / 0 tài khoản", 9, color: StudioTheme.Muted);
            _emptyList = StudioTheme.Label("Chưa có tài khoản. Bấm + Thêm tài khoản để tạo tab và cấu hình proxy riêng.", 10, color: StudioTheme.Muted);
            // The shell must exist before UpdateFooter, which writes to _status and the dashboard
            // labels.
            BuildShell();

            // Debounce footer refresh. Resource sampling still updates every
            // pane; only the shell's O(n) summary/layout work is coalesced to
            // the trailing edge of the current storm.
            _footerRefreshTimer.Tick += (_, _) =>
            {
                // Stopping first makes the timer one-shot; clearing the flag lets the next change
                // queue a fresh refresh.
                _footerRefreshTimer.Stop();
                _footerRefreshQueued = false;
                if (!IsDisposed) UpdateFooter();
            };
            // Paints counts for the empty list before any profile is loaded.
            UpdateFooter();
            var ctx = new ContextMenuStrip();
            ctx.Items.Add("Hiện cửa sổ quản lý", null, (_, _) => RestoreWindow());
            ctx.Items.Add("Thoát hẳn (ngắt mọi phiên)", null, (_, _) => ExitCompletely());

            // The tray icon is the only way back to a window hidden by OnClosing, so it stays
            // visible until FormClosed disposes it.
            _tray = new NotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = "MelriRix 2D Multi Proxy",
                ContextMenuStrip = ctx,
                Visible = true
            };
            _tray.DoubleClick += (_, _) => RestoreWindow();
            FormClosing += OnClosing;
            // Timers stop before panes are torn down, so no tick touches a pane that is being
            // disposed.
            FormClosed += (_, _) =>
            {
                _timer.Stop(); _footerRefreshTimer.Stop(); _footerRefreshTimer.Dispose();
                foreach (var pane in _sessions) { pane.StopSilently(); pane.DisposeAccountWindow(); }
                _tray.Visible = false; _tray.Dispose();
            };
            Shown += (_, _) =>
            {
                // Profiles load on Shown rather than in the constructor, so the window handle
                // exists; QueueFooterRefresh drops requests made before that. A profile file that
                // can't be read ends the start, so no later save writes an empty list over it.
                try { foreach (var saved in ProfileStore.Load()) AddProfileTab(saved); }
                catch (IOException ex) { MessageBox.Show(this, ex.Message, "Danh sách tài khoản"); ExitCompletely(); return; }
                UpdateFooter();
            };
            // Each tick runs on the UI thread, so it can read _sessions and update controls
            // without marshalling.
            _timer.Tick += (_, _) =>
            {
                // One dictionary is shared by all panes in this tick, so each pane can see samples
                // already recorded by earlier panes.
                var samples = new Dictionary<int, ResourceSample>();
                // The flag is reset in finally, so an exception from one pane cannot leave Changed
                // events muted for later ticks.
                _samplingResources = true;
                try
                {
                    foreach (var pane in _sessions)
                    {
                        pane.UpdateResourceStats(samples);
                        pane.RefreshAutoSaleStatusAsync();
                        pane.RefreshPerformanceStatusAsync();
                    }
                }
                finally { _samplingResources = false; }
                // History is appended at most once a minute; disk errors are dropped so sampling
                // and the rest of the tick still run.
                if (DateTime.UtcNow - _lastHistorySampleUtc > TimeSpan.FromSeconds(60))
                {
                    _lastHistorySampleUtc = DateTime.UtcNow;
                    foreach (var pane in _sessions)
                    {
                        try { DiagnosticsHistory.Append(pane); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                }
                // Probes start at most every 120 seconds and only when the previous probe has
                // finished; the task is not awaited, so the tick returns at once.
                if (!_heartbeatRunning && DateTime.UtcNow - _lastHeartbeatUtc > TimeSpan.FromSeconds(120))
                {
                    _lastHeartbeatUtc = DateTime.UtcNow;
                    _ = ProbeHiddenSessionsAsync();
                }
                UpdateFooter();
                // Party restore runs after every tick; its own flag drops the call if the previous
                // pass is still running.
                _ = RestoreRememberedPartiesAsync();
            };
            _timer.Start();
        }
        private Button MakeButton(string caption, EventHandler onClick, int width)
            => StudioTheme.Button(caption, onClick, width);

        /// <summary>
        /// Creates one profile from the proxy dialog with the default label "TK n+1", rejecting
        /// labels that already exist in any letter case; for example "tk 3" clashes with "TK 3".
        /// </summary>
        private void AddProfile()
        {
            string defaultLabel = $"TK {_sessions.Count + 1}";
            using var dlg = new ProxyDialog(defaultLabel, null);
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Result == null) return;
            if (_sessions.Any(s => s.Profile.Label.Equals(dlg.Result.Label, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(this, "Tên tab đã tồn tại. Hãy chọn tên khác.", "Trùng tab");
                return;
            }
            // The tab is added before the save, so a failing save leaves the tab in the UI without
            // persisting it.
            AddProfileTab(dlg.Result);
            Persist();

        }

        /// <summary>
        /// Creates the pane for a profile, hooks its callbacks into this form's registry, selection
        /// and card refresh, then builds and selects its card.
        /// </summary>
        private void AddProfileTab(AccountProfile profile)
        {
            var pane = new SessionPane(profile);
            _sessions.Add(pane);
            pane.ValidateProxyBinding = ValidateProxyBinding;
            // Returns null when the IP was reserved for this profile, otherwise the conflict text
            // from the registry, which the pane can show.
            pane.ReserveExitIp = (p, ip) => _exitIps.TryReserve(p.Profile.Id, p.Profile.Label, ip, out string conflict)
                ? null
                : conflict;
            pane.ReleaseExitIp = p => _exitIps.Release(p.Profile.Id);
            pane.Selected += () => SelectSession(pane);
            pane.ConfigureRequested += () =>
            {
                SelectSession(pane);
                ConfigureSelected();
            };
            // A pane change always repaints its own card; the footer refresh is deferred and
            // skipped during sampling.
            pane.Changed += () =>
            {
                UpdateCard(pane);
                // The sampling callback already pushed the complete row update.
                // Do not fan that one metric change out per pane; the sampling
                // tick refreshes the aggregate footer itself.
                if (!_samplingResources) QueueFooterRefresh();
            };
            CreateCard(pane);
            // The newest tab becomes the selection, which is why callers such as
            // OpenNumberedWindow and ShowAccountImportDialog end with it selected.
            SelectSession(pane);
            UpdateFooter();
        }

        /// <summary>
        /// Builds a two-row card: name and masked proxy on the left, a state block in the middle
        /// and a fixed-width button strip on the right, registered in _cards and sized to the list.
        /// </summary>
        private void CreateCard(SessionPane pane)
        {
            var card = new TableLayoutPanel
            {
                Width = 1000,
                Height = 112,
                ColumnCount = 3,
                RowCount = 2,
                BackColor = StudioTheme.Raised,
                Margin = new Padding(3, 4, 3, 6),
                Padding = new Padding(12, 8, 6, 8)
            };
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            // The button column is fixed at 574 px; the first two columns share the remaining
            // width 45:55.
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 574));
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            card.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var name = StudioTheme.Label(pane.Profile.Label, 11, true);
            var proxy = StudioTheme.Label(pane.Profile.MaskedProxyLabel, 9, color: StudioTheme.Muted);
            var state = StudioTheme.Label("● Chưa mở game", 9, color: StudioTheme.Muted);
            card.Controls.Add(name, 0, 0);
            card.Controls.Add(proxy, 0, 1);
            card.Controls.Add(state, 1, 0);
            card.SetRowSpan(state, 2);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 17, 0, 0), Margin = Padding.Empty };
            buttons.Controls.Add(StudioTheme.Button("Hiện", async (_, _) =>
            {
                SelectSession(pane);
                await pane.StartOrShowAsync();
            }, 65, true));
            // Hides the game and switches to tab 0, the dashboard page added first by BuildShell.
            buttons.Controls.Add(StudioTheme.Button("Chạy nền", (_, _) => { pane.HideGame(); _tabs.SelectedIndex = 0; }, 94));
            buttons.Controls.Add(StudioTheme.Button("Đóng", (_, _) => pane.StopWithConfirmation(), 65));
            buttons.Controls.Add(StudioTheme.Button("Proxy", (_, _) => { SelectSession(pane); ConfigureSelected(); }, 70));
            // Each click passes the opposite of the saved flag; UpdateCard then rewrites this
            // button's text and color.
            var memory = StudioTheme.Button("RAM thấp: Tắt", (_, _) => pane.SetLowMemory(!pane.Profile.LowMemoryWhenHidden), 140);
            // UpdateCard finds the button by this name inside the card.
            memory.Name = "ramToggle";
            buttons.Controls.Add(memory);
            buttons.Controls.Add(StudioTheme.Button("Bán đồ…", async (_, _) => await pane.EditAutoSaleAsync(), 88));
            card.Controls.Add(buttons, 2, 0);
            card.SetRowSpan(buttons, 2);
            _accounts.Controls.Add(card);
            // The labels are registered before UpdateCard so the first refresh can find them.
            _cards[pane] = (name, proxy, state);
            // Width 1000 is only a starting value; ResizeAccountRows replaces it from the list
            // width, with a floor of 900 px.
            ResizeAccountRows();
            UpdateCard(pane);
            // Applies the current search text, so a new card can start hidden.
            FilterAccounts();
        }

        /// <summary>
        /// Rewrites one card from the pane's current state: name, masked proxy plus exit-IP status,
        /// a four-line state block and the low-memory toggle.
        /// </summary>
        private void UpdateCard(SessionPane pane)
        {
            if (_cards.TryGetValue(pane, out var refs))
            {
                refs.Name.Text = pane.Profile.Label;
                refs.Proxy.Text = pane.Profile.MaskedProxyLabel + "\n" + pane.MaskedExitIpStatus;
                // Precedence: starting, then in world, then the connection phase text if any,
                // otherwise waiting for world confirmation; a pane that is not started shows the
                // closed text.
                string stateText = pane.IsStarting
                    ? "Đang mở"
                    : (pane.IsStarted
                        ? (pane.Connection.InWorld ? "Trong game" : (pane.Connection.Phase.Length > 0 ? pane.Connection.Display(DateTime.UtcNow) : "Chờ xác nhận vào game"))
                        : "Chưa mở");
                // Bound the card strictly to the exact user-visible WebView2
                // browser PID; never fall back to launcher/host/root.
                string pidText = pane.BrowserProcessId != 0 ? pane.BrowserProcessId.ToString() : "—";
                // Shows the CPU percentage with one decimal once the estimate is ready, a
                // measuring text while started, and a dash otherwise.
                string cpuText = pane.CpuEstimateReady ? pane.EstimatedCpuPercent.ToString("0.0") + "%" : (pane.IsStarted ? "đang đo" : "—");
                // The performance line prefers a background recovery status, then for hidden panes
                // in native background mode the performance text, and otherwise the CPU-limit
                // status.
                var perf = !string.IsNullOrEmpty(pane.BackgroundRecoveryStatus)
                    ? pane.BackgroundRecoveryStatus
                    : (pane.IsHidden && pane.Profile.NativeBackgroundMode
                        ? (string.IsNullOrEmpty(pane.PerformanceStatusText)
                            ? "Auto server: chưa xác nhận"
                            : pane.PerformanceStatusText)
                        : pane.CpuLimitStatus);
                // The last line shows the disconnect display while DisconnectedUtc is set,
                // replacing the performance line.
                refs.State.Text = $"● {stateText}\nRAM WS ≈ {pane.EstimatedMemoryMb:0} MB · CPU {cpuText} · PID {pidText}\n{pane.Connection.PartyStatus} · Auto bán: {(pane.Profile.AutoSellEquipment ? "Bật" : "Tắt")}\n" + (pane.Connection.DisconnectedUtc != null ? pane.Connection.Display(DateTime.UtcNow) : perf);
                // Started panes turn salmon above 500 MB of estimated memory, for example 512 MB;
                // at 480 MB they use the accent color.
                refs.State.ForeColor = pane.IsStarted ? (pane.EstimatedMemoryMb > 500 ? Color.LightSalmon : StudioTheme.Accent) : StudioTheme.Muted;
                // Controls.Find searches the card recursively, so the button inside the nested
                // button panel is found.
                if (refs.Name.Parent?.Controls.Find("ramToggle", true).FirstOrDefault() is Button memoryButton)
                {
                    memoryButton.Text = pane.Profile.LowMemoryWhenHidden ? "RAM thấp: Bật" : "RAM thấp: Tắt";
                    memoryButton.ForeColor = pane.Profile.LowMemoryWhenHidden ? Accent : StudioTheme.Text;
                }
            }
        }
        private SessionPane? SelectedSession() => _selectedPane;
        private void SelectSession(SessionPane pane) { _selectedPane = pane; UpdateFooter(); }
        /// <summary>
        /// Returns null when the proxy settings may be used and a message otherwise: direct mode
        /// needs nothing, and http/socks5 need a port in 1..65535 and a host that parses as a DNS
        /// name or IP. Modes are compared case-sensitively, so "HTTP" is rejected.
        /// </summary>
        private string? ValidateProxyBinding(SessionPane pane)
        {
            if (pane.Profile.ProxyMode == "direct") return null;
            if (pane.Profile.ProxyMode is not ("http" or "socks5"))
                return "Chọn Mạng gốc, HTTP hoặc SOCKS5 cho tài khoản trước khi mở game.";
            int port = pane.Profile.ProxyPort;
            if (port is < 1 or > 65535 || Uri.CheckHostName(pane.Profile.ProxyHost) == UriHostNameType.Unknown)
                return "Địa chỉ hoặc port proxy không hợp lệ.";
            return null;
        }

        private async Task OpenSelectedAsync()
        {
            var pane = SelectedSession();
            if (pane == null) { MessageBox.Show(this, "Chọn hoặc thêm một tab tài khoản trước.", "Chưa có tab"); return; }
            await pane.StartOrShowAsync();
        }

        /// <summary>
        /// Starts every pane that is not running, one after another with a 1.2-second gap, and
        /// reports opened and failed counts when it ends or is cancelled.
        /// </summary>
        private async Task StartAllAsync()
        {
            if (_batchStarting) return;
            if (_sessions.Count == 0)
            {
                MessageBox.Show(this, "Hãy thêm ít nhất một tài khoản trước.", "Chưa có tài khoản");
                return;
            }
            _batchStarting = true;
            _cancelBatch = false;
            int opened = 0, failed = 0;
            try
            {
                // Iterates over a copy, so panes added or removed while awaiting do not break the
                // loop.
                foreach (var pane in _sessions.ToArray())
                {
                    // Cancellation is checked between panes; a pane that has already begun
                    // starting finishes its own await.
                    if (_cancelBatch || IsDisposed) break;
                    if (!pane.IsStarted)
                    {
                        SelectSession(pane);
                        _status.Text = $"Đang mở {pane.Profile.Label} theo lượt... Đã mở {opened}, lỗi {failed}.";
                        await pane.StartOrShowAsync();
                        // Success is judged by IsStarted after the await, so a start the pane
                        // aborted counts as failed.
                        if (pane.IsStarted) opened++; else failed++;
                        if (!_cancelBatch) await Task.Delay(1200);
                    }
                }
            }
            finally
            {
                // The summary appears even after a cancel or exception, counting only the panes
                // handled so far.
                _batchStarting = false;
                if (!IsDisposed)
                {
                    UpdateFooter();
                    MessageBox.Show(this,
                        $"Đã mở thêm {opened} phiên. Không mở được / đã hủy: {failed}.\n\n" +
                        "Bật Auto online trong game cho mỗi tài khoản trước khi ẩn. Nút này KHÔNG đăng nhập, KHÔNG bật Auto hay thay engine 3D bằng client 2D.",
                        "Hoàn tất chạy hàng loạt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }
        private void CancelBatch()
        {
            _cancelBatch = true;
        }
        /// <summary>
        /// Probes each hidden pane in turn, sequentially, over a copy of the list.
        /// </summary>
        private async Task ProbeHiddenSessionsAsync()
        {
            _heartbeatRunning = true;
            try
            {
                foreach (var pane in _sessions.ToArray())
                {
                    if (IsDisposed) break;
                    if (pane.IsHidden) await pane.ProbeBackgroundAsync();
                }
            }
            finally
            {
                _heartbeatRunning = false;
            }
        }

        private void RemoveSelected()
        {
            var pane = SelectedSession();
            if (pane == null) return;
            RemoveSession(pane);
        }
        /// <summary>
        /// Removes a pane after confirmation: stops it, deletes its stored proxy secret and game
        /// credential, then drops it from every collection and saves the list.
        /// </summary>
        private void RemoveSession(SessionPane pane)
        {
            if (!_sessions.Contains(pane)) return;
            if (MessageBox.Show(this,
                $"Xóa tab '{pane.Profile.Label}' khỏi danh sách?\nNếu tab đang kết nối thì phiên game sẽ bị ngắt.\nDữ liệu WebView2 trên ổ đĩa không tự xóa.",
                "Xóa tab / proxy", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            pane.StopSilently();
            ProxySecretStore.Delete(pane.Profile);
            // If deleting the game credential throws, the method returns before the pane leaves
            // _sessions, so the tab stays listed and removal can be repeated.
            try { GameCredentialStore.Delete(pane.Profile); }
            catch (Exception)
            {
                MessageBox.Show(this, "Chưa xóa được mật khẩu game đã lưu; tab chưa bị xóa. Anh thử lại.", "Xóa thông tin đăng nhập");
                return;
            }
            _sessions.Remove(pane);
            // Clears the selection when it pointed at the removed pane, so later commands do not
            // act on a disposed session.
            if (ReferenceEquals(_selectedPane, pane)) _selectedPane = null;
            pane.DisposeAccountWindow();
            pane.Page.Dispose();
            // Disposing the card panel through the name label's parent also removes it from
            // _accounts.
            if (_cards.Remove(pane, out var refs)) refs.Name.Parent?.Dispose();
            Persist();
            UpdateFooter();
        }

        /// <summary>
        /// Writes the complete current profile list; nothing here catches a failed save, so only
        /// callers that wrap it report errors.
        /// </summary>
        private void Persist()
        {
            ProfileStore.Save(_sessions.Select(x => x.Profile));
        }

        /// <summary>
        /// Debounces footer refreshes: the first request starts the 100 ms timer and later ones are
        /// dropped until it fires. For example, 20 pane changes within 100 ms produce one
        /// UpdateFooter. Requests before the handle exists are ignored.
        /// </summary>
        private void QueueFooterRefresh()
        {
            if (_footerRefreshQueued || IsDisposed || !IsHandleCreated) return;
            _footerRefreshQueued = true;
            _footerRefreshTimer.Start();
        }

        /// <summary>
        /// Rebuilds the dashboard metrics and the status line from the whole session list on every
        /// call, so cost grows with the number of accounts.
        /// </summary>
        private void UpdateFooter()
        {
            int started = _sessions.Count(s => s.IsStarted);
            var selected = SelectedSession();
            string name = selected?.Profile.Label ?? "Tổng quan";
            RefreshDashboard();
            _status.Text =
                $"●  {name}    ·    {_sessions.Count} tài khoản    ·    {_sessions.Count(s => s.IsStarted && s.Connection.InWorld)} trong game / {started} cửa sổ chạy    ·    RAM WS ≈ {TotalMemoryMb:0} MB";
        }

        /// <summary>
        /// Edits the selected profile in place. The pane must be stopped; labels must stay unique
        /// ignoring case, apart from the pane's own label.
        /// </summary>
        private void ConfigureSelected()
        {
            var pane = SelectedSession();
            if (pane == null)
            {
                MessageBox.Show(this, "Chọn một tab tài khoản trước.", "Chưa chọn tab");
                return;
            }
            if (pane.IsStarted || pane.IsStarting)
            {
                MessageBox.Show(this,
                    "Để đổi proxy hoặc tùy chọn chạy nền/FPS, cần Ngừng phiên trước.\n" +
                    "Khi ngừng, Auto online có thể dừng. Dữ liệu đăng nhập trong WebView2 vẫn được giữ.",
                    "Tab đang chạy", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using var dlg = new ProxyDialog(pane.Profile.Label, pane.Profile);
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Result == null) return;
            // Compares against every other pane, so keeping the same label, or changing only its
            // case, is accepted.
            if (_sessions.Any(s => !ReferenceEquals(s, pane) && s.Profile.Label.Equals(dlg.Result.Label, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(this, "Tên tab đã được sử dụng.", "Trùng tên");
                return;
            }
            var source = dlg.Result;
            var profile = pane.Profile;
            // A proxy password that is cleared in the dialog also counts as a change to the stored
            // secret.
            bool clearProxySecret = !string.IsNullOrEmpty(profile.ProxyPassword) && string.IsNullOrEmpty(source.ProxyPassword);
            // The stored proxy secret is deleted when mode, host (ignoring case), port or user
            // changes, so a saved password is not reused for a different endpoint.
            if (!string.Equals(profile.ProxyMode, source.ProxyMode, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(profile.ProxyHost, source.ProxyHost, StringComparison.OrdinalIgnoreCase)
                || profile.ProxyPort != source.ProxyPort
                || profile.ProxyUser != source.ProxyUser
                || clearProxySecret)
            {
                ProxySecretStore.Delete(profile);
            }
            // Fields are copied onto the existing profile object, so the pane, its Id and its IP
            // reservation key stay the same.
            profile.Label = source.Label;
            profile.GameNickname = source.GameNickname;
            profile.ProxyMode = source.ProxyMode;
            profile.ProxyHost = source.ProxyHost;
            profile.ProxyPort = source.ProxyPort;
            profile.ProxyUser = source.ProxyUser;
            profile.ProxyPassword = source.ProxyPassword;
            profile.RememberProxyPassword = source.RememberProxyPassword;
            profile.KeepBackgroundTimers = source.KeepBackgroundTimers;
            profile.NativeBackgroundMode = source.NativeBackgroundMode;
            profile.ExperimentalFps15 = source.ExperimentalFps15;
            profile.BackgroundFpsBoost = source.BackgroundFpsBoost;
            profile.BackgroundAutoPriority = source.BackgroundAutoPriority;
            profile.BackgroundSkipScreenDraws = source.BackgroundSkipScreenDraws;
            profile.LowMemoryWhenHidden = source.LowMemoryWhenHidden;
            profile.ExperimentalRam170 = source.ExperimentalRam170;
            profile.Supply = source.Supply;
            // The exit-IP reservation and the pane's cached exit IP are reset, so the next start
            // checks the new proxy afresh.
            _exitIps.Release(profile.Id);
            pane.Page.Text = profile.Label;
            pane.RefreshProfileDetails();
            pane.ResetExitIp();
            UpdateCard(pane);
            Persist();
            UpdateFooter();
        }

        /// <summary>
        /// Hides every running or starting pane 100 ms apart. Each pane's visibility epoch is
        /// captured first, so a pane the user has shown or hidden since then is left alone.
        /// </summary>
        private async void HideAll()
        {
            if (_hidingAll) return;
            _hidingAll = true;
            try
            {
                var targets = _sessions
                    .Select(pane => (Pane: pane, pane.VisibilityRequestEpoch))
                    .ToArray();
                foreach (var target in targets)
                {
                    var pane = target.Pane;
                    if (IsDisposed) break;
                    // Reads as "removed, or neither started nor starting"; such panes are skipped.
                    if (!_sessions.Contains(pane) || !pane.IsStarted && !pane.IsStarting) continue;
                    if (pane.IsHidden || pane.VisibilityRequestEpoch != target.VisibilityRequestEpoch) continue;
                    pane.HideGame();
                    await Task.Delay(100);
                }
            }
            finally
            {
                _hidingAll = false;
                if (!IsDisposed) UpdateFooter();
            }
        }

        /// <summary>
        /// Writes the text summary from DiagnosticsHistory to a user-chosen file and shows where
        /// the CSV history is kept; write errors are reported in a message box.
        /// </summary>
        private void ExportDiagnostics()
        {
            using var save = new SaveFileDialog
            {
                Title = "Lưu báo cáo bộ nhớ (không chứa mật khẩu)",
                Filter = "Text file (*.txt)|*.txt",
                FileName = "MelriRix-V07-RAM-report.txt"
            };
            if (save.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                File.WriteAllText(save.FileName, DiagnosticsHistory.Summary(_sessions));
                MessageBox.Show(this, "Đã lưu báo cáo. Lịch sử RAM CSV ở:\n" + DiagnosticsHistory.PathOnDisk, "Đã lưu", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show(this, "Không thể ghi báo cáo: " + ex.Message, "Lỗi ghi file", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// A user close hides the window to the tray and keeps sessions running; other close
        /// reasons, and closes after _exitRequested is set, proceed.
        /// </summary>
        private void OnClosing(object? sender, FormClosingEventArgs e)
        {
            if (_exitRequested) return;
            // Closing the main window never stops game sessions. Exit all
            // WebView2 processes only from the explicit tray command.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                _tray.BalloonTipTitle = "MelriRix 2D";
                _tray.BalloonTipText = "Chương trình vẫn chạy trong khay hệ thống. Nhấp đúp biểu tượng để mở lại.";
                _tray.ShowBalloonTip(1800);
            }
        }

        private void RestoreWindow()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Asks for confirmation only when some session is running, then cancels any batch and
        /// closes for real.
        /// </summary>
        private void ExitCompletely()
        {
            bool running = _sessions.Any(s => s.IsStarted);
            if (running && MessageBox.Show(this,
                "Thoát hẳn sẽ đóng tất cả WebView2 và có thể dừng Auto online. Tiếp tục?",
                "Thoát ứng dụng", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            _cancelBatch = true;
            // Setting _exitRequested before Close lets OnClosing pass, so FormClosed stops every
            // pane.
            _exitRequested = true;
            Close();
        }
        /// <summary>
        /// Same shutdown as ExitCompletely but with no confirmation prompt.
        /// </summary>
        internal void CloseForLicense()
        {
            _cancelBatch = true;
            _exitRequested = true;
            Close();
        }

        /// <summary>
        /// Builds the three-row shell: header with title and actions, the tab control with the
        /// dashboard page, and the status bar.
        /// </summary>
        private void BuildShell()
        {
            Text = "MelriRix · Cá nhân · v2.5.13 · Giao dịch nhanh / Lưu tick theo TK";
            Text = "Calletec YL Manager · v2.5.13 · ZaLo+84000000000 · LINE:Calletec";
            BackColor = Bg; ForeColor = StudioTheme.Text; Font = new Font("Segoe UI", 9.5f);
            Size = new Size(1440, 900); MinimumSize = new Size(1100, 760); AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;

            // A single TableLayoutPanel for outer layout: top bar (header + actions),
            // main area, and status bar.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Bg, Padding = new Padding(0) };
            // Taller, cleaner toolbar: header + two action rows fit with breathing room.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 134f)); // toolbar
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));  // tabs
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));  // status
            Controls.Add(layout);

            // Header + actions (top bar)
            var header = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Surface, ColumnCount = 2, Padding = new Padding(24, 15, 16, 12), Margin = Padding.Empty };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 700));
            var title = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, Margin = Padding.Empty };
            title.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            title.Controls.Add(StudioTheme.Label("CALLETEC  /  YL", 17, true), 0, 0);
            title.Controls.Add(StudioTheme.Label("ZaLo+84000000000 · LINE:Calletec", 10, true, StudioTheme.Accent), 0, 1);
            header.Controls.Add(title, 0, 0);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 3, 0, 0), WrapContents = true, Margin = Padding.Empty };
            actions.Controls.Add(StudioTheme.Button("+  Thêm tài khoản", (_, _) => AddProfile(), 155, true));
            actions.Controls.Add(MakeButton("Chạy tất cả", async (_, _) => await StartAllAsync(), 110));
            actions.Controls.Add(MakeButton("Ẩn tất cả", (_, _) => HideAll(), 105));
            // The click handler is empty here; the one added after the menu items opens the menu
            // just below the button. Right-click also opens it through ContextMenuStrip.
            var menuButton = MakeButton("Thao tác  ▾", (_, _) => { }, 120);
            var menu = new ContextMenuStrip
            {
                BackColor = StudioTheme.Raised, ForeColor = StudioTheme.Text, ShowImageMargin = false
            };
            menuButton.ContextMenuStrip = menu;
            menu.Items.Add("Thông tin bản quyền…", null, (_, _) => CommercialLicense.ShowStatus(this));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Mở game đã chọn", null, async (_, _) => await OpenSelectedAsync());
            menu.Items.Add("Đóng / Xóa tab theo slot…", null, (_, _) => ShowSlotActions());
            menu.Items.Add("Cấu hình tài khoản đã chọn", null, (_, _) => ConfigureSelected());
            menu.Items.Add("Ẩn game đã chọn", null, (_, _) => SelectedSession()?.HideGame());
            menu.Items.Add("Tài khoản / mật khẩu · tab đã chọn…", null, async (_, _) => { if (SelectedSession() is { } p) await p.EditGameLoginAsync(); });
            menu.Items.Add("Sửa tải / nối lại · tab đã chọn", null, async (_, _) => { if (SelectedSession() is { } p) await p.RetryConnectionAsync(); });
            menu.Items.Add("Nhật ký mất kết nối / PT · tab đã chọn…", null, (_, _) => SelectedSession()?.ShowConnectionHistory());
            menu.Items.Add("Bật ép RAM 170 MB · tab đã chọn (thử nghiệm)", null, (_, _) => SelectedSession()?.SetRam170(true));
            menu.Items.Add("Tắt ép RAM 170 MB · tab đã chọn", null, (_, _) => SelectedSession()?.SetRam170(false));
            menu.Items.Add("Bật ép RAM 170 MB · tất cả (thử nghiệm)", null, (_, _) => SetAllRam170(true));
            menu.Items.Add("Tắt ép RAM 170 MB · tất cả", null, (_, _) => SetAllRam170(false));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Hủy mở hàng loạt", null, (_, _) => CancelBatch());
            menu.Items.Add("Xuất báo cáo RAM", null, (_, _) => ExportDiagnostics());
            menu.Items.Add("Xóa tài khoản đã chọn…", null, (_, _) => RemoveSelected());
            // Opens the menu directly under the button, at the button's height.
            menuButton.Click += (_, _) => menu.Show(menuButton, new Point(0, menuButton.Height));
            // The menu is not a child control, so it is disposed together with the button.
            menuButton.Disposed += (_, _) => menu.Dispose();
            actions.Controls.Add(menuButton);
            var checkIps = MakeButton("Check IP tất cả", async (_, _) => await CheckAllExitIpsAsync(), 155);
            actions.Controls.Add(checkIps);
            // The flow break puts the RAM buttons, RAM summary and launcher button on a second
            // row.
            actions.SetFlowBreak(checkIps, true);
            var ramOn = MakeButton("Bật RAM thấp tất cả", (_, _) => SetAllLowMemory(true), 172);
            var ramOff = MakeButton("Tắt RAM thấp tất cả", (_, _) => SetAllLowMemory(false), 172);
            ramOn.Margin = ramOff.Margin = new Padding(0, 8, 8, 0);
            _ramSummary.Width = 155; _ramSummary.Height = 38; _ramSummary.Dock = DockStyle.None;
            _ramSummary.Margin = new Padding(8, 8, 0, 0);
            actions.Controls.Add(ramOn);
            actions.Controls.Add(ramOff);
            actions.Controls.Add(_ramSummary);
            var launcherButton = MakeButton("Mở cửa sổ riêng", (_, _) => ShowWindowLauncher(), 150);
            launcherButton.Margin = new Padding(0, 8, 0, 0);
            actions.Controls.Add(launcherButton);
            header.Controls.Add(actions, 1, 0);
            layout.Controls.Add(header, 0, 0);

            // Main tabbed area
            var mainPanel = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(12) };
            // Added first, so it is tab index 0, which the "Chạy nền" card button selects.
            var dashboard = new TabPage("Tổng quan") { BackColor = Bg, Padding = new Padding(18) };
            dashboard.Controls.Add(BuildDashboard());
            _tabs.TabPages.Add(dashboard);
            // Switching tabs refreshes the footer immediately.
            _tabs.SelectedIndexChanged += (_, _) => UpdateFooter();
            mainPanel.Controls.Add(_tabs);
            layout.Controls.Add(mainPanel, 0, 1);

            // Footer status
            _status.ForeColor = StudioTheme.Muted; _status.BackColor = Surface; _status.Font = new Font("Segoe UI", 8.5f);
            _status.Padding = new Padding(18, 0, 0, 0);
            layout.Controls.Add(_status, 0, 2);
        }
        /// <summary>
        /// Builds the dashboard in five rows: heading, four metric cards, a row with count, import,
        /// gift code and search, the account list, and a help line.
        /// </summary>
        private Control BuildDashboard()
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Margin = Padding.Empty };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            panel.Controls.Add(StudioTheme.Label("Quản lý tài khoản / proxy", 20, true), 0, 0);
            var stats = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, Margin = new Padding(0, 8, 0, 8) };
            // Order must match the _metrics indexes written in RefreshDashboard.
            string[] titles = ["TỔNG TÀI KHOẢN", "ĐÃ VÀO GAME", "CHẠY NỀN / ẨN 3D", "RAM ƯỚC TÍNH · MB"];
            for (int i = 0; i < 4; i++)
            {
                stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
                // Every card except the last has a 10 px right margin, so the four equal 25%
                // columns keep gaps between cards.
                var card = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Surface, RowCount = 2, Padding = new Padding(16, 6, 8, 6), Margin = new Padding(0, 0, i == 3 ? 0 : 10, 0) };
                card.RowStyles.Add(new RowStyle(SizeType.Absolute, 23));
                card.Controls.Add(StudioTheme.Label(titles[i], 8, true, StudioTheme.Muted), 0, 0);
                if (i == 1) _metrics[i].ForeColor = StudioTheme.Accent;
                card.Controls.Add(_metrics[i], 0, 1);
                stats.Controls.Add(card, i, 0);
            }
            panel.Controls.Add(stats, 0, 1);
            var filter = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, Margin = Padding.Empty };
            filter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            filter.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 166));
            filter.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            filter.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260));
            filter.Controls.Add(_accountCount, 0, 0);
            var import = MakeButton("Nhập nhiều acc…", (_, _) => ShowAccountImportDialog(), 158);
            import.Name = "importAccounts";
            import.Margin = new Padding(0, 4, 8, 4); filter.Controls.Add(import, 1, 0);
            var gifts = MakeButton("Giftcode…", (_, _) => ShowGiftCodesDialog(), 122);
            gifts.Name = "giftCodes";
            gifts.Margin = new Padding(0, 4, 8, 4); filter.Controls.Add(gifts, 2, 0);
            _search.Margin = new Padding(0, 8, 0, 8);
            _search.TextChanged += (_, _) => FilterAccounts();
            filter.Controls.Add(_search, 3, 0);
            panel.Controls.Add(filter, 0, 2);
            var listHost = new Panel { Dock = DockStyle.Fill, BackColor = Surface, Margin = Padding.Empty };
            _accounts.Padding = new Padding(6);
            // Keep the host scrollable; rows follow the host width but never
            // shrink below 900 px.
            _accounts.SizeChanged += (_, _) => ResizeAccountRows();
            listHost.Controls.Add(_accounts);
            _emptyList.Padding = new Padding(20);
            // The empty-list label shares the host with the list; RefreshDashboard shows it only
            // when no sessions exist.
            listHost.Controls.Add(_emptyList);
            panel.Controls.Add(listHost, 0, 3);
            panel.Controls.Add(StudioTheme.Label("Hiện = cửa sổ riêng. Chạy nền / nút X = ẩn, giữ phiên. Đóng = ngừng phiên. IP được kiểm tra trước khi tải game.", 9, color: StudioTheme.Muted), 0, 4);
            return panel;
        }

        /// <summary>
        /// Stretches every card to the list's usable width, with a 900 px minimum so narrow windows
        /// scroll horizontally instead of squeezing cards. Example: with a 1200 px client width, 6
        /// px padding on each side, a 17 px scrollbar and a 3+3 px margin, a card is 1200 - 12 - 17
        /// - 6 = 1165 px wide; at 800 px it is 900 px.
        /// </summary>
        private void ResizeAccountRows()
        {
            if (_resizingRows) return;
            _resizingRows = true;
            try
            {
                // Keep the overall tab list scrollable, never each account card.
                _accounts.AutoScroll = false;
                foreach (Control child in _accounts.Controls)
                {
                    child.Width = Math.Max(900, _accounts.ClientSize.Width
                        - _accounts.Padding.Horizontal
                        - SystemInformation.VerticalScrollBarWidth
                        - child.Margin.Horizontal);
                }
                _accounts.AutoScroll = true;
                _accounts.PerformLayout();
            }
            finally { _resizingRows = false; }
        }
        /// <summary>
        /// Sets the RAM170 flag on all profiles, saves once, then applies it pane by pane 75 ms
        /// apart. A newer call ends this loop through the epoch check.
        /// </summary>
        private async void SetAllRam170(bool enabled, bool persist = true)
        {
            // Example: call A holds epoch 1 while applying; a second click makes epoch 2, so A
            // returns at its next pane without the final footer update, and the newer call
            // finishes the work.
            int epoch = ++_ram170BatchEpoch;
            var panes = _sessions.ToArray();
            foreach (var pane in panes) pane.Profile.ExperimentalRam170 = enabled;
            if (persist && _sessions.Count > 0)
            {
                try
                {
                    Persist();
                }
                catch (Exception ex) { MessageBox.Show(this, "Chưa lưu được RAM170: " + ex.Message); }
            }
            foreach (var pane in panes)
            {
                // Also stops when the form is disposed during the 75 ms waits.
                if (IsDisposed || epoch != _ram170BatchEpoch) return;
                // Panes removed during the loop are skipped; false is passed as the second
                // argument because the list was already saved above.
                if (_sessions.Contains(pane)) pane.SetRam170(enabled, false);
                await Task.Delay(75);
            }
            if (!IsDisposed) UpdateFooter();
        }
        /// <summary>
        /// Same pattern as SetAllRam170, for the low-memory-when-hidden flag.
        /// </summary>
        private async void SetAllLowMemory(bool enabled, bool persist = true)
        {
            // Flags change before the save, so a failed save leaves the new in-memory setting, as
            // the warning text says.
            int epoch = ++_lowMemoryBatchEpoch;
            var panes = _sessions.ToArray();
            foreach (var pane in panes) pane.Profile.LowMemoryWhenHidden = enabled;
            if (persist && _sessions.Count > 0)
            {
                try
                {
                    Persist();
                }
                catch (Exception ex) { MessageBox.Show(this, "Đã đổi RAM trong ứng dụng nhưng chưa lưu được cấu hình: " + ex.Message, "Lưu RAM tất cả", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
            foreach (var pane in panes)
            {
                if (IsDisposed || epoch != _lowMemoryBatchEpoch) return;
                if (_sessions.Contains(pane)) pane.SetLowMemory(enabled, false);
                await Task.Delay(75);
            }
            if (!IsDisposed) UpdateFooter();
        }
        /// <summary>
        /// Shows a card when the trimmed search text appears, ignoring case, in its label, nickname
        /// or proxy label; empty or whitespace-only text shows every card.
        /// </summary>
        private void FilterAccounts()
        {
            foreach (var entry in _cards)
            {
                if (entry.Value.Name.Parent is not Control card) continue;
                card.Visible = string.IsNullOrWhiteSpace(_search.Text) || (entry.Key.Profile.Label + " " + entry.Key.Profile.GameNickname + " " + entry.Key.Profile.ProxyLabel).Contains(_search.Text.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }
        /// <summary>
        /// Refreshes the count label, the four metrics, the low-memory summary and the empty-list
        /// hint, and highlights the selected card.
        /// </summary>
        private void RefreshDashboard()
        {
            _accountCount.Text = $"TÀI KHOẢN · {_sessions.Count:00}";
            // The "00" format pads to two digits: 7 shows as "07", and 123 stays "123".
            _metrics[0].Text = _sessions.Count.ToString("00");
            _metrics[1].Text = _sessions.Count(s => s.IsStarted && s.Connection.InWorld).ToString("00");
            _metrics[2].Text = _sessions.Count(s => s.IsHidden).ToString("00");
            // "N0" rounds to whole megabytes with group separators, for example 1234.6 shows as
            // "1,235" in an English culture.
            _metrics[3].Text = TotalMemoryMb.ToString("N0");
            _ramSummary.Text = $"RAM thấp áp dụng: {_sessions.Count(s => s.MemoryLowApplied)} / {_sessions.Count}";
            _emptyList.Visible = _sessions.Count == 0;
            foreach (var entry in _cards)
            {
                if (entry.Value.Name.Parent is not Control card) continue;
                // Compares by reference, so only the exact selected pane's card gets the highlight
                // color.
                card.BackColor = ReferenceEquals(entry.Key, SelectedSession()) ? Color.FromArgb(32, 62, 59) : StudioTheme.Raised;
            }
        }
        /// <summary>
        /// Reuses an open gift code dialog. Otherwise it opens one with a reference pane chosen as
        /// the selected pane, then the first started pane, then the first pane, which may be null,
        /// plus a callback that reads the live session list.
        /// </summary>
        private void ShowGiftCodesDialog()
        {
            if (_giftCodesDialog is { IsDisposed: false })
            {
                _giftCodesDialog.Show();
                _giftCodesDialog.Activate();
                return;
            }
            var snapshot = _sessions.ToArray();
            var reference = SelectedSession()
                ?? snapshot.FirstOrDefault(p => p.IsStarted) ?? snapshot.FirstOrDefault();
            _giftCodesDialog = new GiftCodeDialog(snapshot, reference, null, null, () => _sessions.ToArray());
            _giftCodesDialog.Show(this);
        }

        /// <summary>
        /// Opens a single non-modal launcher for opening numbered account windows by range or for
        /// the next free number; a second call only brings it forward.
        /// </summary>
        private void ShowWindowLauncher()
        {
            if (_launcher is { IsDisposed: false })
            {
                _launcher.Show();
                _launcher.Activate();
                return;
            }
            _launcher = new Form
            {
                Text = "MelriRix · Mở cửa sổ tài khoản",
                ClientSize = new Size(620, 370),
                MinimumSize = new Size(636, 409),
                StartPosition = FormStartPosition.CenterParent,
                BackColor = StudioTheme.Background,
                ForeColor = StudioTheme.Text,
                Font = new Font("Segoe UI", 10f),
                AutoScaleMode = AutoScaleMode.Dpi
            };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 6 };
            foreach (int height in new[] { 40, 52, 50, 50, 50, 80 })
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.Controls.Add(StudioTheme.Label("Mở cửa sổ tài khoản", 19, true, StudioTheme.Accent), 0, 0);
            layout.Controls.Add(StudioTheme.Label("Mỗi tài khoản một cửa sổ và dữ liệu riêng.\nBấm Proxy trong cửa sổ để cấu hình trước khi vào game.", 10), 0, 1);
            var range = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            // The start number is limited to 1..999 and the count to 1..50, so one click can open
            // at most 50 windows.
            var first = new NumericUpDown { Minimum = 1, Maximum = 999, Value = 1, Width = 85 };
            var count = new NumericUpDown { Minimum = 1, Maximum = 50, Value = 1, Width = 85 };
            range.Controls.Add(StudioTheme.Label("Từ tài khoản"));
            range.Controls.Add(first);
            range.Controls.Add(StudioTheme.Label("Số cửa sổ"));
            range.Controls.Add(count);
            layout.Controls.Add(range, 0, 2);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            actions.Controls.Add(StudioTheme.Button("Mở các cửa sổ", (_, _) =>
            {
                int start = (int)first.Value;
                // Example: from 5 with count 3 opens TK 5, TK 6 and TK 7, creating any profile
                // that does not exist yet.
                for (int number = start; number < start + (int)count.Value; number++) OpenNumberedWindow(number);
            }, 170, true));
            actions.Controls.Add(StudioTheme.Button("Mở thêm 1 tài khoản mới", (_, _) =>
            {
                // Finds the lowest "TK n" label not in use, ignoring case; with TK 1 and TK 3
                // present it picks 2.
                int number = 1; while (_sessions.Any(p => p.Profile.Label.Equals("TK " + number, StringComparison.OrdinalIgnoreCase))) number++;
                OpenNumberedWindow(number);
            }, 245));
            layout.Controls.Add(actions, 0, 3);
            layout.Controls.Add(StudioTheme.Button("Đóng / Xóa tab theo slot…", (_, _) => ShowSlotActions(), 265), 0, 4);
            layout.Controls.Add(StudioTheme.Label("Chạy nền / X: ẩn riêng cửa sổ, giữ phiên. Hiện: mở lại.\nMỗi phiên dùng proxy đã lưu; IP được kiểm tra trước khi tải game.\nCho phép nhiều tab dùng chung proxy và IP đầu ra.", 10, color: StudioTheme.Muted), 0, 5);
            _launcher.Controls.Add(layout);
            _launcher.Show(this);
        }
        /// <summary>
        /// Finds the pane labelled "TK n", ignoring case, or creates and saves a new profile with
        /// that label, then selects it and shows its account window.
        /// </summary>
        private void OpenNumberedWindow(int number)
        {
            string label = "TK " + number;
            var pane = _sessions.FirstOrDefault(p => p.Profile.Label.Equals(label, StringComparison.OrdinalIgnoreCase));
            if (pane is null)
            {
                AddProfileTab(new AccountProfile { Label = label });
                // AddProfileTab appends to _sessions, so the last element is the pane just
                // created.
                pane = _sessions[^1];
                Persist();
            }
            SelectSession(pane);
            pane.ShowAccountWindow();
        }
        /// <summary>
        /// Checks the exit IP of each fully started pane in turn, skipping ones still starting,
        /// repaints their cards and lists the results in one message box.
        /// </summary>
        private async Task CheckAllExitIpsAsync()
        {
            if (_checkingAllIps) return;
            _checkingAllIps = true;
            try
            {
                var running = _sessions.Where(p => p.IsStarted && !p.IsStarting).ToArray();
                foreach (var pane in running)
                {
                    if (IsDisposed) return;
                    // persist: false is passed because this check runs for every pane at once.
                    await pane.CheckExitIpAsync(persist: false);
                    UpdateCard(pane);
                }
                if (!IsDisposed) MessageBox.Show(this,
                    (running.Length == 0 ? "Chưa có phiên đang chạy." : string.Join("\n", running.Select(p => p.Profile.Label + " · " + p.ExitIpStatus)))
                    + "\n\nTài khoản chưa mở sẽ kiểm tra IP trước khi tải game.\nKết quả ghi nhận IPv4 tại thời điểm kiểm tra; proxy xoay có thể đổi IP sau đó.",
                    "Check IP tất cả", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally { _checkingAllIps = false; }
        }

        /// <summary>
        /// Opens, or refreshes and brings forward, a window listing each session as a slot with
        /// Close and Delete buttons.
        /// </summary>
        private void ShowSlotActions()
        {
            if (_slotActions is { IsDisposed: false })
            {
                RefreshSlotRows();
                _slotActions.Show();
                _slotActions.Activate();
                return;
            }
            _slotActions = new Form
            {
                Text = "Đóng / Xóa tab theo slot",
                ClientSize = new Size(620, 450),
                MinimumSize = new Size(636, 350),
                StartPosition = FormStartPosition.CenterParent,
                BackColor = Bg,
                ForeColor = StudioTheme.Text,
                Font = new Font("Segoe UI", 10f)
            };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 2 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.Controls.Add(StudioTheme.Label("Chọn đúng slot cần thao tác.\nĐóng: ngừng game, giữ tài khoản. Xóa: bỏ tài khoản khỏi danh sách.", 10), 0, 0);
            _slotRows = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            layout.Controls.Add(_slotRows, 0, 1);
            _slotActions.Controls.Add(layout);
            // Rows are rebuilt each time the window gains focus, so they follow tabs added,
            // removed or stopped elsewhere.
            _slotActions.Activated += (_, _) => RefreshSlotRows();
            RefreshSlotRows();
            _slotActions.Show(this);
        }
        /// <summary>
        /// Disposes all existing rows and rebuilds one per session, so each button closes over the
        /// current pane.
        /// </summary>
        private void RefreshSlotRows()
        {
            if (_slotRows is null || _slotRows.IsDisposed) return;
            if (_slotActions is { IsDisposed: false }) _slotActions.Text = $"Đóng / Xóa tab · {_sessions.Count} tài khoản";
            foreach (var old in _slotRows.Controls.Cast<Control>().ToArray()) old.Dispose();
            int index = 0;
            foreach (var pane in _sessions.ToArray())
            {
                index++;
                // Labels starting with "TK " use the text after the prefix as the slot number, so
                // "TK 12" gives "12"; other labels use the 1-based position, so a third pane named
                // "Main" gives "3".
                string number = pane.Profile.Label.StartsWith("TK ", StringComparison.OrdinalIgnoreCase) ? pane.Profile.Label[3..] : index.ToString();
                var row = new FlowLayoutPanel { Width = 550, Height = 58, WrapContents = false, BackColor = Surface, Padding = new Padding(8) };
                var label = StudioTheme.Label($"Slot {number} · {pane.Profile.Label}\n{(pane.IsStarting ? "Đang mở" : pane.IsStarted ? "Đang chạy" : "Đã ngừng")}", 10);
                label.AutoSize = false; label.Width = 290; label.Height = 45;
                row.Controls.Add(label);
                row.Controls.Add(StudioTheme.Button("Đóng", (_, _) =>
                {
                    // The pane may have been removed since the row was built; the click then does
                    // nothing.
                    if (!_sessions.Contains(pane)) return;
                    SelectSession(pane);
                    // A pane that is neither started nor starting is stopped without a prompt; a
                    // running or starting pane asks for confirmation first.
                    if (!pane.IsStarted && !pane.IsStarting) pane.StopSilently();
                    else pane.StopWithConfirmation();
                    RefreshSlotRows();
                }, 95));
                // RemoveSession shows its own confirmation; the rows are rebuilt afterwards
                // whatever the user answered.
                row.Controls.Add(StudioTheme.Button("Xóa", (_, _) => { RemoveSession(pane); RefreshSlotRows(); }, 95));
                _slotRows.Controls.Add(row);
            }
            // An empty list gets a single placeholder label instead of rows.
            if (_sessions.Count == 0) _slotRows.Controls.Add(StudioTheme.Label("Chưa có slot nào.", 11));
        }
    }
}
