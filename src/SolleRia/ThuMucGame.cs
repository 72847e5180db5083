namespace SolleRia;

/// <summary>Các đường dẫn của một thư mục game.</summary>
public sealed class ThuMucGame
{
    public readonly string Goc;
    public ThuMucGame(string goc) => Goc = Path.GetFullPath(goc).TrimEnd('\\', '/');

    public string Element => Path.Combine(Goc, "element");
    public string ThuMucLauncher => Path.Combine(Goc, "launcher");
    public string DuLieu => Path.Combine(ThuMucLauncher, "du-lieu");
    public string ThuMucTai => Path.Combine(DuLieu, "tai");
    /// <summary>Dấu của lần tải cả game chưa xong.</summary>
    public string TepCaiDo => Path.Combine(DuLieu, "cai-do");

    public string DuongTep(string rel) => DuongAnToan(Goc, rel);

    /// <summary>Đường <paramref name="rel"/> (dùng / hoặc \) trong <paramref name="goc"/>; null khi rỗng,
    /// tuyệt đối hoặc thoát ra ngoài <paramref name="goc"/>.</summary>
    public static string DuongAnToan(string goc, string rel)
    {
        if (string.IsNullOrWhiteSpace(goc) || string.IsNullOrWhiteSpace(rel)) return null;
        var r = rel.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(r) || r.Contains(':')) return null;
        var g = Path.GetFullPath(goc).TrimEnd(Path.DirectorySeparatorChar);
        string d;
        try { d = Path.GetFullPath(Path.Combine(g, r)); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        return d.StartsWith(g + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? d : null;
    }

    /// <summary>Thư mục có element/elementclient.exe.</summary>
    public static bool LaGoc(string d)
        => !string.IsNullOrWhiteSpace(d) && File.Exists(Path.Combine(d, "element", "elementclient.exe"));

    /// <summary>Tải game vào được: thư mục có sẵn và chỉ chứa exe đó, thư mục launcher, hoặc đang tải dở.</summary>
    public static bool TaiVaoDuoc(string d, string exe = null)
    {
        if (string.IsNullOrWhiteSpace(d) || !Directory.Exists(d)) return false;
        if (File.Exists(new ThuMucGame(d).TepCaiDo)) return true;
        string tenExe = exe == null ? null : Path.GetFileName(exe);
        foreach (var f in Directory.EnumerateFileSystemEntries(d))
        {
            var ten = Path.GetFileName(f);
            if (Directory.Exists(f) ? string.Equals(ten, "launcher", StringComparison.OrdinalIgnoreCase)
                                    : string.Equals(ten, tenExe, StringComparison.OrdinalIgnoreCase)) continue;
            return false;
        }
        return true;
    }

    /// <summary>Thư mục game: thư mục chỉ định, thư mục exe hoặc thư mục cha của nó — cái nào là gốc game.</summary>
    public static string Tim(string goc, string thuMucExe)
    {
        foreach (var d in new[] { goc, thuMucExe, string.IsNullOrEmpty(thuMucExe) ? null : Path.GetDirectoryName(thuMucExe.TrimEnd('/', '\\')) })
            if (LaGoc(d)) return Path.GetFullPath(d);
        return null;
    }
}
