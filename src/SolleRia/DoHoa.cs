// Mức chất lượng đồ họa của game.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SolleRia;

/// <summary>
/// Moves graphics settings between two files: the patcher's video.cfg, keyed by Khoa, and the
/// [Video] section of systemsettings.ini, keyed by KhoaGame. Values are held in their video.cfg
/// form. For entries with Dao set, the ini stores Max minus that value.
/// </summary>
public static class DoHoa
{
    /// <summary>systemsettings.ini trong element.</summary>
    public static string TepGame(ThuMucGame g) => Path.Combine(g.Element, "userdata", "systemsettings.ini");

    /// <summary>video.cfg của patcher.</summary>
    public static string TepVideoCfg(ThuMucGame g) => Path.Combine(g.Goc, "config", "patcher", "video.cfg");

    // Áp một mẫu có sẵn cho mọi mục trừ FullScreenSelect, theo thứ tự trong Bang.
    public static void ApMau(CaiDatDoHoa c, string ten)
    {
        // An unknown preset name throws KeyNotFoundException. The array is used in Bang order with
        // FullScreenSelect skipped, so its 13 values map to the 13 remaining entries. For example,
        // "chuan" gives GraphSelect 1 and ShadowSelect 1, taken from index 8.
        int[] m = MauSan[ten];
        int i = 0;
        foreach (var d in Bang.Where(x => x.Khoa != "FullScreenSelect")) c.GiaTri[d.Khoa] = m[i++];
    }

    /// <summary>
    /// Đề xuất bậc theo bộ nhớ khả dụng (GC.GetGCMemoryInfo().TotalAvailableMemoryBytes):
    ///   &lt; 3 GiB → Thấp; &lt; 6 GiB → Chuẩn; còn lại → Cao.
    /// </summary>
    public static string DeXuat()
    {
        // 6L << 30 is 6 GiB and 3L << 30 is 3 GiB. A value of 4 GiB returns "chuan". Each returned
        // name is a key of MauSan, so the result can be passed straight to ApMau.
        long r = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        if (r < 6L << 30) return r < 3L << 30 ? "thap" : "chuan";
        return "cao";
    }

    public static CaiDatDoHoa Doc(ThuMucGame g)
    {
        // Defaults come from the "chuan" preset with FullScreenSelect set to 1. Any key missing
        // from both files keeps these values. A missing file yields an empty dictionary, not an
        // error.
        var c = new CaiDatDoHoa();
        ApMau(c, "chuan");
        c.GiaTri["FullScreenSelect"] = 1;

        // Đọc trước từ video.cfg của patcher.
        var tu = DocVideoCfg(TepVideoCfg(g));
        // Values from video.cfg are clamped to 0..Max without inversion. A value of 7 for
        // VegetationSelect (Max 4) becomes 4.
        foreach (var m in Bang)
            if (tu.TryGetValue(m.Khoa, out var t) && int.TryParse(t, out int n))
                c.GiaTri[m.Khoa] = Math.Max(0, Math.Min(m.Max, n));

        // systemsettings.ini ghi đè giá trị lấy từ video.cfg.
        var ini = DocMucIni(TepGame(g), "Video");
        // Ini values are inverted before clamping when Dao is set. TexDetail=0 gives GraphSelect 2
        // - 0 = 2. TexDetail=5 gives -3, which is clamped to 0.
        foreach (var m in Bang)
            if (ini.TryGetValue(m.KhoaGame, out var t) && int.TryParse(t.Trim(), out int n))
                c.GiaTri[m.Khoa] = Math.Max(0, Math.Min(m.Max, m.Dao ? m.Max - n : n));

        // Độ phân giải lấy từ ini.
        if (ini.TryGetValue("RenderWid", out var sw) && int.TryParse(sw, out int w)
            && ini.TryGetValue("RenderHei", out var sh) && int.TryParse(sh, out int h)) { c.Rong = w; c.Cao = h; }

        return c;
    }

    /// <summary>Ghi khối [Video] của systemsettings.ini.</summary>
    public static void Ghi(ThuMucGame g, CaiDatDoHoa c)
    {
        // Every Bang entry is written, with Dao entries inverted back. An entry absent from GiaTri
        // is written as 0, or as Max when Dao is set, because Lay returns 0.
        var cap = Bang.Select(m => new KeyValuePair<string, string>(m.KhoaGame, (m.Dao ? m.Max - c.Lay(m) : c.Lay(m)).ToString()))
                      .ToList();
        // Rong and Cao must both be positive for the resolution to be written. Zero means it was
        // never read.
        if (c.Rong > 0 && c.Cao > 0)
        {
            cap.Add(new KeyValuePair<string, string>("RenderWid", c.Rong.ToString()));
            cap.Add(new KeyValuePair<string, string>("RenderHei", c.Cao.ToString()));
        }
        var tep = TepGame(g);
        var cs = Encoding.GetEncoding(936);                      // GBK
        // The existing file is decoded as code page 936, or treated as empty if the file is
        // absent. It is then merged with the [Video] pairs through Game.DatKhoaIni and re-encoded
        // in the same code page before Game.GhiTam.
        string cu = File.Exists(tep) ? cs.GetString(File.ReadAllBytes(tep)) : "";
        Game.GhiTam(tep, cs.GetBytes(Game.DatKhoaIni(cu, "Video", cap)));
    }

