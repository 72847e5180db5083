using System.Reflection;
using System.Text;

namespace SolleRia.Tests;

/// <summary>Việc của cửa sổ chính chạy được không cần máy chủ: chọn máy, mở trang, hộp cài đặt đồ họa.</summary>
public class CuaSoChinhTests
{
    internal static void Bam(Control c) => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, [EventArgs.Empty]);

    /// <summary>Chạy việc; hộp thoại nào mở ra thì đọc chữ của nó rồi đóng (trả lời như bấm nút thứ <paramref name="nut"/>).</summary>
    internal static List<string> DongHopThoai(Action viec, DialogResult nut = DialogResult.Cancel)
    {
        var chu = new List<string>();
        using var t = new System.Windows.Forms.Timer { Interval = 50 };
        t.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.OfType<HopThoaiLC>().Where(f => f.Modal).ToList())
            {
                chu.Add(f.Text + "|" + string.Join("|", TatCa(f).OfType<TextBox>().Select(x => x.Text)));
                f.DialogResult = nut;
            }
        };
        t.Start();
        viec();
        return chu;
    }

    internal static IEnumerable<Control> TatCa(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(TatCa(x)));

    static Dictionary<string, VungVe> Vung(CuaSoChinh cs) => cs.Controls.OfType<VungVe>().ToDictionary(c => c.Vung.Id);

    static GoiGiaoDien GoiHaiMay()
    {
        var gd = GoiGiaoDien.MacDinh();
        gd.MayChu.DanhSach.Add(new MayGd { Ten = "Hà Nội", Manifest = "https://127.0.0.1:8443/va/manifest.json" });
        gd.MayChu.DanhSach.Add(new MayGd
        {
            Ten = "Sài Gòn", Manifest = "https://localhost:9443/va/manifest.json", Nhom = "Nhóm 1",
            Serverlist = [new MayChu { Ten = "Kênh 1", DiaChi = "127.0.0.1" }, new MayChu { Ten = "Kênh 2", DiaChi = "127.0.0.2", Cong = 29001 }],
        });
        return gd;
    }

    [Fact]
    public void ChonMay_NhoMayVaGhiServerlist() => TroGiup.GiaoDien(() =>
    {
        var g = new ThuMucGame(TroGiup.ThuMucTam());
        var nhatKy = new List<string>();
        using (var cs = new CuaSoChinh(ThamSo.Doc([]), g, GoiHaiMay(), KhoiDongTests.Exe, nhatKy))
        {
            var ds = Vung(cs)["may_chu"].Controls.OfType<ListBox>().Single();
            Assert.Equal(["Hà Nội", "Sài Gòn"], ds.Items.Cast<object>().Select(x => x.ToString()));
            Assert.Equal(0, ds.SelectedIndex);
            ds.SelectedIndex = 1;
            Assert.Equal("sai-gon", cs.GiaoDienHienTai.MaDangDung);
            Assert.Equal("localhost", Game.MayChoPhep);
            ds.SelectedIndex = 0;                                   // máy không có serverlist: không ghi, ghi nhật ký
            Assert.Contains(nhatKy, d => d.Contains("Hà Nội"));
            ds.SelectedIndex = 1;
        }
        var tep = Path.Combine(g.Element, "userdata", "serverlist.txt");
        Assert.Equal("Nhóm 1\r\nKênh 1\t29000:127.0.0.1\r\nKênh 2\t29001:127.0.0.2\r\n", Encoding.GetEncoding(936).GetString(File.ReadAllBytes(tep)));
        Assert.Equal("sai-gon", TrangThaiCai.Doc(g).May);
        using var cs2 = new CuaSoChinh(ThamSo.Doc([]), g, GoiHaiMay(), KhoiDongTests.Exe, []);
        Assert.Equal("Sài Gòn", Vung(cs2)["may_chu"].Controls.OfType<ListBox>().Single().SelectedItem!.ToString());
    });

    /// <summary>Liên kết ngoài: địa chỉ của gói, trống thì gốc máy manifest, mở nguyên trang; trang chưa có thì báo.</summary>
    [Fact]
    public void Trang_DiaChiVaChuaCo() => TroGiup.GiaoDien(() =>
    {
        var mo = new List<(Uri U, bool Nguyen)>();
        var cu = Game.MoTrangNhung;
        Game.MoTrangNhung = (u, _, n) => { mo.Add((u, n)); return true; };
        try
        {
            var gd = GoiHaiMay();
            gd.LienKet.Add(new LienKetGd { Ten = "Trang chủ", Url = "" });
            using var cs = new CuaSoChinh(ThamSo.Doc(["--manifest", "https://127.0.0.1:7443/va/manifest.json"]), new ThuMucGame(TroGiup.ThuMucTam()), gd, KhoiDongTests.Exe, []);
            Bam(Vung(cs)["lien_ket"]);
            gd.LienKet[0].Url = "https://trang.example/gioi-thieu";
            Bam(Vung(cs)["lien_ket"]);
            Assert.Equal([(new Uri("https://127.0.0.1:7443/"), true), (new Uri("https://trang.example/gioi-thieu"), true)], mo);
            var hop = DongHopThoai(() => Bam(Vung(cs)["huong_dan"]));
            Assert.Equal(["Hướng dẫn|" + gd.Chu("huong_dan_chua_co")], hop);
            Assert.Equal(2, mo.Count);
        }
        finally { Game.MoTrangNhung = cu; }
    });

    /// <summary>Hộp cài đặt đồ họa: mẫu Cao rồi Lưu ghi [Video]; độ phân giải không nhỏ hơn màn hình ở chế độ cửa sổ thì hỏi trước.</summary>
    [Fact]
    public void CaiDatDoHoa_LuuVaHoiDoPhanGiai() => TroGiup.GiaoDien(() =>
    {
        var g = new ThuMucGame(TroGiup.ThuMucTam());
        var man = Screen.PrimaryScreen!.Bounds.Size;
        Directory.CreateDirectory(Path.GetDirectoryName(DoHoa.TepGame(g))!);
        File.WriteAllText(DoHoa.TepGame(g), "[Video]\r\nRenderWid=" + man.Width + "\r\nRenderHei=" + man.Height + "\r\n[Khac]\r\na=b\r\n");
        using (var f = new CaiDatDoHoaForm(GoiGiaoDien.MacDinh(), g))
        {
            var nut = TatCa(f).OfType<Button>().ToDictionary(b => b.Text);
            Bam(nut["Cao"]);
            var hoi = DongHopThoai(() => Bam(nut["Lưu"]));            // giữ độ phân giải bằng màn hình → hỏi; "Không" → chưa lưu
            Assert.Single(hoi);
            Assert.Equal("0", DoHoa.DocMucIni(DoHoa.TepGame(g), "Video").GetValueOrDefault("TreeDetail", "0"));
            TatCa(f).OfType<ComboBox>().Single().SelectedIndex = 0;  // giữ như game đang dùng → không hỏi
            Assert.Empty(DongHopThoai(() => Bam(nut["Lưu"])));
            Assert.Equal(DialogResult.OK, f.DialogResult);
        }
        var ini = DoHoa.DocMucIni(DoHoa.TepGame(g), "Video");
        Assert.Equal("4", ini["TreeDetail"]);
        Assert.Equal("0", ini["TexDetail"]);
        Assert.Equal(man.Width.ToString(), ini["RenderWid"]);
        Assert.Equal("b", DoHoa.DocMucIni(DoHoa.TepGame(g), "Khac")["a"]);
    });
}
