using System.Net.Sockets;
using System.Text;

namespace SolleRia;

/// <summary>
/// Trả lời một câu: có vào được máy chủ game không?
/// <para>Chỉ kết nối TCP, không gửi gì cả — vì game có thể chỉ nhận giao thức riêng của nó.</para>
/// </summary>
public sealed class KetQuaThuMang
{
    /// <summary>
    /// Filled on every path; the invalid-address check sets KhongMang before any connection is
    /// tried.
    /// </summary>
    public LoiMang Loai;     // OK / KhongMang / BiChan / TuChoi / HetGio
    public string May;       // "máy:cổng"
    public string ChiTiet;   // lý do kỹ thuật, để ghi nhật ký khi khắc phục sự cố
    public bool Ok => Loai == LoiMang.Ok;
}

public static class KiemMang
{
    public const int CongGame = 29000;
    public const int ChoMs = 3000;               // đủ cho mạng chậm, không đủ để người chơi tưởng sập
    /// <summary>Quá 5 ngày kể từ tệp đếm mới nhất thì thư mục <c>element</c> coi như hết hạn.</summary>
    public static readonly TimeSpan HanDem = TimeSpan.FromDays(5);

    /// <summary>Thử kết nối TCP rồi đóng. Không giao thức.</summary>
    public static async Task<KetQuaThuMang> ThuTcp(string host, int cong, int choMs = ChoMs)
    {
        var kq = new KetQuaThuMang { May = host + ":" + cong };
        if (string.IsNullOrWhiteSpace(host) || cong <= 0 || cong > 65535)
        { kq.Loai = LoiMang.KhongMang; kq.ChiTiet = "chưa biết địa chỉ máy chủ game"; return kq; }
        // The token ends the connect after choMs; Task.Delay adds 500 ms of slack in case the
        // connect ignores cancellation.
        using var cts = new CancellationTokenSource(choMs);
        using var tcp = new TcpClient();
        try
        {
            var noi = tcp.ConnectAsync(host, cong, cts.Token).AsTask();
            if (await Task.WhenAny(noi, Task.Delay(choMs + 500)).ConfigureAwait(false) != noi)
            { _ = noi.ContinueWith(t => t.Exception, TaskScheduler.Default); throw new TimeoutException(); }
            await noi.ConfigureAwait(false);
            kq.Loai = LoiMang.Ok;
        }
        catch (Exception e)
        {
            kq.Loai = PhanLoai(e);
            kq.ChiTiet = (e is OperationCanceledException || e is TimeoutException)
                ? "quá " + (choMs / 1000) + " giây không kết nối được" : MaLoi(e) + e.Message;
        }
        return kq;
    }

    /// <summary>Phân biệt — vì câu trả lời khác nhau dẫn đến việc phải làm khác nhau.</summary>
    public static LoiMang PhanLoai(Exception ex)
    {
        // A SocketException anywhere in the inner chain takes precedence over a cancellation or
        // timeout wrapper.
        for (Exception e = ex; e != null; e = e.InnerException)
        {
            if (e is SocketException se)
                return se.SocketErrorCode switch
                {
                    SocketError.AccessDenied => LoiMang.BiChan,     // tường lửa/phần mềm chặn kết nối đi
                    SocketError.ConnectionRefused => LoiMang.TuChoi,// máy chủ từ chối (máy chủ tạm dừng)
                    SocketError.TimedOut => LoiMang.HetGio,
                    _ => LoiMang.KhongMang,                          // không đến được (DNS/đường truyền/không có mạng)
                };
        }
        // Only when no socket error is found does a cancel or timeout count as HetGio.
        for (Exception e = ex; e != null; e = e.InnerException)
            if (e is OperationCanceledException || e is TimeoutException) return LoiMang.HetGio;
        return LoiMang.KhongMang;
    }
    private static string MaLoi(Exception ex)
    {
        for (Exception e = ex; e != null; e = e.InnerException)
            if (e is SocketException se) return "[" + se.ErrorCode + "] ";
        return "";
    }

    /// <summary>Cần đợi thêm, hay thôi? — chỉ một mã mới kích hoạt đợi rồi thử lại.</summary>
    public static bool DungDemKhi429(string ma) => string.Equals(ma, "thu_qua_nhieu", StringComparison.Ordinal);

