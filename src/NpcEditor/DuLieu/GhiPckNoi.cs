using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace NpcEditor.DuLieu;

/// <summary>
/// Ghi gói engine NGAY TẠI CHỖ — thay hoặc thêm tệp trong gói mà không tạo gói mới.
/// </summary>
/// <remarks>
/// QUY TRÌNH GHI:
/// 1. GHI NHẬT KÝ vào sidecar {gói}.ghi-do, flush xuống đĩa, TRƯỚC KHI CHẠM GÓI. Nhật ký giữ
///    tên + cỡ phần cũ và 12 byte đầu gói cũ.
/// 2. DỮ LIỆU (nén zlib) nối vào cuối phần cuối, rồi MỤC LỤC mới, rồi ĐUÔI.
/// 3. Cuối cùng 4 byte tổng dài ở đầu gói (trong phần đầu).
/// Lỗi sau khi nhật ký đã nằm trên đĩa → khôi phục gói về nguyên trạng từ nhật ký.
/// </remarks>
public static class GhiPckNoi
{
    /// <summary>Dấu đầu nhật ký khôi phục.</summary>
    private static readonly byte[] DauNhatKy = [(byte)'Q',(byte)'G',(byte)'D',(byte)'1'];

    /// <summary>Trần cỡ mỗi phần gói của engine: 2^31 − 256 byte.</summary>
    public const long TranPhan = 2147483392L;

    /// <summary>
    /// Mutable copy of TranPhan that the size check compares against, so the per-part ceiling can
    /// be lowered without touching the public constant.
    /// </summary>
    private static long _tranPhan = TranPhan;

    /// <summary>Nhật ký khôi phục: {tên gói}.ghi-do — `QGD1` + u16 dài tên + tên UTF-8 + i64 cỡ
    /// phần gốc + 12 byte đầu gói gốc + SHA256(phần trên).</summary>
    public const string DuoiNhatKy = ".ghi-do";

    /// <summary>Đường tới nhật ký của gói.</summary>
    public static string NhatKy(string tepPck) => tepPck + DuoiNhatKy;

    /// <summary>Có ghi dở chưa khôi phục hay không?</summary>
    public static bool CoGhiDo(string tepPck) => File.Exists(NhatKy(tepPck));

