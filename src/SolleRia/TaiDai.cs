using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia;

/// <summary>Tải song song theo dải cho tệp lớn (data.pck, .exe game, …) — <b>song song trong tệp</b>:
/// tệp ≥ 64 MiB trên máy chủ nhận Range ⇒ nhiều Range-GET song song, rồi ghép lại.</summary>
public static class TaiDai
{
    public const long NguongChia = 64L * 1024 * 1024;     // < ngưỡng ⇒ luồng đơn (như cũ)
    public const long DaiMuc = 24L * 1024 * 1024;        // mục tiêu mỗi dải (lớn → ít handshake)
    public const int SoDaiToiDa = 6;                      // khớp trần tải đồng thời "tep" của máy chủ

    /// <summary>Tải <paramref name="u"/> thành tệp <paramref name="tepDich"/>. Tệp lớn + máy chủ nhận Range
    /// ⇒ nhiều dải song song, mỗi dải vào <c>.part.{i}</c>, xong hết mới ghép rồi đổi tên. Tệp nhỏ / máy chủ
    /// không nhận Range ⇒ luồng đơn qua <c>.part</c>.<br/>
    /// Dải lỗi tải lại (tiếp tục từ byte đã có). <paramref name="kichNen"/> lấy từ manifest. <paramref name="onByte"/>
    /// báo tiến độ. <paramref name="ketNoi"/> lấy/trả trong từng lần tải để giới hạn kết nối đồng thời.</summary>
    public static async Task Tai(HttpClient http, Uri u, string tepDich, long kichNen,
        SemaphoreSlim ketNoi, int soDaiToiDa, int soLanThu, int choThuMs,
        long tranKichThuoc, Action<long> onByte, CancellationToken huy,
        long nguongChia = NguongChia, long daiMuc = DaiMuc)
    {
        // Range count is ceil(size / daiMuc), at least 2, at most soDaiToiDa; e.g. 100 MiB with 24
        // MiB targets gives 5, capped to 6.
        var n = 1;
        if (kichNen >= nguongChia && soDaiToiDa > 1 && await NhanRange(http, u, huy).ConfigureAwait(false))
            n = (int)Math.Min(soDaiToiDa, Math.Max(2, (kichNen + daiMuc - 1) / daiMuc));

        if (n <= 1)
        {
            await TaiLuong(http, u, tepDich + ".part", 0, -1, soLanThu, choThuMs, tranKichThuoc, onByte, ketNoi, huy).ConfigureAwait(false);
            // Size is verified only when the manifest gives one; 0 skips the check.
            if (kichNen > 0 && new FileInfo(tepDich + ".part").Length != kichNen)
            {
                XoaTep(tepDich + ".part");   // sai cỡ ⇒ tải hỏng, bỏ kẻo lần sau tải tiếp trên đoạn sai
                throw new IOException("tải chưa đủ " + Path.GetFileName(tepDich) + ".");
            }
            File.Move(tepDich + ".part", tepDich, true);
            return;
        }

        // Each range is ceil(size / n) bytes; e.g. 100 MiB over 5 gives 20 MiB, and the last range
        // is cut at kichNen - 1.
        var coDai = (kichNen + n - 1) / n;
        var dai = new Task[n];
        for (var i = 0; i < n; i++)
        {
            long lo = i * coDai, hi = Math.Min(kichNen, lo + coDai) - 1;
            // tiếp tục: dải đã đủ cỡ thì TaiLuong không đụng mạng nữa — chỉ ghép lại
            var tam = tepDich + ".part." + i;
            // All ranges start at once; ketNoi limits how many actually hold a connection.
            dai[i] = TaiLuong(http, u, tam, lo, hi, soLanThu, choThuMs, tranKichThuoc, onByte, ketNoi, huy);
        }
        await Task.WhenAll(dai).ConfigureAwait(false);

        var ghep = tepDich + ".ghep";
        XoaTep(ghep);                          // .ghep cố định — tiến trình chết ngang lần trước có thể để lại
        // Parts are appended in index order so each lands at its own offset.
        using (var ra = new FileStream(ghep, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            for (var i = 0; i < n; i++)
                using (var vao = new FileStream(tepDich + ".part." + i, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                    await vao.CopyToAsync(ra, 1 << 20, huy).ConfigureAwait(false);
        if (new FileInfo(ghep).Length != kichNen) { XoaTep(ghep); throw new IOException("ghép dải không đủ cỡ " + Path.GetFileName(tepDich) + "."); }
        File.Move(ghep, tepDich, true);
        // Parts are deleted only after the move, so a failed merge leaves them for the next
        // resume.
        for (var i = 0; i < n; i++) XoaTep(tepDich + ".part." + i);
    }

    /// <summary>Máy chủ có nhận <c>Range</c> không — thử một yêu cầu 1 byte rồi mới chia.</summary>
    private static async Task<bool> NhanRange(HttpClient http, Uri u, CancellationToken huy)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, u);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(huy);
            req.Headers.Range = new RangeHeaderValue(0, 0);
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            // Only 206 counts; a 200 means Range was ignored, and any error, including the
            // 15-second timeout, falls back to a single stream.
            return res.StatusCode == HttpStatusCode.PartialContent;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Tải một dải vào <paramref name="tepPart"/> (<paramref name="hi"/> &lt; 0 = cả tệp), tiếp tục
    /// từ phần đã có. Xong không đổi tên.<br/>
    /// Máy chủ trả <c>206</c> ⇒ nối tiếp; trả <c>200</c> cho luồng đơn ⇒ tải lại từ đầu; trả <c>200</c>
    /// cho yêu cầu dải ⇒ lỗi thử lại.<br/>
    /// 404 ⇒ <see cref="KhoMatException"/>, ném lên ngay. <c>416</c> ⇒ xoá tệp, lỗi thử lại.
    /// Lỗi khác thử lại tới <paramref name="soLanThu"/> lần; huỷ thì không thử lại.</summary>
    private static async Task TaiLuong(HttpClient http, Uri u, string tepPart, long lo, long hi,
        int soLanThu, int choThuMs, long tranKichThuoc, Action<long> onByte, SemaphoreSlim ketNoi, CancellationToken huy)
    {
        // -1 marks an open-ended single-stream download with no fixed size.
        var caDai = hi < 0 ? -1 : hi - lo + 1;
        long daDem = 0;                            // byte thuộc tệp này đã báo onByte (ở các lần trước)
        for (var lan = 1; ; lan++)
        {
            try
            {
                var co = File.Exists(tepPart) ? new FileInfo(tepPart).Length : 0L;
                // A part larger than its range cannot be valid and is restarted from zero.
                if (caDai >= 0 && co > caDai) { XoaTep(tepPart); co = 0; }
                if (caDai >= 0 && co == caDai) { onByte(co - daDem); break; }   // dải này đã tải xong
                var batDau = lo + co;
                // The semaphore is taken per attempt and released in finally, so retry delays hold
                // no connection slot.
                await ketNoi.WaitAsync(huy).ConfigureAwait(false);
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, u);
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(huy);
                    if (hi >= 0) req.Headers.Range = new RangeHeaderValue(batDau, hi);
                    else if (batDau > 0) req.Headers.Range = new RangeHeaderValue(batDau, null);
                    cts.CancelAfter(TimeSpan.FromSeconds(30));       // lặng > 30 giây = nghi máy chậm, thử lại
                    using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                    if (res.StatusCode == HttpStatusCode.NotFound) throw new KhoMatException(u.AbsolutePath);
                    if (res.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    { XoaTep(tepPart); throw new IOException("máy chủ không nhận tải tiếp — tải lại từ đầu."); }
                    res.EnsureSuccessStatusCode();
                    // Appending happens only when resuming and the server answered 206.
                    var taiTiep = batDau > lo && res.StatusCode == HttpStatusCode.PartialContent;
                    if (res.StatusCode == HttpStatusCode.OK && (lo != 0 || hi >= 0))
                        throw new IOException("máy chủ trả cả tệp cho yêu cầu dải.");
                    if (!taiTiep) co = 0;
                    // Progress is corrected by co - daDem, which is negative when a restart
                    // discards bytes counted earlier.
                    onByte(co - daDem);
                    daDem = co;
                    using var ra = new FileStream(tepPart, taiTiep ? FileMode.Append : FileMode.Create,
                        FileAccess.Write, FileShare.None, 1 << 16);
                    using var vao = await res.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
                    var dem = new byte[1 << 16];
                    int r;
                    while ((r = await vao.ReadAsync(dem, 0, dem.Length, cts.Token).ConfigureAwait(false)) > 0)
                    {
                        // The limit uses file position, which includes bytes already on disk when
                        // appending.
                        if (caDai >= 0 && ra.Position + r > caDai)
                            throw new InvalidDataException("dải tải vượt kích thước.");
                        if (caDai < 0 && ra.Position + r > tranKichThuoc)
                            throw new InvalidDataException("tải vượt kích thước cho phép.");
                        await ra.WriteAsync(dem, 0, r, huy).ConfigureAwait(false);
                        onByte(r);
                        daDem += r;
                        // The timer restarts per chunk, making 30 seconds an idle limit rather
                        // than a total one.
                        cts.CancelAfter(TimeSpan.FromSeconds(30));
                    }
                }
                finally { ketNoi.Release(); }
                // Ranged downloads loop again so the size check above decides completion; a short
                // range is fetched again.
                if (caDai < 0) break;
            }
            catch (KhoMatException) { throw; }              // 404: không phải lỗi tạm — ném lên
            catch (IOException) when (lan < soLanThu)        // Range/kết nối — tạm
            { await Task.Delay(choThuMs * lan, huy).ConfigureAwait(false); continue; }
            catch (Exception e) when (lan < soLanThu && (e is not OperationCanceledException || !huy.IsCancellationRequested))
            { await Task.Delay(choThuMs * lan, huy).ConfigureAwait(false); continue; }
        }
    }

    /// <summary>
    /// Delete failures are ignored; a leftover file is handled by size checks on the next run.
    /// </summary>
    private static void XoaTep(string f) { try { if (File.Exists(f)) File.Delete(f); } catch (Exception) { } }
}

/// <summary>Tệp trên máy chủ đã biến mất (tải 404), cần bắt riêng thay vì tính là lỗi tạm
/// để tải lại hoài (luồng đơn hay dải lẻ đều vậy).</summary>
public sealed class KhoMatException : IOException
{
    public KhoMatException(string ten) : base(ten + ": tệp tải không còn trên máy chủ (404).") { }
}
