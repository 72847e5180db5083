/*
 * Checks how ThamSo reads launcher arguments and rebuilds the restart command line, then runs that
 * line through the stub elementclient.exe to see each argument arrive unchanged.
 */
namespace SolleRia.Tests;

public class ThamSoTests
{
    [Fact]
    public void DongKhoiDongLai_GiuThamCoGiaTri_BoNgoacKep()
    {
        // Option names match regardless of case, --la is left out of the restart line, and a
        // trailing --manifest with no value leaves Manifest null.
        var ts = ThamSo.Doc(["--goc", "C:\\g \"x\"", "--la", "--GIAO-DIEN", "gd.zip", "--manifest"]);
        Assert.Equal("C:\\g \"x\"", ts.Goc);
        Assert.Equal("gd.zip", ts.GiaoDien);
        Assert.Null(ts.Manifest);
        // Quotes inside a value are removed rather than escaped, options keep the case they were
        // given, and --sau-tu-cap-nhat is appended at the end.
        Assert.Equal("\"--goc\" \"C:\\g x\" \"--GIAO-DIEN\" \"gd.zip\" --sau-tu-cap-nhat", ts.DongKhoiDongLai());
        Assert.True(ThamSo.Doc(["--sau-tu-cap-nhat"]).SauTuCapNhat);

        // Thư mục kết thúc bằng "\\": tiến trình mở lại vẫn nhận đúng từng tham số.
        var d = TroGiup.ThuMucTam();
        // The stub exe copied into a temp folder writes the command line it received to
        // elementclient-chay.txt beside itself.
        File.Copy(Path.Combine(MayGia.ThuMucStub("ElementClientGia", "net48"), "elementclient.exe"), Path.Combine(d, "elementclient.exe"));
        // Under Windows command-line rules a backslash just before a closing quote escapes it, so
        // a value ending in \ checks that each argument still ends where it should.
        var dong = ThamSo.Doc(["--goc", "C:\\g\\", "--giao-dien", "gd.zip"]).DongKhoiDongLai();
        using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(d, "elementclient.exe"), dong) { UseShellExecute = false })) p.WaitForExit();
        Assert.EndsWith("| --goc C:\\g\\ --giao-dien gd.zip --sau-tu-cap-nhat", File.ReadAllText(Path.Combine(d, "elementclient-chay.txt")).Trim());
    }
}
