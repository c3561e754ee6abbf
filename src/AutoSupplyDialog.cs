/*
 * Shows a fixed-size dialog for the rules that buy health and mana potions at an NPC shop. The
 * constructor deep-copies profile.Supply into Result through a JSON round trip, so edits never
 * reach the profile itself. It then lays out the controls and loads clamped values into them. Save
 * copies the inputs back into Result and sets DialogResult to OK, which closes a modally shown
 * form, while Cancel leaves Result as the unedited copy.
 */
using System.Text.Json;
using System.Windows.Forms;

namespace DravaLia;

internal sealed class AutoSupplyDialog : Form
{
    private readonly CheckBox _enabled;
    private readonly NumericUpDown _hpTarget, _mpTarget, _hpPrice, _mpPrice, _limit;
    public SupplyRules Result { get; private set; }

    /// <summary>
    /// DecimalPlaces keeps its default of 0, so every value is whole. Setting Value outside
    /// Minimum..Maximum throws ArgumentOutOfRangeException, which is why every assignment below is
    /// clamped.
    /// </summary>
    private static NumericUpDown Number(int min, int max) => new()
    {
        Minimum = min,
        Maximum = max,
        Width = 130,
        ThousandsSeparator = true
    };

    public AutoSupplyDialog(AccountProfile profile)
    {
        _enabled = new() { Text = "Bật tự mua khi mở đúng cửa hàng NPC", AutoSize = true };
        _hpTarget = Number(1, 30000);
        _mpTarget = Number(1, 30000);
        _hpPrice = Number(1, 1000000);
        _mpPrice = Number(1, 1000000);
        _limit = Number(1, 1000000000);
        Text = $"Tự mua máu / sâm · {profile.Label}";
        ClientSize = new(700, 430);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = StudioTheme.Surface;
        ForeColor = StudioTheme.Text;
        Font = new("Segoe UI", 10);
        // If deserialization yields null, Result falls back to default rules.
        Result = JsonSerializer.Deserialize<SupplyRules>(JsonSerializer.Serialize(profile.Supply)) ?? new();
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(22), ColumnCount = 1, RowCount = 7 };
        // The seven heights match row indexes 0..6 used by the Controls.Add calls below.
        foreach (var height in new[] { 40, 40, 60, 60, 45, 95, 45 })
            root.RowStyles.Add(new(SizeType.Absolute, height));
        root.Controls.Add(StudioTheme.Label("Máu / sâm theo đúng loại đã chọn", 17, true), 0, 0);
        root.Controls.Add(_enabled, 0, 1);
        root.Controls.Add(Row("Kim Sang Dược(Tiểu)", _hpTarget, _hpPrice), 0, 2);
        root.Controls.Add(Row("Nhân sâm hình người", _mpTarget, _mpPrice), 0, 3);
        var limitRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        var limitLabel = StudioTheme.Label("Tối đa chi mỗi lượt mở cửa hàng", 10);
        limitLabel.Dock = DockStyle.None;
        limitLabel.Width = 285;
        limitRow.Controls.Add(limitLabel);
        limitRow.Controls.Add(_limit);
        root.Controls.Add(limitRow, 0, 4);
        root.Controls.Add(StudioTheme.Label("Bổ sung lên tổng đã đặt, mỗi lô tối đa 9.999 bình.\nChỉ mua đúng tên/ID tại cửa hàng đang mở; chờ túi đồ xác nhận từng lô.\nThiếu tiền/ô túi/giá không khớp: dừng, không mua thiếu một bên.\nTự mua ở cửa hàng đang mở và trong chuyến tự bán; chưa tự về thành riêng khi hết thuốc.", 9, color: StudioTheme.Muted), 0, 5);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.Add(StudioTheme.Button("Lưu", (_, _) => Save(), 110, true));
        buttons.Controls.Add(StudioTheme.Button("Hủy", (_, _) => DialogResult = DialogResult.Cancel, 100));
        root.Controls.Add(buttons, 0, 6);
        Controls.Add(root);
        _enabled.Checked = Result.NativeAutoPurchaseEnabled;
        // When auto-purchase is off, the targets show 30000 and the limit shows 6,600,000 instead
        // of the stored values, while the prices always show stored values. Clamping means a
        // stored price of 0 shows as 1.
        _hpTarget.Value = Math.Clamp(Result.NativeAutoPurchaseEnabled ? Result.HealthTargetCount : 30000, 1, 30000);
        _mpTarget.Value = Math.Clamp(Result.NativeAutoPurchaseEnabled ? Result.ManaTargetCount : 30000, 1, 30000);
        _hpPrice.Value = Math.Clamp(Result.HealthMaxUnitPrice, 1, 1000000);
        _mpPrice.Value = Math.Clamp(Result.ManaMaxUnitPrice, 1, 1000000);
        _limit.Value = Math.Clamp(Result.NativeAutoPurchaseEnabled ? Result.MaxSpendPerVisit : 6_600_000, 1, 1000000000);

        // Uses Dock None on both labels so their fixed widths line each row's inputs up into
        // columns.
        static FlowLayoutPanel Row(string name, NumericUpDown target, NumericUpDown price)
        {
            var row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            var nameLabel = StudioTheme.Label(name, 10);
            nameLabel.Width = 205;
            nameLabel.Dock = DockStyle.None;
            nameLabel.Margin = new(0, 5, 5, 0);
            row.Controls.Add(nameLabel);
            row.Controls.Add(target);
            var priceLabel = StudioTheme.Label("Giá tối đa/bình", 9);
            priceLabel.Dock = DockStyle.None;
            priceLabel.Width = 110;
            priceLabel.Margin = new(12, 5, 0, 0);
            row.Controls.Add(priceLabel);
            row.Controls.Add(price);
            return row;
        }
    }

    /// <summary>
    /// One checkbox sets the master flag and both per-kind flags, so health and mana are always
    /// switched on or off together, and RequireConfirmation is always saved as false. The casts
    /// cannot overflow, since the maxima are 30000, 1,000,000 and 1,000,000,000.
    /// </summary>
    private void Save()
    {
        Result.NativeAutoPurchaseEnabled = _enabled.Checked;
        Result.EnableHealthPurchase = Result.EnableManaPurchase = _enabled.Checked;
        Result.HealthTargetCount = (int)_hpTarget.Value;
        Result.ManaTargetCount = (int)_mpTarget.Value;
        Result.HealthMaxUnitPrice = (int)_hpPrice.Value;
        Result.ManaMaxUnitPrice = (int)_mpPrice.Value;
        Result.MaxSpendPerVisit = (long)_limit.Value;
        Result.RequireConfirmation = false;
        DialogResult = DialogResult.OK;
    }
}
