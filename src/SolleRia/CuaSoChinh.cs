using System.Diagnostics;
using System.Text;

namespace SolleRia;

/// <summary>Cửa sổ chính: không viền, cỡ và nền theo gói giao diện, mỗi vùng đang bật là một điều khiển.</summary>
public sealed class CuaSoChinh : Form
{
    readonly ThamSo _ts;
    readonly ThuMucGame _g;
    readonly GoiGiaoDien _gd;
    readonly string _exe;
    readonly List<string> _nhatKy;
    readonly TrangThaiCai _tt;
    readonly Dictionary<string, VungVe> _vung = new();
    MayGd _may;
    BanVa _ban;

    /// <summary>Gói giao diện đang vẽ cửa sổ — trang và hộp thoại dùng chung.</summary>
    public GoiGiaoDien GiaoDienHienTai => _gd;

    /// <summary>Phiên bản launcher = số Major của assembly.</summary>
    static int BanLauncher => typeof(CuaSoChinh).Assembly.GetName().Version.Major;

    public CuaSoChinh(ThamSo ts, ThuMucGame g, GoiGiaoDien gd, string exe, List<string> tagGhim)
    {
        _ts = ts; _g = g; _gd = gd; _exe = exe; _nhatKy = tagGhim;
        _tt = TrangThaiCai.Doc(g);
        _may = gd.MayChu.TimMay(_tt.May) ?? gd.MayChu.MayMacDinh();
        gd.MaDangDung = _may.MaHieuLuc;
        Game.MayChoPhep = Manifest?.Host;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Text = string.IsNullOrWhiteSpace(gd.CuaSo.TieuDe) ? gd.Chu("tieu_de") : gd.CuaSo.TieuDe;
        ClientSize = gd.KichThuoc;
        BackColor = gd.Mau("nen");
        BackgroundImage = gd.Anh(gd.CuaSo.Nen);
        BackgroundImageLayout = ImageLayout.None;
        Font = HopThoaiLC.TaoPhong(gd, gd.Phong.Co, false);
        MouseDown += Keo;

        foreach (var v in gd.Vung)
        {
            if (!gd.Bat(GoiGiaoDien.TinhNangCua(v.Id)) || _vung.ContainsKey(v.Id ?? "")) continue;
            var c = new VungVe(gd, v) { Bounds = new Rectangle(v.X, v.Y, v.Rong, v.Cao), Text = ChuDau(v.Id) };
            if (v.Loai != "nut") c.MouseDown += Keo;
            if (v.Loai == "tin") ThemTin(c);
            if (v.Loai == "may_chu") ThemMayChu(c);
            _vung[v.Id] = c;
            Controls.Add(c);
        }
        Nut("thu_nho", () => WindowState = FormWindowState.Minimized);
        Nut("dong", Close);
        Nut("cai_dat", () => { using var f = new CaiDatDoHoaForm(gd, g); f.ShowDialog(this); });
        Nut("nhat_ky", () => HopThoaiLC.Bao(this, gd, gd.Chu("nhat_ky"), _nhatKy.Count == 0 ? "—" : string.Join("\r\n", _nhatKy)));
        Nut("thu_muc", MoThuMuc);
        Nut("lien_ket", MoLienKet);
        foreach (var id in new[] { "dang_ky", "thong_bao", "huong_dan" }) Nut(id, () => MoTrang(id));
        Nut("nhan_qua", NhanQua);
        if (_vung.TryGetValue("vao_game", out var vao)) vao.Enabled = false;
    }

    /// <summary>Chữ ban đầu của vùng.</summary>
    string ChuDau(string id) => id switch
    {
        "tieu_de" => _gd.Chu("tieu_de"),
        "phien_ban_launcher" => _gd.Chu("phien_ban_launcher", BanLauncher),
        "phien_ban_client" => _tt.PhienBanClient > 0 ? _gd.Chu("phien_ban_client", _tt.PhienBanClient) : _gd.Chu("chua_co_client"),
        "trang_thai" or "thong_tin" or "vao_ngay" or "tien_do_tong" or "tien_do_tep" or "tin" or "may_chu" => "",
        _ => _gd.Chu(id),
    };

    /// <summary>Manifest đang dùng: tham số, máy đang chọn, rồi manifest chung của gói.</summary>
    Uri Manifest => Uri.TryCreate(_ts.Manifest ?? _may.Manifest ?? _gd.MayChu.Manifest, UriKind.Absolute, out var u) ? u : null;

    /// <summary>Ghi một dòng nhật ký (trạng thái, lỗi) — nút Nhật ký hiện lại.</summary>
    void Ghi(string dong) => _nhatKy.Add(DateTime.Now.ToString("HH:mm:ss ") + dong);

    void MoThuMuc()
    {
        try { Process.Start(new ProcessStartInfo(_g.Goc) { UseShellExecute = true }); }
        catch (Exception e) { Ghi("Không mở được thư mục " + _g.Goc + ": " + e.Message); }
    }

