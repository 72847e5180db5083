/*
 * Builds the borderless launcher window from the interface package and runs it around one main
 * button whose action changes over time. The constructor creates one VungVe per enabled region and
 * wires named regions to actions. On Load it starts KiemTra, which reads the server status and the
 * signed release, then moves to self-update, full download, update, or ready-to-play, each time
 * re-pointing the main button through NutVao. Long jobs run through Lam, which shares the single
 * _huy cancellation source with KiemTra, so starting either one cancels the other; a successful
 * job returns to KiemTra. Every status line is also appended to the shared _nhatKy log that the
 * log button shows.
 */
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
    /// <summary>
    /// The caller's own list object, received as tagGhim: Ghi appends to it and the log button
    /// shows all of it, so entries the caller already added appear too.
    /// </summary>
    readonly List<string> _nhatKy;
    /// <summary>
    /// Install state read once from the game folder; it holds the chosen server, the client version
    /// and the signing mark, and is saved back with Luu after changes.
    /// </summary>
    readonly TrangThaiCai _tt;
    readonly Dictionary<string, VungVe> _vung = new();
    /// <summary>
    /// Currently selected server; ChonMay replaces it, and Manifest falls back to its manifest when
    /// no parameter manifest is given.
    /// </summary>
    MayGd _may;
    BanVa _ban;
    HttpClient _http;
    /// <summary>
    /// Snapshot of Manifest taken at the start of each KiemTra; later steps of that check and the
    /// jobs use this snapshot.
    /// </summary>
    Uri _manifest;
    /// <summary>
    /// The one cancellation source shared by KiemTra and Lam; each cancels the previous source
    /// before replacing it, and FormClosed cancels the last one.
    /// </summary>
    CancellationTokenSource _huy;
    /// <summary>Việc của nút VÀO GAME lúc này (vào game, tải, cập nhật, thử lại, dừng).</summary>
    Func<Task> _viecNut;

    /// <summary>Gói giao diện đang vẽ cửa sổ — trang và hộp thoại dùng chung.</summary>
    public GoiGiaoDien GiaoDienHienTai => _gd;

    /// <summary>Phiên bản launcher = số Major của assembly.</summary>
    static int BanLauncher => typeof(CuaSoChinh).Assembly.GetName().Version.Major;

    public CuaSoChinh(ThamSo ts, ThuMucGame g, GoiGiaoDien gd, string exe, List<string> tagGhim)
    {
        _ts = ts; _g = g; _gd = gd; _exe = exe; _nhatKy = tagGhim;
        _tt = TrangThaiCai.Doc(g);
        // Falls back to the package's default server when the saved id matches no server.
        _may = gd.MayChu.TimMay(_tt.May) ?? gd.MayChu.MayMacDinh();
        gd.MaDangDung = _may.MaHieuLuc;
        // Set here so Game.MayChoPhep already holds the manifest host before the first check;
        // KiemTra sets it again after re-reading the manifest.
        Game.MayChoPhep = Manifest?.Host;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Text = string.IsNullOrWhiteSpace(gd.CuaSo.TieuDe) ? gd.Chu("tieu_de") : gd.CuaSo.TieuDe;
        ClientSize = gd.KichThuoc;
        BackColor = gd.Mau("nen");
        BackgroundImage = gd.Anh(gd.CuaSo.Nen);
        // ImageLayout.None draws the background at its natural size from the top-left, in the same
        // pixel space as the region coordinates.
        BackgroundImageLayout = ImageLayout.None;
        Font = HopThoaiLC.TaoPhong(gd, gd.Phong.Co, false);
        // The window has no title bar, so a left press on the bare form starts a drag.
        MouseDown += Keo;

        foreach (var v in gd.Vung)
        {
            // Regions whose feature is turned off are skipped, and so is any repeated id, so the
            // first region declared with a given id is the one kept.
            if (!gd.Bat(GoiGiaoDien.TinhNangCua(v.Id)) || _vung.ContainsKey(v.Id ?? "")) continue;
            var c = new VungVe(gd, v) { Bounds = new Rectangle(v.X, v.Y, v.Rong, v.Cao), Text = ChuDau(v.Id) };
            // Buttons and vao_ngay keep plain clicks; every other region also starts a window
            // drag.
            if (v.Loai != "nut" && v.Id != "vao_ngay") c.MouseDown += Keo;
            if (v.Loai == "tin") ThemTin(c);
            if (v.Loai == "may_chu") ThemMayChu(c);
            _vung[v.Id] = c;
            Controls.Add(c);
        }
        // Nut wires only regions that exist, so an id the package does not declare is ignored.
        Nut("thu_nho", () => WindowState = FormWindowState.Minimized);
        Nut("dong", Close);
        Nut("cai_dat", () => { using var f = new CaiDatDoHoaForm(gd, g); f.ShowDialog(this); });
        Nut("nhat_ky", () => HopThoaiLC.Bao(this, gd, gd.Chu("nhat_ky"), _nhatKy.Count == 0 ? "—" : string.Join("\r\n", _nhatKy)));
        Nut("thu_muc", MoThuMuc);
        Nut("lien_ket", MoLienKet);
        // Each lambda captures its own foreach id, so each button opens its own page.
        foreach (var id in new[] { "dang_ky", "thong_bao", "huong_dan" }) Nut(id, () => MoTrang(id));
        Nut("nhan_qua", NhanQua);
        Nut("sua_loi", () => _ = SuaLoi());
        // The click always calls whatever _viecNut holds at that moment, so NutVao can change the
        // button's job without rewiring the handler.
        Nut("vao_game", () => _ = _viecNut?.Invoke());
        Nut("vao_ngay", () => _ = VaoGame());
        // The quick-play region starts hidden; only an optional, non-mandatory update in KiemTra
        // makes it visible.
        if (_vung.TryGetValue("vao_ngay", out var ngay)) { ngay.Visible = false; ngay.Cursor = Cursors.Hand; }
        // The main button stays disabled, showing the checking text, until the first check sets an
        // action.
        NutVao("dang_kiem", null);
        Load += (_, _) => _ = KiemTra();
        // Closing cancels any running check or job before disposing the HTTP client that it uses.
        FormClosed += (_, _) => { _huy?.Cancel(); _http?.Dispose(); };
    }

    // ── Kiểm tra: trạng thái máy chủ, bản ký, tự cập nhật, rồi tải / cập nhật / vào game ──

    VungVe V(string id) => _vung.TryGetValue(id, out var c) ? c : null;

    /// <summary>Dòng trạng thái (và dòng thông tin), ghi cả vào nhật ký.</summary>
    void TrangThai(string chu, string thongTin = "")
    {
        if (V("trang_thai") is { } t) t.Text = chu;
        if (V("thong_tin") is { } i) i.Text = thongTin ?? "";
        // The log line adds the info after a dash only when the info is non-empty.
        Ghi(chu + (string.IsNullOrEmpty(thongTin) ? "" : " — " + thongTin));
    }

    /// <summary>Nút VÀO GAME: chữ theo khoá, việc null thì tắt.</summary>
    void NutVao(string khoa, Func<Task> viec)
    {
        _viecNut = viec;
        // A null action also disables the button, so it cannot be clicked while a check is
        // running.
        if (V("vao_game") is { } n) { n.Text = _gd.Chu(khoa); n.Enabled = viec != null; }
    }

    /// <summary>
    /// Shows the error and turns the main button into a retry that runs the whole check again.
    /// </summary>
    void ThuLai(string loi)
    {
        TrangThai(loi);
        NutVao("thu_lai", KiemTra);
    }

    int BanClient => ThuMucGame.LaGoc(_g.Goc) ? _tt.PhienBanClient : 0;

    void HienBanClient()
    {
        // Shows the saved version only when the folder is a game root and the version is positive;
        // otherwise it shows the no-client text.
        if (V("phien_ban_client") is { } c)
            c.Text = ThuMucGame.LaGoc(_g.Goc) && _tt.PhienBanClient > 0 ? _gd.Chu("phien_ban_client", _tt.PhienBanClient) : _gd.Chu("chua_co_client");
    }

    async Task KiemTra()
    {
        // Each run keeps its own token in huy; once a later KiemTra or Lam replaces _huy, the
        // checks on huy stop this run from updating the window.
        _huy?.Cancel();
        var huy = (_huy = new CancellationTokenSource()).Token;
        if (V("vao_ngay") is { } ngay) ngay.Visible = false;
        NutVao("dang_kiem", null);
        TrangThai(_gd.Chu("dang_ket_noi"));
        HienBanClient();
        _manifest = Manifest;
        Game.MayChoPhep = _manifest?.Host;
        // When ghim is null, the network block below is skipped, ban stays null, and the run ends
        // in MatMayCapNhat with whatever reason loi holds.
        var ghim = _gd.GhimCua(_may, out var loi);
        BanVa ban = null;
        // ??= keeps a reason that GhimCua has already set.
        if (_manifest == null) loi ??= "Gói giao diện chưa khai manifest.";
        else if (ghim != null)
        {
            // A fresh HTTP client is built on every check, so it always matches the pins of the
            // current server.
            _http?.Dispose();
            _http = KenhVa.TaoHttp(ghim, null);
            ChuKyPhatHanh.DangKy(_http, ghim);
            // The callback stores each new mark in install state; a failed save is ignored so the
            // check can go on.
            ChuKyPhatHanh.GanMoc(_http, _tt.MocKy, so => { _tt.MocKy = so; try { _tt.Luu(); } catch (Exception) { } });
            TrangThaiMay may = null;
            try
            {
                // Uses the server's own status path when it has one, else trang-thai.json, both
                // resolved against the manifest.
                var dia = string.IsNullOrWhiteSpace(_may.TrangThai) ? KenhVa.Noi(_manifest, "trang-thai.json") : KenhVa.Noi(_manifest, _may.TrangThai);
                // A failed status read is only logged and the check goes on as if the server were
                // up; errors after cancellation are not caught here.
                if (dia != null) may = await KenhVa.DocJson<TrangThaiMay>(_http, dia, huy, 10);
            }
            catch (Exception e) when (!huy.IsCancellationRequested) { Ghi("Không đọc được trạng thái máy chủ: " + e.Message); }
            if (huy.IsCancellationRequested) return;
            // Only bao_tri and tat stop the check; any other status, or no status at all, goes on
            // to the signed release.
            if (may?.TrangThai is "bao_tri" or "tat")
            {
                TrangThai(_gd.Chu(may.TrangThai), may.ThongBao);
                NutVao("thu_lai", KiemTra);
                return;
            }
            // A failed release read puts its message in loi, which MatMayCapNhat then logs.
            try { ban = await ChuKyPhatHanh.Doc(_http, _manifest, huy); }
            catch (Exception e) when (!huy.IsCancellationRequested) { loi = e.Message; }
            if (huy.IsCancellationRequested) return;
        }
        if (ban == null) { await MatMayCapNhat(loi, huy); return; }
        // _ban is set only after a release is read, so SuaLoi, VaoGame and the pages always use
        // the last release that was read successfully.
        _ban = ban;
        if (V("tin") is { } tin) tin.Text = string.Join("\r\n", ban.Tin ?? new());

        // Any failure in the steps below turns the button into retry, unless this run has already
        // been cancelled.
        try
        {
            // A self-update restarts the process and closes this window, so nothing else may run
            // after it.
            if (await TuCapNhatNeuCo(ban, huy)) return;
            // Order of cases: no client means install; a saved version at or above the release
            // means ready; a lower one means update. For example, with saved 12 and release 14 an
            // update is offered, and if BatBuoc is false, vao_ngay still lets the user play
            // version 12.
            if (!ThuMucGame.LaGoc(_g.Goc)) await ChuaCoGame(ban, huy);
            else if (_tt.PhienBanClient >= ban.PhienBan) SanSang(_gd.Chu("san_sang"));
            else
            {
                TrangThai(_gd.Chu(ban.BatBuoc ? "bat_buoc" : "co_cap_nhat", ban.PhienBan));
                NutVao("cap_nhat", () => CapNhat(ban));
                if (V("vao_ngay") is { } n) { n.Visible = !ban.BatBuoc; n.Text = _gd.Chu("vao_ngay"); }
            }
        }
        catch (Exception e) when (!huy.IsCancellationRequested) { ThuLai(e.Message); }
    }

    /// <summary>Không có bản ký: có client thì thử máy chủ game để vẫn vào được; chưa có thì chỉ thử lại.</summary>
    async Task MatMayCapNhat(string loi, CancellationToken huy)
    {
        Ghi("Không nhận được bản phát hành: " + loi);
        // With no installed client there is nothing to play, so only retry is offered.
        if (!ThuMucGame.LaGoc(_g.Goc)) { ThuLai(_gd.Chu("khong_tai_duoc")); return; }
        TrangThai(_gd.Chu("dang_thu_may_game"));
        // MayGame takes the manifest host and returns a pair whose Key and Value are passed to
        // ThuTcp.
        var may = KiemMang.MayGame(_g, _manifest?.Host);
        var kq = await KiemMang.ThuTcp(may.Key, may.Value);
        if (huy.IsCancellationRequested) return;
        // If the game server answers, the installed client is made playable, with a notice naming
        // its saved version; otherwise the failure kind chooses the retry text.
        if (kq.Ok) SanSang(_gd.Chu("mat_may_cap_nhat", _tt.PhienBanClient));
        else { Ghi(kq.May + ": " + kq.ChiTiet); ThuLai(_gd.Chu(KiemMang.KhoaCau(kq.Loai))); }
    }

    void SanSang(string chu)
    {
        TrangThai(chu);
        NutVao("vao_game", VaoGame);
    }

    /// <summary>Động cơ và gói giao diện mới hơn thì tải về rồi mở lại launcher.</summary>
    async Task<bool> TuCapNhatNeuCo(BanVa ban, CancellationToken huy)
    {
        bool doi = false;
        // The engine is compared with the assembly's major version and the interface with the
        // package version; both can update in one pass.
        if (TuCapNhat.CanCapNhat(ban.Launcher?.DongCo, BanLauncher))
            doi |= await TuCapNhat.CapNhatDongCo(_http, _manifest, ban.Launcher.DongCo, _exe, huy) > 0;
        if (TuCapNhat.CanCapNhat(ban.Launcher?.GiaoDien, _gd.PhienBan))
            doi |= await TuCapNhat.CapNhatGiaoDien(_http, _manifest, ban.Launcher.GiaoDien, Path.Combine(_g.ThuMucLauncher, "giao-dien"), huy);
        if (!doi) return false;
        Ghi("Đã cập nhật launcher — mở lại.");
        // Restarts with arguments built from the current parameters, then closes; returning true
        // tells KiemTra to stop.
        Process.Start(new ProcessStartInfo(_exe, _ts.DongKhoiDongLai()) { UseShellExecute = false });
        Close();
        return true;
    }

    /// <summary>Chưa có client: đọc bộ cài đã ký, báo dung lượng, nút TẢI GAME.</summary>
    async Task ChuaCoGame(BanVa ban, CancellationToken huy)
    {
        var dd = await ChuKyPhatHanh.DocBoCai(_http, _manifest, huy);
        // If the signed installer list is not ready, only retry is offered.
        if (!dd.SanSang) { ThuLai(_gd.Chu("chua_mo_bo_cai")); return; }
        // When the release names no package list, /va/day-du.json is used, resolved against the
        // manifest.
        var bo = new BoTaiGame(_g, _http, KenhVa.Noi(_manifest, string.IsNullOrWhiteSpace(ban.BoCai) ? "/va/day-du.json" : ban.BoCai));
        var can = BoCapNhat.KichChu(bo.CanTrong(dd));
        // If the in-progress marker exists, the text offers to resume with only the remaining
        // size; otherwise it shows the total of the non-pck files and the needed size. A
        // compressed size is used where one is given: sizes 100 and 90 with compressed sizes 0 and
        // 40 count as 100 + 40 = 140.
        TrangThai(File.Exists(_g.TepCaiDo) ? _gd.Chu("tai_tiep", can)
            : string.Format(_gd.Chu("chua_co_game"), BoCapNhat.KichChu(dd.Tep.Where(m => !m.LaPck).Sum(m => m.KichThuocNen > 0 ? m.KichThuocNen : m.KichThuoc)), can));
        NutVao("tai_game", () => Lam(async h =>
        {
            // The marker is written empty before the download starts, so a later check that finds
            // it shows the resume text.
            Game.GhiTam(_g.TepCaiDo, []);
            bo.TienDo += BaoTienDo;
            var (kq, dd2) = await bo.Chay(dd, CheDoTai.Cai, h);
            if (!kq.Xong) return kq;
            // Version and name are recorded only after a complete run, then saved and also written
            // into the client folder.
            _tt.DaCaiClient(dd2.PhienBan, dd2.TenBan);
            _tt.Luu();
            BoCapNhat.GhiBanClient(_g, dd2.PhienBan);
            TrangThai(_gd.Chu("tai_xong", dd2.PhienBan));
            return kq;
        }));
    }

    BoCapNhat BoCapNhatMoi()
    {
        // Each new updater requests data keys through XinKhoaDuLieu with the cap_nhat event and
        // reports progress to BaoTienDo.
        var bo = new BoCapNhat(_g, _http, _manifest) { XinKhoa = (so, h) => XinKhoaDuLieu(so, "cap_nhat", h) };
        bo.TienDo += BaoTienDo;
        return bo;
    }

    /// <summary>
    /// Runs inside Lam; on success, Lam's re-check finds the new version and shows ready.
    /// </summary>
    Task CapNhat(BanVa ban) => Lam(async h =>
    {
        var kq = await BoCapNhatMoi().CapNhatLen(ban, _tt, h);
        if (kq.Xong) TrangThai(_gd.Chu("cap_nhat_xong", ban.PhienBan));
        return kq;
    });

    /// <summary>Sửa lỗi: đối chiếu mọi mục của bản, tải lại mục hỏng; báo số tệp.</summary>
    async Task SuaLoi()
    {
        // Needs a release and an HTTP client from a successful check.
        if (_ban == null || _http == null) { HopThoaiLC.Bao(this, _gd, _gd.Chu("sua_loi"), _gd.Chu("khong_tai_duoc")); return; }
        KetQuaCapNhat kq = null;
        // kq stays null if the job throws or is stopped; Lam has already shown that error, so no
        // summary box appears.
        await Lam(async h => kq = await BoCapNhatMoi().SuaLoi(_ban, _tt, h));
        if (kq != null)
            HopThoaiLC.Bao(this, _gd, _gd.Chu("sua_loi"), "Đã sửa " + kq.DaAp + " tệp, " + kq.DungSan + " tệp còn nguyên, tải " + kq.DaTai
                + " tệp (" + BoCapNhat.KichChu(kq.ByteTai) + "), xoá " + kq.DaXoa + " tệp." + (kq.Xong ? "" : "\r\n" + string.Join("\r\n", kq.Loi)));
    }

    /// <summary>Chạy một việc dài: nút thành DỪNG (huỷ việc); xong thì kiểm lại, lỗi thì báo và THỬ LẠI.</summary>
    async Task Lam(Func<CancellationToken, Task<KetQuaCapNhat>> viec)
    {
        // Cancels any running check, then makes this job's source current.
        _huy?.Cancel();
        // cts is captured so the stop button cancels this job even after _huy has moved on.
        var cts = _huy = new CancellationTokenSource();
        NutVao("dung", () => { cts.Cancel(); return Task.CompletedTask; });
        if (V("vao_ngay") is { } ngay) ngay.Visible = false;
        try
        {
            var kq = await viec(cts.Token);
            // The window may close during the job; nothing is touched after that.
            if (IsDisposed) return;
            // Success re-runs the whole check, which creates a fresh _huy and picks the next
            // button state.
            if (kq.Xong) { HienBanClient(); await KiemTra(); return; }
            foreach (var l in kq.Loi) Ghi(l);
            // All errors are logged above and the first one becomes the status, so a failed result
            // is expected to carry at least one error.
            ThuLai(kq.Loi[0]);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { if (!IsDisposed) ThuLai("Đã dừng."); }
        catch (Exception e) { if (!IsDisposed) ThuLai(e.Message); }
    }

    /// <summary>Tiến độ từ luồng tải: thanh tổng, thanh phụ và dòng thông tin.</summary>
    void BaoTienDo(TienDo t)
    {
        // Called from download threads; it returns early before the handle exists or after
        // disposal, and BeginInvoke moves the update onto the UI thread without waiting.
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke((Action)(() =>
        {
            if (V("tien_do_tong") is { } a) a.PhanTram = t.PhanTram;
            if (V("tien_do_tep") is { } b) b.PhanTram = t.PhanTramPhu;
            // Downloads show downloaded bytes over total bytes; local work shows PhanTram
            // truncated to a whole percent, so 0.437 becomes 43.
            if (V("thong_tin") is { } i)
                i.Text = (t.Viec == null ? "" : t.Viec + " · ") + (t.LaTai ? string.Format(_gd.Chu("da_tai"), BoCapNhat.KichChu(t.DaByte), BoCapNhat.KichChu(t.TongByte))
                    : _gd.Chu("tien_do_tren_may", (int)(t.PhanTram * 100)));
        }));
    }

    // ── Vào game: tệp bảo vệ, khoá dữ liệu, rồi chạy client ──

    string TepCfg => Path.Combine(_g.Element, "bao-ve.cfg");
    /// <summary>
    /// Saved account ticket, passed into XinKhoaDuLieu and rewritten whenever a new ticket is
    /// issued.
    /// </summary>
    string TepVe => Path.Combine(_g.Element, "ve-du-lieu.dat");
    /// <summary>
    /// Null unless the last release gives an absolute API address.
    /// </summary>
    Uri Api => Uri.TryCreate(_ban?.Api, UriKind.Absolute, out var u) ? u : null;

    async Task VaoGame()
    {
        // Broken or missing protection files are repaired first through Lam; if that repair fails
        // or is stopped, the game is not started.
        var hong = SoatDrm.TepHong(_g);
        if (hong.Count > 0)
        {
            Ghi("Tệp bảo vệ hỏng hoặc thiếu: " + string.Join(", ", hong));
            if (_ban == null || _http == null) { TrangThai(_gd.Chu("can_mang_xac_thuc")); return; }
            KetQuaCapNhat kq = null;
            await Lam(async h => kq = await BoCapNhatMoi().TaiLaiDrm(_ban, _tt, hong, h));
            if (kq == null || !kq.Xong) return;
        }
        // Only when DemHetHan is true is a fresh data key fetched before launch.
        if (KiemMang.DemHetHan(_g))
        {
            var cfg = BoCapNhat.DocCfgDrm(File.ReadAllLines(TepCfg));
            // Requires a client, an API address and a cfg that VeDrm.DuocGhiTu accepts for that
            // API; otherwise it asks for network authentication.
            if (_http == null || Api == null || !VeDrm.DuocGhiTu(TepCfg, Api)) { TrangThai(_gd.Chu("can_mang_xac_thuc")); return; }
            NutVao("dang_kiem", null);
            try
            {
                // The key file is named from KhoaSo in hex, so 255 gives kd-ff.bin.
                var khoa = await XinKhoaDuLieu(cfg.KhoaSo, "vao_game", CancellationToken.None);
                File.WriteAllBytes(Path.Combine(_g.Element, "kd-" + cfg.KhoaSo.ToString("x") + ".bin"), khoa);
            }
            catch (LoiApi e)
            {
                Ghi(e.Ma + ": " + e.Message);
                // Code mang means no network, codes matched by DungDemKhi429 show the
                // too-many-tries text, and any other code shows the server's message; play is then
                // offered again.
                TrangThai(e.Ma == "mang" ? _gd.Chu("can_mang_xac_thuc") : KiemMang.DungDemKhi429(e.Ma) ? _gd.Chu("qua_nhieu_lan") : e.Message);
                NutVao("vao_game", VaoGame);
                return;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                // Request and timeout errors are reported the same way as a missing network; other
                // exceptions are not caught here.
                Ghi(e.Message);
                TrangThai(_gd.Chu("can_mang_xac_thuc"));
                NutVao("vao_game", VaoGame);
                return;
            }
        }
        try
        {
            // Starts the client directly rather than through the shell, with the element folder as
            // its working directory.
            Process.Start(new ProcessStartInfo(Path.Combine(_g.Element, "elementclient.exe"), "startbypatcher")
            { UseShellExecute = false, WorkingDirectory = _g.Element });
        }
        catch (Exception e) { ThuLai("Không mở được game: " + e.Message); return; }
        Ghi("Đã mở game.");
        // Closes only when the package asks for it; otherwise play stays available.
        if (_gd.CuaSo.DongKhiVaoGame) Close();
        else SanSang(_gd.Chu("san_sang"));
    }

    /// <summary>Xin khoá dữ liệu qua vé tài khoản; máy chủ đòi đăng nhập thì mở hộp đăng nhập rồi xin vé.</summary>
    async Task<byte[]> XinKhoaDuLieu(int khoaSo, string suKien, CancellationToken huy)
    {
        var nguon = VeDrm.NguonKhoa(TepCfg);
        // Returns null rather than throwing when the cfg gives no key source or is not accepted
        // for the API.
        if (nguon == null || Api == null || !VeDrm.DuocGhiTu(TepCfg, Api)) return null;
        var veCo = File.Exists(TepVe) ? File.ReadAllText(TepVe) : null;
        // The saved ticket is passed if there is one; when a new ticket is needed, LayVe runs on
        // the UI thread through Invoke, and any issued ticket is written back to TepVe.
        return await VeTaiKhoan.XinKhoa(_http, Api, nguon, MaMay.Lay(), khoaSo, suKien, BanLauncher, _tt.PhienBanClient, veCo,
            () => (Task<string>)Invoke((Func<Task<string>>)LayVe), ve => File.WriteAllText(TepVe, ve), huy);
    }

    /// <summary>Đăng nhập tài khoản game (trên luồng giao diện) rồi xin vé cho máy này.</summary>
    async Task<string> LayVe()
    {
        // A cancelled login returns null and requests no ticket.
        using var q = new QuaTang(_ban.Api, _gd.Ghim());
        using (var f = new DangNhapForm(_gd, q, _tt))
            if (f.ShowDialog(this) != DialogResult.OK) return null;
        // Signs out in finally, whether or not the ticket request succeeds.
        try { return await q.XinVe(MaMay.Lay()); }
        finally { await q.DangXuat(); }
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
        // Opens the game root through the shell; a failure is only logged.
        try { Process.Start(new ProcessStartInfo(_g.Goc) { UseShellExecute = true }); }
        catch (Exception e) { Ghi("Không mở được thư mục " + _g.Goc + ": " + e.Message); }
    }

    /// <summary>Liên kết đầu của gói; trống thì gốc máy của manifest. Trang web tự vẽ nên mở nguyên trang.</summary>
    void MoLienKet()
    {
        var url = _gd.LienKet.FirstOrDefault()?.Url;
        Uri u = null;
        // The manifest fallback, which keeps only its scheme, host and port plus a slash, is used
        // only when no link is set; a link that does not parse leaves u null and shows the
        // not-available notice.
        if (!string.IsNullOrWhiteSpace(url)) Uri.TryCreate(url, UriKind.Absolute, out u);
        else if (Manifest != null) u = new Uri(Manifest.GetLeftPart(UriPartial.Authority) + "/");
        if (u == null) HopThoaiLC.Bao(this, _gd, _gd.Chu("lien_ket"), _gd.Chu("huong_dan_chua_co"));
        else Game.MoTrangNhung(u, _gd.Chu("lien_ket"), true);
    }

    /// <summary>Trang của manifest (dang_ky, thong_bao, huong_dan), chỉ trên máy của manifest.</summary>
    void MoTrang(string id)
    {
        // Pages come only from the last release read, and their paths are resolved against the
        // current manifest.
        var u = _ban?.Trang != null && _ban.Trang.TryGetValue(id, out var dd) ? KenhVa.Noi(Manifest, dd) : null;
        if (u == null) HopThoaiLC.Bao(this, _gd, _gd.Chu(id), _gd.Chu("huong_dan_chua_co"));
        else Game.MoTrangNhung(u, _gd.Chu(id), false);
    }

    void NhanQua()
    {
        try
        {
            // An ArgumentException from building the gift client or its form is logged and shown
            // instead of being thrown.
            using var q = new QuaTang(_ban?.Api, _gd.Ghim());
            using var f = new NhanQuaForm(_gd, q, _tt);
            f.ShowDialog(this);
        }
        catch (ArgumentException e) { Ghi(e.Message); HopThoaiLC.Bao(this, _gd, _gd.Chu("nhan_qua"), e.Message); }
    }

    /// <summary>Chọn máy chủ: nhớ máy, ghi serverlist.txt của client, rồi kiểm lại với máy mới.</summary>
    void ChonMay(MayGd m)
    {
        // Ignores a cleared selection and a re-selection of the current server.
        if (m == null || m == _may) return;
        _may = m;
        _gd.MaDangDung = m.MaHieuLuc;
        _tt.May = m.MaHieuLuc;
        try { _tt.Luu(); } catch (Exception e) { Ghi("Không lưu được máy đã chọn: " + e.Message); }
        // The server's own list is preferred; otherwise the release's list is used.
        GhiServerlist(m.PhanServerlist() ?? _ban?.MayChu);
        // Re-checks because the manifest, pins and status can all differ per server.
        _ = KiemTra();
    }

    /// <summary>element/userdata/serverlist.txt (GBK): dòng nhóm, rồi "Tên\tCổng:Địa chỉ" mỗi máy.</summary>
    void GhiServerlist(PhanMayChu phan)
    {
        if (phan == null) { Ghi("Máy " + _may + " chưa có danh sách serverlist."); return; }
        // The first line is the group name, empty if null, then one line per non-null entry; for
        // example, Ten A, Cong 29000 and DiaChi h give A, a tab, then 29000:h.
        var sb = new StringBuilder(phan.Nhom ?? "").Append("\r\n");
        foreach (var m in phan.DanhSach.Where(x => x != null)) sb.Append(m.Ten).Append('\t').Append(m.Cong).Append(':').Append(m.DiaChi).Append("\r\n");
        // Written through Game.GhiTam as code page 936 bytes; IO and access errors are only
        // logged.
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
        // The link is placed 8 px above the panel's bottom edge, using its own preferred height.
        lk.Location = new Point(10, c.Height - lk.PreferredHeight - 8);
        lk.LinkClicked += (_, _) => MoTrang("thong_bao");
        c.Controls.Add(lk);
    }

    /// <summary>Vùng máy chủ: tiêu đề và danh sách máy của gói.</summary>
    void ThemMayChu(VungVe c)
    {
        c.TieuDe = _gd.Chu("may_chu");
        // The list sits below the 34 px title band that OnPaint draws, with 8 px margins on the
        // other sides.
        var ds = new ListBox
        {
            Bounds = new Rectangle(8, 34, c.Width - 16, c.Height - 42), BorderStyle = BorderStyle.None,
            BackColor = _gd.Mau("nen_o"), ForeColor = _gd.Mau("chu"), IntegralHeight = false,
        };
        foreach (var m in _gd.MayChu.CacMay()) ds.Items.Add(m);
        // If the current server is not in the list, IndexOf returns -1 and nothing is selected.
        ds.SelectedIndex = ds.Items.IndexOf(_may);
        // The handler is attached after the initial selection, so building the list does not call
        // ChonMay.
        ds.SelectedIndexChanged += (_, _) => ChonMay(ds.SelectedItem as MayGd);
        c.Controls.Add(ds);
    }
}

