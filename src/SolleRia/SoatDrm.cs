using System;
using System.Collections.Generic;
using System.IO;

namespace SolleRia;

/// <summary>Kiểm tra tệp bảo vệ khi vào game (chỉ launcher, trước lệnh chạy).
/// Danh sách tệp lấy từ <c>bao-ve.cfg</c> trong thư mục game (dòng <c>tep=</c>).
/// Tệp nằm trong các thư mục game (thư mục gốc, <c>data\</c>, <c>font\</c>).
/// Báo tệp có vấn đề khi:<br/>
/// - <b>Thiếu / mất</b>.<br/>
/// - <b>Không còn mã hoá</b>: đầu tệp là magic .pck hoặc header font TTF/OTF hợp lệ,
///   hoặc entropy &lt; 7 bit/byte.</summary>
internal static class SoatDrm
{
    /// <summary>Magic đầu tệp .pck (đọc little-endian).</summary>
    private const uint MagicPck = 1305093103u;

    /// <summary>Ngưỡng entropy (bit/byte) coi tệp là đã mã hoá.</summary>
    private const double NguongEntropy = 7.0;

    /// <summary>Đọc <c>bao-ve.cfg</c>, kiểm tra tệp bảo vệ, trả danh sách tệp có vấn đề.
    /// Trả rỗng nếu không có file <c>bao-ve.cfg</c> (không kiểm tra).</summary>
    internal static List<string> TepHong(ThuMucGame g)
    {
        var hong = new List<string>();
        var cfg = Path.Combine(g.Element, "bao-ve.cfg");
        // No config file means nothing is checked; an unreadable config also returns an empty
        // list.
        if (!File.Exists(cfg)) return hong;
        string[] dong;
        try { dong = File.ReadAllLines(cfg); }
        catch (Exception) { return hong; }
        foreach (var goc in dong)
        {
            var dong2 = goc.Trim();
            if (!dong2.StartsWith("tep=", StringComparison.Ordinal)) continue;
            // Text after '|' is ignored, e.g. "tep=a.pck|x" checks "a.pck".
            var x = dong2.IndexOf('|');
            var ten = (x < 0 ? dong2[4..] : dong2[4..x]).Trim();
            if (ten.Length == 0) continue;
            var duong = DuongTep(g, ten);
            // A missing file is reported without trying to read it.
            if (!File.Exists(duong)) { hong.Add(ten); continue; }
            if (!DaMa(duong)) hong.Add(ten);
        }
        return hong;
    }

    /// <summary>Đường tệp bảo vệ theo thư mục thật: .pck ở thư mục game, font .ttf trong <c>font\</c>,
    /// còn lại trong <c>data\</c>.</summary>
    internal static string DuongTep(ThuMucGame g, string ten)
    {
        if (ten.EndsWith(".pck", StringComparison.OrdinalIgnoreCase)) return Path.Combine(g.Element, ten);
        if (ten.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)) return Path.Combine(g.Element, "font", ten);
        return Path.Combine(g.Element, "data", ten);
    }

    /// <summary>Tệp đã mã hoá: magic .pck hoặc (với .ttf) header TTF/OTF hợp lệ
    /// ⇒ chưa mã hoá; còn lại dùng entropy ≥ 7 bit/byte làm dấu mã hoá.
    /// Lỗi đọc coi như đã mã hoá.</summary>
    private static bool DaMa(string tep)
    {
        // Any read error counts as encrypted, so a locked or unreadable file is not reported.
        try
        {
            using var fs = File.OpenRead(tep);
            var mau = new byte[4];
            // Files shorter than 4 bytes skip the header checks and go straight to entropy.
            if (fs.Read(mau, 0, 4) == 4)
            {
                var uu = BitConverter.ToUInt32(mau, 0);
                if (uu == MagicPck)
                    return false;
                if (tep.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase))
                {
                    if (uu == 0x00000100)                            // TrueType sfnt
                        return false;
                    if (uu == 0x4F54544F)                            // OpenType OTTO
                        return false;
                    if (uu == 0x66637474)                            // TrueType Collection (ttcf)
                        return false;
                }
            }
            // EntropyMin seeks each sample itself, so the 4 header bytes already read do not shift
            // its windows.
            return EntropyMin(fs) >= NguongEntropy;
        }
        catch (Exception) { return true; }
    }

    /// <summary>Entropy Shannon min trên các cửa sổ mẫu (bit/byte). Tệp mã hoá có entropy
    /// cao đồng đều; tệp thường có vùng entropy thấp.</summary>
    private static double EntropyMin(FileStream fs, int cuaSo = 65536, int soMau = 8)
    {
        var len = fs.Length;
        // An empty file gives entropy 0 and is therefore reported as not encrypted.
        if (len <= 0) return 0;
        var kq = 8.0;
        var bytes = new byte[cuaSo];
        var hist = new int[256];
        for (var m = 0; m < soMau; m++)
        {
            // Windows are spread evenly from 0 to len - window; e.g. len 1,000,000 with 8 windows
            // of 65,536 gives offsets about 133,495 apart.
            long at = soMau <= 1 ? 0 : (long)(m / (double)(soMau - 1) * Math.Max(0, len - cuaSo));
            fs.Seek(at, SeekOrigin.Begin);
            var doc = fs.Read(bytes, 0, (int)Math.Min(cuaSo, len - at));
            if (doc <= 0) continue;
            Array.Clear(hist, 0, 256);
            for (var i = 0; i < doc; i++) hist[bytes[i]]++;
            var h = 0.0;
            for (var k = 0; k < 256; k++)
                if (hist[k] > 0) { var p = hist[k] / (double)doc; h -= p * Math.Log(p, 2); }
            // The lowest window decides, so one plain region flags the whole file.
            if (h < kq) kq = h;
            if (len <= cuaSo) break;   // file ngắn: 1 mẫu đủ
        }
        return kq;
    }
}
