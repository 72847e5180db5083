using System.Diagnostics;
using NpcEditor.DuLieu;

namespace SolleRia.Tests;

/// <summary>Kiểm bản, tải game, cập nhật, sửa lỗi, tự cập nhật — qua các lớp của launcher, với máy chủ giả đang chạy.</summary>
public class CapNhatTests
{
    static void GiongGame(string nguon, string dich)
    {
        MayGia.GiongNhau(Path.Combine(nguon, "element"), Path.Combine(dich, "element"));
        MayGia.GiongNhau(Path.Combine(nguon, "patcher"), Path.Combine(dich, "patcher"));
    }

    static void Chep(string tu, string toi)
    {
        foreach (var f in Directory.GetFiles(tu, "*", SearchOption.AllDirectories))
        {
            var d = Path.Combine(toi, f.Substring(tu.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(d)!);
            File.Copy(f, d, true);
        }
    }

    /// <summary>Bản ký: khoá nhúng từ chối bản của máy giả; khoá thử nhận; CA khác thì kênh ghim không nói chuyện.</summary>
    [Fact]
    public async Task KiemBan_KhoaVaGhim()
    {
        using var may = new MayGia();
        may.TaoBan(MayGia.TaoGame(TroGiup.ThuMucTam()));
        var loi = await Assert.ThrowsAsync<InvalidDataException>(() => ChuKyPhatHanh.Doc(may.Http(khoaNhung: true), may.Manifest, default));
        Assert.Contains("chữ ký", loi.Message);
        var ban = await ChuKyPhatHanh.Doc(may.Http(), may.Manifest, default);
        Assert.Equal(1, ban.PhienBan);
        Assert.Contains(ban.Tep, m => m.LaPck && m.Muc == "data\\b.txt");
        Assert.Equal("https://127.0.0.1:" + may.Cong + "/va/api", ban.Api);

        var khac = TroGiup.ThuMucTam();
        MayGia.Lenh("tao-ban", TroGiup.ThuMucTam(), khac);       // máy giả khác → CA khác
        using var h = KenhVa.TaoHttp(ChungChiGhim.Doc(File.ReadAllBytes(Path.Combine(khac, "ca.crt")))!, null);
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => TaiCoGioiHan.Tai(h, may.Manifest, 1 << 20, default));
    }

    /// <summary>Phát lại số ký cũ hoặc hạ phiên bản đều bị từ chối; mốc mới được lưu.</summary>
    [Fact]
    public async Task KiemBan_PhatLaiVaHaPhienBan()
    {
        using var may = new MayGia();
        var game = MayGia.TaoGame(TroGiup.ThuMucTam());
        may.TaoBan(game, false, "--phien-ban", "2");
        var h = may.Http();
        long luu = 0;
        ChuKyPhatHanh.GanMoc(h, 5, so => luu = so);
        await Assert.ThrowsAsync<InvalidDataException>(() => ChuKyPhatHanh.Doc(h, may.Manifest, default));   // số ký 1 < mốc 5
        var h2 = may.Http();
        ChuKyPhatHanh.GanMoc(h2, 0, so => luu = so);
        Assert.Equal(2, (await ChuKyPhatHanh.Doc(h2, may.Manifest, default)).PhienBan);
        Assert.Equal(1, luu);
        may.TaoBan(game, false, "--phien-ban", "1");
        var loi = await Assert.ThrowsAsync<InvalidDataException>(() => ChuKyPhatHanh.Doc(h2, may.Manifest, default));
        Assert.Contains("hạ phiên bản", loi.Message);
    }