    /// <summary>
    /// Khôi phục gói về nguyên trạng từ nhật ký, nếu còn: cắt phần về cỡ cũ, ghi lại 12 byte
    /// đầu gói gốc, xóa nhật ký. Nhật ký hỏng → coi như lần ghi chưa chạm gói (phần chỉ bị
    /// chạm sau khi nhật ký đã nằm trên đĩa), xóa nhật ký. Trả true nếu có nhật ký.
    /// </summary>
    public static bool KhoiPhuc(string tepPck)
    {
        var nk = NhatKy(tepPck);
        if (!File.Exists(nk)) return false;
        // A journal that fails its checks is dropped: the part is only touched after a valid
        // journal has been flushed, so an unreadable one means the archive was never modified.
        if (!DocNhatKy(nk, out var ten, out var dai, out var dau))
        {
            File.Delete(nk);
            return true;
        }
        var thuMuc = Path.GetDirectoryName(Path.GetFullPath(tepPck))!;
        // The journal stores the last part's file name, resolved next to the archive; for a
        // single-part archive that is the archive itself.
        using (var st = new FileStream(Path.Combine(thuMuc, ten), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            // A part shorter than at journal time cannot be restored by truncation, so the journal
            // is kept and the error surfaces instead of guessing.
            if (st.Length < dai)
                throw new InvalidDataException(ten + " ngắn hơn lúc bắt đầu lần ghi dở (" + st.Length + " < " + dai + " byte): gói đã bị thay bởi chương trình khác? Không khôi phục; nhật ký " + Path.GetFileName(nk) + " giữ nguyên.");
            // Truncating to the recorded length drops every appended data block, table and tail in
            // one step.
            if (st.Length > dai) st.SetLength(dai);
            st.Flush(true);
        }
        using (var gpk = new FileStream(tepPck, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            // Writing the saved 12 header bytes at offset 0 restores the total-length field at
            // offset 4 that step 4 of the write may have changed.
            gpk.Write(dau, 0, dau.Length);
            gpk.Flush(true);
        }
        // The journal is deleted only after both restores are flushed, so a crash here simply
        // repeats an idempotent recovery next time.
        File.Delete(nk);
        GoiPck.BoDem(tepPck);
        return true;
    }

    /// <summary>
    /// Ghi các tệp vào gói, tại chỗ. Khóa không có mục: thêm tệp mới vào cuối gói nếu themMoi,
    /// không thì ghi vào KhongCo. Nội dung giống sẵn → không chạm. Lỗi sau khi đã ghi nhật ký
    /// → khôi phục gói. Gói phải không bị chương trình khác (game) mở.
    /// </summary>
    public static KetQuaGhiNoi Ghi(string tepPck, IDictionary<string, byte[]> thay, bool themMoi = true)
    {
        tepPck = Path.GetFullPath(tepPck);
        var kq = new KetQuaGhiNoi { Goi = tepPck };
        // A leftover journal from a crashed run is replayed before the archive is read, so the
        // table opened below is the pre-crash one.
        kq.DaKhoiPhuc = KhoiPhuc(tepPck);
        var goi = GoiPck.Mo(tepPck);
        kq.KichCu = kq.KichMoi = goi.TongDai;

        var moi = new Dictionary<MucPck, byte[]>();     // mục → nội dung mới
        var them = new List<KeyValuePair<string, byte[]>>();   // (đường gói, nội dung) cái thêm
        var daMuc = new HashSet<MucPck>();
        var daThem = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (duong, noiDung) in thay ?? new Dictionary<string, byte[]>())
        {
            if (noiDung == null)
                throw new ArgumentNullException(nameof(thay), "Nội dung của " + duong + " là null.");
            var muc = goi.Tim(duong);
            if (muc == null)
            {
                if (!themMoi) { kq.KhongCo.Add(duong); continue; }
                var duongGoi = DuongTrongGoi(goi.Ten, duong);
                // Called only for its exception: a name outside GBK or over 259 bytes fails here,
                // before any file is opened for writing.
                TenGbk(duongGoi);                   // tên không mã được GBK → lỗi trước khi đụng gói
                // Uniqueness is checked on the normalised path so two keys that differ only in
                // form cannot add the same entry twice.
                if (!daThem.Add(GoiPck.Chuan(duongGoi)))
                    throw new ArgumentException("Hai khóa cùng trỏ tới " + duongGoi + ".");
                them.Add(new KeyValuePair<string, byte[]>(duongGoi, noiDung));
                kq.DaThem.Add(duongGoi);
                continue;
            }
            // Two keys resolving to the same entry would leave the last one silently winning, so
            // that is rejected.
            if (!daMuc.Add(muc)) throw new ArgumentException("Hai khóa cùng trỏ tới " + muc.DuongDan + ".");
            var giong = false;
            // The byte comparison runs only when sizes match; an entry that fails to read is
            // treated as different and rewritten.
            if (muc.Kich == noiDung.Length)
                try { giong = goi.DocKiem(muc).AsSpan().SequenceEqual(noiDung); }
                catch (InvalidDataException) { }
            if (giong) { kq.GiongSan.Add(muc.DuongDan); continue; }   // không đổi → không chạm
            moi[muc] = noiDung;
            kq.DaThay.Add(muc.DuongDan);
        }

        // Nothing to replace or add: the archive and journal are never touched.
        if (!kq.CoDoi) return kq;

        // Dữ liệu mới, mục lục và đuôi được nối vào cuối phần cuối của gói.
        int cuoi = goi.Phan.Count - 1;
        var phanCu = goi.Phan[cuoi];
        var daiCu = new FileInfo(phanCu).Length;
        // Example: parts of 2,000,000,000 and 500,000,000 bytes give TongDai 2,500,000,000 and
        // daiPhanTruoc 2,000,000,000, so tongMoi − daiPhanTruoc is the last part's new size.
        var daiPhanTruoc = goi.TongDai - daiCu;   // byte nằm trong các phần trước phần cuối

        // ---- Nén trước khi sờ phần: một tệp không nén được thì lỗi SẠCH
        //      (gói còn nguyên); tên GBK hỏng cũng vậy. ----
        var khucMoi = new List<byte[]>();                       // từng khúc dữ liệu theo thứ tự ghi
        var viTriMoi = new Dictionary<MucPck, long>();          // mục → offset dữ liệu mới
        var nenMoi = new Dictionary<MucPck, byte[]>();       // mục → bản nén mới
        // New data starts at the current total length, offsets being absolute across all parts;
        // replaced entries keep table order, added ones follow.
        long viTri = goi.TongDai;
        foreach (var mucC in goi.Muc)
            if (moi.TryGetValue(mucC, out var noiDung))
            {
                var chua = Nen(noiDung);
                nenMoi[mucC] = chua; viTriMoi[mucC] = viTri; khucMoi.Add(chua); viTri += chua.Length;
            }
        var viTriThem = new List<long>();
        var nenThem = new List<byte[]>();                      // nén theo thứ tự them → offset
        foreach (var mt in them)
        {
            var zt = Nen(mt.Value);
            nenThem.Add(zt); viTriThem.Add(viTri); khucMoi.Add(zt); viTri += zt.Length;
        }

        long viTriMucLuc = viTri;
        byte[] mucLucMoi;
        using (var ml = new MemoryStream())
        {
            foreach (var mucC in goi.Muc)
            {
                if (!nenMoi.TryGetValue(mucC, out var chua))
                { ml.Write(mucC.Tho, 0, mucC.Tho.Length); continue; }   // giữ NGUYÊN byte cũ
                var r = (byte[])mucC.BanGhi.Clone();
                // Record layout: offset at 260, original size at 264, stored size at 268; the
                // offset is truncated to u32, which the 4 GB check below keeps exact.
                DatU32(r, 260, (uint)viTriMoi[mucC]); DatU32(r, 264, (uint)moi[mucC].Length); DatU32(r, 268, (uint)chua.Length);
                var mh = MaHoaMuc(r); ml.Write(mh, 0, mh.Length);
            }
            for (int i = 0; i < them.Count; i++)
            {
                // A new record is zero-filled, so the GBK name (at most 259 bytes) is always
                // NUL-terminated before offset 260.
                var r = new byte[GoiPck.CoMuc];
                var tg = TenGbk(them[i].Key); Buffer.BlockCopy(tg, 0, r, 0, tg.Length);
                DatU32(r, 260, (uint)viTriThem[i]); DatU32(r, 264, (uint)them[i].Value.Length); DatU32(r, 268, (uint)nenThem[i].Length);
                var mh = MaHoaMuc(r); ml.Write(mh, 0, mh.Length);
            }
            mucLucMoi = ml.ToArray();
        }
        var duoiMoi = (byte[])goi.Duoi.Clone();
        // New total = data end + table + 280-byte tail.
        long tongMoi = viTriMucLuc + mucLucMoi.Length + GoiPck.CoDuoi;
        const long TranTong = uint.MaxValue;                         // U32LE tổng dài (trần 4 GB)
        // Both size limits are checked before opening files, so an oversized write fails with the
        // archive untouched.
        if (tongMoi > TranTong)
            throw new NotSupportedException(Path.GetFileName(tepPck) + " sẽ vượt 4 GB sau khi ghi: cần dọn gói / bộ cài mới. Gói giữ nguyên.");
        if (tongMoi - daiPhanTruoc > _tranPhan)
            throw new NotSupportedException(Path.GetFileName(phanCu) + " sẽ vượt trần 2 GB mỗi phần của engine (" +
                (tongMoi - daiPhanTruoc).ToString("N0") + " byte): cần dọn gói / bộ cài mới. Gói giữ nguyên.");

        // The tail holds the table offset XOR-masked; the entry count is stored plain.
        DatU32(duoiMoi, 8, (uint)viTriMucLuc ^ GoiPck.Khoa1);                  // offset mục lục trong đuôi
        DatU32(duoiMoi, 272, (uint)(goi.Muc.Count + them.Count));       // số mục = tổng mục lục mới

        // ---- sidecar nhật ký trước, ghi thiệt sau ----
        FileStream? phanCuoi = null, phanDau = null;
        // Files are opened exclusively first, so a game holding the archive makes the write fail
        // before the journal exists.
        try { phanCuoi = MoGhi(phanCu); if (cuoi > 0) phanDau = MoGhi(goi.Phan[0]); }
        catch (Exception loiMo) when (loiMo is IOException or UnauthorizedAccessException)
        {
            phanCuoi?.Dispose();   // mở phần đầu lỗi: giải phóng phần đã mở, không rò handle
            throw new IOException(Path.GetFileName(tepPck) + " đang bị mở (game đang chạy?) nên chưa ghi được; gói giữ nguyên.\r\n" + loiMo.Message, loiMo);
        }
        var nkTen = NhatKy(tepPck);
        var ghiNhatKy = false;
        try
        {
            try
            {
                // The journal must be on disk before the first byte of the part changes; recovery
                // depends on this order.
                GhiNhatKy(nkTen, Path.GetFileName(phanCu), daiCu, goi.Dau);
                ghiNhatKy = true;
                // Buoc(1): nhật ký nằm trên đĩa, PHẦN CHƯA CHẠM.
                Buoc(1);
                // Writing starts at the old end of the part, leaving all existing bytes in place
                // so truncation alone undoes it.
                phanCuoi.Seek(daiCu, SeekOrigin.Begin);
                for (int i = 0; i < khucMoi.Count; i++)
                {
                    phanCuoi.Write(khucMoi[i], 0, khucMoi[i].Length);
                    if (i == 0) { phanCuoi.Flush(true); Buoc(2); }       // (2) khúc dữ liệu đầu tiên đã vào phần
                }
                phanCuoi.Write(mucLucMoi, 0, mucLucMoi.Length);                    // mục lục mới
                phanCuoi.Write(duoiMoi, 0, duoiMoi.Length);                 // đuôi
                phanCuoi.Flush(true);
                Buoc(3);                                            // (3) mục lục + đuôi nằm trên đĩa, tổng dài 4 byte đầu CHƯA
                // For a single-part archive the header lives in the same part already open.
                var ghiDau = phanDau ?? phanCuoi;
                var tongU32 = new byte[4]; DatU32(tongU32, 0, (uint)tongMoi);
                // The total-length field is written last, after table and tail are flushed, so a
                // crash before it leaves the old header that recovery rewrites anyway.
                ghiDau.Seek(4, SeekOrigin.Begin); ghiDau.Write(tongU32, 0, 4);        // tổng dài trong đầu gói
                ghiDau.Flush(true);
                Buoc(4);
            }
            finally { phanCuoi.Dispose(); phanDau?.Dispose(); }

            // Xong: đọc lại gói và kiểm mọi mục.
            KiemSauGhi(tepPck, goi, moi, them, tongMoi);
            // Only a write that passed the check drops the journal; any earlier exception leads to
            // recovery below.
            File.Delete(nkTen);                                    // ghi xong: hết nhật ký
        }
        catch (Exception loi) when (loi is not MatDienGiaLap)
        {
            // Before the journal exists the archive was never touched, so there is nothing to
            // restore.
            if (ghiNhatKy)
            {
                try { KhoiPhuc(tepPck); }
                catch (Exception loiKp)
                {
                    throw new IOException("Ghi " + Path.GetFileName(tepPck) + " lỗi (" + loi.Message + ") và khôi phục cũng lỗi (" + loiKp.Message + "). Nhật ký " + Path.GetFileName(nkTen) + " còn giữ — lần ghi / mở sau sẽ khôi phục lại.", loi);
                }
            }
            throw;
        }
        GoiPck.BoDem(tepPck);                                  // bỏ cache mục lục cũ
        kq.PhanGhi = phanCu;
        kq.KichMoi = tongMoi;
        return kq;
    }

    // ---- nhật ký khôi phục ghi + kiểm sau ghi ----

    /// <summary>Điểm chèn mất điện giả lập cho bài test khôi phục. Ngoài bài test: null.</summary>
    internal static Func<int, bool>? ThuMatDien;
    private static void Buoc(int b) { if (ThuMatDien?.Invoke(b) == true) throw new MatDienGiaLap(b); }
    private sealed class MatDienGiaLap(int b) : Exception("mất điện giả lập ở bước " + b);

    private static FileStream MoGhi(string p) => new(p, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

    /// <summary>
    /// Kiểm sau ghi: tổng dài và 4 byte độ dài trong đầu gói phải bằng tổng mới, phần còn lại
    /// của đầu gói và số mục đúng, mọi mục đã ghi đọc lại ĐÚNG, mọi mục khác y nguyên.
    /// Không khớp → lỗi.
    /// </summary>
    private static void KiemSauGhi(string tepPck, GoiPck g, Dictionary<MucPck, byte[]> moi,
        List<KeyValuePair<string, byte[]>> them, long tong)
    {
        var g2 = GoiPck.Mo(tepPck);
        // Both the parsed total length and the raw header field at offset 4 must equal the new
        // total.
        if (g2.TongDai != tong || BitConverter.ToUInt32(g2.Dau, 4) != (uint)tong)
            throw new InvalidDataException("Gói vừa ghi đọc lại sai độ dài (" + g2.TongDai + ", cần " + tong + ").");
        // Apart from the length field, header bytes 0–3 and 8 onward must be unchanged.
        if (!g2.Dau.AsSpan(0, 4).SequenceEqual(g.Dau.AsSpan(0, 4))
            || !g2.Dau.AsSpan(8).SequenceEqual(g.Dau.AsSpan(8)))
            throw new InvalidDataException("Gói vừa ghi: đầu gói bị đổi.");
        if (g2.Muc.Count != g.Muc.Count + them.Count)
            throw new InvalidDataException("Gói vừa ghi đọc lại sai số mục: " + g2.Muc.Count + " (cần " + (g.Muc.Count + them.Count) + ").");
        // Existing entries must keep their positions and names; only replaced ones may differ in
        // record.
        for (int i = 0; i < g.Muc.Count; i++)
        {
            var a = g.Muc[i]; var b = g2.Muc[i];
            if (!string.Equals(a.DuongDan, b.DuongDan, StringComparison.Ordinal))
                throw new InvalidDataException("Gói vừa ghi: mục " + i + " đổi tên (" + b.DuongDan + ").");
            if (moi.TryGetValue(a, out var noiDung))
            {
                if (b.Kich != noiDung.Length || !g2.DocKiem(b).AsSpan().SequenceEqual(noiDung))
                    throw new InvalidDataException("Gói vừa ghi: " + b.DuongDan + " đọc lại không khớp nội dung mới.");
            }
            else if (!b.BanGhi.AsSpan().SequenceEqual(a.BanGhi))
                throw new InvalidDataException("Gói vừa ghi: bản ghi của " + b.DuongDan + " bị đổi.");
        }
        for (int i = 0; i < them.Count; i++)
        {
            // Added entries must appear after the old ones, in the order they were added.
            var b = g2.Muc[g.Muc.Count + i];
            if (!string.Equals(b.DuongDan, them[i].Key, StringComparison.Ordinal)
                || b.Kich != them[i].Value.Length || !g2.DocKiem(b).AsSpan().SequenceEqual(them[i].Value))
                throw new InvalidDataException("Gói vừa ghi: tệp thêm " + them[i].Key + " đọc lại không khớp.");
        }
    }

    /// <summary>
    /// Ghi nhật ký khôi phục (.ghi-do) kèm SHA256, WriteThrough + flush xuống đĩa.
    /// </summary>
    private static void GhiNhatKy(string nk, string tenPhan, long daiPhan, byte[] dau)
    {
        byte[] than;
        using (var ms = new MemoryStream())
        using (var w = new BinaryWriter(ms))
        {
            var tenUtf8 = Encoding.UTF8.GetBytes(tenPhan);
            w.Write(DauNhatKy);
            w.Write((ushort)tenUtf8.Length);
            w.Write(tenUtf8);
            w.Write(daiPhan);
            // Only the first 12 header bytes are saved; the write never changes bytes past them.
            w.Write(dau, 0, 12);
            w.Flush();
            than = ms.ToArray();
        }
        var ctSha = SHA256.HashData(than);
        // WriteThrough plus Flush(true) puts the journal on disk before the caller continues.
        using var f = new FileStream(nk, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        f.Write(than, 0, than.Length);
        f.Write(ctSha, 0, ctSha.Length);
        f.Flush(true);
    }

    /// <summary>Đọc nhật ký: trả true nếu dấu, độ dài, SHA256 và tên phần hợp lệ.</summary>
    private static bool DocNhatKy(string nk, out string? tenPhan, out long daiPhan, out byte[]? dau)
    {
        tenPhan = null; daiPhan = 0; dau = null;
        var than = File.ReadAllBytes(nk);
        // Minimum length is marker, length and hash with an empty name; an empty name is rejected
        // later.
        if (than.Length < 4 + 2 + 8 + 12 + 32 || !than.AsSpan(0, 4).SequenceEqual(DauNhatKy)) return false;
        int dai = BitConverter.ToUInt16(than, 4);
        var toanKetThuc = 4 + 2 + dai + 8 + 12;
        // The length must match exactly, so trailing or truncated bytes make the journal invalid.
        if (than.Length != toanKetThuc + 32 || !SHA256.HashData(than.AsSpan(0, toanKetThuc)).AsSpan().SequenceEqual(than.AsSpan(toanKetThuc, 32))) return false;
        tenPhan = Encoding.UTF8.GetString(than, 4 + 2, dai);
        // Invalid file-name characters are rejected, so the stored name cannot reach outside the
        // archive folder.
        if (tenPhan.Length == 0 || tenPhan.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
        daiPhan = BitConverter.ToInt64(than, 4 + 2 + dai);
        dau = than.AsSpan(4 + 2 + dai + 8, 12).ToArray();
        return daiPhan > 0;
    }

    // ---- tên + mở rộng ----

    /// <summary>Gắn tiền tố tên gói khi đường dẫn chưa có.</summary>
    internal static string DuongTrongGoi(string tenGoi, string duong)
    {
        // Example: "/npc/a.dat" in archive "data" becomes "data\npc\a.dat"; an existing prefix is
        // matched case-insensitively.
        var d = (duong ?? "").Replace('/', '\\').Trim().TrimStart('\\');
        var tien = tenGoi + "\\";
        return d.StartsWith(tien, StringComparison.OrdinalIgnoreCase) ? d : tien + d;
    }
    /// <summary>Tên mục lục mã GBK (codepage 936), 1–259 byte.</summary>
    internal static byte[] TenGbk(string duong)
    {
        // Exception fallbacks make unmappable characters throw rather than turn into '?'.
        var e = Encoding.GetEncoding(936, new EncoderExceptionFallback(), new DecoderExceptionFallback());
        byte[] b;
        try { b = e.GetBytes(duong); }
        catch (EncoderFallbackException) { throw new ArgumentException("Tên mục có ký tự ngoài GBK (chữ Việt có dấu…), engine không mở được: " + duong); }
        if (b.Length is <= 0 or >= 260)
            throw new ArgumentException("Đường dẫn rỗng hoặc quá dài cho gói (" + b.Length + " byte GBK, tối đa 259): " + duong);
        return b;
    }
    /// <summary>Nén zlib; không nhỏ hơn bản gốc thì giữ bản gốc. Giải lại để kiểm.</summary>
    internal static byte[] Nen(byte[] b)
    {
        using var ms = new MemoryStream();
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(b, 0, b.Length);
        // If compression does not shrink the data, a raw copy is stored; a stored size equal to
        // the original size marks it as uncompressed.
        if (ms.Length >= b.Length) return (byte[])b.Clone();
        var da = ms.ToArray();
        // Every compressed result is decompressed and compared before use, so a bad block cannot
        // reach the archive.
        if (!GoiPck.GiaiNenMot(da, b.Length).AsSpan().SequenceEqual(b))
            throw new InvalidDataException("Nén zlib rồi giải không khớp.");
        return da;
    }
    /// <summary>Mã hóa bản ghi mục lục: hai u32 độ dài bản nén đã XOR mặt nạ + bản nén zlib.</summary>
    internal static byte[] MaHoaMuc(byte[] rec)
    {
        var zp = Nen(rec);
        var o = new byte[8 + zp.Length];
        // Both words hold the same length under two different XOR masks.
        DatU32(o, 0, (uint)(zp.Length ^ unchecked((int)GoiPck.Khoa1)));
        DatU32(o, 4, (uint)(zp.Length ^ unchecked((int)GoiPck.Khoa2)));
        Buffer.BlockCopy(zp, 0, o, 8, zp.Length);
        return o;
    }
    internal static void DatU32(byte[] b, int o, uint v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); b[o + 2] = (byte)(v >> 16); b[o + 3] = (byte)(v >> 24); }
}
