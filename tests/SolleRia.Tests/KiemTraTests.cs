using System.Net;
using System.Net.Sockets;

namespace SolleRia.Tests;

/// <summary>Lần kiểm của cửa sổ chính với máy chủ giả: trạng thái máy chủ đọc trước, bản ký của máy giả bị từ chối, rồi đường không mạng.</summary>
public class KiemTraTests
{
    [Fact]
    public void KiemTra_BaoTri_TuChoiBanKy_MatMay() => TroGiup.GiaoDien(() =>
    {
        using var may = new MayGia();
        may.TaoBan(MayGia.TaoGame(TroGiup.ThuMucTam()));
        var tmGd = TroGiup.ThuMucTam();
        var goi = GoiGiaoDien.MacDinh();
        goi.MayChu.Manifest = may.Manifest.AbsoluteUri;
        File.WriteAllBytes(Path.Combine(tmGd, GoiGiaoDien.TenTep), goi.Json());
        File.Copy(Path.Combine(may.DuLieu, "ca.crt"), Path.Combine(tmGd, "ca.crt"));
        var g = new ThuMucGame(MayGia.TaoGame(TroGiup.ThuMucTam()));
        File.WriteAllText(may.Web("trang-thai.json"), "{\"trang_thai\":\"bao_tri\",\"thong_bao\":\"Bảo trì tới 10 giờ\"}");

        var nhatKy = new List<string>();
        var gd = GoiGiaoDien.DocThuMuc(tmGd);
        using var cs = new CuaSoChinh(ThamSo.Doc([]), g, gd, KhoiDongTests.Exe, nhatKy);
        var vung = cs.Controls.OfType<VungVe>().ToDictionary(c => c.Vung.Id);
        cs.Show();
        TaiKhoanTests.Cho(() => vung["trang_thai"].Text == gd.Chu("bao_tri"));
        Assert.Equal("Bảo trì tới 10 giờ", vung["thong_tin"].Text);
        Assert.Equal(gd.Chu("thu_lai"), vung["vao_game"].Text);

        // Hết bảo trì: bản ký của máy giả không qua khoá nhúng → thử máy chủ game (đang nghe) → vẫn vào được.
        File.Delete(may.Web("trang-thai.json"));
        var nghe = new TcpListener(IPAddress.Loopback, 0); nghe.Start();
        Directory.CreateDirectory(Path.Combine(g.Element, "userdata"));
        File.WriteAllText(Game.TepDangChon(g), "[Server]\r\nCurrentServerAddress = " + ((IPEndPoint)nghe.LocalEndpoint).Port + ":127.0.0.1\r\n");
        CuaSoChinhTests.Bam(vung["vao_game"]);
        TaiKhoanTests.Cho(() => vung["vao_game"].Text == gd.Chu("vao_game"));
        nghe.Stop();
        Assert.Equal(gd.Chu("mat_may_cap_nhat", 0), vung["trang_thai"].Text);
        Assert.True(vung["vao_game"].Enabled);
        Assert.Contains(nhatKy, d => d.Contains("chữ ký"));

        // Vào game: client giả chạy "startbypatcher" trong element/, launcher đóng theo gói.
        var client = Path.Combine(MayGia.ThuMucStub("ElementClientGia", "net48"), "elementclient.exe");
        File.Copy(client, Path.Combine(g.Element, "elementclient.exe"), true);
        CuaSoChinhTests.Bam(vung["vao_game"]);
        var ghi = Path.Combine(g.Element, "elementclient-chay.txt");
        TaiKhoanTests.Cho(() => cs.IsDisposed && File.Exists(ghi));
        Assert.Equal(g.Element + " | startbypatcher", File.ReadAllText(ghi).Trim());

        // Không có máy chủ nào, chưa có client → chưa tải được, nút THỬ LẠI.
        var dong = new TcpListener(IPAddress.Loopback, 0); dong.Start(); var cong = ((IPEndPoint)dong.LocalEndpoint).Port; dong.Stop();
        using var cs2 = new CuaSoChinh(ThamSo.Doc(["--manifest", "https://127.0.0.1:" + cong + "/va/manifest.json"]), new ThuMucGame(TroGiup.ThuMucTam()), gd, KhoiDongTests.Exe, []);
        var vung2 = cs2.Controls.OfType<VungVe>().ToDictionary(c => c.Vung.Id);
        cs2.Show();
        TaiKhoanTests.Cho(() => vung2["vao_game"].Text == gd.Chu("thu_lai"));
        Assert.Equal(gd.Chu("khong_tai_duoc"), vung2["trang_thai"].Text);

        // Client có bảo vệ mà khoá dữ liệu đã hết hạn, không có bản ký để xin khoá → cần mạng để xác thực, không mở game.
        var g3 = new ThuMucGame(MayGia.TaoGame(TroGiup.ThuMucTam()));
        File.WriteAllText(Path.Combine(g3.Element, "bao-ve.cfg"), "may_chu=https://127.0.0.1:" + may.Cong + "/\nkhoa_so=2\n");
        var nghe3 = new TcpListener(IPAddress.Loopback, KiemMang.CongGame); nghe3.Start();   // nguồn trong bao-ve.cfg dùng cổng game
        using var cs3 = new CuaSoChinh(ThamSo.Doc([]), g3, gd, KhoiDongTests.Exe, []);
        var vung3 = cs3.Controls.OfType<VungVe>().ToDictionary(c => c.Vung.Id);
        cs3.Show();
        TaiKhoanTests.Cho(() => vung3["vao_game"].Text == gd.Chu("vao_game"));
        CuaSoChinhTests.Bam(vung3["vao_game"]);
        TaiKhoanTests.Cho(() => vung3["trang_thai"].Text == gd.Chu("can_mang_xac_thuc"));
        nghe3.Stop();
        Assert.False(cs3.IsDisposed);
    });
}