    /// <summary>Tải cả game vào thư mục trống; chạy lại chỉ tải phần mất / hỏng.</summary>
    [Fact]
    public async Task TaiGame_VaoThuMucTrong_RoiTaiTiep()
    {
        using var may = new MayGia();
        var nguon = MayGia.TaoGame(TroGiup.ThuMucTam());
        may.TaoBan(nguon);
        var h = may.Http();
        var dd = await ChuKyPhatHanh.DocBoCai(h, may.Manifest, default);
        var g = new ThuMucGame(TroGiup.ThuMucTam());
        var bo = new BoTaiGame(g, h, may.DayDu) { ChoThuMs = 10 };
        var tienDo = new List<TienDo>();
        bo.TienDo += tienDo.Add;
        var (kq, _) = await bo.Chay(dd, CheDoTai.Cai, default);
        Assert.True(kq.Xong, string.Join("\n", kq.Loi));
        GiongGame(nguon, g.Goc);
        Assert.True(ThuMucGame.LaGoc(g.Goc));
        Assert.Contains(tienDo, t => t.LaTai && t.TongByte > 0);

        File.Delete(Path.Combine(g.Element, "a.txt"));
        File.WriteAllText(Path.Combine(g.Element, "elementclient.exe"), "client hon");   // cùng cỡ, khác nội dung
        (kq, _) = await bo.Chay(dd, CheDoTai.Cai, default);
        Assert.True(kq.Xong);
        Assert.Equal(2, kq.DaTai);
        Assert.Equal(dd.Tep.Count - 2, kq.DungSan);
        GiongGame(nguon, g.Goc);
        // Máy chủ đưa gz hỏng: lần tải đó lỗi; gz được sửa thì lần sau tải xong
        var a = dd.Tep.Single(m => m.DuongDan == "element/a.txt");
        var gz = File.ReadAllBytes(may.Web(a.Tai!)); var hong = (byte[])gz.Clone(); hong[10] = 0xFF;   // khối deflate loại cấm
        File.WriteAllBytes(may.Web(a.Tai!), hong);
        File.Delete(Path.Combine(g.Element, "a.txt"));
        (kq, _) = await bo.Chay(dd, CheDoTai.Cai, default);
        Assert.False(kq.Xong);
        File.WriteAllBytes(may.Web(a.Tai!), gz);
        (kq, _) = await bo.Chay(dd, CheDoTai.Cai, default);
        Assert.True(kq.Xong, string.Join("\n", kq.Loi));
        GiongGame(nguon, g.Goc);
    }

