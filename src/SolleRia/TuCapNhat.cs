using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace SolleRia;

/// <summary>Cơ chế cập nhật launcher: tự làm mới chính mình, bỏ tàn dư bản cũ.</summary>
public static class TuCapNhat
{
    // Đuôi đánh dấu bản cũ, để xoá ở lần mở launcher sau (Windows không cho
    // xoá chính file .exe đang chạy nên phải đổi tên trước rồi dọn dần).
    public const string DuoiCu = ".cu-lc";

    // Đuôi của bản mới tải về, chờ được đưa vào chỗ.
    private const string DuoiMoi = ".moi-lc";

    // Giới hạn kích thước một tệp tải về (256 MB).
    private const long GioiHanTep = TaiCoGioiHan.DongCoToiDa;

    /// <summary>Xoá mọi bản launcher cũ (.cu-lc) để lại từ lần tự-cập-nhật trước.
    /// Thư mục launcher được quét đệ quy tìm tệp; thư mục .cu-lc chỉ xét ở cấp
    /// trên cùng.</summary>
    public static void DonBanCu(string thuMucExe, string thuMucLauncher = null)
    {
        void Don(string tm, SearchOption sau)
        {
            if (string.IsNullOrEmpty(tm) || !Directory.Exists(tm)) return;
            // Deletion failures are swallowed so a file still locked by a running process is left
            // for a later launch instead of aborting startup.
            foreach (var f in Directory.GetFiles(tm, "*" + DuoiCu, sau)) { try { File.Delete(f); } catch (Exception) { } }
            foreach (var d in Directory.GetDirectories(tm, "*" + DuoiCu)) { try { Directory.Delete(d, true); } catch (Exception) { } }
        }
        // Only the top level next to the exe is scanned, while the launcher folder is searched
        // recursively for leftover files.
        Don(thuMucExe, SearchOption.TopDirectoryOnly);
        Don(thuMucLauncher, SearchOption.AllDirectories);
    }