    /// <summary>Liên kết đầu của gói; trống thì gốc máy của manifest. Trang web tự vẽ nên mở nguyên trang.</summary>
    void MoLienKet()
    {
        var url = _gd.LienKet.FirstOrDefault()?.Url;
        Uri u = null;
        if (!string.IsNullOrWhiteSpace(url)) Uri.TryCreate(url, UriKind.Absolute, out u);
        else if (Manifest != null) u = new Uri(Manifest.GetLeftPart(UriPartial.Authority) + "/");
        if (u == null) HopThoaiLC.Bao(this, _gd, _gd.Chu("lien_ket"), _gd.Chu("huong_dan_chua_co"));
        else Game.MoTrangNhung(u, _gd.Chu("lien_ket"), true);
    }

    /// <summary>Trang của manifest (dang_ky, thong_bao, huong_dan), chỉ trên máy của manifest.</summary>
    void MoTrang(string id)
    {
        var u = _ban?.Trang != null && _ban.Trang.TryGetValue(id, out var dd) ? KenhVa.Noi(Manifest, dd) : null;
        if (u == null) HopThoaiLC.Bao(this, _gd, _gd.Chu(id), _gd.Chu("huong_dan_chua_co"));
        else Game.MoTrangNhung(u, _gd.Chu(id), false);
    }

    void NhanQua()
    {
        try
        {
            using var q = new QuaTang(_ban?.Api, _gd.Ghim());
            using var f = new NhanQuaForm(_gd, q, _tt);
            f.ShowDialog(this);
        }
        catch (ArgumentException e) { Ghi(e.Message); HopThoaiLC.Bao(this, _gd, _gd.Chu("nhan_qua"), e.Message); }
    }

    /// <summary>Chọn máy chủ: nhớ máy, ghi serverlist.txt của client.</summary>
    void ChonMay(MayGd m)
    {
        if (m == null || m == _may) return;
        _may = m;
        _gd.MaDangDung = m.MaHieuLuc;
        _tt.May = m.MaHieuLuc;
        try { _tt.Luu(); } catch (Exception e) { Ghi("Không lưu được máy đã chọn: " + e.Message); }
        Game.MayChoPhep = Manifest?.Host;
        GhiServerlist(m.PhanServerlist() ?? _ban?.MayChu);
    }

    /// <summary>element/userdata/serverlist.txt (GBK): dòng nhóm, rồi "Tên\tCổng:Địa chỉ" mỗi máy.</summary>
    void GhiServerlist(PhanMayChu phan)
    {
        if (phan == null) { Ghi("Máy " + _may + " chưa có danh sách serverlist."); return; }
        var sb = new StringBuilder(phan.Nhom ?? "").Append("\r\n");
        foreach (var m in phan.DanhSach.Where(x => x != null)) sb.Append(m.Ten).Append('\t').Append(m.Cong).Append(':').Append(m.DiaChi).Append("\r\n");
        try { Game.GhiTam(Path.Combine(_g.Element, "userdata", "serverlist.txt"), Encoding.GetEncoding(936).GetBytes(sb.ToString())); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Ghi("Không ghi được serverlist.txt: " + e.Message); }
    }

    void Nut(string id, Action viec) { if (_vung.TryGetValue(id, out var c)) c.Click += (_, _) => viec(); }

    void Keo(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) VeLop.Keo(this); }

    /// <summary>Vùng tin: tiêu đề vẽ sẵn, các dòng tin, liên kết xem thông báo ở đáy.</summary>
    void ThemTin(VungVe c)
    {
        c.TieuDe = _gd.Chu("tin");
        var lk = new LinkLabel
        {
            Text = _gd.Chu("xem_thong_bao"), AutoSize = true, BackColor = Color.Transparent,
            LinkColor = _gd.Mau("canh_bao"), ActiveLinkColor = _gd.Mau("chu_nut"), LinkBehavior = LinkBehavior.HoverUnderline,
        };
        lk.Location = new Point(10, c.Height - lk.PreferredHeight - 8);
        lk.LinkClicked += (_, _) => MoTrang("thong_bao");
        c.Controls.Add(lk);
    }

    /// <summary>Vùng máy chủ: tiêu đề và danh sách máy của gói.</summary>
    void ThemMayChu(VungVe c)
    {
        c.TieuDe = _gd.Chu("may_chu");
        var ds = new ListBox
        {
            Bounds = new Rectangle(8, 34, c.Width - 16, c.Height - 42), BorderStyle = BorderStyle.None,
            BackColor = _gd.Mau("nen_o"), ForeColor = _gd.Mau("chu"), IntegralHeight = false,
        };
        foreach (var m in _gd.MayChu.CacMay()) ds.Items.Add(m);
        ds.SelectedIndex = ds.Items.IndexOf(_may);
        ds.SelectedIndexChanged += (_, _) => ChonMay(ds.SelectedItem as MayGd);
        c.Controls.Add(ds);
    }
}