    /// <summary>Đọc video.cfg: UTF-16 LE (BOM FF FE) hoặc GBK, mỗi dòng là khóa + giá trị.</summary>
    static Dictionary<string, string> DocVideoCfg(string tep)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(tep)) return d;
        byte[] b = File.ReadAllBytes(tep);
        // With an FF FE byte-order mark, the remaining bytes are read as UTF-16 LE after skipping
        // those two bytes. Otherwise the whole file is decoded as GBK.
        string chu = b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE ? Encoding.Unicode.GetString(b, 2, b.Length - 2)
                                                                    : Encoding.GetEncoding(936).GetString(b);
        foreach (var dong in chu.Split('\n'))
        {
            // Trim also removes the '\r' left by splitting on '\n'. The line is split at the first
            // space or tab. A line with only one token is skipped, and a repeated key keeps its
            // last value.
            var p = dong.Trim().Split([' ', '\t'], 2, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 2) d[p[0]] = p[1].Trim();
        }
        return d;
    }

    public static Dictionary<string, string> DocMucIni(string tep, string muc)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(tep)) return d;
        bool trong = false;
        foreach (var dong in Encoding.GetEncoding(936).GetString(File.ReadAllBytes(tep)).Split('\n'))
        {
            var s = dong.Trim();
            // Any line starting with '[' ends the current section. Lines are read only while
            // inside the requested section, matched case-insensitively.
            if (s.StartsWith("[")) trong = string.Equals(s, "[" + muc + "]", StringComparison.OrdinalIgnoreCase);
            else if (trong && s.IndexOf('=') is int i and > 0) d[s[..i].Trim()] = s[(i + 1)..].Trim();
        }
        return d;
    }

    // =====================================================================
    // BẢNG MỤC — Khoa là khóa trong video.cfg, KhoaGame là khóa trong systemsettings.ini.
    // =====================================================================
    public static readonly MucDoHoa[] Bang =
    {
        new () { Khoa = "GraphSelect",         KhoaGame = "TexDetail",          Ten = "Độ nét chất liệu",       Thap = "Thấp", Cao = "Cao",  Max = 2, Dao = true },
        new () { Khoa = "VegetationSelect",    KhoaGame = "TreeDetail",         Ten = "Chi tiết cây cối",       Thap = "Thấp", Cao = "Cao",  Max = 4 },
        new () { Khoa = "SightSelect",         KhoaGame = "Sight",              Ten = "Tầm nhìn",               Thap = "Gần",  Cao = "Xa",   Max = 4 },
        new () { Khoa = "WaterSelect",         KhoaGame = "WaterEffect",        Ten = "Hiệu ứng mặt nước",      Thap = "Thấp", Cao = "Cao",  Max = 2 },
        new () { Khoa = "GrassSelect",         KhoaGame = "GrassDetail",        Ten = "Chi tiết hoa cỏ",        Thap = "Thấp", Cao = "Cao",  Max = 4 },
        new () { Khoa = "CloudSelect",         KhoaGame = "CloudDetail",        Ten = "Chi tiết mây",           Thap = "Thấp", Cao = "Cao",  Max = 4 },
        new () { Khoa = "AudioSelect",         KhoaGame = "SoundQuality",       Ten = "Chất lượng âm thanh",    Thap = "Thấp", Cao = "Cao",  Max = 2, Dao = true },
        new () { Khoa = "TerrainSelect",       KhoaGame = "SimpleTerrain",      Ten = "Độ chi tiết mặt đất",    Thap = "Thấp", Cao = "Cao",  Max = 1, Dao = true },
        new () { Khoa = "FullScreenSelect",    KhoaGame = "FullScreen",         Ten = "Chế độ cửa sổ",                         Max = 1, Dao = true },
        new () { Khoa = "ShadowSelect",        KhoaGame = "Shadow",             Ten = "Hiện bóng",                             Max = 1 },
        new () { Khoa = "MipMapBiasSelect",    KhoaGame = "MipMapBias",         Ten = "Làm sắc chất liệu",                     Max = 1 },
        new () { Khoa = "SunFlareSelect",      KhoaGame = "SunFlare",           Ten = "Quầng sáng mặt trời, mặt trăng",        Max = 1 },
        new () { Khoa = "AdvancedWaterUDSelect",KhoaGame = "AdvancedWaterUD",   Ten = "Khúc xạ mặt nước",                      Max = 1 },
        new () { Khoa = "VerticalSyncSelect",  KhoaGame = "VerticalSync",       Ten = "Đồng bộ dọc (chống xé hình)",           Max = 1 },
    };

    /// <summary>
    /// The arrays hold values in video.cfg form, not ini form. Their length must equal the number
    /// of Bang entries other than FullScreenSelect.
    /// </summary>
    static readonly Dictionary<string, int[]> MauSan = new()
    {
        { "thap",  new[] { 0,0,0,0,0,0,2,0,0,1,0,0,1 } },
        { "chuan", new[] { 1,2,1,0,2,2,2,1,1,1,0,0,1 } },
        { "cao",   new[] { 2,4,4,2,4,4,2,1,1,1,1,1,0 } },
    };
}

public sealed class CaiDatDoHoa
{
    /// <summary>
    /// Keys are Khoa names, matched case-insensitively.
    /// </summary>
    public readonly Dictionary<string, int> GiaTri = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Độ phân giải.</summary>
    public int Rong, Cao;
    /// <summary>
    /// Returns 0 when the entry has no value.
    /// </summary>
    public int Lay(MucDoHoa m) => GiaTri.TryGetValue(m.Khoa, out int v) ? v : 0;
}
