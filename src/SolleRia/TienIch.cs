namespace SolleRia;

/// <summary>Thư viện VC++ 2010 mà client cần.</summary>
public static class ThuVienVc
{
    public static bool NhungDung() => File.Exists(Path.Combine(Environment.SystemDirectory, "msvcr100.dll"));
}

/// <summary>CSS của trang trong launcher, theo màu web của gói giao diện.</summary>
public static class TrangThongBao
{
    public static string CssTrang(GoiGiaoDien gd)
    {
        var w = gd.Web ?? new WebGd();
        string Ma(string khoa, string mac) { var c = gd.Mau(khoa, mac); return $"#{c.R:x2}{c.G:x2}{c.B:x2}"; }
        return "html,body{background:" + Ma(w.MauNen, "nen_hop") + ";color:" + Ma(w.MauChu, "chu_hop") + ";}"
             + "a,a:visited{color:" + Ma(w.MauLienKet, "canh_bao") + ";}";
    }
}

/// <summary>Kéo cửa sổ không viền bằng chuột trái, bằng mã quản lý (chạy cả trên Mono).</summary>
public static class VeLop
{
    public static void Keo(Form f)
    {
        var dau = Cursor.Position;
        var goc = f.Location;
        while ((Control.MouseButtons & MouseButtons.Left) != 0 && !f.IsDisposed)
        {
            var bay = Cursor.Position;
            f.Location = new Point(goc.X + bay.X - dau.X, goc.Y + bay.Y - dau.Y);
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }
}