/// <summary>Một vùng vẽ theo gói: ảnh nút theo trạng thái (hoặc màu phẳng), chữ có viền, nền tin, thanh tiến độ.</summary>
public sealed class VungVe : Control
{
    readonly GoiGiaoDien _gd;
    readonly VungGd _v;
    bool _tro, _bam;
    double _phanTram;
    string _tieuDe;

    public VungVe(GoiGiaoDien gd, VungGd v)
    {
        _gd = gd; _v = v;
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.Transparent;
        // Cỡ chữ của gói tính bằng điểm ảnh, như toạ độ vùng.
        using (var p = HopThoaiLC.TaoPhong(gd, 10, v.Dam)) Font = new Font(p.FontFamily, v.CoChu > 0 ? v.CoChu : gd.Phong.Co, p.Style, GraphicsUnit.Pixel);
        if (v.Loai == "nut") Cursor = Cursors.Hand;
    }

    public VungGd Vung => _v;

    /// <summary>Tỷ lệ 0..1 của thanh tiến độ.</summary>
    public double PhanTram { get => _phanTram; set { _phanTram = Math.Max(0, Math.Min(1, value)); Invalidate(); } }

    public string TieuDe { get => _tieuDe; set { _tieuDe = value; Invalidate(); } }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void OnMouseEnter(EventArgs e) { _tro = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _tro = _bam = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { _bam = true; Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _bam = false; Invalidate(); base.OnMouseUp(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var r = ClientRectangle;
        switch (_v.Loai)
        {
            case "nut":
                var a = _v.Anh;
                var anh = a == null ? null
                    : !Enabled ? _gd.Anh(a.Tat) ?? _gd.Anh(a.Thuong)
                    : _bam ? _gd.Anh(a.Bam) ?? _gd.Anh(a.Tro) ?? _gd.Anh(a.Thuong)
                    : _tro ? _gd.Anh(a.Tro) ?? _gd.Anh(a.Thuong)
                    : _gd.Anh(a.Thuong);
                if (anh != null) g.DrawImage(anh, r);
                else
                {
                    var nen = _gd.Mau("nen_o");
                    using (var b = new SolidBrush(!Enabled ? nen : _bam ? HopThoaiLC.Sang(nen, -14) : _tro ? HopThoaiLC.Sang(nen, 22) : nen)) g.FillRectangle(b, r);
                    using var p = new Pen(_gd.Mau("vien_hop")); g.DrawRectangle(p, 0, 0, r.Width - 1, r.Height - 1);
                }
                VeChu(g, Text, Enabled ? _gd.Mau(_v.MauChu ?? "chu_nut", "chu_nut") : _gd.Mau("chu_nut_tat"), "giua");
                break;
            case "tien_do":
                var day = _gd.Anh(_v.Anh?.Day);
                int w = (int)Math.Round(r.Width * _phanTram);
                if (day == null)
                {
                    using (var b = new SolidBrush(_gd.Mau(_v.Anh?.Nen ?? "nen_o"))) g.FillRectangle(b, r);
                    using (var b = new SolidBrush(_gd.Mau("nhan"))) g.FillRectangle(b, 0, 0, w, r.Height);
                }
                else if (w > 0) g.DrawImage(day, new Rectangle(0, 0, w, r.Height), new Rectangle(0, 0, w * day.Width / Math.Max(1, r.Width), day.Height), GraphicsUnit.Pixel);
                break;
            case "tin":
            case "may_chu":
                using (var b = new SolidBrush(_gd.Mau("nen_tin"))) g.FillRectangle(b, r);
                using (var f = HopThoaiLC.TaoPhong(_gd, Font.Size, true))
                using (var b = new SolidBrush(_gd.Mau("chu_nut")))
                    g.DrawString(_tieuDe ?? "", f, b, 10, 8);
                using (var b = new SolidBrush(_gd.Mau(_v.MauChu ?? "chu", "chu")))
                    g.DrawString(Text ?? "", Font, b, new RectangleF(10, 34, r.Width - 20, r.Height - 64));
                break;
            default:
                VeChu(g, Text, _gd.Mau(_v.MauChu ?? "chu", "chu"), _v.Can);
                break;
        }
    }

    /// <summary>Chữ trong khung chữ của vùng (mặc định cả vùng), có viền khi gói khai màu viền.</summary>
    void VeChu(Graphics g, string chu, Color mau, string can)
    {
        if (string.IsNullOrEmpty(chu)) return;
        var k = _v.VungChu is { Length: 4 } c ? new RectangleF(c[0], c[1], c[2], c[3]) : (RectangleF)ClientRectangle;
        using var sf = new StringFormat
        {
            Alignment = can == "trai" ? StringAlignment.Near : can == "phai" ? StringAlignment.Far : StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
        };
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        if (!string.IsNullOrEmpty(_v.VienChu))
            using (var v = new SolidBrush(_gd.Mau(_v.VienChu, "vien_chu")))
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        if (dx != 0 || dy != 0) g.DrawString(chu, Font, v, new RectangleF(k.X + dx, k.Y + dy, k.Width, k.Height), sf);
        using var b = new SolidBrush(mau);
        g.DrawString(chu, Font, b, k, sf);
    }
}
