/*
 * Checks that graphics settings are merged from two files and written back. `video.cfg` is read as
 * UTF-16 and `systemsettings.ini` as code page 936, and the ini values override. `Ghi` must
 * rewrite only the `[Video]` section and keep the other sections byte-for-byte, including
 * non-ASCII text.
 */
using System.Text;

namespace SolleRia.Tests;

public class DoHoaTests
{
    /// <summary>video.cfg (UTF-16) cho giá trị đầu, systemsettings.ini ghi đè; Ghi chỉ đổi [Video], giữ mục khác.</summary>
    [Fact]
    public void DocGhi_IniVaVideoCfg()
    {
        TroGiup.ThuMucTam();
        var g = new ThuMucGame(TroGiup.ThuMucTam());
        Directory.CreateDirectory(Path.GetDirectoryName(DoHoa.TepVideoCfg(g))!);
        // 0xFF 0xFE is the UTF-16 little-endian byte order mark, which matches `Encoding.Unicode`.
        File.WriteAllBytes(DoHoa.TepVideoCfg(g), [0xFF, 0xFE, .. Encoding.Unicode.GetBytes("SightSelect 3\r\nWaterSelect 9\r\nShadowSelect 0\r\n")]);
        Directory.CreateDirectory(Path.GetDirectoryName(DoHoa.TepGame(g))!);
        var gbk = Encoding.GetEncoding(936);
        // The `[Info]` and `[Khac]` sections exist only to check below that `Ghi` leaves them
        // untouched, including the Chinese text in the 936 encoding.
        File.WriteAllBytes(DoHoa.TepGame(g), gbk.GetBytes("[Info]\r\ncard=Card 显卡\r\n[Video]\r\nTexDetail=0\r\nShadow=1\r\nRenderWid=1024\r\nRenderHei=768\r\n[Khac]\r\nx=1\r\n"));

        var c = DoHoa.Doc(g);
        Assert.Equal(3, c.GiaTri["SightSelect"]);
        Assert.Equal(2, c.GiaTri["WaterSelect"]);            // kẹp về Max
        // The mapping is reversed, as GraphSelect = 2 − TexDetail: TexDetail 0 reads as 2, and
        // writing GraphSelect 0 produces TexDetail "2" below.
        Assert.Equal(2, c.GiaTri["GraphSelect"]);            // TexDetail=0 đảo chiều
        Assert.Equal(1, c.GiaTri["ShadowSelect"]);           // ini thắng video.cfg
        Assert.Equal((1024, 768), (c.Rong, c.Cao));

        c.GiaTri["GraphSelect"] = 0; c.Rong = 1280; c.Cao = 720;
        DoHoa.Ghi(g, c);
        var ini = DoHoa.DocMucIni(DoHoa.TepGame(g), "Video");
        Assert.Equal("2", ini["TexDetail"]);
        Assert.Equal("1280", ini["RenderWid"]);
        // Sight "3" comes from the `video.cfg` value, so `Ghi` also copies values into the ini
        // that were read only from `video.cfg`.
        Assert.Equal("3", ini["Sight"]);
        Assert.Equal("Card 显卡", DoHoa.DocMucIni(DoHoa.TepGame(g), "Info")["card"]);
        Assert.Equal("1", DoHoa.DocMucIni(DoHoa.TepGame(g), "Khac")["x"]);
        Assert.Equal(c.GiaTri["SightSelect"], DoHoa.Doc(g).GiaTri["SightSelect"]);
    }

    [Fact]
    public void ApMau_DatMoiMucTruCheDoCuaSo()
    {
        var c = new CaiDatDoHoa();
        c.GiaTri["FullScreenSelect"] = 0;
        // The "cao" preset sets VegetationSelect to 4 and VerticalSyncSelect to 0 but leaves the
        // window-mode value the caller chose (0).
        DoHoa.ApMau(c, "cao");
        Assert.Equal(4, c.GiaTri["VegetationSelect"]);
        Assert.Equal(0, c.GiaTri["FullScreenSelect"]);
        Assert.Equal(0, c.GiaTri["VerticalSyncSelect"]);
        Assert.Contains(DoHoa.DeXuat(), new[] { "thap", "chuan", "cao" });
    }
}
