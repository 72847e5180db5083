using System.Text.Json;

namespace SolleRia;

/// <summary>Nhận diện tệp khóa dữ liệu của máy và đọc khóa máy chủ trả về.</summary>
public static class VeDrm
{
    private static readonly string[] TepTrangThai = { "element/kd.bin", "element/ve-du-lieu.dat" };

    /// <summary>Đường dẫn là tệp trạng thái riêng của máy (khóa dữ liệu, vé).</summary>
    public static bool LaTrangThaiMay(string path)
    {
        var d = (path ?? "").Replace('\\', '/').TrimStart('/');
        // Also matches a new-style key file with a .blocked suffix, such as
        // element/kd-ab.bin.blocked.
        return TepTrangThai.Contains(d, StringComparer.OrdinalIgnoreCase)
            || LaDemKhoaMoi(d)
            || (d.EndsWith(".blocked", StringComparison.OrdinalIgnoreCase)
                && LaDemKhoaMoi(d.Substring(0, d.Length - ".blocked".Length)));
    }

    /// <summary>Tệp khóa dạng mới: element/kd-&lt;hex&gt;.bin.</summary>
    public static bool LaDemKhoaMoi(string path)
    {
        const string dau = "element/kd-";
        var d = (path ?? "").Replace('\\', '/').TrimStart('/').ToLowerInvariant();
        if (!d.StartsWith(dau, StringComparison.Ordinal) || !d.EndsWith(".bin", StringComparison.Ordinal)) return false;
        // Keeps only the part between "element/kd-" and ".bin"; it must be non-empty lowercase hex
        // after lowering, so element/kd-.bin is rejected.
        var hex = d.Substring(dau.Length, d.Length - dau.Length - 4);
        return hex.Length > 0 && hex.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
    }

    /// <summary>Thư mục element đã có tệp khóa (cũ hoặc mới) chưa.</summary>
    public static bool CoDemKhoa(string thuMucElement)
    {
        try
        {
            // Each found name is checked again as element/<name>, because the wildcard kd-*.bin
            // also matches non-hex names.
            return File.Exists(Path.Combine(thuMucElement, "kd.bin"))
                || Directory.EnumerateFiles(thuMucElement, "kd-*.bin")
                    .Any(f => LaDemKhoaMoi("element/" + Path.GetFileName(f)));
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Nguồn cấp khóa ghi trong tệp cấu hình (dòng may_chu=): chỉ nhận gốc
    /// https không kèm người dùng, đường dẫn, truy vấn hay phân đoạn.</summary>
    public static Uri NguonKhoa(string cfg)
    {
        if (!File.Exists(cfg)) return null;
        // Only the first may_chu= line counts; later lines are ignored.
        var dong = File.ReadLines(cfg)
            .Select(x => x.Trim())
            .FirstOrDefault(x => x.StartsWith("may_chu=", StringComparison.Ordinal));
        if (dong == null) return null;
        if (!Uri.TryCreate(dong.Substring("may_chu=".Length).Trim(), UriKind.Absolute, out var u)
            || u.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(u.UserInfo)
            || u.AbsolutePath != "/"
            || !string.IsNullOrEmpty(u.Query)
            || !string.IsNullOrEmpty(u.Fragment))
            return null;
        return u;
    }

    /// <summary>Hai địa chỉ cùng scheme, cổng và máy chủ.</summary>
    public static bool CungNguon(Uri a, Uri b)
        => a != null && b != null && a.Scheme == b.Scheme && a.Port == b.Port
           && string.Equals(a.IdnHost, b.IdnHost, StringComparison.OrdinalIgnoreCase);

    /// <summary>Địa chỉ api có cùng nguồn với nguồn khóa trong cấu hình.</summary>
    public static bool DuocGhiTu(string cfg, Uri api)
        => CungNguon(NguonKhoa(cfg), api);

    /// <summary>Đọc khóa (64 ký tự hex) từ trường "khoa" của trả lời; sai dạng thì null.</summary>
    public static byte[] DocKhoa(JsonElement traLoi)
    {
        if (traLoi.ValueKind != JsonValueKind.Object
            || !traLoi.TryGetProperty("khoa", out var khoa)
            || khoa.ValueKind != JsonValueKind.String) return null;
        var s = khoa.GetString();
        // 64 hex characters decode to a 32-byte key; any other length, or any non-hex character,
        // gives null.
        if (s == null || s.Length != 64) return null;
        try
        {
            return Convert.FromHexString(s);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
