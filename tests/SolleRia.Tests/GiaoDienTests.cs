/*
 * Tests the UI package `GoiGiaoDien`. A folder holding the JSON file and a 4×3 PNG is zipped,
 * appended to an exe, read back and stripped again. The tests also cover a JSON round trip with
 * format checks, the load priority among sources with a fallback on damaged input, and zips that
 * carry an outer wrapper folder.
 */
using System.IO.Compression;

namespace SolleRia.Tests;

public class GiaoDienTests
{
    /// <summary>
    /// Builds a package in `d` and returns `d`: one button region pointing at `anh/nut.png` and the
    /// `nhan_qua` feature turned off.
    /// </summary>
    static string TaoGoi(string d, string ten, int phienBan = 1)
    {
        Directory.CreateDirectory(Path.Combine(d, "anh"));
        var g = new GoiGiaoDien { Ten = ten, PhienBan = phienBan };
        g.Vung.Add(new VungGd { Id = "vao_game", Loai = "nut", X = 5, Y = 6, Rong = 70, Cao = 30, Anh = new AnhGd { Thuong = "anh/nut.png" } });
        g.TinhNang["nhan_qua"] = false;
        File.WriteAllBytes(Path.Combine(d, GoiGiaoDien.TenTep), g.Json());
        // A 4×3 bitmap, so the later `Anh` lookup can confirm the right image by its size.
        using (var b = new Bitmap(4, 3)) b.Save(Path.Combine(d, "anh", "nut.png"));
        return d;
    }

    /// <summary>Đóng thư mục thành zip, gắn dưới exe, đọc lại, cắt bỏ; gắn lần hai thì thay gói cũ.</summary>
    [Fact]
    public void GoiGanDuoiExe_DongDocCat()
    {
        var zip = GoiGiaoDien.NenThuMuc(TaoGoi(TroGiup.ThuMucTam(), "A"));
        var exe = TroGiup.Chu("MZ-exe-gia");
        var co = GoiGiaoDien.GanDuoiExe(exe, zip);
        var tep = Path.Combine(TroGiup.ThuMucTam(), "Launcher.exe");
        File.WriteAllBytes(tep, co);
        Assert.Equal(zip, GoiGiaoDien.DocDuoiExe(tep));
        Assert.Equal(exe, GoiGiaoDien.CatDuoiExe(co));
        // When no package is attached, `CatDuoiExe` returns the same array instance, not a copy.
        Assert.Same(exe, GoiGiaoDien.CatDuoiExe(exe));
        var zip2 = GoiGiaoDien.NenThuMuc(TaoGoi(TroGiup.ThuMucTam(), "B"));
        // Attaching to an exe that already carries a package replaces it: the length is exe + new
        // zip + a 16-byte trailer.
        Assert.Equal(exe.Length + zip2.Length + 16, GoiGiaoDien.GanDuoiExe(co, zip2).Length);
        File.WriteAllBytes(tep, exe);
        // A plain exe with nothing attached reads as null.
        Assert.Null(GoiGiaoDien.DocDuoiExe(tep));

        var g = GoiGiaoDien.DocZip(zip, "zip");
        // Even with a trailing separator on the root, the entries come out relative, with forward
        // slashes, in this order.
        var goc = TaoGoi(TroGiup.ThuMucTam(), "A") + Path.DirectorySeparatorChar;  // gốc có dấu phân cách ở cuối
        using (var kho = new ZipArchive(new MemoryStream(GoiGiaoDien.NenThuMuc(goc))))
            Assert.Equal(new[] { "anh/nut.png", GoiGiaoDien.TenTep }, kho.Entries.Select(e => e.FullName));
        Assert.Equal("A", g.Ten);
        // `Anh` accepts a backslash path for an image stored with forward slashes.
        Assert.Equal(new Size(4, 3), g.Anh("anh\\nut.png")!.Size);
        Assert.False(g.Bat("nhan_qua"));
        // A feature that the package never turned off reads as enabled.
        Assert.True(g.Bat("lien_ket_ngoai"));
    }

