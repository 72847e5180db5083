using System.Diagnostics;
using System.Text;

namespace SolleRia;

/// <summary>Việc chung quanh thư mục game và trang web của máy chủ game.</summary>
public static class Game
{
    /// <summary>Mở trang (địa chỉ, tiêu đề, nguyên trang) — Program gán lúc khởi động.</summary>
    public static Func<Uri, string?, bool, bool> MoTrangNhung;

    /// <summary>Máy của manifest đang dùng; trang web chỉ được đi tới máy này.</summary>
    public static string MayChoPhep;

    /// <summary>https tới đúng máy, không kèm người dùng; data:, blob:, about: được qua.</summary>
    public static bool ChoPhepWeb(Uri u, string may)
    {
        if (u == null || !u.IsAbsoluteUri) return false;
        if (u.Scheme is "data" or "blob" or "about") return true;
        return u.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(u.UserInfo)
            && !string.IsNullOrEmpty(may) && string.Equals(u.Host, may, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Có elementclient chạy từ thư mục element của game này không.</summary>
    public static bool DangChay(ThuMucGame g)
    {
        foreach (var p in Process.GetProcessesByName("elementclient"))
            using (p)
                try
                {
                    var tep = p.MainModule?.FileName;
                    if (tep != null && string.Equals(Path.GetDirectoryName(Path.GetFullPath(tep)), g.Element, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (Exception) { }
        return false;
    }

    public static bool LaTepMid(string duong) => (duong ?? "").EndsWith(".mid", StringComparison.OrdinalIgnoreCase);

    /// <summary>Ghi ra <c>tep.tam</c> rồi đổi tên đè lên tệp — không để tệp ghi dở.</summary>
    public static void GhiTam(string tep, byte[] b)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(tep)));
        var tam = tep + ".tam";
        File.WriteAllBytes(tam, b);
        File.Move(tam, tep, true);
    }

    /// <summary>Đặt các khoá trong mục <c>[muc]</c> của ini: khoá có rồi thì thay, chưa có thì thêm; phần khác giữ nguyên.</summary>
    public static string DatKhoaIni(string chu, string muc, IEnumerable<KeyValuePair<string, string>> cap)
    {
        var dong = (chu ?? "").Replace("\r\n", "\n").Split('\n').ToList();
        if (dong.Count > 0 && dong[^1].Length == 0) dong.RemoveAt(dong.Count - 1);
        var con = cap.GroupBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.OrdinalIgnoreCase);
        var thuTu = cap.Select(kv => kv.Key).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        int dau = dong.FindIndex(d => string.Equals(d.Trim(), "[" + muc + "]", StringComparison.OrdinalIgnoreCase));
        if (dau < 0) { dong.Add("[" + muc + "]"); dau = dong.Count - 1; }
        int i = dau + 1, cuoi = dau;
        for (; i < dong.Count && !dong[i].TrimStart().StartsWith("["); i++)
        {
            int bang = dong[i].IndexOf('=');
            if (bang <= 0) continue;
            cuoi = i;
            var khoa = dong[i][..bang].Trim();
            if (con.TryGetValue(khoa, out var gt)) { dong[i] = khoa + "=" + gt; con.Remove(khoa); }
        }
        dong.InsertRange(cuoi + 1, thuTu.Where(con.ContainsKey).Select(k => k + "=" + con[k]));
        return string.Join("\r\n", dong) + "\r\n";
    }

    /// <summary>Tệp cấu hình máy chủ đang chọn của client.</summary>
    public static string TepDangChon(ThuMucGame g) => Path.Combine(g.Element, "userdata", "currentserver.ini");
}
