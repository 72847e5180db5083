/*
 * Loads the game's graphics settings into one shared object, _c, and shows them in a dialog. Each
 * non-checkbox entry of DoHoa.Bang gets a slider, each checkbox entry gets a check box, and a
 * combo box offers resolutions. Preset buttons apply DoHoa.ApMau to _c and then refresh the
 * controls from it. Saving copies the controls back into _c, parses the chosen resolution and
 * writes through DoHoa.Ghi. The dialog closes with OK only when that write does not throw.
 */
namespace SolleRia;

/// <summary>Cửa sổ "Cài đặt đồ họa" — bấm Lưu thì ghi cài đặt đồ họa (kèm độ phân giải) của game.</summary>
public sealed class CaiDatDoHoaForm : HopThoaiLC
{
    readonly ThuMucGame _goc;
    readonly CaiDatDoHoa _c;
    /// <summary>
    /// Sliders keyed by Khoa, so ApMau and Luu can map them back to the entries of DoHoa.Bang.
    /// </summary>
    readonly Dictionary<string, TrackBar> _truot = new();
    readonly Dictionary<string, CheckBox> _tich = new();
    readonly ComboBox _phanGiai;

    public CaiDatDoHoaForm(GoiGiaoDien gd, ThuMucGame goc) : base(gd, "Cài đặt đồ họa", new Size(660, 400))
    {
        _goc = goc;
        _c = DoHoa.Doc(goc);
        var tep = DoHoa.TepGame(goc);
        var dtGame = DoHoa.DocMucIni(tep, "Info");
        dtGame.TryGetValue("card", out var card);
        // Converts bytes to gigabytes by dividing by 1024 three times, e.g. 17179869184 bytes
        // gives 16.
        var ram = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024.0 / 1024 / 1024;
        var nhanDau = TaoNhan(Environment.OSVersion.VersionString + " · RAM " + ram.ToString("0.#") + " GB" + (string.IsNullOrWhiteSpace(card) ? "" : " · " + card.Trim()), true);
        nhanDau.Location = new Point(P(16), P(12));
        Than.Controls.Add(nhanDau);

        // Tầng trái: tùy chỉnh từng mức
        var i = 0;
        foreach (var m in DoHoa.Bang.Where(x => !x.LaOTich))
        {
            // Rows sit 36 units apart starting at 44 before scaling by P, so the third row (i = 2)
            // is at P(116).
            int x0 = P(16), y0 = P(44 + i++ * 36);
            var tenLbl = TaoNhan(m.Ten, false);
            tenLbl.Location = new Point(x0, y0 + P(6));
            var d1 = TaoNhan(m.Thap, true); d1.Location = new Point(P(176), y0 + P(6));
            // Value is clamped into 0..m.Max because a TrackBar rejects values outside
            // Minimum..Maximum.
            var tr = new TrackBar { Minimum = 0, Maximum = m.Max, LargeChange = 1, SmallChange = 1, TickStyle = TickStyle.BottomRight, AutoSize = false, Location = new Point(P(214), y0), Size = new Size(P(150), P(32)), BackColor = gd.Mau("nen_hop", "chu"), Value = Math.Max(0, Math.Min(m.Max, _c.Lay(m))) };
            var d2 = TaoNhan(m.Cao, true); d2.Location = new Point(P(368), y0 + P(6));
            _truot[m.Khoa] = tr;
            Than.Controls.AddRange([tenLbl, d1, tr, d2]);
        }

        // Tầng phải: ô tích
        var j = 0;
        foreach (var m in DoHoa.Bang.Where(x => x.LaOTich))
        {
            var cb = new CheckBox { Text = m.Ten, AutoSize = true, Location = new Point(P(420), P(48 + j++ * 30)), ForeColor = gd.Mau("chu_hop", "chu"), FlatStyle = FlatStyle.Flat, Checked = _c.Lay(m) != 0 };
            cb.FlatAppearance.BorderColor = gd.Mau("vien_hop", "chu");
            cb.FlatAppearance.CheckedBackColor = gd.Mau("nhan", "chu");
            _tich[m.Khoa] = cb;
            Than.Controls.Add(cb);
        }

        // Uses the final j, so the label sits just below the last check box; with five boxes it is
        // at P(206).
        var nhanPG = TaoNhan("Độ phân giải game", false); nhanPG.Location = new Point(P(420), P(48 + j * 30 + 8));
        _phanGiai = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = gd.Mau("nen_o", "chu"), ForeColor = gd.Mau("chu_hop", "chu"), Location = new Point(P(420), P(48 + j * 30 + 32)), Width = P(220) };
        // Index 0 means "leave resolution unchanged", and Luu skips parsing when it is selected.
        _phanGiai.Items.Add("Giữ như game đang dùng");
        var man = Screen.PrimaryScreen!.Bounds.Size;
        var kich = new List<Size>
        {
            new(1024, 768), new(1280, 720), new(1280, 800), new(1280, 1024), new(1366, 768),
            new(1440, 900), new(1600, 900), new(1680, 1050), new(1920, 1080), new(2560, 1440)
        }.Where(s => s.Width <= man.Width && s.Height <= man.Height).ToList();
        // The game's current resolution is always offered, even when it exceeds the screen.
        if (_c.Rong > 0 && _c.Cao > 0 && !kich.Contains(new Size(_c.Rong, _c.Cao))) kich.Add(new Size(_c.Rong, _c.Cao));
        foreach (var s in kich.OrderBy(s => s.Width).ThenBy(s => s.Height)) _phanGiai.Items.Add(s.Width + " × " + s.Height);
        // The text must match the format of the previous line; when it is not found, IndexOf gives
        // -1 and Max selects "keep" at index 0.
        _phanGiai.SelectedIndex = Math.Max(0, _phanGiai.Items.IndexOf(_c.Rong + " × " + _c.Cao));
        Than.Controls.AddRange([nhanPG, _phanGiai]);

