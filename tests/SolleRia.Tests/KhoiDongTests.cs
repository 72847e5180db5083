/*
 * Runs the built Launcher.exe under mono as a child process and checks what it writes, then builds
 * the main window in-process from a layout package. Chay is the shared runner: it quotes every
 * argument, drains both output streams and returns the exit code with the combined text, which the
 * tests use as their failure message. DungGiaoDienGoc_TuSkinZip draws its own skin images with Png
 * and zips them into a client folder. It then asks the launcher to build a package from that
 * folder, loads the result with GoiGiaoDien.Nap and checks the regions derived from the colour
 * map. CuaSoChinh_DungTheoGoi runs inside TroGiup.GiaoDien and starts no child process.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO.Compression;

namespace SolleRia.Tests;

/// <summary>Các cách chạy Launcher.exe như người dùng chạy (qua mono), và cửa sổ chính dựng từ gói.</summary>
public class KhoiDongTests
{
    /// <summary>
    /// Launcher.exe is expected beside the test assembly; Chay hands this path to mono and
    /// CuaSoChinh_DungTheoGoi hands it to the window.
    /// </summary>
    internal static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.exe");

    /// <summary>
    /// Returns the exit code and stdout followed by stderr. The current test fails if the process
    /// is still running after 60 seconds.
    /// </summary>
    internal static (int Ma, string Ra) Chay(params string[] thamSo)
    {
        var psi = new ProcessStartInfo("mono") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // Every argument, the exe path included, is wrapped in double quotes so paths with spaces
        // stay one argument, e.g. "…/Launcher.exe" "--tu-kiem" "/tmp/a b/bao-cao.txt".
        psi.Arguments = string.Join(" ", new[] { Exe }.Concat(thamSo).Select(a => "\"" + a + "\""));
        // Turns on mono's path mapping for the child only; the test process environment is
        // untouched.
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        using var p = Process.Start(psi)!;
        // stdout is read asynchronously while stderr is read to its end on this thread, so neither
        // pipe can fill up and stall the child while the other one is being waited on.
        var ra = p.StandardOutput.ReadToEndAsync();
        var loi = p.StandardError.ReadToEnd();
        Assert.True(p.WaitForExit(60000), "Launcher không thoát.");
        // ra.Result blocks until stdout reaches its end, so the returned text is complete.
        return (p.ExitCode, ra.Result + loi);
    }

    [Fact]
    public void TuKiem_GhiBaoCao()
    {
        var tep = Path.Combine(TroGiup.ThuMucTam(), "bao-cao.txt");
        var (ma, ra) = Chay("--tu-kiem", tep);
        Assert.True(ma == 0, ra);
        var bc = File.ReadAllText(tep);
        // Every expected line carries its \r\n, so a value that only starts with the expected text
        // doesn't match.
        Assert.Contains("mot_exe=False\r\n", bc);
        // The version comes from the assembly holding GoiGiaoDien, so the report must carry that
        // same assembly version.
        Assert.Contains("phien_ban=" + typeof(GoiGiaoDien).Assembly.GetName().Version + "\r\n", bc);
        Assert.Contains("giao_dien=mặc định\r\n", bc);
        Assert.Contains("ca=0\r\n", bc);
        // Requires only a line that starts with webview2= and whose value doesn't itself begin
        // with webview2=; the value can be anything, including empty.
        Assert.Matches("(?m)^webview2=(?!webview2=)", bc);
    }

    /// <summary>
    /// Draws on a blank w×h bitmap through ve and returns the image encoded as PNG bytes.
    /// </summary>
    static byte[] Png(int w, int h, Action<Graphics> ve)
    {
        using var b = new Bitmap(w, h);
        using (var g = Graphics.FromImage(b)) ve(g);
        var ms = new MemoryStream(); b.Save(ms, System.Drawing.Imaging.ImageFormat.Png); return ms.ToArray();
    }

    /// <summary>Skin gốc do test vẽ: main-map có khung màu, mainuni.xml đổi màu nút Play.</summary>
    [Fact]
    public void DungGiaoDienGoc_TuSkinZip()
    {
        var client = TroGiup.ThuMucTam();
        // The launcher is given the client folder and is expected to find the zip and mainuni.xml
        // under patcher/skin.
        var skin = Path.Combine(client, "patcher", "skin");
        Directory.CreateDirectory(skin);
        var anh = new Dictionary<string, byte[]>
        {
            ["main-bg.png"] = Png(1200, 800, g => g.Clear(Color.DarkSlateGray)),
            ["main-map.png"] = Png(1200, 800, g =>
            {
                g.Clear(Color.White);
                // The green block uses the colour named by Play's MapColor in mainuni.xml; its
                // 200×200 square at (900,500) is the frame the Play button is centred in.
                using (var b = new SolidBrush(Color.FromArgb(10, 200, 30))) g.FillRectangle(b, 900, 500, 200, 200);   // Play theo XML
                // The red block has no entry in the XML; it is expected to become the tin region.
                using (var b = new SolidBrush(Color.FromArgb(255, 0, 0))) g.FillRectangle(b, 300, 400, 600, 180);    // UpdateBrowser
            }),
        };
        // The four round button states sit under a skin/ prefix inside the zip and are 120×120
        // each, which gives the vao_game size checked below.
        foreach (var t in new[] { "startbutton-bg", "startbutton-focused", "startbutton-clicked", "startbutton-disabled" })
            anh["skin/" + t + ".png"] = Png(120, 120, g => { g.SmoothingMode = SmoothingMode.AntiAlias; using var b = new SolidBrush(Color.FromArgb(90, 160, 200)); g.FillEllipse(b, 4, 4, 112, 112); });
        // Small buttons are 40×20 and both progress images 600×20; the StartsWith test picks the
        // width.
        foreach (var t in new[] { "1button-bg", "1button-focused", "1button-clicked", "1button-disabled", "minimize_button-bg", "minimize_button-hover",
                                  "minimize_button-clicked", "xbutton-bg", "xbutton-hover", "xbutton-clicked", "progress-filled1", "progress-filled2" })
            anh[t + ".png"] = Png(t.StartsWith("progress") ? 600 : 40, 20, g => g.Clear(Color.Gold));
        // The exact zip name matters: the failing run at the end expects dung.log to name it when
        // no skin is found.
        using (var z = ZipFile.Open(Path.Combine(skin, "2016LUNCHER输出.zip"), ZipArchiveMode.Create))
            foreach (var (ten, b) in anh) using (var s = z.CreateEntry(ten).Open()) s.Write(b, 0, b.Length);
        File.WriteAllText(Path.Combine(skin, "mainuni.xml"),
            "<Skin><SkinWindow Name=\"MainWindow\"><Button Name=\"Play\" MapColor=\"10,200,30\"/></SkinWindow></Skin>");

        var ra = Path.Combine(TroGiup.ThuMucTam(), "goi");
        // The arguments are the client folder, the output folder and the manifest URL, which the
        // package only stores and gd.MayChu.Manifest reads back.
        var (ma, thongBao) = Chay("--dung-giao-dien-goc", client, ra, "https://127.0.0.1:8443/va/manifest.json");
        Assert.True(ma == 0, thongBao + File.ReadAllText(Path.Combine(ra, "dung.log")));
        Assert.StartsWith("Đã dựng gói giao diện:", File.ReadAllText(Path.Combine(ra, "dung.log")));

        var gd = GoiGiaoDien.Nap(ra, TroGiup.ThuMucTam(), null);
        Assert.Equal(new Size(1200, 800), gd.KichThuoc);
        var vao = gd.TimVung("vao_game");
        // The 120×120 button is centred in the 200×200 Play frame at (900,500): 900 + (200 − 120)
        // / 2 = 940 and 500 + 40 = 540.
        Assert.Equal((940, 540, 120, 120), (vao.X, vao.Y, vao.Rong, vao.Cao));   // giữa khung Play của XML
        // tin keeps the red frame's origin and height, but its width loses 196 + 8 pixels: 600 −
        // 204 = 396.
        Assert.Equal(new Rectangle(300, 400, 600 - 196 - 8, 180), new Rectangle(gd.TimVung("tin").X, gd.TimVung("tin").Y, gd.TimVung("tin").Rong, gd.TimVung("tin").Cao));
        Assert.Equal(302, gd.TimVung("dang_ky").X);                              // thiếu khung nút nhỏ → hàng mặc định
        Assert.NotNull(gd.Anh(vao.Anh.Thuong));
        Assert.Equal("https://127.0.0.1:8443/va/manifest.json", gd.MayChu.Manifest);

        // A fresh empty folder has no patcher/skin, so the build exits with 1 and rewrites
        // dung.log in the same output folder.
        Assert.Equal(1, Chay("--dung-giao-dien-goc", TroGiup.ThuMucTam(), ra).Ma);      // không có skin
        Assert.Contains("2016LUNCHER输出.zip", File.ReadAllText(Path.Combine(ra, "dung.log")));
    }

    /// <summary>Cửa sổ chính: cỡ theo gói, mỗi vùng đang bật một điều khiển ở đúng chỗ, vùng tắt không dựng.</summary>
    [Fact]
    public void CuaSoChinh_DungTheoGoi() => TroGiup.GiaoDien(() =>
    {
        // MacDinh is the built-in package; switching off nhan_qua and tin removes three regions,
        // nhan_qua and thong_bao among them, as the count check below expects.
        var gd = GoiGiaoDien.MacDinh();
        gd.TinhNang["nhan_qua"] = false;
        gd.TinhNang["tin"] = false;
        var g = new ThuMucGame(TroGiup.ThuMucTam());
        using var cs = new CuaSoChinh(ThamSo.Doc([]), g, gd, Exe, []);
        Assert.Equal(FormBorderStyle.None, cs.FormBorderStyle);
        // The form is borderless, so the whole window is the 860×520 client area set by the
        // package.
        Assert.Equal(new Size(860, 520), cs.ClientSize);
        // ToDictionary keyed by Vung.Id also throws if two controls share an id.
        var vung = cs.Controls.OfType<VungVe>().ToDictionary(c => c.Vung.Id);
        Assert.Equal(gd.Vung.Count - 3, vung.Count);
        Assert.DoesNotContain("nhan_qua", vung.Keys);
        Assert.DoesNotContain("thong_bao", vung.Keys);
        Assert.Equal(new Rectangle(640, 404, 196, 88), vung["vao_game"].Bounds);
        // The game folder is a new empty temp folder, so no client version is found.
        Assert.Equal("Client: chưa có", vung["phien_ban_client"].Text);
        // Only the major part of the assembly version is shown after the v.
        Assert.Equal("Launcher: v" + typeof(GoiGiaoDien).Assembly.GetName().Version.Major, vung["phien_ban_launcher"].Text);
    });
}