    /// <summary>Xoá các bản launcher khác cùng tên sản phẩm nằm cùng thư mục với
    /// bản đang chạy; giữ bản đang chạy. Tệp không xoá được thì đổi tên sang
    /// .cu-lc. Trả số bản đã dọn (đã xoá / đổi tên).</summary>
    public static int DonBanSaoCu(string exeDangChay)
    {
        if (string.IsNullOrEmpty(exeDangChay) || !File.Exists(exeDangChay)) return 0;
        var ten = FileVersionInfo.GetVersionInfo(exeDangChay).ProductName;
        if (string.IsNullOrEmpty(ten)) return 0;
        // Hashing the running exe is deferred until a same-product candidate appears, so a folder
        // with no rivals costs no hashing.
        string shaDangChay = null;   // tính lười: chỉ khi có ứng viên cùng tên
        var dem = 0;
        foreach (var f in Directory.GetFiles(Path.GetDirectoryName(exeDangChay), "*.exe", SearchOption.TopDirectoryOnly))
        {
            // Compared by full path so the running exe is never a candidate, even when the two
            // strings differ in casing or form.
            if (string.Equals(Path.GetFullPath(f), Path.GetFullPath(exeDangChay), StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                if (!string.Equals(FileVersionInfo.GetVersionInfo(f).ProductName, ten, StringComparison.Ordinal)) continue;
                // Trùng SHA với bản đang chạy thì là cùng một bản: giữ lại.
                shaDangChay ??= TuCapNhat.ShaTep(exeDangChay);
                // A same-product exe with identical content is kept, and only copies with
                // different bytes are removed.
                if (TuCapNhat.ShaTep(f) == shaDangChay) continue;
                try { File.Delete(f); dem++; }
                catch (Exception) { File.Move(f, f + DuoiCu, true); dem++; }
            }
            catch (Exception) { }
        }
        return dem;
    }

    /// <summary>Là bản launcher .exe một tệp (single-file): khi đó
    /// Assembly.Location rỗng.</summary>
    public static bool LaMotExe
        => string.IsNullOrEmpty(typeof(TuCapNhat).Assembly.Location);

    /// <summary>Khi launcher đã chạy dạng một .exe, xoá các tệp của bản nhiều-tệp
    /// còn sót cạnh exe, và thư mục runtimes nếu trong đó chỉ còn
    /// WebView2Loader.dll. Trả số đã dọn.</summary>
    public static int DonDongCoNhieuTep(string thuMucExe)
    {
        if (!LaMotExe || string.IsNullOrEmpty(thuMucExe)) return 0;
        var dem = 0;
        foreach (var ten in TepDongCoNhieuTep)
        {
            var f = Path.Combine(thuMucExe, ten);
            if (File.Exists(f)) { try { File.Delete(f); dem++; } catch (Exception) { } }
        }
        var rt = Path.Combine(thuMucExe, "runtimes");
        // An empty runtimes folder also passes, because All is true on no files.
        if (Directory.Exists(rt) && Directory.GetFiles(rt, "*", SearchOption.AllDirectories)
            .All(f => string.Equals(Path.GetFileName(f), "WebView2Loader.dll", StringComparison.OrdinalIgnoreCase)))
        { try { Directory.Delete(rt, true); dem++; } catch (Exception) { } }
        return dem;
    }

    /// <summary>Tệp trong manifest không cần khi launcher chạy dạng một .exe:
    /// mọi thứ dưới runtimes/ và các tệp của bản nhiều-tệp.</summary>
    public static bool ThuaKhiMotExe(string duongDan)
    {
        // Manifest paths may use either slash, so they are normalised before comparing against the
        // forward-slash list.
        var d = (duongDan ?? "").Replace('\\', '/');
        return d.StartsWith("runtimes/", StringComparison.OrdinalIgnoreCase)
            || TepDongCoNhieuTep.Any(t => string.Equals(t, d, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Đích ghi của một tệp launcher: Launcher.exe chính là exe đang chạy,
    /// tệp khác nằm trong thư mục của nó. Trả null nếu đường dẫn thoát khỏi thư
    /// mục đó.</summary>
    public static string DichDongCo(string exeDangChay, string duongDan)
    {
        // Launcher.exe in the manifest maps to the running exe whatever its real file name is.
        if (string.Equals((duongDan ?? "").Replace('\\', '/'),
                          "Launcher.exe", StringComparison.OrdinalIgnoreCase))
            return exeDangChay;
        return ThuMucGame.DuongAnToan(Path.GetDirectoryName(exeDangChay), duongDan);
    }

    /// <summary>Nhóm launcher có cần cập nhật không. Thiếu phiên bản (vắng/0) hoặc
    /// không có tệp = không có gì để tải.</summary>
    public static bool CanCapNhat(NhomLauncher n, int dangChay)
        => n != null && n.PhienBan > 0 && n.Tep != null && n.Tep.Count > 0 && n.PhienBan > dangChay;

    /// <summary>Cập nhật các tệp launcher cạnh exe đang chạy: tải những tệp khác sha
    /// về đuôi .moi-lc, rồi đổi tên bản cũ sang .cu-lc và đưa bản mới vào chỗ.
    /// Lỗi giữa chừng thì hoàn tác. Trả số tệp đã thay.</summary>
    public static async Task<int> CapNhatDongCo(HttpClient http, Uri manifest, NhomLauncher dc, string exeDangChay, CancellationToken huy)
    {
        var thay = new List<KeyValuePair<string, string>>();
        var dichDaCo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var muc in dc.Tep)
            {
                if (LaMotExe && ThuaKhiMotExe(muc.DuongDan)) continue;
                var dich = DichDongCo(exeDangChay, muc.DuongDan)
                    ?? throw new InvalidDataException("Đường dẫn tệp launcher không an toàn: " + muc.DuongDan);
                var d = (muc.DuongDan ?? "").Replace('\\', '/');
                // Any other manifest entry that resolves onto the running exe is skipped, so only
                // the Launcher.exe entry may replace it.
                if (string.Equals(Path.GetFullPath(dich), Path.GetFullPath(exeDangChay), StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(d, "Launcher.exe", StringComparison.OrdinalIgnoreCase)) continue;
                // Duplicate targets, compared case-insensitively, are downloaded only once; later
                // entries for the same file are ignored.
                if (!dichDaCo.Add(Path.GetFullPath(dich))) continue;
                // Files already matching the manifest hash are left untouched and do not count as
                // replaced.
                if (File.Exists(dich) && string.Equals(ShaTep(dich), muc.Sha256, StringComparison.OrdinalIgnoreCase)) continue;
                await TaiVe(http, manifest, muc, dich + DuoiMoi, huy).ConfigureAwait(false);
                thay.Add(new KeyValuePair<string, string>(dich, dich + DuoiMoi));
            }
        }
        catch
        {
            // Nothing has been moved yet in this phase, so a failure only needs the partial
            // .moi-lc downloads deleted.
            foreach (var t in thay) XoaTep(t.Value);
            throw;
        }

        var daDoi = new List<KeyValuePair<string, string>>();
        try
        {
            foreach (var t in thay)
            {
                string cu = null;
                if (File.Exists(t.Key))
                {
                    // The running exe can be renamed but not deleted, so the old copy is moved
                    // aside to .cu-lc for later cleanup.
                    cu = t.Key + DuoiCu;
                    XoaTep(cu);
                    File.Move(t.Key, cu);
                }
                // Recorded before the new file is moved in, so rollback restores this entry even
                // when that move fails. A null value means there was no old file to restore.
                daDoi.Add(new KeyValuePair<string, string>(t.Key, cu));
                Directory.CreateDirectory(Path.GetDirectoryName(t.Key));
                File.Move(t.Value, t.Key);
            }
        }
        catch
        {
            // Undone in reverse order, putting each old copy back over whatever new file reached
            // its place.
            foreach (var dd in Enumerable.Reverse(daDoi))
            {
                try
                {
                    if (dd.Value != null && File.Exists(dd.Value))
                    {
                        XoaTep(dd.Key);
                        File.Move(dd.Value, dd.Key);
                    }
                }
                catch (Exception) { }
            }
            foreach (var t in thay) XoaTep(t.Value);
            throw;
        }
        // Removals run only after every replacement succeeded, so a failed update never leaves the
        // launcher missing files.
        BoTepDongCo(dc.Xoa, exeDangChay);
        return thay.Count;
    }

    /// <summary>Xoá các tệp launcher mà manifest yêu cầu bỏ (không bao giờ đụng exe
    /// đang chạy). Tệp đang bị giữ thì đổi tên sang .cu-lc. Trả số đã dọn.</summary>
    public static int BoTepDongCo(IEnumerable<MucXoa> ds, string exeDangChay)
    {
        var dem = 0;
        foreach (var muc in ds ?? Enumerable.Empty<MucXoa>())
        {
            var f = muc == null ? null : DichDongCo(exeDangChay, muc.DuongDan);
            if (f == null
                || string.Equals(Path.GetFullPath(f), Path.GetFullPath(exeDangChay), StringComparison.OrdinalIgnoreCase)
                || !File.Exists(f)) continue;
            try { File.Delete(f); dem++; }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                try
                {
                    XoaTep(f + DuoiCu);
                    File.Move(f, f + DuoiCu);
                    dem++;
                }
                catch (Exception) { }
            }
        }
        return dem;
    }

    /// <summary>Cập nhật gói giao diện: dựng bản mới trong thư mục .moi-lc (chép tệp
    /// còn đúng sha, tải tệp còn thiếu), kiểm gói rồi đưa vào chỗ thư mục cũ.
    /// Trả true nếu nội dung có thay đổi.</summary>
    public static async Task<bool> CapNhatGiaoDien(HttpClient http, Uri manifest, NhomLauncher gd, string thuMucGiaoDien, CancellationToken huy)
    {
        var moi = thuMucGiaoDien + DuoiMoi;
        // A stale staging folder from an earlier attempt is cleared so old files cannot leak into
        // the new package.
        if (Directory.Exists(moi)) Directory.Delete(moi, true);
        Directory.CreateDirectory(moi);
        // A different file count marks the package as changed even if every remaining file is
        // copied unchanged, for example when the manifest drops a file.
        var doi = !Directory.Exists(thuMucGiaoDien)
            || Directory.GetFiles(thuMucGiaoDien, "*", SearchOption.AllDirectories).Length != gd.Tep.Count;
        try
        {
            foreach (var muc in gd.Tep)
            {
                var dich = ThuMucGame.DuongAnToan(moi, muc.DuongDan)
                    ?? throw new InvalidDataException("Đường dẫn tệp giao diện không an toàn: " + muc.DuongDan);
                Directory.CreateDirectory(Path.GetDirectoryName(dich));
                var cu = ThuMucGame.DuongAnToan(thuMucGiaoDien, muc.DuongDan);
                if (cu != null && File.Exists(cu) && string.Equals(ShaTep(cu), muc.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // Files that still match are copied, not moved, so the current folder stays
                    // whole until the swap.
                    File.Copy(cu, dich);
                }
                else
                {
                    await TaiVe(http, manifest, muc, dich, huy).ConfigureAwait(false);
                    doi = true;
                }
            }
            // The staged package is read before the swap, so a package that fails to load never
            // replaces the working one.
            GoiGiaoDien.DocThuMuc(moi);
        }
        catch
        {
            try { Directory.Delete(moi, true); } catch (Exception) { }
            throw;
        }
        await Task.Run(() => ApGoiMoi(thuMucGiaoDien, moi), huy).ConfigureAwait(false);
        return doi;
    }

    /// <summary>Đổi thư mục giao diện cũ sang .cu-lc và đưa thư mục mới vào chỗ. Nếu
    /// thư mục đang bị giữ thì thay từng tệp.</summary>
    private static void ApGoiMoi(string thuMucGiaoDien, string moi)
    {
        var cu = thuMucGiaoDien + DuoiCu;
        try
        {
            if (Directory.Exists(cu)) Directory.Delete(cu, true);
            // The old folder is moved aside first; if the second move fails, the catch below moves
            // it back.
            if (Directory.Exists(thuMucGiaoDien)) ThuLai(() => Directory.Move(thuMucGiaoDien, cu));
            ThuLai(() => Directory.Move(moi, thuMucGiaoDien));
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            // The original folder is restored before the per-file fallback so there is always a
            // target to write into.
            if (!Directory.Exists(thuMucGiaoDien) && Directory.Exists(cu)) Directory.Move(cu, thuMucGiaoDien);
            try
            {
                // When the folder itself is locked, files are replaced one at a time. This can
                // still leave a partly updated folder if it fails midway.
                ThayTungTep(moi, thuMucGiaoDien);
            }
            catch (Exception loi) when (loi is IOException || loi is UnauthorizedAccessException)
            {
                throw new IOException("Thư mục gói giao diện đang bị chương trình khác giữ (" + loi.Message
                    + ") — hãy mở lại launcher để tải và kiểm lại bản mới.", loi);
            }
            try { Directory.Delete(moi, true); } catch (Exception) { }
        }
        try
        {
            if (Directory.Exists(cu)) Directory.Delete(cu, true);
        }
        catch (Exception) { }
    }

    /// <summary>Chạy lại việc khi tệp bị chương trình khác giữ, chờ lâu dần giữa các lần.</summary>
    private static void ThuLai(Action viec)
    {
        for (var lan = 1; ; lan++)
        {
            try
            {
                viec();
                return;
            }
            catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException) && lan < SoLanThuTep)
            {
                // Linear backoff: with the defaults the waits are 300, 600, 900 and 1200 ms before
                // the fifth and final try.
                Thread.Sleep(ChoThuTepMs * lan);
            }
        }
    }

    /// <summary>Chép từng tệp khác nội dung từ thư mục nguồn sang đích và xoá tệp đích
    /// không còn trong nguồn (trừ tệp .cu-lc).</summary>
    private static void ThayTungTep(string tu, string dich)
    {
        Directory.CreateDirectory(dich);
        var goc = Path.GetFullPath(tu).TrimEnd('\\');
        var coTrongNguon = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in Directory.GetFiles(goc, "*", SearchOption.AllDirectories))
        {
            // Relative path within the source tree; the +1 skips the separator because the
            // trailing backslash was trimmed.
            var tuongDoi = f.Substring(goc.Length + 1);
            coTrongNguon.Add(tuongDoi);
            var d = Path.Combine(dich, tuongDoi);
            // Sizes are compared first so files that differ in length skip the hash.
            if (File.Exists(d) && new FileInfo(d).Length == new FileInfo(f).Length
                && string.Equals(ShaTep(d), ShaTep(f), StringComparison.Ordinal)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(d));
            var tam = d + DuoiMoi;
            // Copied to a temp name beside the target, then moved over it, so the target is never
            // left half written.
            File.Copy(f, tam, true);
            try
            {
                ThuLai(() => File.Move(tam, d, true));
            }
            catch
            {
                XoaTep(tam);
                throw;
            }
        }
        var gocDich = Path.GetFullPath(dich).TrimEnd('\\');
        foreach (var f in Directory.GetFiles(gocDich, "*", SearchOption.AllDirectories))
        {
            // Target files missing from the source are removed, but .cu-lc leftovers are kept for
            // DonBanCu.
            if (!coTrongNguon.Contains(f.Substring(gocDich.Length + 1)) && !f.EndsWith(DuoiCu, StringComparison.OrdinalIgnoreCase))
                XoaTep(f);
        }
    }

