namespace SolleRia.Tests;

public class ThamSoTests
{
    [Fact]
    public void DongKhoiDongLai_GiuThamCoGiaTri_BoNgoacKep()
    {
        var ts = ThamSo.Doc(["--goc", "C:\\g \"x\"", "--la", "--GIAO-DIEN", "gd.zip", "--manifest"]);
        Assert.Equal("C:\\g \"x\"", ts.Goc);
        Assert.Equal("gd.zip", ts.GiaoDien);
        Assert.Null(ts.Manifest);
        Assert.Equal("\"--goc\" \"C:\\g x\" \"--GIAO-DIEN\" \"gd.zip\" --sau-tu-cap-nhat", ts.DongKhoiDongLai());
        Assert.True(ThamSo.Doc(["--sau-tu-cap-nhat"]).SauTuCapNhat);
    }
}