    /// <summary>Ánh xạ sang khóa câu chữ.</summary>
    public static string KhoaCau(LoiMang loai)
        => loai == LoiMang.BiChan ? "mang_bi_chan"
         : loai == LoiMang.TuChoi ? "may_chu_tam_dung"
         : "mang_khong_ket_noi";

    /// <summary>Host + cổng game mà client sẽ kết nối tới.
    /// <para>Ưu tiên nguồn trong bao-ve.cfg. Không có thì rơi về <c>CurrentServerAddress</c> trong
    /// tệp cấu hình đang chọn; cuối cùng là host dự phòng.</para></summary>
    public static KeyValuePair<string, int> MayGame(ThuMucGame g, string hostDuPhong)
    {
        // A source in bao-ve.cfg always wins and always uses CongGame, ignoring any port in the
        // config file.
        var tu = VeDrm.NguonKhoa(Path.Combine(g.Element, "bao-ve.cfg"));
        if (tu != null) return new KeyValuePair<string, int>(tu.Host, KiemMang.CongGame);
        try
        {
            string tepCfg = Game.TepDangChon(g);
            if (File.Exists(tepCfg))
            {
                // The config is read as code page 936; on .NET this needs the code-pages encoding
                // provider registered, and otherwise the catch falls back to the default host.
                foreach (var d in Encoding.GetEncoding(936).GetString(File.ReadAllBytes(tepCfg)).Replace("\r\n", "\n").Split('\n'))
                {
                    int vt = d.IndexOf('=');
                    if (vt < 0 || !string.Equals(d[..vt].Trim(), "CurrentServerAddress",
                            StringComparison.OrdinalIgnoreCase)) continue;
                    // "CurrentServerAddress = 29000:game.example"
                    var mb = d[(vt + 1)..].Trim().Split(':');
                    // The port comes before the colon, so "29000:game.example" gives host
                    // "game.example" and port 29000; the first valid line wins.
                    if (mb.Length >= 2 && int.TryParse(mb[0].Trim(), out int c) && mb[1].Trim().Length > 0)
                        return new KeyValuePair<string, int>(mb[1].Trim(), c);
                }
            }
        } catch (Exception) { }
        return new KeyValuePair<string, int>(hostDuPhong, KiemMang.CongGame);
    }

    /// <summary>Thư mục đã hết hạn chưa: chỉ xét khi bao-ve.cfg có nguồn; khi đó tệp đếm mới nhất
    /// phải không cũ hơn <see cref="HanDem"/>.</summary>
    public static bool DemHetHan(ThuMucGame g, DateTime? bayGioUtc = null)
    {
        // Without a source nothing expires, whatever files are present.
        if (VeDrm.NguonKhoa(Path.Combine(g.Element, "bao-ve.cfg")) == null) return false;
        var moi = DemMoiNhat(g.Element);
        // The test is strictly greater, so exactly five days old is still valid; at 5 days and 1
        // second it has expired.
        if (moi != null) return (bayGioUtc ?? DateTime.UtcNow) - moi.Value > HanDem;
        return true; // có nguồn mà không có tệp đếm nào ⇒ coi như hết hạn
    }
    /// <summary>Thời điểm ghi mới nhất của các tệp đếm <c>kd-*.bin</c> hợp lệ; không có thì dùng
    /// <c>kd.bin</c> cũ.</summary>
    public static DateTime? DemMoiNhat(string thuMucElement)
    {
        try
        {
            if (!Directory.Exists(thuMucElement)) return null;
            // Only kd-*.bin names accepted by LaDemKhoaMoi count; the legacy kd.bin is used only
            // when none qualify.
            var ds = Directory.EnumerateFiles(thuMucElement, "kd-*.bin")
                .Where(f => VeDrm.LaDemKhoaMoi("element/" + Path.GetFileName(f)))
                .Select(File.GetLastWriteTimeUtc).ToList();
            if (ds.Count > 0) return ds.Max();
            string old = Path.Combine(thuMucElement, "kd.bin");
            return File.Exists(old) ? File.GetLastWriteTimeUtc(old) : (DateTime?)null;
        }
        catch (Exception) { return null; }
    }
}
