/*
 * Starts the stub server MayChuGia as a dotnet child process on a free loopback port with its own
 * data folder, and wraps its command-line verbs for tests. The constructor writes the shared test
 * RSA key into that folder, starts the server with chay and blocks until its first stdout line
 * starts with san-sang. TaoBan, CoTaiKhoan and the URL properties all derive from DuLieu and Cong,
 * so they target the same running instance. Http builds clients pinned to the CA the server writes
 * as ca.crt and keeps them, so Dispose can release them before killing the server. TaoGame and
 * GiongNhau build and compare game folders without any server.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace SolleRia.Tests;

/// <summary>Chạy máy chủ giả (stubs/MayChuGia) trên 127.0.0.1 với thư mục dữ liệu riêng và khoá ký thử.</summary>
sealed class MayGia : IDisposable
{
    /// <summary>Thư mục dựng của một dự án trong stubs/, cùng cấu hình với test.</summary>
    public static string ThuMucStub(string ten, string khung) => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..",
        "stubs", ten, "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent!.Name, khung));
    /// <summary>
    /// ThuMucStub climbs five levels from the test output folder, then goes into
    /// stubs/&lt;name&gt;/bin/, using the name of the output folder's parent and the given target
    /// framework.
    /// </summary>
    static readonly string Dll = Path.Combine(ThuMucStub("MayChuGia", "net10.0"), "MayChuGia.dll");
    /// <summary>
    /// One 2048-bit key for the whole test run, shared by every instance; PemThu is its public
    /// half, which Http hands to ChuKyPhatHanh.DangKy.
    /// </summary>
    public static readonly RSA KhoaThu = RSA.Create(2048);
    public static readonly string PemThu = TroGiup.PemCongKhai(KhoaThu);

    /// <summary>
    /// Each instance gets a new temp data folder, so servers started by different tests don't share
    /// accounts or releases.
    /// </summary>
    public readonly string DuLieu = TroGiup.ThuMucTam();
    public readonly int Cong;
    readonly Process _p;
    readonly List<HttpClient> _http = [];

    public MayGia()
    {
        // Binding to port 0 lets the OS choose a free loopback port; the listener is stopped
        // straight away so the server can bind that port itself.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); Cong = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        // ToXmlString(true) includes the private parameters, which signing needs; TaoBan passes
        // this file with --khoa.
        File.WriteAllText(Path.Combine(DuLieu, "khoa-thu.xml"), KhoaThu.ToXmlString(true));
        _p = Process.Start(new ProcessStartInfo("dotnet", "\"" + Dll + "\" chay \"" + DuLieu + "\" --cong " + Cong)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Only the first stdout line is awaited, for up to 30 seconds. A missing line, a null at
        // end of stream or any other text throws, with stderr attached.
        var sanSang = _p.StandardOutput.ReadLineAsync();
        if (!sanSang.Wait(30000) || sanSang.Result?.StartsWith("san-sang") != true)
            throw new InvalidOperationException("Máy chủ giả không chạy: " + sanSang.Result + _p.StandardError.ReadToEnd());
    }

    /// <summary>
    /// Runs a one-off MayChuGia command with each argument quoted and returns stdout followed by
    /// stderr; a non-zero exit becomes an InvalidOperationException carrying that text.
    /// </summary>
    public static string Lenh(params string[] a)
    {
        var psi = new ProcessStartInfo("dotnet", "\"" + Dll + "\" " + string.Join(" ", a.Select(x => "\"" + x + "\"")))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var ra = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException(ra);
        return ra;
    }

    /// <summary>Dựng bản từ thư mục game, ký bằng khoá thử (trừ khi <paramref name="khoaRieng"/>).</summary>
    public void TaoBan(string game, bool khoaRieng = false, params string[] them)
        => Lenh([.. new[] { "tao-ban", game, DuLieu, "--dia-chi", "https://127.0.0.1:" + Cong },
                 .. khoaRieng ? [] : new[] { "--khoa", Path.Combine(DuLieu, "khoa-thu.xml") }, .. them]);

    /// <summary>Tài khoản và mã quà của máy giả.</summary>
    public MayGia CoTaiKhoan()
    {
        // Two accounts: an, with characters 11 and 12, and binh, marked khoa. KHAITRUONG allows 10
        // uses, CU's het_han is already past and SAU's tu is still ahead; TaiKhoanTests checks the
        // server's answers against these.
        File.WriteAllText(Path.Combine(DuLieu, "tai-khoan.json"),
            "[{\"tai_khoan\":\"an\",\"mat_khau\":\"mk1\",\"nhan_vat\":[{\"id\":11,\"ten\":\"Kiếm Khách\"},{\"id\":12,\"ten\":\"Đao Khách\"}]},"
            + "{\"tai_khoan\":\"binh\",\"mat_khau\":\"mk2\",\"khoa\":true,\"nhan_vat\":[{\"id\":21,\"ten\":\"B\"}]}]");
        File.WriteAllText(Path.Combine(DuLieu, "ma-qua.json"),
            "[{\"ma\":\"KHAITRUONG\",\"vat_pham\":[{\"ten\":\"Bánh chưng\",\"so_luong\":5}],\"luot\":10},"
            + "{\"ma\":\"CU\",\"het_han\":\"2020-01-01T00:00:00Z\"},{\"ma\":\"SAU\",\"tu\":\"2099-01-01T00:00:00Z\"}]");
        // Returning this lets a test write new MayGia().CoTaiKhoan() inside one using.
        return this;
    }

    public string Api => "https://127.0.0.1:" + Cong + "/va/api";

    public string Web(string rel) => Path.Combine(DuLieu, "web", "va", rel);
    public Uri Manifest => new("https://127.0.0.1:" + Cong + "/va/manifest.json");
    public Uri DayDu => new("https://127.0.0.1:" + Cong + "/va/day-du.json");
    /// <summary>
    /// Read from the server's data folder on every access, so it reflects the CA the running server
    /// wrote.
    /// </summary>
    public ChungChiGhim Ghim => ChungChiGhim.Doc(File.ReadAllBytes(Path.Combine(DuLieu, "ca.crt")))!;

    /// <summary>Kênh ghim CA của máy giả, tin khoá thử (tham số của chính API) hoặc khoá nhúng sẵn.</summary>
    public HttpClient Http(bool khoaNhung = false)
    {
        // The client trusts the server's CA; unless khoaNhung is set, ChuKyPhatHanh is also given
        // the test public key.
        var h = KenhVa.TaoHttp(Ghim, null);
        ChuKyPhatHanh.DangKy(h, Ghim, khoaNhung ? null : PemThu);
        // Kept so Dispose can dispose it; the client must not be used after the MayGia is
        // disposed.
        _http.Add(h);
        return h;
    }

    public void Dispose()
    {
        foreach (var h in _http) h.Dispose();
        // Errors from Kill and WaitForExit are swallowed, so disposing after the server has
        // already exited doesn't throw.
        try { _p.Kill(); _p.WaitForExit(5000); } catch (Exception) { }
    }

    /// <summary>Thư mục game thử: client giả, tệp rời, gói data.pck tách .pkx, tệp patcher.</summary>
    public static string TaoGame(string d, string aTxt = "du lieu 1", string mucB = "muc b v1", bool coC = false)
    {
        Directory.CreateDirectory(Path.Combine(d, "element"));
        Directory.CreateDirectory(Path.Combine(d, "patcher"));
        File.WriteAllText(Path.Combine(d, "element", "elementclient.exe"), "client gia");
        File.WriteAllText(Path.Combine(d, "element", "a.txt"), aTxt);
        File.WriteAllText(Path.Combine(d, "patcher", "p.ini"), "[p]\r\nx=1");
        // Random(9) yields the same 20000 bytes on every run, so two folders built with the same
        // arguments are byte-for-byte equal.
        var nd = new byte[20000]; new Random(9).NextBytes(nd);
        var muc = new List<(string, byte[])> { ("npc\\a.dat", nd), ("b.txt", TroGiup.Chu(mucB)) };
        // coC adds a third entry to the package, so two builds can differ by one item.
        if (coC) muc.Add(("c.txt", TroGiup.Chu("muc c moi")));
        var goi = TroGiup.TaoPck("data", [.. muc]);
        // The package bytes are cut at offset 12000: the first 12000 go to data.pck and the rest
        // to data.pkx, so its contents are spread over both files.
        File.WriteAllBytes(Path.Combine(d, "element", "data.pck"), goi.AsSpan(0, 12000).ToArray());
        File.WriteAllBytes(Path.Combine(d, "element", "data.pkx"), goi.AsSpan(12000).ToArray());
        return d;
    }

    /// <summary>Hai thư mục có cùng tệp, cùng nội dung.</summary>
    public static void GiongNhau(string a, string b)
    {
        // Relative paths come from cutting off the root's length and are sorted ordinally, so the
        // two lists are equal only when both trees hold the same file set, whatever order the
        // enumeration returns.
        string[] Ds(string d) => [.. Directory.GetFiles(d, "*", SearchOption.AllDirectories).Select(f => f.Substring(d.Length)).OrderBy(x => x, StringComparer.Ordinal)];
        Assert.Equal(Ds(a), Ds(b));
        // The relative path of the first file that differs becomes the assertion message.
        foreach (var f in Ds(a)) Assert.True(File.ReadAllBytes(a + f).SequenceEqual(File.ReadAllBytes(b + f)), f);
    }
}