    /// <summary>Tệp lớn tải theo dải song song rồi ghép; dải đã có thì tải tiếp; 404 ném KhoMatException.</summary>
    [Fact]
    public async Task TaiDai_TheoDai_TaiTiep_Va404()
    {
        using var may = new MayGia();
        var nd = new byte[250_000]; new Random(3).NextBytes(nd);
        Directory.CreateDirectory(may.Web(""));
        File.WriteAllBytes(may.Web("lon.bin"), nd);
        var h = may.Http();
        var dich = Path.Combine(TroGiup.ThuMucTam(), "lon.bin");
        File.WriteAllBytes(dich + ".part.0", nd.AsSpan(0, 62_500).ToArray());    // dải 0 đủ
        File.WriteAllBytes(dich + ".part.1", nd.AsSpan(62_500, 1000).ToArray()); // dải 1 dở
        long bao = 0;
        using var kn = new SemaphoreSlim(4);
        var u = new Uri(may.Manifest, "lon.bin");
        await TaiDai.Tai(h, u, dich, nd.Length, kn, 4, 2, 10, nd.Length, n => Interlocked.Add(ref bao, n), default, 1000, 60_000);
        Assert.Equal(nd, File.ReadAllBytes(dich));
        Assert.Equal(nd.Length, bao);
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(dich)!, "*.part*"));
        await Assert.ThrowsAsync<KhoMatException>(() => TaiDai.Tai(h, new Uri(may.Manifest, "khong-co.bin"), dich + "2", 0, kn, 4, 3, 10, 1 << 20, _ => { }, default));
    }

    /// <summary>Cập nhật lên bản mới: tệp rời, mục trong .pck (thay, thêm), xoá tệp; ghi bản đã cài và ban-client.dat.</summary>
    [Fact]
    public async Task CapNhatLen_TepRoiMucGoiVaXoa()
    {
        using var may = new MayGia();
        var v1 = MayGia.TaoGame(TroGiup.ThuMucTam());
        Directory.CreateDirectory(Path.Combine(v1, "element", "con"));
        File.WriteAllText(Path.Combine(v1, "element", "con", "cu.txt"), "se bi xoa");
        may.TaoBan(v1);
        var g = new ThuMucGame(TroGiup.ThuMucTam());
        Chep(v1, g.Goc);
        var tt = TrangThaiCai.Doc(g);
        tt.DaCaiClient(1, "v1");

        var v2 = MayGia.TaoGame(TroGiup.ThuMucTam(), aTxt: "du lieu 2", mucB: "muc b v2", coC: true);
        may.TaoBan(v2);
        var h = may.Http();
        var ban = await ChuKyPhatHanh.Doc(h, may.Manifest, default);
        Assert.Equal(3, BoCapNhat.MucMoi(ban, 1).Count);                   // a.txt, data\b.txt, data\c.txt
        var kq = await new BoCapNhat(g, h, may.Manifest) { ChoThuMs = 10 }.CapNhatLen(ban, tt, default);
        Assert.True(kq.Xong, string.Join("\n", kq.Loi));
        Assert.Equal((3, 1), (kq.DaAp, kq.DaXoa));
        Assert.Equal("du lieu 2", File.ReadAllText(Path.Combine(g.Element, "a.txt")));
        Assert.False(Directory.Exists(Path.Combine(g.Element, "con")));          // xoá xong dọn thư mục rỗng
        Assert.True(GoiDaVa.Doc(g).ContainsKey("element/data.pck"));             // dấu vết gói vừa ghi
        var goi = GoiPck.Mo(Path.Combine(g.Element, "data.pck"));
        Assert.Equal("muc b v2", System.Text.Encoding.UTF8.GetString(goi.DocKiem(goi.Tim("b.txt")!)));
        Assert.Equal("muc c moi", System.Text.Encoding.UTF8.GetString(goi.DocKiem(goi.Tim("c.txt")!)));
        Assert.Equal(2, TrangThaiCai.Doc(g).PhienBanClient);
        Assert.Equal("ban=2\n", File.ReadAllText(Path.Combine(g.Element, "ban-client.dat")));
    }

    /// <summary>Sửa lỗi: tệp hỏng, tệp mất, mục gói hỏng được tải lại; tệp còn nguyên thì không; tệp tải về bị sửa thì báo lỗi.</summary>
    [Fact]
    public async Task SuaLoi_ChiTaiMucHong()
    {
        using var may = new MayGia();
        var nguon = MayGia.TaoGame(TroGiup.ThuMucTam());
        may.TaoBan(nguon);
        var g = new ThuMucGame(TroGiup.ThuMucTam());
        Chep(nguon, g.Goc);
        var h = may.Http();
        var ban = await ChuKyPhatHanh.Doc(h, may.Manifest, default);
        File.WriteAllText(Path.Combine(g.Element, "a.txt"), "hong");
        File.Delete(Path.Combine(g.Goc, "patcher", "p.ini"));
        GhiPckNoi.Ghi(Path.Combine(g.Element, "data.pck"), new Dictionary<string, byte[]> { ["b.txt"] = TroGiup.Chu("sai") });
        var bo = new BoCapNhat(g, h, may.Manifest) { ChoThuMs = 10, SoLanThu = 1 };
        var kq = await bo.SuaLoi(ban, TrangThaiCai.Doc(g), default);
        Assert.True(kq.Xong, string.Join("\n", kq.Loi));
        Assert.Equal((3, 3, ban.Tep.Count - 3), (kq.DaAp, kq.DaTai, kq.DungSan));
        Assert.Equal("du lieu 1", File.ReadAllText(Path.Combine(g.Element, "a.txt")));
        Assert.True(File.Exists(Path.Combine(g.Goc, "patcher", "p.ini")));
        var goi = GoiPck.Mo(Path.Combine(g.Element, "data.pck"));
        Assert.Equal("muc b v1", System.Text.Encoding.UTF8.GetString(goi.DocKiem(goi.Tim("b.txt")!)));

        // gz trên máy chủ bị thay: tải về không khớp sha256 → lỗi, tệp game không bị chạm
        var a = ban.Tep.Single(m => m.DuongDan == "element/a.txt");
        var gz = File.ReadAllBytes(may.Web(a.Tai)); gz[gz.Length / 2] ^= 0x55; File.WriteAllBytes(may.Web(a.Tai), gz);
        File.WriteAllText(Path.Combine(g.Element, "a.txt"), "hong lan nua");
        kq = await bo.SuaLoi(ban, TrangThaiCai.Doc(g), default);
        Assert.Contains(kq.Loi, l => l.Contains("sha256"));
        Assert.Equal("hong lan nua", File.ReadAllText(Path.Combine(g.Element, "a.txt")));
        File.Delete(may.Web(a.Tai));                                          // mất trên máy chủ: 404
        kq = await bo.SuaLoi(ban, TrangThaiCai.Doc(g), default);
        Assert.Contains(kq.Loi, l => l.Contains("404"));
    }

    /// <summary>Tự cập nhật: tệp động cơ mới thay tệp cũ (bản cũ đổi đuôi .cu-lc, lần mở sau dọn); gói giao diện mới vào chỗ.</summary>
    [Fact]
    public async Task TuCapNhat_DongCoVaGiaoDien()
    {
        using var may = new MayGia();
        var dc = TroGiup.ThuMucTam();
        File.WriteAllText(Path.Combine(dc, "Launcher.exe"), "exe moi");
        Directory.CreateDirectory(Path.Combine(dc, "vi"));
        File.WriteAllText(Path.Combine(dc, "vi", "chu.txt"), "chu");
        var gdMoi = TroGiup.ThuMucTam();
        var goi = GoiGiaoDien.MacDinh(); goi.Ten = "moi"; goi.PhienBan = 3;
        File.WriteAllBytes(Path.Combine(gdMoi, GoiGiaoDien.TenTep), goi.Json());
        may.TaoBan(MayGia.TaoGame(TroGiup.ThuMucTam()), false, "--dong-co", dc, "--pb-dong-co", "7", "--giao-dien", gdMoi, "--pb-giao-dien", "3");
        var h = may.Http();
        var ban = await ChuKyPhatHanh.Doc(h, may.Manifest, default);
        Assert.True(TuCapNhat.CanCapNhat(ban.Launcher.DongCo, 6));
        Assert.False(TuCapNhat.CanCapNhat(ban.Launcher.DongCo, 7));

        var thuMuc = TroGiup.ThuMucTam();
        var exe = Path.Combine(thuMuc, "Launcher.exe");
        File.WriteAllText(exe, "exe cu");
        Assert.Equal(2, await TuCapNhat.CapNhatDongCo(h, may.Manifest, ban.Launcher.DongCo, exe, default));
        Assert.Equal("exe moi", File.ReadAllText(exe));
        Assert.Equal("chu", File.ReadAllText(Path.Combine(thuMuc, "vi", "chu.txt")));
        Assert.Equal("exe cu", File.ReadAllText(exe + TuCapNhat.DuoiCu));
        Assert.Equal(0, await TuCapNhat.CapNhatDongCo(h, may.Manifest, ban.Launcher.DongCo, exe, default));
        TuCapNhat.DonBanCu(thuMuc);
        Assert.False(File.Exists(exe + TuCapNhat.DuoiCu));

        var launcher = TroGiup.ThuMucTam();
        var tmGd = Path.Combine(launcher, "giao-dien");
        Assert.True(await TuCapNhat.CapNhatGiaoDien(h, may.Manifest, ban.Launcher.GiaoDien, tmGd, default));
        Assert.Equal("moi", GoiGiaoDien.Nap(null, launcher, null).Ten);
        Assert.False(await TuCapNhat.CapNhatGiaoDien(h, may.Manifest, ban.Launcher.GiaoDien, tmGd, default));
        Assert.Equal("\"--goc\" \"x\" --sau-tu-cap-nhat", ThamSo.Doc(["--goc", "x"]).DongKhoiDongLai());
    }

    /// <summary>Trần cỡ: khai vượt trần bị từ chối trước khi tải; ổ không đủ chỗ thì báo trước khi tải.</summary>
    [Fact]
    public async Task GioiHan_CoVaChoTrong()
    {
        using var may = new MayGia();
        may.TaoBan(MayGia.TaoGame(TroGiup.ThuMucTam()));
        var h = may.Http();
        var ban = await ChuKyPhatHanh.Doc(h, may.Manifest, default);
        var a = ban.Tep.Single(m => m.DuongDan == "element/a.txt");
        var dich = Path.Combine(TroGiup.ThuMucTam(), "x");
        await Assert.ThrowsAsync<InvalidDataException>(() => TuCapNhat.TaiVe(h, may.Manifest, new MucTai { DuongDan = "x", Sha256 = a.Sha256, Tai = a.Tai, KichThuoc = 300L << 20 }, dich, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => TaiCoGioiHan.Tai(h, new Uri(may.Manifest, a.Tai), 5, default));
        Assert.Throws<InvalidDataException>(() => TaiCoGioiHan.GioiHan(-1, 10));
        Assert.Equal(10, TaiCoGioiHan.GioiHan(0, 10));

        var g = new ThuMucGame(TroGiup.ThuMucTam());
        var dd = new DayDu { SanSang = true, Tep = [new MucTai { DuongDan = "element/a.txt", Sha256 = a.Sha256, Tai = a.Tai, KichThuoc = 1L << 52 }] };
        var loi = await Assert.ThrowsAsync<IOException>(() => new BoTaiGame(g, h, may.DayDu).Chay(dd, CheDoTai.Cai, default));
        Assert.Contains("cần khoảng", loi.Message);
        Assert.Equal(["Máy chủ chưa mở bộ cài đầy đủ."], (await new BoTaiGame(g, h, may.DayDu).Chay(new DayDu(), CheDoTai.Cai, default)).Key.Loi);
    }
}
