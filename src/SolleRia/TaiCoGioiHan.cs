using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia;

/// <summary>Giới hạn dung lượng trước/khi đệm dữ liệu tải — một phép kiểm mỗi chặng.</summary>
public static class TaiCoGioiHan
{
    public const long JsonToiDa = 16L * 1024 * 1024;                 // 16 MiB
    public const long DongCoToiDa = 256L * 1024 * 1024;              // 256 MiB / gói nhỏ
    public const long TepGameToiDa = 8L * 1024 * 1024 * 1024;        // 8 GiB / tệp game mỗi cái

    /// <summary>Quyết định cỡ cho phép từ kích thước khai báo.<br/>
    /// Kích thước &lt; 0 hoặc &gt; <paramref name="tran"/> ⇒ ném
    /// <see cref="InvalidDataException"/>; kích thước 0 ⇒ <paramref name="tran"/>.</summary>
    public static long GioiHan(long kichThuoc, long tran)
    {
        // Zero means undeclared and maps to the cap; negative or above-cap sizes throw.
        if (kichThuoc < 0 || kichThuoc > tran) throw new InvalidDataException("Kích thước khai báo vượt giới hạn.");
        // kích thước 0 (không khai báo): dùng trần
        return kichThuoc <= 0 ? tran : kichThuoc;
    }

    /// <summary>Đọc từ luồng (response HTTP/tệp) tối đa <paramref name="toiDa"/>; vượt thì ném
    /// <see cref="InvalidDataException"/>. Chặn phình bộ nhớ khi máy chủ trả body quá cỡ.</summary>
    public static async Task<byte[]> Doc(Stream vao, long toiDa, CancellationToken ct)
    {
        using var ra = new MemoryStream();
        await Chep(vao, ra, toiDa, ct).ConfigureAwait(false);
        return ra.ToArray();
    }

    /// <summary>Chép từ luồng sang luồng, dừng nếu dữ liệu vượt
    /// <paramref name="toiDa"/>.
    /// Returns tổng byte đã chép.
    /// Throws InvalidDataException nếu vượt hoặc tham số tệ.</summary>
    public static async Task<long> Chep(Stream vao, Stream ra, long toiDa, CancellationToken ct)
    {
        if (toiDa < 0) throw new InvalidDataException("Giới hạn dữ liệu không hợp lệ.");
        var dem = new byte[65536];
        long dai = 0;
        int n;
        while ((n = await vao.ReadAsync(dem.AsMemory(), ct).ConfigureAwait(false)) > 0)
        {
            // Checked before writing, so output never exceeds toiDa; comparing with toiDa - dai
            // avoids overflowing dai + n. E.g. toiDa 100, 64 written, a 40-byte read throws.
            if (n > toiDa - dai) throw new InvalidDataException("Dữ liệu vượt kích thước cho phép.");
            await ra.WriteAsync(dem.AsMemory(0, n), ct).ConfigureAwait(false);
            dai += n;
        }
        return dai;
    }

    /// <summary>Tải cả thân HTTP vào RAM với hai hàng rào — Content-Length
    /// (chặn trước khi nạp) và Chep (phòng chunked dối hoặc máy chủ lỗi
    /// bỏ length) — giữ trần tải bộ nhớ đồng một nơi.</summary>
    public static async Task<byte[]> Tai(HttpClient http, Uri u, long toiDa, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, u);
        // Headers only, so the body is not buffered before the length checks run.
        using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        res.EnsureSuccessStatusCode();
        // A missing Content-Length counts as 0 and passes; the copy limit in Doc still applies.
        if ((res.Content.Headers.ContentLength ?? 0) > toiDa)
            throw new InvalidDataException("Tệp tải vượt kích thước cho phép.");
        using var s = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        return await Doc(s, toiDa, ct).ConfigureAwait(false);
    }
}
