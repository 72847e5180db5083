/*
 * Exercises the account features against a MayGia seeded by CoTaiKhoan: the QuaTang client, the
 * NhanQuaForm and DangNhapForm dialogs and the VeTaiKhoan lock flow, plus offline checks of
 * SoatDrm and KiemMang. Cho pumps the WinForms message loop until a condition holds, because the
 * dialogs show their server results only after their calls complete. The form tests find controls
 * through CuaSoChinhTests.TatCa and press buttons with CuaSoChinhTests.Bam, so they depend on the
 * controls' order and texts.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace SolleRia.Tests;

/// <summary>Đăng nhập, quà, vé và khoá dữ liệu với máy chủ giả; tệp bảo vệ và hạn khoá trên máy.</summary>
public class TaiKhoanTests
{
    /// <summary>
    /// Polls every 20 ms and calls Application.DoEvents so pending UI work runs. After 30 seconds
    /// it throws a TimeoutException whose message joins the non-empty texts of every control on
    /// every open form with " / ".
    /// </summary>
    internal static void Cho(Func<bool> dk)
    {
        var sw = Stopwatch.StartNew();
        while (!dk())
        {
            Application.DoEvents(); Thread.Sleep(20);
            if (sw.ElapsedMilliseconds > 30000) throw new TimeoutException(string.Join(" / ", Application.OpenForms.Cast<Form>().SelectMany(f => CuaSoChinhTests.TatCa(f)).Select(c => c.Text).Where(t => t.Length > 0)));
        }
    }

    /// <summary>
    /// Returns the thrown LoiApi so callers can check Ma or Message; it fails unless exactly a
    /// LoiApi is thrown.
    /// </summary>
    static async Task<LoiApi> Loi(Func<Task> viec) => await Assert.ThrowsAsync<LoiApi>(viec);

    [Fact]
    public async Task QuaTang_DangNhapNhanVatDoiQua()
    {
        using var may = new MayGia().CoTaiKhoan();
        using var q = new QuaTang(may.Api, may.Ghim);
        Assert.Equal("Sai tài khoản hoặc mật khẩu.", (await Loi(() => q.DangNhap("an", "sai"))).Message);
        // binh has the right password but is marked khoa, so the error code is khoa rather than a
        // password message.
        Assert.Equal("khoa", (await Loi(() => q.DangNhap("binh", "mk2"))).Ma);
        Assert.Equal("phien", (await Loi(() => q.DanhSachNhanVat())).Ma);            // chưa đăng nhập: không gửi
        await q.DangNhap("an", "mk1");
        Assert.True(q.DaDangNhap);
        Assert.Equal(["Kiếm Khách", "Đao Khách"], (await q.DanhSachNhanVat()).Select(n => n.ToString()));

        // The code is passed with spaces and in lower case and is still expected to match
        // KHAITRUONG.
        var kq = await q.DoiQua(11, " khaitruong ");
        Assert.Equal(("Bánh chưng", 5), (kq.VatPham[0].Ten, kq.VatPham[0].SoLuong));
        // The same character redeeming the same code a second time gets da_nhan.
        Assert.Equal("da_nhan", (await Loi(() => q.DoiQua(11, "KHAITRUONG"))).Ma);
        Assert.Single((await q.DoiQua(12, "KHAITRUONG")).VatPham);                   // nhân vật khác vẫn nhận được
        Assert.Equal("khong_co", (await Loi(() => q.DoiQua(11, "XYZ"))).Ma);
        Assert.Equal("het_han", (await Loi(() => q.DoiQua(11, "CU"))).Ma);
        Assert.Equal("chua_toi", (await Loi(() => q.DoiQua(11, "SAU"))).Ma);
        // Character 21 belongs to binh, not to the logged-in account an, so it is refused with
        // nhan_vat.
        Assert.Equal("nhan_vat", (await Loi(() => q.DoiQua(21, "KHAITRUONG"))).Ma);

        await q.DangXuat();
        Assert.False(q.DaDangNhap);
        // The constructor rejects a plain http API URL and a null pin with ArgumentException
        // before any request is made.
        Assert.Throws<ArgumentException>(() => new QuaTang("http://127.0.0.1/va/api", may.Ghim));
        Assert.Throws<ArgumentException>(() => new QuaTang(may.Api, null!));
    }

    /// <summary>Hộp nhận quà: đăng nhập, chọn nhân vật, đổi mã, thấy vật phẩm; đóng hộp thì đăng xuất.</summary>
    [Fact]
    public void NhanQuaForm_DoiMa_DongThiDangXuat() => TroGiup.GiaoDien(() =>
    {
        using var may = new MayGia().CoTaiKhoan();
        var g = new ThuMucGame(TroGiup.ThuMucTam());
        var q = new QuaTang(may.Api, may.Ghim);
        var f = new NhanQuaForm(GoiGiaoDien.MacDinh(), q, TrangThaiCai.Doc(g));
        f.Show();
        // The TextBoxes are used in control order: 0 account, 1 password, 2 gift code, 3 result
        // list.
        var o = CuaSoChinhTests.TatCa(f).OfType<TextBox>().ToList();
        var nut = CuaSoChinhTests.TatCa(f).OfType<Button>().ToDictionary(b => b.Text);
        // The status line is the only label docked at the bottom.
        var bao = CuaSoChinhTests.TatCa(f).OfType<Label>().Single(l => l.Dock == DockStyle.Bottom);
        o[0].Text = "an"; o[1].Text = "mk1";
        CuaSoChinhTests.Bam(nut["Đăng nhập"]);
        var nv = CuaSoChinhTests.TatCa(f).OfType<ComboBox>().Single();
        // Login is done once the combo holds both characters and the Nhận button is enabled.
        Cho(() => nv.Items.Count == 2 && nut["Nhận"].Enabled);
        // The password box is cleared after a successful login.
        Assert.Equal("", o[1].Text);
        // Index 1 is the second character, whose name the status message must contain.
        nv.SelectedIndex = 1;
        o[2].Text = "KHAITRUONG";
        CuaSoChinhTests.Bam(nut["Nhận"]);
        Cho(() => o[3].Text.Length > 0);
        Assert.Contains("• Bánh chưng × 5", o[3].Text);
        Assert.Equal("Quà đã gửi vào hòm thư của Đao Khách.", bao.Text);
        // Redeeming the same code for the same character again must show the server's refusal as
        // text containing "đã nhận".
        o[2].Text = "KHAITRUONG";
        CuaSoChinhTests.Bam(nut["Nhận"]);
        Cho(() => bao.Text.Contains("đã nhận"));
        f.Close();
        // Closing the form logs the client out.
        Assert.False(q.DaDangNhap);
    });

    /// <summary>Hộp đăng nhập: ô trống báo ngay, sai mật khẩu báo lời máy chủ; tên tài khoản chỉ nhớ khi tích.</summary>
    [Fact]
    public void DangNhapForm_LoiVaNhoTaiKhoan() => TroGiup.GiaoDien(() =>
    {
        using var may = new MayGia().CoTaiKhoan();
        var g = new ThuMucGame(TroGiup.ThuMucTam());
        // Runs twice, with a new client and form each time but the same game folder, so the
        // unticked pass also checks that the account saved by the ticked pass is cleared.
        foreach (var nho in new[] { true, false })
        {
            using var q = new QuaTang(may.Api, may.Ghim);
            var tt = TrangThaiCai.Doc(g);
            using var f = new DangNhapForm(GoiGiaoDien.MacDinh(), q, tt);
            f.Show();
            var o = CuaSoChinhTests.TatCa(f).OfType<TextBox>().ToList();
            var nut = CuaSoChinhTests.TatCa(f).OfType<Button>().Single(b => b.Text == "Đăng nhập");
            var bao = CuaSoChinhTests.TatCa(f).OfType<Label>().Single(l => l.Dock == DockStyle.Bottom);
            o[0].Text = "an"; o[1].Text = "";
            CuaSoChinhTests.Bam(nut);
            // An empty password is caught on the form without a server call, so the label is
            // already set when Bam returns.
            Assert.Equal("Nhập tài khoản và mật khẩu.", bao.Text);
            o[1].Text = "sai";
            CuaSoChinhTests.Bam(nut);
            // A wrong password shows the server's own message, which arrives only after the call,
            // hence Cho.
            Cho(() => bao.Text == "Sai tài khoản hoặc mật khẩu.");
            CuaSoChinhTests.TatCa(f).OfType<CheckBox>().Single().Checked = nho;
            o[1].Text = "mk1";
            CuaSoChinhTests.Bam(nut);
            Cho(() => f.DialogResult == DialogResult.OK);
            Assert.True(q.DaDangNhap);
            // TrangThaiCai is read again from the game folder to see what the login saved.
            Assert.Equal(nho ? "an" : null, TrangThaiCai.Doc(g).TaiKhoan);
        }
    });

    /// <summary>Xin khoá: máy lạ → đăng nhập lấy vé; vé cũ bị từ chối → đăng nhập lại một lần; máy chủ khoá giả luôn từ chối.</summary>
    [Fact]
    public async Task XinKhoa_DangNhapLayVe_RoiMayChuTuChoi()
    {
        using var may = new MayGia().CoTaiKhoan();
        var h = may.Http();
        var api = new Uri(may.Api);
        var nguon = new Uri("https://127.0.0.1:" + may.Cong + "/");
        // A new machine id, unknown to the server.
        var ma = Guid.NewGuid().ToString("N");
        // Gui reports can_dang_nhap for an unknown machine; with a null API URI it returns null.
        Assert.Equal("can_dang_nhap", (await MaMay.Gui(h, api, ma, "vao_game", 1, 1, default))!.VeTrangThai);
        Assert.Null(await MaMay.Gui(h, null, ma, "vao_game", 1, 1, default));

        int lanDangNhap = 0;
        var ghi = new List<string>();
        // Counts each call, logs in as an and asks for a ticket bound to ma.
        async Task<string> LayVe()
        {
            lanDangNhap++;
            using var q = new QuaTang(may.Api, may.Ghim);
            await q.DangNhap("an", "mk1");
            return await q.XinVe(ma);
        }
        // With no stored ticket, XinKhoa calls LayVe once; the stub server still refuses the lock
        // with tu_choi.
        var loi = await Assert.ThrowsAsync<LoiApi>(() => VeTaiKhoan.XinKhoa(h, api, nguon, ma, 1, "vao_game", 1, 1, null, LayVe, ghi.Add, default));
        Assert.Equal(("tu_choi", 1), (loi.Ma, lanDangNhap));
        // After that exchange the server reports that this machine has a ticket.
        Assert.Equal("co", (await MaMay.Gui(h, api, ma, "vao_game", 1, 1, default))!.VeTrangThai);

        var ma2 = Guid.NewGuid().ToString("N");
        lanDangNhap = 0;
        // For a second machine an old ticket the server doesn't know is passed; it is rejected,
        // XinKhoa asks for one login, and the callback's null ends the flow with can_dang_nhap.
        loi = await Assert.ThrowsAsync<LoiApi>(() => VeTaiKhoan.XinKhoa(h, api, nguon, ma2, 1, "vao_game", 1, 1, new string('0', 64), () => { lanDangNhap++; return Task.FromResult<string>(null!); }, ghi.Add, default));
        Assert.Equal(("can_dang_nhap", 1), (loi.Ma, lanDangNhap));                   // vé cũ sai → đăng nhập lại, bỏ thì dừng
        Assert.Empty(ghi);                                                           // chưa có khoá thì không lưu vé
        // ve errors count as fixable by logging in again, while qua_so_may counts as blocked.
        Assert.True(VeTaiKhoan.DangNhapSuaDuoc(new LoiApi("ve", 403, "")));
        Assert.True(VeTaiKhoan.BiChan(new LoiApi("qua_so_may", 403, "")));
    }

    /// <summary>Tệp bảo vệ: thiếu hoặc không còn mã hoá thì báo; tệp mã hoá thì không.</summary>
    [Fact]
    public void SoatDrm_TepHong()
    {
        var g = new ThuMucGame(TroGiup.ThuMucTam());
        // Without bao-ve.cfg nothing is reported.
        Assert.Empty(SoatDrm.TepHong(g));                                            // không có bao-ve.cfg
        Directory.CreateDirectory(Path.Combine(g.Element, "data"));
        Directory.CreateDirectory(Path.Combine(g.Element, "font"));
        var ngauNhien = new byte[200_000]; new Random(1).NextBytes(ngauNhien);
        File.WriteAllBytes(Path.Combine(g.Element, "ma.pck"), ngauNhien);
        File.WriteAllBytes(Path.Combine(g.Element, "tho.pck"), TroGiup.TaoPck("tho", ("a", new byte[100])));
        // ma.pck is random bytes and isn't reported. tho.pck is a readable package, f.ttf starts
        // with 0,1,0,0 as a TrueType font does, and chu.dat is plain text, so all three are
        // reported.
        File.WriteAllBytes(Path.Combine(g.Element, "font", "f.ttf"), [0, 1, 0, 0, .. ngauNhien]);
        File.WriteAllText(Path.Combine(g.Element, "data", "chu.dat"), new string('a', 5000));
        // Only tep= lines name files; a suffix after | is not part of the reported name. f.ttf and
        // chu.dat are listed by bare name yet are written under font and data.
        File.WriteAllText(Path.Combine(g.Element, "bao-ve.cfg"), "may_chu=https://127.0.0.1:1/\ntep=ma.pck|00\ntep=tho.pck\ntep=thieu.pck\ntep=f.ttf\ntep=chu.dat\nkhac=1\n");
        // The result keeps the order of the cfg, and thieu.pck is reported because it doesn't
        // exist.
        Assert.Equal(["tho.pck", "thieu.pck", "f.ttf", "chu.dat"], SoatDrm.TepHong(g));
    }

    /// <summary>Hạn khoá dữ liệu, máy chủ game của client, và phân loại lỗi mạng.</summary>
    [Fact]
    public void KiemMang_HanKhoaMayGamePhanLoai()
    {
        var g = new ThuMucGame(TroGiup.ThuMucTam());
        Directory.CreateDirectory(Path.Combine(g.Element, "userdata"));
        // No bao-ve.cfg means there is no lock source, so nothing counts as expired.
        Assert.False(KiemMang.DemHetHan(g));                                          // không có nguồn khoá
        // The selected server file is written in code page 936; MayGame takes the port before the
        // colon and the host after it.
        File.WriteAllBytes(Game.TepDangChon(g), System.Text.Encoding.GetEncoding(936).GetBytes("CurrentServerAddress = 29001:may.game\r\n"));
        Assert.Equal(new KeyValuePair<string, int>("may.game", 29001), KiemMang.MayGame(g, "du.phong"));
        File.WriteAllText(Path.Combine(g.Element, "bao-ve.cfg"), "may_chu=https://khoa.example/\n");
        // Once bao-ve.cfg names a may_chu, its host is used with KiemMang.CongGame as the port
        // instead of the client's server.
        Assert.Equal(new KeyValuePair<string, int>("khoa.example", KiemMang.CongGame), KiemMang.MayGame(g, "du.phong"));
        Assert.True(KiemMang.DemHetHan(g));                                           // có nguồn mà chưa có tệp khoá
        var kd = Path.Combine(g.Element, "kd-1a.bin");
        // The lock file's write time starts the count: exactly luc + HanDem is still valid, and
        // one second later it has expired.
        File.WriteAllBytes(kd, new byte[32]);
        var luc = File.GetLastWriteTimeUtc(kd);
        Assert.False(KiemMang.DemHetHan(g, luc + KiemMang.HanDem));
        Assert.True(KiemMang.DemHetHan(g, luc + KiemMang.HanDem + TimeSpan.FromSeconds(1)));
        // DuocGhiTu accepts only an API URI on the same host as the cfg's may_chu.
        Assert.True(VeDrm.DuocGhiTu(Path.Combine(g.Element, "bao-ve.cfg"), new Uri("https://khoa.example/va/api")));
        Assert.False(VeDrm.DuocGhiTu(Path.Combine(g.Element, "bao-ve.cfg"), new Uri("https://khac.example/va/api")));

        // Socket errors map to a category even when wrapped in HttpRequestException, and a
        // TaskCanceledException counts as a timeout.
        Assert.Equal(LoiMang.TuChoi, KiemMang.PhanLoai(new HttpRequestException("x", new SocketException((int)SocketError.ConnectionRefused))));
        Assert.Equal(LoiMang.BiChan, KiemMang.PhanLoai(new SocketException((int)SocketError.AccessDenied)));
        Assert.Equal(LoiMang.HetGio, KiemMang.PhanLoai(new TaskCanceledException()));
        Assert.Equal(LoiMang.KhongMang, KiemMang.PhanLoai(new SocketException((int)SocketError.HostNotFound)));
        Assert.Equal("may_chu_tam_dung", KiemMang.KhoaCau(LoiMang.TuChoi));
        // An empty host fails as KhongMang.
        Assert.Equal(LoiMang.KhongMang, KiemMang.ThuTcp("", 1).Result.Loai);
    }
}
