/*
 * Installs the full game from a manifest. Every entry is validated, and files on disk are checked
 * by size and SHA-256. Whatever is missing or wrong is downloaded as gzip files grouped by content
 * hash, decompressed and verified into a temp file, then renamed over the target. Chay runs
 * ChayMot, and on KhoMatException it rereads the manifest and runs once more. Pck entries go to a
 * BoCapNhat instance only after the plain files finish without errors. Hashing, downloading and
 * decompression update shared counters with Interlocked, and a 250 ms timer turns those counters
 * into TienDo events through Bao.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace SolleRia;
/// Tải bộ cài đầy đủ: kiểm tệp có sẵn, tải gz theo nhóm cùng sha, giải nén, kiểm sha256 rồi ghi đè.
/// Tiến độ báo cả phần tải lẫn phần giải nén.
public sealed class BoTaiGame
{
    private readonly ThuMucGame _goc;
    private readonly HttpClient _http;
    private readonly Uri _dayDu;
    public event Action<TienDo>? TienDo;
    /// <summary>
    /// SongSong caps how many hash groups download at once. SoKetNoi sizes the connection semaphore
    /// shared by all downloads. SoLanThu and ChoThuMs go to TaiDai as its retry count and delay.
    /// SoLanThu also bounds the decompress retries in TaiMotNhom. The first three are copied into
    /// the BoCapNhat used for pck entries.
    /// </summary>
    public int SongSong = 4, SoLanThu = 4, ChoThuMs = 1000, SoKetNoi = 6;
    private SemaphoreSlim _ketNoi = null!;
    /// <summary>
    /// When positive, this overrides the compressed-byte budget given to NganSach; otherwise
    /// ChayMot derives one from the manifest.
    /// </summary>
    public long TranDangTai;
    public Func<bool> GameDangChay;
    /// <summary>
    /// Byte counters for the current phase. _daTai counts hashed bytes while checking and
    /// downloaded compressed bytes while downloading; _daGiai counts decompressed or copied output.
    /// </summary>
    private long _tongTai, _daTai, _tongGiai, _daGiai;
    private int _tongMuc, _xongMuc;
    private string? _viec, _muc;
    private const string ViecKiem = "Đang kiểm tệp";
    /// <summary>
    /// Hex SHA-256 of zero bytes, used to spot empty files that need no download or hashing.
    /// </summary>
    private static readonly string ShaRong = BoCapNhat.Hex(SHA256.HashData(Array.Empty<byte>()));

    public BoTaiGame(ThuMucGame goc, HttpClient http, Uri dayDu)
    { _goc = goc; GameDangChay = () => SolleRia.Game.DangChay(_goc); _http = http; _dayDu = dayDu; }

    public static Task<DayDu?> DocDayDu(HttpClient http, Uri u, CancellationToken huy) =>
        KenhVa.DocJson<DayDu>(http, u, huy, 120);  // danh sách 100k+ mục, có thể lớn → trần rộng

    public string? KiemHopLe(MucTai m)
    {
        // Requires a 64-character hash and a download path before anything else is looked at.
        if (string.IsNullOrEmpty(m.Sha256) || m.Sha256.Length != 64 || string.IsNullOrEmpty(m.Tai))
            return "thiếu sha256 / đường tải";
        // The download path must resolve against the manifest URI through KenhVa.Noi, or the entry
        // is rejected.
        if (KenhVa.Noi(_dayDu, m.Tai) is null) return "đường tải không hợp lệ (phải https cùng máy chủ)";
        if (m.LaPck) return new BoCapNhat(_goc, _http, _dayDu).KiemHopLe(m);
        if (!string.Equals(m.Loai, "tep", StringComparison.OrdinalIgnoreCase)) return "loại mục lạ (" + m.Loai + ")";
        // Backslashes are normalised so the prefix test accepts both separator styles.
        var dd = (m.DuongDan ?? "").Replace('\\', '/');
        if (!dd.StartsWith("element/", StringComparison.OrdinalIgnoreCase)
            && !dd.StartsWith("patcher/", StringComparison.OrdinalIgnoreCase)) return "ngoài element\\ / patcher\\";
        // A null from DuongTep means the path cannot be mapped under the game root, so the entry
        // is refused.
        return _goc.DuongTep(dd) is null ? "đường dẫn không an toàn" : null;
    }

    // ── Lập kế hoạch & điều hành ─────────────────────────

    public long CanTrong(DayDu dd)
    {
        long can = 0;
        // A file counts as needed when its on-disk length differs from the manifest size. A
        // missing file reads as -1, so it is always counted unless the manifest size is also -1.
        foreach (var m in dd.Tep.Where(x => !x.LaPck))
        { var d = _goc.DuongTep(m.DuongDan); var c = d is not null && File.Exists(d) ? new FileInfo(d).Length : -1;
          if (c != m.KichThuoc) can += m.KichThuoc; }
        // Example: two mismatched files of 100 MB and 50 MB plus TepNenLonNhat of 200 MB give 150
        // + 200 + 512 = 862 MB.
        return can + dd.TepNenLonNhat + 512L * 1024 * 1024;
    }

    /// Kho thiếu gói → đọc lại danh sách đầy đủ rồi chạy lần 2.
    public async Task<KeyValuePair<KetQuaCapNhat, DayDu>> Chay(DayDu dd, CheDoTai cd, CancellationToken huy)
    {
        KetQuaCapNhat kq;
        // Only one retry happens; a KhoMatException from the second ChayMot propagates to the
        // caller.
        try { kq = await ChayMot(dd, cd, huy).ConfigureAwait(false); return new(kq, dd); }
        catch (KhoMatException) { var moi = await DocDayDu(_http, _dayDu, huy).ConfigureAwait(false);
            kq = await ChayMot(moi!, cd, huy).ConfigureAwait(false); return new(kq, moi!); }
    }

    private async Task<KetQuaCapNhat> ChayMot(DayDu dd, CheDoTai cd, CancellationToken huy)
    {
        var kq = new KetQuaCapNhat();
        if (dd == null || !dd.SanSang || dd.Tep == null || dd.Tep.Count == 0)
        { kq.Loi.Add("Máy chủ chưa mở bộ cài đầy đủ."); return kq; }
        var mucGoi = BoCapNhat.BoMucGoiThayNguyen(dd.Tep);
        // Each invalid entry is reported, and if any fails the whole run stops before touching
        // disk or network.
        foreach (var m in mucGoi) { var h = KiemHopLe(m); if (h != null) kq.Loi.Add(m.Ten + ": " + h + " — bỏ qua."); }
        if (kq.Loi.Count > 0) return kq;
        // Thrown after validation but before any download, so a running game aborts early; DoiTen
        // checks again before each write.
        if (GameDangChay()) throw new GameDangMoException();
        var game = mucGoi.Where(m => !m.LaPck && !SolleRia.Game.LaTepMid(m.DuongDan)).ToList();
        var pck = mucGoi.Where(m => m.LaPck).ToList();
        var can = await KiemTep(game, cd, huy).ConfigureAwait(false);
        // Entries that KiemTep did not return already match and count as already correct.
        kq.DungSan += game.Count - can.Count;
        // Same headroom formula as CanTrong, but only over the files KiemTep flagged.
        if (can.Count > 0) { KiemChoTrong(can.Sum(m => m.KichThuoc) + dd.TepNenLonNhat + 512L * 1024 * 1024);
            // Example: with TranDangTai at 0 and TepNenLonNhat at 300 MB, NganSach gets 556 MB;
            // the Max keeps the budget at least 1.
            await TaiTheoDong(can, Math.Max(TranDangTai > 0 ? TranDangTai : dd.TepNenLonNhat + 256L * 1024 * 1024, 1), kq, huy).ConfigureAwait(false);
            // Plain-file errors stop the run before pck entries are touched.
            if (kq.Loi.Count > 0) return kq; }
        if (pck.Count > 0)
        { var bo = new BoCapNhat(_goc, _http, _dayDu){SongSong = SongSong, SoLanThu = SoLanThu, ChoThuMs = ChoThuMs, GameDangChay = GameDangChay};
          // Forwards pck progress through this instance's TienDo so listeners see a single stream.
          bo.TienDo += t => TienDo?.Invoke(t);
          var canPck = await bo.KiemMuc(pck, huy).ConfigureAwait(false);
          kq.DungSan += pck.Count - canPck.Count;
          if (canPck.Count > 0) { var kq2 = await bo.TaiVaGhi(canPck, huy).ConfigureAwait(false);
              kq.DaAp += kq2.DaAp; kq.DaTai += kq2.DaTai; kq.DungSan += kq2.DungSan; kq.Loi.AddRange(kq2.Loi); } }
        // Deletions and junk cleanup run only when the whole result reports success.
        if (kq.Xong) BoCapNhat.XoaTheo(_goc, dd.Xoa, dd.Tep, kq);
        if (kq.Xong) BoCapNhat.DonRac(_goc);
        return kq;
    }

    /// Kiểm kích thước trước, rồi băm sha256 từng tệp với đệm lớn.
    private Task<List<MucTai>> KiemTep(List<MucTai> ds, CheDoTai cd, CancellationToken huy) => Task.Run(() =>
    {
        var canBam = new List<KeyValuePair<MucTai, string>>();
        var loi = new List<MucTai>();
        var goi = GoiDaVa.Doc(_goc);
        foreach (var m in ds)
        {
            var p = _goc.DuongTep(m.DuongDan)!;
            var co = File.Exists(p);
            // A present file marked ChiKhiThieu is skipped outright, so it is never rechecked or
            // replaced.
            if (m.ChiKhiThieu && co) continue;
            var dai = co ? new FileInfo(p).Length : -1;
            // A size that differs from the manifest is still accepted when it matches the GoiDaVa
            // record for that path; the hash pass then accepts either hash.
            var dungGoi = co && goi.TryGetValue(m.DuongDan.Replace('\\', '/'), out var mucGoi) && mucGoi.KichThuoc == dai;
            if (!co || (dai != m.KichThuoc && !dungGoi)) loi.Add(m);
            else if (cd != CheDoTai.SuaNhanh) { if (m.KichThuoc == 0 && LaShaRong(m)) continue; canBam.Add(new(m, p)); }
        }
        BatDau(ViecKiem, canBam.Sum(x => x.Key.KichThuoc), canBam.Count, 0);
        using var bao = new System.Threading.Timer(_ => Bao(), null, 250, 250);
        foreach (var (m, p) in canBam)
        {
            huy.ThrowIfCancellationRequested();
            _muc = m.DuongDan;
            // An IOException while reading leaves sha null, which never matches, so the file is
            // downloaded again.
            string? sha; try { sha = BamTep(p, huy); } catch (System.IO.IOException) { sha = null; }
            var khop = string.Equals(sha, m.Sha256, StringComparison.OrdinalIgnoreCase)
                || (sha != null && goi.TryGetValue(m.DuongDan.Replace('\\', '/'), out var mucGoi2)
                    && string.Equals(sha, mucGoi2.Sha256, StringComparison.OrdinalIgnoreCase));
            if (!khop) loi.Add(m);
            Interlocked.Increment(ref _xongMuc);
        }
        Bao();
        return loi;
    }, huy);

    private static bool LaShaRong(MucTai m) => string.Equals(m.Sha256, ShaRong, StringComparison.OrdinalIgnoreCase);

    private string BamTep(string p, CancellationToken huy)
    {
        // FileShare.ReadWrite lets the hash read proceed even if another handle holds the file
        // open for writing.
        using var f = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var doc = new byte[1024 * 1024]; int n;
        while ((n = f.Read(doc, 0, doc.Length)) > 0)
        { huy.ThrowIfCancellationRequested(); sha.AppendData(doc, 0, n); Interlocked.Add(ref _daTai, n); }
        return BoCapNhat.Hex(sha.GetHashAndReset());
    }
    // ── Tải / giải ───────────────────────────────────────

    private async Task TaiTheoDong(List<MucTai> can, long tran, KetQuaCapNhat kq, CancellationToken huy)
    {
        // Gói bằng 0 nên chỉ tạo file rỗng; không tải hay giải các gói "rỗng" trùng SHA.
        Directory.CreateDirectory(_goc.ThuMucTai);
        // ToList copies the selection because items are removed from can inside the loop. The
        // caller's list is shrunk as well.
        foreach (var m in can.Where(x => x.KichThuoc == 0 && LaShaRong(x)).ToList())
        { var d = _goc.DuongTep(m.DuongDan)!; Directory.CreateDirectory(Path.GetDirectoryName(d)!); File.WriteAllBytes(d + BoCapNhat.DuoiTaiMoi, Array.Empty<byte>()); DoiTen(d + BoCapNhat.DuoiTaiMoi, d); kq.DaAp++; can.Remove(m); }
        // Cùng nội dung = cùng sha = một gz, dù khác đường dẫn
        var gom = can.GroupBy(m => m.Sha256.ToLowerInvariant()).Select(g => g.ToList()).OrderByDescending(g => KichNen(g[0])).ToList();
        // The byte total counts each group's compressed size once, but the item count and
        // decompressed total cover every path.
        BatDau("Đang tải game", gom.Sum(g => KichNen(g[0])), can.Count, can.Sum(m => m.KichThuoc));
        var ngan = new NganSach(tran);
        bool mat404 = false;
        using var bao = new System.Threading.Timer(_ => Bao(), null, 250, 250);
        // Assigned to the field so TaiGz can hand the same limiter to TaiDai; it is disposed when
        // this method ends.
        using var _ket = _ketNoi = new SemaphoreSlim(Math.Max(1, SoKetNoi));
        var sem = new SemaphoreSlim(Math.Max(1, SongSong));
        try
        {
            await Task.WhenAll(gom.Select(async g =>
            {
                var nen = KichNen(g[0]);
                await sem.WaitAsync(huy).ConfigureAwait(false);
                // The group slot is taken before budget bytes are requested. The budget is
                // returned only if Xin succeeded, since Tra sits in the inner finally.
                try { await ngan.Xin(nen, huy).ConfigureAwait(false);
                    try { await TaiMotNhom(g, huy).ConfigureAwait(false); lock (kq) { kq.DaTai++; kq.DaAp += g.Count; } }
                    finally { ngan.Tra(nen); }
                }
                catch (OperationCanceledException) when (huy.IsCancellationRequested) { throw; }
                catch (KhoMatException e) { mat404 = true; lock (kq.Loi) kq.Loi.Add(e.Message); }
                catch (Exception e) { lock (kq.Loi) kq.Loi.Add(g[0].DuongDan + ": " + e.Message); }
                finally { sem.Release(); }
            })).ConfigureAwait(false);
        }
        finally { sem.Dispose(); }
        // Throwing after every group finishes lets completed groups keep their results before Chay
        // retries.
        Bao(); if (mat404) throw new KhoMatException(kq.Loi.Count + " tệp");
    }

    /// Ngân sách byte nén được tải cùng lúc.
    private sealed class NganSach
    {
        private readonly long _tran; private long _dang;
        private readonly object _k = new();
        private TaskCompletionSource<bool> _bao = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public NganSach(long tran) => _tran = tran;
        public async Task Xin(long n, CancellationToken huy)
        {
            while (true)
            {
                Task cho;
                lock (_k)
                {
                    // Admits a request when it fits, or when nothing is outstanding. So a single
                    // group larger than the cap still runs, alone. Example: cap 100, 80 in use,
                    // request 30 waits; after Tra(80) it is admitted.
                    if (_dang == 0 || _dang + n <= _tran) { _dang += n; return; }
                    cho = _bao.Task;
                }
                // The wait is woken by Tra, then the loop re-checks, since several waiters may
                // compete for the freed bytes.
                await cho.WaitAsync(huy).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Swaps in a fresh completion source under the lock, then completes the old one outside
        /// it, waking every current waiter.
        /// </summary>
        public void Tra(long n) { TaskCompletionSource<bool> cu; lock (_k) { _dang -= n; cu = _bao; _bao = new(TaskCreationOptions.RunContinuationsAsynchronously); } cu.TrySetResult(true); }
    }

    /// <summary>
    /// Falls back to the uncompressed size when the compressed size is unknown, never below 1, so
    /// budgets and progress stay positive.
    /// </summary>
    private static long KichNen(MucTai m) => m.KichThuocNen > 0 ? m.KichThuocNen : Math.Max(1, m.KichThuoc);

    private async Task TaiMotNhom(List<MucTai> g, CancellationToken huy)
    {
        var m = g[0]; _muc = m.DuongDan;
        // The gz is named by the lowercased hash, so groups with the same content share one file
        // name.
        var gz = Path.Combine(_goc.ThuMucTai, m.Sha256.ToLowerInvariant() + ".gz");
        var dau = _goc.DuongTep(m.DuongDan)!;
        int lan = 1;
        while (true)
        {
            await TaiGz(m, gz, huy).ConfigureAwait(false);
            // Corrupt data or IO errors delete the gz and take its bytes back out of progress,
            // then download again. On the SoLanThu-th attempt the filter fails and the exception
            // escapes.
            try { await Task.Run(() => GiaiNenVao(gz, m, dau, huy), huy).ConfigureAwait(false); break; }
            catch (Exception e) when ((e is InvalidDataException or IOException) && lan < SoLanThu)
            { XoaTep(gz); Interlocked.Add(ref _daTai, -KichNen(m)); }
            lan++;
        }
        XoaTep(gz);
        foreach (var c in g.Skip(1))
        {
            huy.ThrowIfCancellationRequested();
            var d = _goc.DuongTep(c.DuongDan)!; Directory.CreateDirectory(Path.GetDirectoryName(d)!);
            // The other paths get a copy of the verified first file, written to a temp name and
            // renamed like the original.
            var t = d + BoCapNhat.DuoiTaiMoi; File.Copy(dau, t, true);
            DoiTen(t, d);
            Interlocked.Add(ref _daGiai, c.KichThuoc); Interlocked.Increment(ref _xongMuc);
        }
    }

    private void GiaiNenVao(string gz, MucTai m, string dich, CancellationToken huy)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dich)!);
        var tam = dich + BoCapNhat.DuoiTaiMoi;
        long ghi = 0;
        try
        {
            string sha;
            using (var vao = new System.IO.Compression.GZipStream(new FileStream(gz, FileMode.Open, FileAccess.Read, FileShare.Read, 64*1024), System.IO.Compression.CompressionMode.Decompress))
            using (var ra = new FileStream(tam, FileMode.Create, FileAccess.Write, FileShare.None, 64*1024))
            using (var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var doc = new byte[1048576]; int n;
                while ((n = vao.Read(doc, 0, doc.Length)) > 0)
                {
                    huy.ThrowIfCancellationRequested();
                    // Checked before writing, so output never exceeds the limit TaiCoGioiHan
                    // derives from the manifest size.
                    if (n > TaiCoGioiHan.GioiHan(m.KichThuoc, TaiCoGioiHan.TepGameToiDa) - ghi)
                        throw new InvalidDataException("Giải nén vượt kích thước cho phép.");
                    sha256.AppendData(doc, 0, n); ra.Write(doc, 0, n); ghi += n;
                    Interlocked.Add(ref _daGiai, n);
                }
                // Flushes to disk before the rename so the target never points at unwritten data.
                ra.Flush(true);
                sha = BoCapNhat.Hex(sha256.GetHashAndReset());
            }
            // Both hash and exact length must match; the InvalidDataException feeds the retry in
            // TaiMotNhom.
            if (!string.Equals(sha, m.Sha256, StringComparison.OrdinalIgnoreCase) || ghi != m.KichThuoc)
                throw new InvalidDataException(m.DuongDan + ": nội dung tải về không khớp sha256.");
            DoiTen(tam, dich);
        }
        catch { Interlocked.Add(ref _daGiai, -ghi); XoaTep(tam); throw; }
        Interlocked.Increment(ref _xongMuc);
    }

    /// Game phải đóng trước khi ghi đè; kiểm ngay trước lần đổi tên.
    private void DoiTen(string tam, string dich)
    {
        if (GameDangChay()) throw new GameDangMoException();
        // File.Move with overwrite can fail on a read-only target, so the flag is cleared first.
        if (File.Exists(dich))  // bỏ cờ read-only trước khi ghi đè
        {
            var a = File.GetAttributes(dich);
            if ((a & FileAttributes.ReadOnly) != 0) File.SetAttributes(dich, a & ~FileAttributes.ReadOnly);
        }
        File.Move(tam, dich, true);
    }

    private async Task TaiGz(MucTai m, string gz, CancellationToken huy)
    {
        long co = KichNen(m);
        if (File.Exists(gz))
        {
            // An existing gz is reused whenever the compressed size is unknown, and only on an
            // exact length match otherwise; reuse still counts its bytes as downloaded.
            if (m.KichThuocNen <= 0) { Interlocked.Add(ref _daTai, co); return; }
            if (new FileInfo(gz).Length == m.KichThuocNen) { Interlocked.Add(ref _daTai, co); return; }
        }
        XoaTep(gz);
        var u = KenhVa.Noi(_dayDu, m.Tai!);
        long tran = TaiCoGioiHan.GioiHan(m.KichThuocNen, TaiCoGioiHan.TepGameToiDa);
        // TaiDai gets the shared connection semaphore and a size cap from TaiCoGioiHan, and
        // reports bytes into _daTai as they arrive.
        await TaiDai.Tai(_http, u!, gz, m.KichThuocNen, _ketNoi, SoKetNoi, SoLanThu, ChoThuMs,
            tran, n => Interlocked.Add(ref _daTai, n), huy).ConfigureAwait(false);
    }
    private static void XoaTep(string f) { try { if (File.Exists(f)) File.Delete(f); } catch (Exception) { } }

    private void KiemChoTrong(long can)
    {
        try
        {
            var o = new DriveInfo(Path.GetPathRoot(_goc.Goc)!);
            // An unready drive skips the check, and an ArgumentException while building DriveInfo
            // is ignored, so only a known shortfall stops the run.
            if (o.IsReady && o.AvailableFreeSpace < can)
                throw new IOException("Ổ " + o.Name + " còn " + BoCapNhat.KichChu(o.AvailableFreeSpace)
                    + ", cần khoảng " + BoCapNhat.KichChu(can) + " để tải game.");
        }
        catch (ArgumentException) { }
    }

    // ── Tiến độ: chỉ nhóm đã tải xong mới được tính ──────

    private void BatDau(string viec, long tongTai, int tongMuc, long tongGiai)
    {
        _viec = viec; _muc = null;
        Interlocked.Exchange(ref _tongTai, tongTai); Interlocked.Exchange(ref _daTai, 0);
        Interlocked.Exchange(ref _tongGiai, tongGiai); Interlocked.Exchange(ref _daGiai, 0);
        _tongMuc = tongMuc; _xongMuc = 0;
        // Clearing the samples keeps speed from spanning two phases.
        lock (_mau) _mau.Clear();
        Bao();
    }

    private readonly Queue<KeyValuePair<DateTime, long>> _mau = new();
    private void Bao()
    {
        var cb = TienDo; if (cb == null) return;
        var da = Interlocked.Read(ref _daTai); double toc = 0;
        lock (_mau)
        {
            var now = DateTime.UtcNow; _mau.Enqueue(new(now, da));
            while (_mau.Count > 2 && (now - _mau.Peek().Key).TotalSeconds > 4) _mau.Dequeue();
            var cu = _mau.Peek(); var dt = (now - cu.Key).TotalSeconds;
            // Below 0.2 s of history the speed stays 0 to avoid wild values.
            if (dt > .2) toc = Math.Max(0, (da - cu.Value) / dt);
        }
        // LaTai is false only while the phase is the file check.
        cb(new TienDo { Viec = _viec, Muc = _muc, TongByte = Interlocked.Read(ref _tongTai), DaByte = da,
            TongMuc = _tongMuc, XongMuc = _xongMuc, TocDo = toc,
            TongPhu = Interlocked.Read(ref _tongGiai), DaPhu = Interlocked.Read(ref _daGiai), LaTai = _viec != ViecKiem });
    }
}
