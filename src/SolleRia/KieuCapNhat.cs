using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace SolleRia;

/// <summary>Tiến độ tải/áp của một lần cập nhật.</summary>
public sealed class TienDo
{
    public string Viec;                      // Đang tải / Đang áp / Hoàn tất …
    public string Muc;                        // file đang xử lý
    public long TongByte, DaByte;            // của file đang tải (byte)
    public int TongMuc, XongMuc;             // số file nội dung đã xử lý trên tổng
    public double TocDo;                      // byte/giây
    public long TongPhu, DaPhu;   // song song với Da/Tong: phần đã xử lý / tổng cần xử lý của lần chạy hiện tại.
    public bool LaTai;                        // false = trích/đặt ra (không tính tốc độ tải)

    /// <summary>Tỷ lệ 0..1. Ưu tiên byte (khi biết tổng), không thì theo số mục.</summary>
    public double PhanTram
    {
        get
        {
            // The byte ratio is capped at 1 because the bytes received can exceed a total that was
            // announced too small.
            if (TongByte > 0) return Math.Min(1.0, (double)DaByte / TongByte);
            return TongMuc > 0 ? (double)XongMuc / TongMuc : 0;
        }
    }
    /// <summary>Tỷ lệ theo <see cref="TongPhu"/>/<see cref="DaPhu"/>. Không có tổng đó thì theo số mục.</summary>
    public double PhanTramPhu
    {
        get
        {
            if (TongPhu > 0) return Math.Min(1.0, (double)DaPhu / TongPhu);
            return TongMuc > 0 ? (double)XongMuc / TongMuc : 0;
        }
    }
    /// <summary>
    /// Clamped at zero for the same reason, so the remaining count never shows a negative number.
    /// </summary>
    public long ConLai => Math.Max(0, TongByte - DaByte);
}

public sealed class KetQuaCapNhat
{
    public int DaAp, DungSan, DaTai, DaXoa;   // số file
    public long ByteTai;                       // byte thật sự tải về
    /// <summary>
    /// The run counts as finished only when no error was recorded, whatever the file counts say.
    /// </summary>
    public bool Xong => Loi.Count == 0;       // true khi không có lỗi nào
    public readonly List<string> Loi = new();
}

/// <summary>Lưu dấu vết các gói đã vá: SHA-256 và kích thước từng gói vừa ghi/áp.</summary>
public static class GoiDaVa
{
    public static string Tep(ThuMucGame g) => Path.Combine(g.DuLieu, "goi-da-va.json");
    public sealed class Muc
    {
        [System.Text.Json.Serialization.JsonPropertyName("sha256")] public string Sha256 { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("kich_thuoc")] public long KichThuoc { get; set; }
    }
    /// <summary>Đọc dấu vết đã lưu (khoá không phân biệt hoa thường). Không có file hoặc đọc lỗi thì trả danh sách rỗng.</summary>
    public static Dictionary<string, Muc> Doc(ThuMucGame g)
    {
        try
        {
            string tep = Tep(g);
            // The deserialized map is copied into a case-insensitive dictionary because the
            // serializer's own dictionary compares keys by exact case.
            if (File.Exists(tep)) return new Dictionary<string, Muc>(
                JsonSerializer.Deserialize<Dictionary<string, Muc>>(File.ReadAllBytes(tep), KenhVa.Kieu) ?? new Dictionary<string, Muc>(), StringComparer.OrdinalIgnoreCase);
        }
        catch { }
        return new Dictionary<string, Muc>(StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>Đường dẫn tương đối "dau/cuoi" (chữ thường) trong thư mục game, HOẶC null nếu file nằm ngoài thư mục game.</summary>
    public static string Khoa(ThuMucGame g, string tep)
    {
        string f = Path.GetFullPath(tep);
        // Requiring the trailing separator rejects sibling folders whose names only start with the
        // game root, such as "Game2" beside "Game"; a file equal to the root itself also gives
        // null.
        if (!f.StartsWith(g.Goc + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
        // Example: root "C:\G" and file "C:\G\Data\A.PCK" give the key "data/a.pck", so the same
        // file always maps to one key whatever its casing or separator.
        return f.Substring(g.Goc.Length + 1).Replace('\\', '/').ToLowerInvariant();
    }
    /// <summary>Ghi dấu vết sau khi ghi/áp thành công một gói (băm chính file vừa ghi/tải).</summary>
    public static void Ghi(ThuMucGame g, string pck)
    {
        try
        {
            string khoa = Khoa(g, pck); if (khoa == null || !File.Exists(pck)) return;
            // The record is re-read from disk on every write, so entries from earlier runs are
            // kept and only this package's key is replaced.
            var dau = Doc(g); dau[khoa] = new Muc { Sha256 = TuCapNhat.ShaTep(pck), KichThuoc = new FileInfo(pck).Length };
            Game.GhiTam(Tep(g), JsonSerializer.SerializeToUtf8Bytes(dau, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
        // best-effort: lỗi ghi dấu vết không cản cập nhật.
    }
}

/// <summary>Game đang mở nên không ghi được bản cập nhật. Báo rõ để đóng game rồi bấm lại.</summary>
public sealed class GameDangMoException : Exception
{
    /// <summary>
    /// The message says downloaded parts are kept, so the user knows a retry after closing the game
    /// does not start the download over.
    /// </summary>
    public GameDangMoException() : base("Game đang mở — đóng game rồi bấm lại để ghi bản cập nhật (phần đã tải được giữ).") { }
}