        var y = P(350);
        var x = P(16);
        foreach (var (mucTen, khoa) in new[] { ("Thấp", "thap"), ("Chuẩn", "chuan"), ("Cao", "cao"), ("Đề xuất", "") })
        {
            var nut = TaoNut(mucTen, false, khoa == "" ? 90 : 74);
            nut.Location = new Point(x, y);
            // An empty key means the preset name comes from DoHoa.DeXuat() at click time.
            nut.Click += (_, _) => ApMau(khoa == "" ? DoHoa.DeXuat() : khoa);
            Than.Controls.Add(nut);
            x += nut.Width + P(8);
        }
        var luu = TaoNut("Lưu", true, 100);
        luu.Location = new Point(P(436), y);
        luu.Click += (_, _) => Luu();
        var huy = TaoNut("Hủy", false, 100);
        huy.Location = new Point(P(544), y);
        huy.DialogResult = DialogResult.Cancel;
        Than.Controls.AddRange([luu, huy]);
        CancelButton = huy;
    }

    void ApMau(string ten)
    {
        DoHoa.ApMau(_c, ten);
        foreach (var m in DoHoa.Bang)
        {
            // Presets never touch the FullScreenSelect box, and Luu later writes the box's state
            // over whatever ApMau put in _c.
            if (_truot.TryGetValue(m.Khoa, out var tr)) tr.Value = Math.Max(0, Math.Min(m.Max, _c.Lay(m)));
            else if (m.Khoa != "FullScreenSelect" && _tich.TryGetValue(m.Khoa, out var cb)) cb.Checked = _c.Lay(m) != 0;
        }
    }

    void Luu()
    {
        foreach (var (khoa, tr) in _truot) _c.GiaTri[khoa] = tr.Value;
        foreach (var (khoa, cb) in _tich) _c.GiaTri[khoa] = cb.Checked ? 1 : 0;
        if (_phanGiai.SelectedIndex > 0)
        {
            // Splits on the × used when the items were built, e.g. "1600 × 900" gives 1600 and
            // 900.
            var phan = _phanGiai.SelectedItem!.ToString()!.Split('×');
            _c.Rong = int.Parse(phan[0].Trim());
            _c.Cao = int.Parse(phan[1].Trim());
            var man = Screen.PrimaryScreen!.Bounds.Size;
            // Asks only when the box is checked and either side reaches the screen size, e.g. 1920
            // × 1080 on a 1920 × 1080 screen.
            if (_tich["FullScreenSelect"].Checked && (_c.Rong >= man.Width || _c.Cao >= man.Height))
                if (!Hoi(this, Gd, "Độ phân giải", "Chế độ cửa sổ: độ phân giải game nên nhỏ hơn màn hình (" + man.Width + " × " + man.Height + "). Vẫn lưu?")) return;
        }
        try
        {
            // If writing fails, the error is shown and the dialog stays open with _c already
            // updated.
            DoHoa.Ghi(_goc, _c);
        }
        catch (Exception ex)
        {
            Bao(this, Gd, "Không lưu được", ex.Message);
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }
}