/// <summary>Một vùng vẽ theo gói: ảnh nút theo trạng thái (hoặc màu phẳng), chữ có viền, nền tin, thanh tiến độ.</summary>
public sealed class VungVe : Control
{
    readonly GoiGiaoDien _gd;
    readonly VungGd _v;
    /// <summary>
    /// Hover and pressed state, used only to choose how a button looks.
    /// </summary>
    bool _tro, _bam;
    double _phanTram;
    string _tieuDe;

    public VungVe(GoiGiaoDien gd, VungGd v)
    {
        _gd = gd; _v = v;
        // Transparent back colour plus double-buffered custom painting lets each region blend with
        // the form's background image.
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
    /// <summary>
    /// Leaving also clears the pressed state, so a button dragged away from does not stay drawn as
    /// pressed.
    /// </summary>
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
                // Image fallback chain: disabled uses Tat then Thuong; pressed uses Bam, then Tro,
                // then Thuong; hover uses Tro then Thuong.
                var anh = a == null ? null
                    : !Enabled ? _gd.Anh(a.Tat) ?? _gd.Anh(a.Thuong)
                    : _bam ? _gd.Anh(a.Bam) ?? _gd.Anh(a.Tro) ?? _gd.Anh(a.Thuong)
                    : _tro ? _gd.Anh(a.Tro) ?? _gd.Anh(a.Thuong)
                    : _gd.Anh(a.Thuong);
                if (anh != null) g.DrawImage(anh, r);
                else
                {
                    var nen = _gd.Mau("nen_o");
                    // Without images the flat fill is lightened on hover and darkened when
                    // pressed, through HopThoaiLC.Sang.
                    using (var b = new SolidBrush(!Enabled ? nen : _bam ? HopThoaiLC.Sang(nen, -14) : _tro ? HopThoaiLC.Sang(nen, 22) : nen)) g.FillRectangle(b, r);
                    using var p = new Pen(_gd.Mau("vien_hop")); g.DrawRectangle(p, 0, 0, r.Width - 1, r.Height - 1);
                }
                // Enabled text uses MauChu, falling back to chu_nut; disabled text always uses
                // chu_nut_tat.
                VeChu(g, Text, Enabled ? _gd.Mau(_v.MauChu ?? "chu_nut", "chu_nut") : _gd.Mau("chu_nut_tat"), "giua");
                break;
            case "tien_do":
                var day = _gd.Anh(_v.Anh?.Day);
                // The filled width is rounded to even, so 0.5 of 301 px gives 150.5, which becomes
                // 150.
                int w = (int)Math.Round(r.Width * _phanTram);
                // With a fill image, only the left w pixels are drawn, taken from the same share
                // of the image rather than stretched: w 150 of 300 on a 600 px image uses 300
                // source pixels; Max(1, …) guards a zero width.
                if (day == null)
                {
                    using (var b = new SolidBrush(_gd.Mau(_v.Anh?.Nen ?? "nen_o"))) g.FillRectangle(b, r);
                    using (var b = new SolidBrush(_gd.Mau("nhan"))) g.FillRectangle(b, 0, 0, w, r.Height);
                }
                else if (w > 0) g.DrawImage(day, new Rectangle(0, 0, w, r.Height), new Rectangle(0, 0, w * day.Width / Math.Max(1, r.Width), day.Height), GraphicsUnit.Pixel);
                break;
            case "tin":
            case "may_chu":
                // Info panels draw a bold title at (10, 8) and the body text from y 34, ending 30
                // px above the bottom to leave room for the link.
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
        // A VungChu of exactly four numbers gives the x, y, width and height of the text box;
        // anything else uses the whole control.
        var k = _v.VungChu is { Length: 4 } c ? new RectangleF(c[0], c[1], c[2], c[3]) : (RectangleF)ClientRectangle;
        // trai aligns left, phai aligns right, and anything else centres.
        using var sf = new StringFormat
        {
            Alignment = can == "trai" ? StringAlignment.Near : can == "phai" ? StringAlignment.Far : StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            // Dòng chữ (không phải nút) một dòng thì cắt bằng "…" thay vì tràn xuống dưới vùng.
            FormatFlags = chu.Contains('\n') || _v.Loai == "nut" ? 0 : StringFormatFlags.NoWrap,
            Trimming = StringTrimming.EllipsisCharacter,
        };
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        // The outline is the text drawn at the eight one-pixel offsets in the outline colour, with
        // the main text drawn on top afterwards.
        if (!string.IsNullOrEmpty(_v.VienChu))
            using (var v = new SolidBrush(_gd.Mau(_v.VienChu, "vien_chu")))
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        if (dx != 0 || dy != 0) g.DrawString(chu, Font, v, new RectangleF(k.X + dx, k.Y + dy, k.Width, k.Height), sf);
        using var b = new SolidBrush(mau);
        g.DrawString(chu, Font, b, k, sf);
    }
}