    /// <summary>Bỏ thư mục giao diện .moi-lc còn sót từ lần cập nhật dang dở. Luôn trả
    /// false (không áp gói nào).</summary>
    public static bool ApGiaoDienCho(string thuMucGiaoDien)
    {
        var moi = thuMucGiaoDien + DuoiMoi;
        if (!Directory.Exists(moi)) return false;
        try { Directory.Delete(moi, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return false;
    }

    /// <summary>Tải một mục của manifest về tệp đích (có giới hạn kích thước và thời
    /// gian, giải nén gzip nếu cần) và chỉ ghi khi sha256 khớp.</summary>
    public static async Task TaiVe(HttpClient http, Uri manifest, MucTai m, string dich, CancellationToken huy)
    {
        var nguon = KenhVa.Noi(manifest, m.Tai);
        if (nguon == null || string.IsNullOrEmpty(m.Sha256))
            throw new InvalidDataException("Mục " + m.DuongDan + " thiếu đường tải / sha256.");
        byte[] duLieu;
        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(huy))
        {
            cts.CancelAfter(TimeSpan.FromMinutes(10));
            // The declared size is checked before downloading, and the download itself is capped
            // at 256 MB whatever the manifest says.
            if (m.KichThuoc < 0 || m.KichThuoc > GioiHanTep)
                throw new InvalidDataException("Tệp launcher vượt giới hạn kích thước.");
            duLieu = await TaiCoGioiHan.Tai(http, nguon, GioiHanTep, cts.Token).ConfigureAwait(false);
        }
        // Only gzip or no compression is accepted; any other value is rejected instead of being
        // written raw.
        var gzip = string.Equals(m.Nen, "gzip", StringComparison.OrdinalIgnoreCase);
        if (!gzip && !string.IsNullOrEmpty(m.Nen))
            throw new InvalidDataException(m.DuongDan + ": kiểu nén lạ (" + m.Nen + ").");
        if (gzip)
        {
            using var vao = new GZipStream(new MemoryStream(duLieu), CompressionMode.Decompress);
            using var ra = new MemoryStream();
            // Decompressed output is capped at the declared size, or at 256 MB when none is given,
            // which limits gzip bombs.
            await TaiCoGioiHan.Chep(vao, ra, m.KichThuoc > 0 ? m.KichThuoc : GioiHanTep, huy).ConfigureAwait(false);
            duLieu = ra.ToArray();
        }
        // The hash is checked on the decompressed bytes, and a positive declared size must match
        // exactly.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(duLieu)), m.Sha256, StringComparison.OrdinalIgnoreCase)
            || (m.KichThuoc > 0 && duLieu.Length != m.KichThuoc))
            throw new InvalidDataException(m.DuongDan + ": tải về không khớp sha256.");
        Directory.CreateDirectory(Path.GetDirectoryName(dich));
        File.WriteAllBytes(dich, duLieu);
    }

    /// <summary>SHA-256 của tệp, dạng hex chữ thường.</summary>
    public static string ShaTep(string tep)
    {
        // Opened with write and delete sharing so files still held by other processes can be
        // hashed.
        using var fs = new FileStream(tep, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    private static void XoaTep(string f)
    {
        try
        {
            if (File.Exists(f)) File.Delete(f);
        }
        catch (Exception) { }
    }

    /// <summary>Tệp của bản nhiều-tệp, thừa khi launcher đã là một .exe.</summary>
    public static readonly string[] TepDongCoNhieuTep = {
        "Launcher.dll", "Launcher.deps.json", "Launcher.runtimeconfig.json", "Launcher.pdb",
        "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll",
        "Microsoft.Web.WebView2.Wpf.dll", "Microsoft.Web.WebView2.Core.xml",
        "Microsoft.Web.WebView2.WinForms.xml", "Microsoft.Web.WebView2.Wpf.xml" };

    /// <summary>Số lần thử khi tệp bị chương trình khác giữ.</summary>
    public static int SoLanThuTep = 5;

    /// <summary>Khoảng chờ (ms) giữa các lần thử, nhân theo số lần đã thử.</summary>
    public static int ChoThuTepMs = 300;
}
