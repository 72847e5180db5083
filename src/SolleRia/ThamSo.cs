namespace SolleRia;
/// Tham số dòng lệnh; các tham có giá trị được giữ lại để phóng lại sau khi tự cập nhật.
public sealed class ThamSo
{
    public string? Goc, GiaoDien, Manifest;
    public bool SauTuCapNhat;
    public readonly List<string> GiuLai = new();   // tham có giá trị, đưa nguyên sang khi phóng lại
    public static ThamSo Doc(string[] a)
    {
        var k = new ThamSo();
        for (int i = 0; i < a.Length; i++)
        {
            var x = a[i].ToLowerInvariant();
            var ke = i + 1 < a.Length ? a[i + 1] : null;
            // A value flag as the last argument has no value and is ignored.
            if (x == "--goc" && ke != null) { k.Goc = ke; i++; }
            else if (x == "--giao-dien" && ke != null) { k.GiaoDien = ke; i++; }
            else if (x == "--manifest" && ke != null) { k.Manifest = ke; i++; }
            else { if (x == "--sau-tu-cap-nhat") k.SauTuCapNhat = true; continue; }
            k.GiuLai.Add(a[i - 1]); k.GiuLai.Add(a[i]);
        }
        return k;
    }
    public string DongKhoiDongLai()
    {
        var s = new System.Text.StringBuilder();
        // Quotes are stripped from values so each one stays a single quoted argument; trailing
        // backslashes are doubled so they do not escape the closing quote.
        foreach (var t in GiuLai.Select(x => x.Replace("\"", ""))) s.Append('"').Append(t).Append('\\', t.Length - t.TrimEnd('\\').Length).Append("\" ");
        return s.Append("--sau-tu-cap-nhat").ToString();
    }
}