    /// <summary>Json rồi Doc giữ nguyên gói; loại lạ hoặc định dạng mới hơn bị từ chối.</summary>
    [Fact]
    public void Json_RoiDoc()
    {
        var g = GoiGiaoDien.MacDinh();
        g.MayChu.DanhSach.Add(new MayGd { Ten = "Hà Nội", Manifest = "https://a/va/manifest.json" });
        var g2 = GoiGiaoDien.Doc(g.Json());
        Assert.Equal(g.Vung.Count, g2.Vung.Count);
        // The default server id is derived from the name: "Hà Nội" becomes "ha-noi", and
        // `Manifest` follows that server.
        Assert.Equal("ha-noi", g2.MayChu.MacDinh);
        Assert.Equal("https://a/va/manifest.json", g2.MayChu.Manifest);
        Assert.Equal(15f, g2.TimVung("tieu_de").CoChu);
        // `loai` must match the package kind, and `phien_ban_dinh_dang` 2 is newer than the reader
        // accepts.
        Assert.Throws<InvalidDataException>(() => GoiGiaoDien.Doc(TroGiup.Chu("{\"loai\":\"khac\"}")));
        Assert.Throws<InvalidDataException>(() => GoiGiaoDien.Doc(TroGiup.Chu("{\"loai\":\"lc-giao-dien\",\"phien_ban_dinh_dang\":2}")));
    }

    /// <summary>Nạp theo thứ tự: tham số → thư mục → zip → gắn dưới exe → mặc định; gói hỏng ghi lỗi rồi bỏ qua.</summary>
    [Fact]
    public void Nap_ThuTuNguon()
    {
        var launcher = TroGiup.ThuMucTam();
        var exe = Path.Combine(TroGiup.ThuMucTam(), "Launcher.exe");
        // Three bytes followed by an attached package, so the only source at first is the exe.
        File.WriteAllBytes(exe, GoiGiaoDien.GanDuoiExe([1, 2, 3], GoiGiaoDien.NenThuMuc(TaoGoi(TroGiup.ThuMucTam(), "duoi"))));
        var loi = new List<string>();
        Assert.Equal("duoi", GoiGiaoDien.Nap(null, launcher, loi, exe).Ten);

        File.WriteAllBytes(Path.Combine(launcher, "giao-dien.zip"), GoiGiaoDien.NenThuMuc(TaoGoi(TroGiup.ThuMucTam(), "zip")));
        // Each step adds a higher-priority source and the result switches to it, while `loi` stays
        // empty.
        Assert.Equal("zip", GoiGiaoDien.Nap(null, launcher, loi, exe).Ten);
        TaoGoi(Path.Combine(launcher, "giao-dien"), "thu-muc");
        Assert.Equal("thu-muc", GoiGiaoDien.Nap(null, launcher, loi, exe).Ten);
        Assert.Equal("tham-so", GoiGiaoDien.Nap(TaoGoi(TroGiup.ThuMucTam(), "tham-so"), launcher, loi, exe).Ten);
        Assert.Empty(loi);

        File.WriteAllText(Path.Combine(launcher, "giao-dien", GoiGiaoDien.TenTep), "{hỏng");
        // A damaged folder package is logged once in `loi` and skipped, and loading falls back to
        // the zip.
        Assert.Equal("zip", GoiGiaoDien.Nap(null, launcher, loi, exe).Ten);
        Assert.Single(loi);
        // With no sources and null for both the error list and the exe, the built-in default is
        // returned.
        Assert.Equal("Mặc định", GoiGiaoDien.Nap(null, TroGiup.ThuMucTam(), null, null).Ten);
    }

    /// <summary>Zip mở bằng Explorer có thư mục bọc ngoài vẫn đọc được.</summary>
    [Fact]
    public void DocZip_CoThuMucBoc()
    {
        var ms = new MemoryStream();
        // `leaveOpen` true keeps `ms` usable after the archive is disposed, which is when
        // `ZipArchive` finishes writing the zip.
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
        using (var s = z.CreateEntry("goi/giao-dien.json").Open())
            s.Write(GoiGiaoDien.MacDinh().Json(), 0, GoiGiaoDien.MacDinh().Json().Length);
        Assert.Equal("Mặc định", GoiGiaoDien.DocZip(ms.ToArray(), "z").Ten);
        // The zip of an empty folder has no package JSON, so it is refused.
        Assert.Throws<InvalidDataException>(() => GoiGiaoDien.DocZip(GoiGiaoDien.NenThuMuc(TroGiup.ThuMucTam()), "z"));
    }
}
