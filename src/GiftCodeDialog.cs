/*
 * Shows a modal form where the user edits a list of codes, saves it through GiftCodeListStore, and
 * submits each code to one chosen SessionPane or to every listed pane, adding one grid row per
 * outcome. The constructor builds the layout and fills the box from the saved list. RunAsync
 * validates and saves the list, then walks panes and codes in order, awaiting the redeem delegate
 * one call at a time. The _running flag and the CancellationTokenSource are shared by SyncButtons,
 * StopScheduling and the closing handler. So stopping or closing mid-run halts further
 * submissions, and the form closes once the in-flight call returns.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace DravaLia
{
    internal sealed class GiftCodeDialog : Form
    {
        /// <summary>
        /// Index-aligned with the _target items; RefreshAvailableTargets replaces it when _getPanes
        /// yields a different set.
        /// </summary>
        private IReadOnlyList<SessionPane> _panes;
        private readonly Func<IReadOnlyList<SessionPane>>? _getPanes;
        private readonly string? _storeRoot;
        /// <summary>
        /// Called once per pane/code pair; defaults to the pane's own RedeemGiftCodeAsync when no
        /// delegate is passed.
        /// </summary>
        private readonly Func<SessionPane, string, Task<GiftCodeReply>> _redeem;
        private readonly TextBox _codes;
        private readonly ComboBox _target;
        private readonly Label _note;
        private readonly DataGridView _results;
        private readonly Button _save, _selected, _all, _stop;
        private CancellationTokenSource? _cancel;
        /// <summary>
        /// _running blocks re-entry, locks the inputs and defers closing; _closeWhenDone makes the
        /// finally block of RunAsync close the form.
        /// </summary>
        private bool _running, _closeWhenDone;

        internal GiftCodeDialog(IReadOnlyList<SessionPane> panes, SessionPane selected,
            string? storeRoot = null,
            Func<SessionPane, string, Task<GiftCodeReply>>? redeem = null,
            Func<IReadOnlyList<SessionPane>>? getPanes = null)
        {
            // Copied so later changes to the caller's list cannot break alignment with the combo
            // box items.
            _panes = panes.ToArray();
            _storeRoot = storeRoot;
            _getPanes = getPanes;
            _redeem = redeem ?? ((pane, code) => pane.RedeemGiftCodeAsync(code));
            Text = "Giftcode · lưu danh sách / nhập nhiều acc";
            ClientSize = new Size(860, 660); MinimumSize = new Size(810, 620); AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterParent; BackColor = StudioTheme.Surface;
            ForeColor = StudioTheme.Text; Font = new Font("Segoe UI", 9.5f); ShowInTaskbar = false;
            _note=StudioTheme.Label("Mỗi dòng một giftcode. Danh sách dùng lại cho nhiều tài khoản.",9,false,StudioTheme.Muted);
            _results=new DataGridView{Name="giftCodeResults",Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToResizeRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,BackgroundColor=StudioTheme.Background,BorderStyle=BorderStyle.None,EnableHeadersVisualStyles=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false};
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),ColumnCount=1,RowCount=7};
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            // Fixed heights for title, guide, code box, account row and action row; the grid then
            // takes the remaining space and the note gets a fixed 42 px strip.
            foreach(var height in new[]{35,45,180,48,54})root.RowStyles.Add(new RowStyle(SizeType.Absolute,height));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,42));
            root.Controls.Add(StudioTheme.Label("Danh sách giftcode",17,true),0,0);
            var guide=StudioTheme.Label("Mỗi dòng một mã, tối đa 100 mã. Chỉ nhập khi anh bấm nút bên dưới.\nAcc cần mở game và đăng nhập sẵn; ứng dụng không tự mở hoặc đăng nhập acc.",9,false,StudioTheme.Muted);
            guide.AutoEllipsis=false;root.Controls.Add(guide,0,1);
            _codes=new TextBox{Name="giftCodeInput",Multiline=true,AcceptsReturn=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,BorderStyle=BorderStyle.FixedSingle,BackColor=StudioTheme.Raised,ForeColor=StudioTheme.Text,Font=new Font("Consolas",11),MaxLength=65536};root.Controls.Add(_codes,0,2);
            var targetRow=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,Margin=Padding.Empty,Padding=new Padding(0,8,0,0)};
            var targetLabel=StudioTheme.Label("Tài khoản",9);targetLabel.Dock=DockStyle.None;targetLabel.AutoSize=true;targetLabel.Margin=new Padding(0,4,8,0);
            _target=new ComboBox{Name="giftCodeAccount",DropDownStyle=ComboBoxStyle.DropDownList,Width=220,BackColor=StudioTheme.Raised,ForeColor=StudioTheme.Text,FlatStyle=FlatStyle.Flat};
            targetRow.Controls.Add(targetLabel);targetRow.Controls.Add(_target);root.Controls.Add(targetRow,0,3);
            foreach(var pane in _panes)_target.Items.Add(new Target(pane));
            // Preselects the pane passed as selected, matched by reference; falls back to the
            // first item when it is not in the list.
            if(_target.Items.Count>0){var index=Array.FindIndex(_panes.ToArray(),p=>ReferenceEquals(p,selected));_target.SelectedIndex=index>=0?index:0;}
            _save=StudioTheme.Button("Lưu danh sách",(_,_)=>SaveList(allowEmpty:true),140);
            _save.Name="saveGiftCodeList";_save.Margin=new Padding(16,0,0,0);targetRow.Controls.Add(_save);
            var actionRow=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,Margin=Padding.Empty,Padding=new Padding(0,6,0,0)};
            _selected=StudioTheme.Button("Nhập cho acc đã chọn",async(_,_)=>await RunAsync(false),185,primary:true);_selected.Name="redeemSelectedGiftCodes";
            _all=StudioTheme.Button("Nhập cho acc đang chạy",async(_,_)=>await RunAsync(true),205);_all.Name="redeemAllGiftCodes";
            _stop=StudioTheme.Button("Dừng sau mã hiện tại",(_,_)=>StopScheduling(),185,false);_stop.Enabled=false;_stop.Name="stopGiftCodes";
            actionRow.Controls.Add(_selected);actionRow.Controls.Add(_all);actionRow.Controls.Add(_stop);
            root.Controls.Add(actionRow,0,4);
            _results.ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=StudioTheme.Raised,ForeColor=StudioTheme.Text,Font=new Font("Segoe UI",9,FontStyle.Bold)};
            _results.DefaultCellStyle=new DataGridViewCellStyle{BackColor=StudioTheme.Background,ForeColor=StudioTheme.Text,SelectionBackColor=StudioTheme.Raised,SelectionForeColor=StudioTheme.Text,Font=new Font("Segoe UI",9)};
            _results.GridColor=StudioTheme.Border;_results.RowTemplate.Height=28;
            _results.Columns.Add(new DataGridViewTextBoxColumn{Name="account",HeaderText="Tài khoản",FillWeight=23});
            _results.Columns.Add(new DataGridViewTextBoxColumn{Name="code",HeaderText="Giftcode",FillWeight=25});
            _results.Columns.Add(new DataGridViewTextBoxColumn{Name="result",HeaderText="Kết quả",FillWeight=52});
            root.Controls.Add(_results,0,5);_note.AutoEllipsis=false;root.Controls.Add(_note,0,6);Controls.Add(root);
            // A read failure only shows a message and leaves the box empty, so the dialog still
            // opens.
            try{_codes.Lines=(_storeRoot==null?GiftCodeListStore.Load():GiftCodeListStore.LoadAt(_storeRoot)).ToArray();}
            catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or ArgumentException){_note.Text="Chưa đọc được danh sách đã lưu. "+ex.Message;}
            _codes.TextChanged+=(_,_)=>{if(!_running)_note.Text="Danh sách đã thay đổi. Bấm Lưu danh sách để giữ lại.";};
            // Closing during a run is cancelled and turned into a stop request; RunAsync closes
            // the form after the current redeem call returns.
            FormClosing+=(_,e)=>{if(!_running)return;_closeWhenDone=true;StopScheduling();e.Cancel=true;_note.Text="Đang chờ kết quả mã hiện tại rồi đóng cửa sổ; các mã tiếp theo đã dừng.";};
            FormClosed+=(_,_)=>_cancel?.Dispose();
            // Re-reads the live panes each time the dialog gains focus.
            Activated+=(_,_)=>RefreshAvailableTargets();
            SyncButtons();
        }

        /// <summary>
        /// Replaces _panes and the combo items with the non-disposed panes from _getPanes, keeping
        /// the previous selection by reference when it is still present. It is skipped during a run
        /// so the list cannot shift under the loop, and when nothing changed so the selection is
        /// not reset.
        /// </summary>
        private void RefreshAvailableTargets()
        {
            if (_running || _getPanes is null) return;
            var current = _getPanes().Where(p => !p.Page.IsDisposed).ToArray();
            if (_panes.SequenceEqual(current)) return;
            var selected = (_target.SelectedItem as Target)?.Pane;
            _panes = current;
            _target.BeginUpdate();
            try
            {
                _target.Items.Clear();
                foreach (var pane in current) _target.Items.Add(new Target(pane));
                if (current.Length > 0)
                {
                    var index = Array.FindIndex(current, p => ReferenceEquals(p, selected));
                    _target.SelectedIndex = index >= 0 ? index : 0;
                }
            }
            finally { _target.EndUpdate(); }
            SyncButtons();
        }

        /// <summary>
        /// Returns null and focuses the box when parsing reports errors, showing only the first
        /// two, or when no codes remain and allowEmpty is false.
        /// </summary>
        private GiftCodeListParse? ValidateCodes(bool allowEmpty)
        {
            var parsed = GiftCodeListStore.Parse(_codes.Text);
            if (!parsed.IsValid) { _note.Text = string.Join(" ", parsed.Errors.Take(2)); _codes.Focus(); return null; }
            if (!allowEmpty && parsed.Codes.Count == 0) { _note.Text = "Nhập ít nhất một giftcode trước."; _codes.Focus(); return null; }
            return parsed;
        }

        /// <summary>
        /// Returns the saved codes, or null when validation or the write failed; RunAsync relies on
        /// that null to abort before any submission.
        /// </summary>
        private List<string>? SaveList(bool allowEmpty = true)
        {
            var parsed = ValidateCodes(allowEmpty);
            if (parsed == null) return null;
            try
            {
                if (_storeRoot is null) GiftCodeListStore.Save(parsed.Codes); else GiftCodeListStore.SaveAt(parsed.Codes, _storeRoot);
                // Rewrites the box with the parsed codes so merged duplicates vanish; this raises
                // TextChanged, whose changed-list note the next line then overwrites.
                _codes.Lines = parsed.Codes.ToArray();
                _note.Text = $"Đã lưu {parsed.Codes.Count} giftcode.{(parsed.DuplicateCount > 0 ? $" Đã gộp {parsed.DuplicateCount} mã trùng." : "")}";
                return parsed.Codes;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            { _note.Text = "Chưa lưu được giftcode: " + ex.Message; return null; }
        }

        private void SyncButtons()
        {
            _codes.ReadOnly = _running; _target.Enabled = !_running; _save.Enabled=!_running;
            _selected.Enabled = !_running && _target.Items.Count > 0;
            // Stop turns off once cancellation has been requested, so it cannot be clicked twice.
            _all.Enabled=!_running&&_panes.Count>0;_stop.Enabled=_running&&!(_cancel?.IsCancellationRequested==true);
        }

        private void StopScheduling()
        { _note.Text="Đã yêu cầu dừng; chỉ chờ mã đang gửi trả kết quả, không gửi thêm mã.";_cancel?.Cancel();SyncButtons(); }

        /// <summary>
        /// Submits codes sequentially to one or all panes. Each pane gets every code unless the run
        /// is cancelled or a reply status ends that pane early.
        /// </summary>
        private async Task RunAsync(bool all)
        {
            if (_running) return;
            // Picks up pane changes before _running locks them.
            RefreshAvailableTargets();
            var codes = SaveList(allowEmpty: false); if (codes == null) return;
            SessionPane[] panes;
            if (!all)
            { panes = _target.SelectedItem is Target selected ? new[] { selected.Pane } : []; }
            else panes = _panes.ToArray();
            if (panes.Length == 0) { _note.Text = "Chưa có tài khoản để nhập mã."; return; }
            // Disposes the previous source before replacing it; FormClosed disposes the last one.
            _running = true; _cancel?.Dispose(); _cancel = new();SyncButtons();
            bool submitted = false; int attempted = 0, succeeded = 0;
            try
            {
                foreach (var pane in panes)
                {
                    if (_cancel.IsCancellationRequested) break;
                    // Panes that are closed or not started get a skip row and no submission.
                    if (pane.Page.IsDisposed || !pane.IsStarted) { AddResult(pane.Profile.Label, "—", "Bỏ qua: acc chưa mở game."); continue; }
                    foreach (var code in codes)
                    {
                        if (_cancel.IsCancellationRequested) break;
                        // Waits 1100 ms between consecutive submissions, across panes too, since
                        // submitted is never reset: 2 panes with 3 codes each wait 5 times.
                        // Cancelling during the wait throws OperationCanceledException, which the
                        // outer catch handles.
                        if(submitted)await Task.Delay(1100,_cancel.Token);if(_cancel.IsCancellationRequested)break;
                        int row = AddResult(pane.Profile.Label, code, "Đang chờ kết quả…");
                        _note.Text = "Đang nhập cho " + pane.Profile.Label + "; có thể dừng sau mã hiện tại.";
                        GiftCodeReply reply;
                        try { reply = await _redeem(pane, code); }
                        catch { reply = new GiftCodeReply { Status = "unknown", Sent = true, Message = "Chưa xác định kết quả; kiểm tra trong game trước khi thử lại." }; }
                        // attempted counts every call that returned or threw; only a "success"
                        // status increments succeeded.
                        submitted=true;attempted++;if(reply.Status=="success")succeeded++;
                        string message = CleanMessage(reply.Message);
                        _results.Rows[row].Cells["result"].Value = message;
                        // Any of these statuses adds a stop row and skips the rest of this pane's
                        // codes; the outer loop moves on to the next pane.
                        if (reply.Status is "unknown" or "unavailable" or "busy")
                        { AddResult(pane.Profile.Label, "—", "Dừng các mã còn lại của acc này; kiểm tra trạng thái trong game."); break; }
                    }
                }
                _note.Text = $"{(_cancel.IsCancellationRequested ? "Đã dừng" : "Đã kết thúc")}: {attempted} lượt kiểm tra, {succeeded} mã thành công. Xem kết quả từng acc ở trên.";
            }
            catch (OperationCanceledException) { _note.Text = $"Đã dừng: {attempted} lượt kiểm tra, {succeeded} mã thành công."; }
            finally { _running = false; SyncButtons(); if (_closeWhenDone && !IsDisposed) Close(); }
        }
        /// <summary>
        /// Appends a row and scrolls it into view; the returned index lets the caller fill the
        /// result cell once the reply arrives.
        /// </summary>
        private int AddResult(string account,string code,string result){int row=_results.Rows.Add(account,code,result);if(row>=0)_results.FirstDisplayedScrollingRowIndex=row;return row;}
        /// <summary>
        /// Strips control characters and keeps at most 300 characters; null or whitespace-only
        /// input yields the placeholder text, so "OK\r\n" becomes "OK".
        /// </summary>
        private static string CleanMessage(string? text)
        { string clean = new((text ?? "Chưa có kết quả.").Where(c=>!char.IsControl(c)).Take(300).ToArray()); return string.IsNullOrWhiteSpace(clean)?"Chưa có kết quả.":clean; }
        /// <summary>
        /// Combo box item whose ToString supplies the shown account label.
        /// </summary>
        private sealed record Target(SessionPane Pane) { public override string ToString() => Pane.Profile.Label; }
    }
}
