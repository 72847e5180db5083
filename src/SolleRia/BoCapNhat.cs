/*
 * Runs one update or repair of a game install against a patch manifest (BanVa). LamTheo drives
 * every entry point. It first recovers half-written .pck files and swaps entries of broken packs
 * for whole packs. It then hashes each item on disk to find the ones that differ, and tries two
 * cheaper routes: re-keying protected files in place, and rebuilding from .lcz packages. Whatever
 * is still missing is downloaded as .gz into ThuMucTai, and nothing is written into the game until
 * every download has succeeded. The write order is plain files, then pack entries in batches, then
 * bao-ve.cfg last. Progress counters are shared instance fields, reset by BatDau at each phase and
 * reported by a 250 ms timer through Bao.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NpcEditor.DuLieu;

namespace SolleRia;

/// <summary>
/// Progress counters, the speed samples and _ketNoi are per-instance fields that every phase
/// overwrites, so two runs on one instance would share them.
/// </summary>
public sealed class BoCapNhat
{
    /// <summary>
    /// Game folder layout; resolves relative manifest paths through DuongTep, which returns null
    /// for paths it refuses.
    /// </summary>
    private readonly ThuMucGame _goc;
    private readonly HttpClient _http;
    /// <summary>
    /// Manifest address; relative download paths and the full-set manifest are resolved against it
    /// through KenhVa.Noi.
    /// </summary>
    private readonly Uri _manifest;
    /// <summary>
    /// Connection limiter passed to TaiDai.Tai; each download phase creates it with SoKetNoi slots
    /// and disposes it afterwards, so TaiMot works only while a phase has set it.
    /// </summary>
    private SemaphoreSlim? _ketNoi;
    /// <summary>
    /// The constructor replaces this with a Game.DangChay check; it is called right before game
    /// files are written or deleted, and a true result throws GameDangMoException.
    /// </summary>
    public Func<bool>? GameDangChay = null!; // Mặc định kiểm game đang chạy.
    /// <summary>Giao khóa mã hóa tệp theo số khóa — bởi Launcher (đã xác thực phiên).</summary>
    public Func<int, CancellationToken, Task<byte[]?>>? XinKhoa;
    /// <summary>
    /// _tongByte and _daByte are the current phase's total and done bytes, reset by BatDau;
    /// _byteMang counts network bytes for the whole run and is reset only in LamTheo.
    /// </summary>
    private long _tongByte, _daByte, _byteMang;
    /// <summary>
    /// Item totals for the current phase; _xongMuc is bumped from parallel download tasks through
    /// Interlocked.
    /// </summary>
    private int _tongMuc, _xongMuc;
    /// <summary>
    /// Marks the download phases so the progress receiver can tell downloading from checking or
    /// writing.
    /// </summary>
    private bool _laTai;
    private string _viec = "", _muc = "";
    /// <summary>
    /// Suffix for rebuild and re-key output; the file is moved onto its final .gz name only after
    /// it verifies, and DonRac sweeps leftovers.
    /// </summary>
    private const string DuoiDung = ".dung";
    /// <summary>Tệp đã giải xong chờ thay.</summary>
    public const string DuoiTaiMoi = ".tai-moi";
    public event Action<TienDo>? TienDo;

    /// <summary>Danh sách mục phải cài, trừ mục trong gói khi chính gói đó được thay nguyên gói ở bản mới hơn hoặc bằng.</summary>
    internal static List<MucTai> BoMucGoiThayNguyen(IEnumerable<MucTai> tat)
    {
        // Items with LaPck are entries inside a pack; items without LaPck whose path ends in .pck
        // replace the whole pack.
        var ds = tat as List<MucTai> ?? tat.ToList();
        // Maps each whole-pack path, with slashes normalised, to the highest TuBan among its
        // whole-pack items.
        var caGoi = ds.Where(m => !m.LaPck && (m.DuongDan ?? "").EndsWith(".pck", StringComparison.OrdinalIgnoreCase))
            .GroupBy(m => m.DuongDan.Replace('\\', '/'), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Max(m => m.TuBan), StringComparer.OrdinalIgnoreCase);
        // With no whole-pack items the input comes back unchanged (the same instance when it was
        // already a List).
        if (caGoi.Count == 0) return ds;
        // An inner entry is kept only if its pack is not replaced whole, or if it is newer than
        // that replacement; e.g. pack replaced at TuBan 5 drops an entry at 4 or 5 but keeps one
        // at 6.
        return ds.Where(m => !m.LaPck || !caGoi.TryGetValue((m.Pck ?? "").Replace('\\', '/'), out var tren) || m.TuBan > tren).ToList();
    }

    /// <summary>
    /// SongSong caps parallel downloads, SoLanThu is the attempt count, ChoThuMs the base retry
    /// delay (multiplied by the attempt number), SoKetNoi the connection slots; the semaphores
    /// clamp values below 1 to 1.
    /// </summary>
    public int SongSong = 4, SoLanThu = 4, ChoThuMs = 1000, SoKetNoi = 6;
    /// <summary>
    /// Uncompressed bytes gathered before a pack batch is written; the check runs after an entry is
    /// added, so a batch can exceed this by one entry.
    /// </summary>
    public long TranLo = 128 * 1024 * 1024;
    /// <summary>
    /// Samples of (time, _daByte) used by Bao to compute speed over a short window.
    /// </summary>
    private readonly Queue<KeyValuePair<DateTime, long>> _mau = new();

    public BoCapNhat(ThuMucGame goc, HttpClient http, Uri manifest)
    { _goc = goc; GameDangChay = () => Game.DangChay(_goc); _http = http; _manifest = manifest; }

    /// <summary>Bản đã cài tại máy; cao hơn bản trên máy chủ thì coi như chưa cài (0).</summary>
    public static int BanDaCai(BanVa bv, TrangThaiCai tt)
        => tt.PhienBanClient > bv.PhienBan ? 0 : tt.PhienBanClient;

    /// <summary>Chỉ các mục trong bản vá mới hơn bản đã cài tại máy.</summary>
    public static List<MucTai> MucMoi(BanVa bv, int daCai)
        => BoMucGoiThayNguyen((bv.Tep ?? new()).Where(m => m.LaPck || !Game.LaTepMid(m.DuongDan))).Where(m => m.TuBan > daCai).ToList();

    /// <summary>
    /// Normal update: only items and deletions whose TuBan is above the installed version are
    /// considered.
    /// </summary>
    public Task<KetQuaCapNhat> CapNhatLen(BanVa bv, TrangThaiCai tt, CancellationToken huy)
    {
        // For example daCai 3 keeps items with TuBan 4 and above; a client newer than the server
        // gives 0, so every item is checked and KiemMuc drops those already correct.
        var daCai = BanDaCai(bv, tt);
        return LamTheo(bv, tt, MucMoi(bv, daCai),
            (bv.Xoa ?? new()).Where(x => x.TuBan > daCai).ToList(), huy);
    }

    /// <summary>Sửa lỗi = chạy lại vòng cập nhật đối chiếu từng mục. Mục còn nguyên thì KiemMuc bỏ qua — không tải cả bản.</summary>
    public Task<KetQuaCapNhat> SuaLoi(BanVa bv, TrangThaiCai tt, CancellationToken huy)
        => LamTheo(bv, tt,
            BoMucGoiThayNguyen((bv.Tep ?? new()).Where(m => m.LaPck || !Game.LaTepMid(m.DuongDan))),
            (bv.Xoa ?? new()).ToList(), huy);

    /// <summary>Tải lại bản gốc cho các tệp drm theo tên.</summary>
    public Task<KetQuaCapNhat> TaiLaiDrm(BanVa bv, TrangThaiCai tt, IEnumerable<string> tenHong, CancellationToken huy)
    {
        // Names are matched by bare file name, case-insensitively; an empty set returns an empty
        // result without touching disk.
        var ten = new HashSet<string>(tenHong ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        if (ten.Count == 0) return Task.FromResult(new KetQuaCapNhat());
        // Chỉ mục ngoài gói.
        var ds = (bv.Tep ?? new()).Where(m => !m.LaPck && ten.Contains(Path.GetFileName((m.DuongDan ?? "").Replace('\\', '/')))).ToList();
        // When nothing in the manifest matches, the result is empty and no phase runs.
        return ds.Count == 0 ? Task.FromResult(new KetQuaCapNhat()) : LamTheo(bv, tt, ds, new(), huy);
    }

    /// <summary>Sửa đúng các mục đang lệch.</summary>
    public Task<KetQuaCapNhat> SuaTep(BanVa bv, TrangThaiCai tt, IEnumerable<MucTai> lech, CancellationToken huy)
    {
        // Null entries are dropped; an empty list returns an empty result at once.
        var ds = (lech ?? Enumerable.Empty<MucTai>()).Where(m => m != null).ToList();
        return ds.Count == 0 ? Task.FromResult(new KetQuaCapNhat()) : LamTheo(bv, tt, ds, new(), huy);
    }

    /// <summary>
    /// A pack counts as broken when it is missing or GoiPck.Mo throws while opening it.
    /// </summary>
    private static bool GoiHong(string pck)
    {
        if (!File.Exists(pck)) return true;
        try { GoiPck.Mo(pck); return false; }
        catch { return true; }
    }

    /// <summary>Đường dẫn là chính gói hoặc một phần .pkx của gói.</summary>
    private static bool KhopGoi(string duong, string pck)
    {
        // Both sides are compared with forward slashes and case-insensitively.
        var a = duong.Replace('\\', '/');
        var b = pck.Replace('\\', '/');
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
        if (!b.EndsWith(".pck", StringComparison.OrdinalIgnoreCase)) return false;
        // For element/a.pck this is element/a.pkx; element/a.pkx and element/a.pkx1 match,
        // element/a.pkxz does not.
        var pkx = b[..^4] + ".pkx";
        if (!a.StartsWith(pkx, StringComparison.OrdinalIgnoreCase)) return false;
        var duoi = a[pkx.Length..];
        return duoi.Length == 0 || int.TryParse(duoi, out _);
    }

    /// <summary>Gói mất hoặc hỏng thì thay mục trong gói bằng nguyên gói từ bộ đầy đủ.</summary>
    private async Task<List<MucTai>> ThemGoiThieu(BanVa bv, List<MucTai> ds, CancellationToken huy)
    {
        // Collects the packs that the inner entries in ds point into.
        var goi = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in ds)
            if (m.LaPck && !string.IsNullOrEmpty(m.Pck)) goi.Add(m.Pck.Replace('\\', '/'));
        var thieu = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in goi)
        {
            // Paths that DuongTep rejects are skipped rather than treated as broken.
            var duong = _goc.DuongTep(p);
            if (duong != null && GoiHong(duong)) thieu.Add(p);
        }
        if (thieu.Count == 0) return ds;
        // Packs that ds already replaces whole need no extra fetch.
        foreach (var m in ds)
            if (!m.LaPck && (m.DuongDan ?? "").EndsWith(".pck", StringComparison.OrdinalIgnoreCase))
                thieu.Remove(m.DuongDan.Replace('\\', '/'));
        if (thieu.Count == 0) return ds;
        List<MucTai> nguyenGoi;
        try
        {
            // The full-set manifest comes from bv.BoCai, or from the default path when that is
            // blank, resolved against the manifest address.
            var noi = KenhVa.Noi(_manifest, string.IsNullOrWhiteSpace(bv.BoCai) ? "/va/day-du.json" : bv.BoCai);
            if (noi == null) return ds;
            // Any failure to resolve or read the full set falls back to the original list; the
            // whole stage is a best effort.
            var dayDu = await BoTaiGame.DocDayDu(_http, noi, huy).ConfigureAwait(false);
            if (dayDu?.Tep == null) return ds;
            // Takes the whole-pack item and its .pkx parts for each broken pack.
            nguyenGoi = dayDu.Tep.Where(m => !m.LaPck && m.DuongDan != null && thieu.Any(p => KhopGoi(m.DuongDan, p))).ToList();
        }
        catch (OperationCanceledException) when (huy.IsCancellationRequested) { throw; }
        catch { return ds; }
        if (nguyenGoi.Count == 0) return ds;
        // Inner entries of broken packs are swapped out: ds loses them, and all of them are
        // re-added from bv.Tep after the whole pack. BoMucGoiThayNguyen then keeps only those
        // newer than the replacement.
        Func<MucTai, bool> vaoGoiThieu = m => m.LaPck && !string.IsNullOrEmpty(m.Pck) && thieu.Contains(m.Pck.Replace('\\', '/'));
        var trongGoi = (bv.Tep ?? new()).Where(vaoGoiThieu).ToList();
        var rs = new List<MucTai>(nguyenGoi.Count + ds.Count + trongGoi.Count);
        // Whole packs come first in the list.
        rs.AddRange(nguyenGoi);
        rs.AddRange(ds.Where(m => !vaoGoiThieu(m)));
        rs.AddRange(trongGoi);
        return rs;
    }

    private async Task<KetQuaCapNhat> LamTheo(BanVa bv, TrangThaiCai tt, List<MucTai> ds, List<MucXoa> xoa, CancellationToken huy)
    {
        // Recovery must happen before hashing, or KiemMuc would read half-written packs and flag
        // entries that are merely interrupted.
        KhoiPhucGoiDo();
        Interlocked.Exchange(ref _byteMang, 0);   // bytes tải của riêng lần chạy này
        ds = await ThemGoiThieu(bv, ds, huy).ConfigureAwait(false);
        // Filtered again because ThemGoiThieu may have added whole packs that supersede inner
        // entries.
        ds = BoMucGoiThayNguyen(ds);
        // sai holds every item whose local SHA-256 differs from the manifest.
        var sai = await KiemMuc(ds, huy).ConfigureAwait(false);
        // Both repair stages leave verified .gz files in ThuMucTai; sai keeps those items, and
        // TaiMot later finds the .gz and skips the network.
        await DoiKhoaTaiCho(sai, huy).ConfigureAwait(false);
        await DungTuGoiNen(bv, sai, huy).ConfigureAwait(false);
        var kq = sai.Count == 0 ? new KetQuaCapNhat() : await TaiVaGhi(sai, huy).ConfigureAwait(false);
        // Items that were already correct count as done; e.g. 10 items with 3 wrong adds 7.
        kq.DungSan += ds.Count - sai.Count;
        kq.ByteTai = Interlocked.Read(ref _byteMang);
        // Deletions run only after a fully successful write, and only if some listed file actually
        // exists.
        if (kq.Xong && CoTepXoa(_goc, xoa))
        {
            if (GameDangChay!()) throw new GameDangMoException();
            XoaTheo(_goc, xoa, bv.Tep, kq);
        }
        // State and ban-client.dat are saved only on success, so a failed run leaves the old
        // version and the next update retries the same items.
        if (kq.Xong)
        {
            tt.DaCaiClient(bv.PhienBan, bv.TenBan);
            tt.CapNhatLuc = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            tt.Luu();
            GhiBanClient(_goc, bv.PhienBan);
            // Runs last because it removes every .gz, including downloads reusable by a retry.
            DonRac(_goc);
        }
        return kq;
    }

    /// <summary>Mục sai có bản nén (.lcz) thì tải bản nén rồi dựng lại .gz từ đó.</summary>
    private async Task DungTuGoiNen(BanVa bv, List<MucTai> sai, CancellationToken huy)
    {
        // Needs both a key source and compressed packages in the manifest.
        if (XinKhoa == null || bv.TepNen.Count == 0) return;
        var viec = new List<KeyValuePair<MucTai, MucTai>>();
        foreach (var m in sai.Where(x => !x.LaPck && x.DuongDan != null))
        {
            // The package for an item is looked up under its own path plus .lcz.
            var ten = m.DuongDan.Replace('\\', '/') + ".lcz";
            var nen = bv.TepNen.FirstOrDefault(x => string.Equals((x.DuongDan ?? "").Replace('\\', '/'), ten, StringComparison.OrdinalIgnoreCase));
            // An existing .gz for the target is left to TaiMot to verify, so no package is fetched
            // for it.
            var coGz = File.Exists(Path.Combine(_goc.ThuMucTai, m.Sha256.ToLowerInvariant() + ".gz"));
            // The package entry itself must pass KiemHopLe before it is used.
            if (nen != null && !coGz && KiemHopLe(nen) == null) viec.Add(new KeyValuePair<MucTai, MucTai>(m, nen));
        }
        if (viec.Count == 0) return;
        Directory.CreateDirectory(_goc.ThuMucTai);
        // The progress total is the package download size from KichTai.
        BatDau("Đang tải", viec.Sum(v => KichTai(v.Value)), viec.Count, laTai: true);
        // Keys are cached by key number for this stage only and wiped in the finally block.
        var khoa = new Dictionary<int, byte[]?>();
        try
        {
            using (new Timer(_ => Bao(), null, 250, 250))
            using (_ketNoi = new SemaphoreSlim(Math.Max(1, SoKetNoi)))
            {
                foreach (var v in viec)
                {
                    // Items are rebuilt one at a time, in order.
                    huy.ThrowIfCancellationRequested();
                    _muc = v.Key.Ten;
                    try { await DungMot(v.Key, v.Value, khoa, huy).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is not OperationCanceledException || !huy.IsCancellationRequested) { }
                    Interlocked.Increment(ref _xongMuc);
                }
            }
        }
        finally
        {
            foreach (var b in khoa.Values) if (b != null) CryptographicOperations.ZeroMemory(b);
        }
        Bao();
    }

    private async Task DungMot(MucTai m, MucTai nen, Dictionary<int, byte[]?> khoa, CancellationToken huy)
    {
        // The target uses the same sha-named .gz that TaiMot and GhiTep use.
        var dich = Path.Combine(_goc.ThuMucTai, m.Sha256.ToLowerInvariant() + ".gz");
        var tam = dich + DuoiDung;
        // A valid .gz already present means there is nothing to do.
        if (File.Exists(dich) && KiemGz(dich, m)) return;
        // TaiMot fetches and verifies the package under the package item's own sha name.
        var tai = await TaiMot(nen, huy).ConfigureAwait(false);
        try
        {
            using (var vao = new GZipStream(new FileStream(tai, FileMode.Open, FileAccess.Read, FileShare.Read), CompressionMode.Decompress))
            {
                var dau = GoiNen.DocDau(vao);
                // The package header must name the same original size and target SHA-256 as the
                // item, or it is not used.
                if (dau == null || dau.CoGoc != m.KichThuoc || !string.Equals(dau.ShaDich, m.Sha256, StringComparison.OrdinalIgnoreCase)) return;
                // Failed key requests are cached as null as well, so one key number is requested
                // at most once per stage.
                if (!khoa.TryGetValue(dau.KhoaSo, out var k))
                    khoa[dau.KhoaSo] = k = await XinKhoa!(dau.KhoaSo, huy).ConfigureAwait(false);
                if (k == null) return;
                await Task.Run(() =>
                {
                    // NoCompression keeps the gzip framing that KiemGz and GhiTep read without
                    // spending CPU on compression.
                    using var ra = new GZipStream(new FileStream(tam, FileMode.Create, FileAccess.Write, FileShare.None), CompressionLevel.NoCompression);
                    GoiNen.Mo(vao, dau, k, ra);
                }, huy).ConfigureAwait(false);
            }
            // Only output that matches the item's hash and size replaces the target.
            if (KiemGz(tam, m)) File.Move(tam, dich, overwrite: true);
        }
        finally
        {
            // The temp output and the downloaded package are removed whatever happened.
            try { if (File.Exists(tam)) File.Delete(tam); }
            catch { }
            try { File.Delete(tai); }
            catch { }
        }
    }

    /// <summary>Tệp bảo vệ chỉ lệch khóa thì đổi khóa tại chỗ thay vì tải lại cả tệp.</summary>
    private async Task DoiKhoaTaiCho(List<MucTai> sai, CancellationToken huy)
    {
        // Re-keying needs the key source, a changed bao-ve.cfg among the wrong items, and the old
        // cfg still on disk.
        if (XinKhoa == null) return;
        var cfg = sai.FirstOrDefault(LaCfgDrm);
        var cu = Path.Combine(_goc.Element, "bao-ve.cfg");
        if (cfg == null || KiemHopLe(cfg) != null || !File.Exists(cu)) return;
        CfgDrm? cuDoc, moi;
        try
        {
            // Reads the old keys, then downloads and reads the new cfg; the downloaded .gz stays
            // in ThuMucTai and is reused when the cfg itself is written later.
            cuDoc = DocCfgDrm(File.ReadAllLines(cu));
            Directory.CreateDirectory(_goc.ThuMucTai);
            string gz;
            using (_ketNoi = new SemaphoreSlim(Math.Max(1, SoKetNoi)))
                gz = await TaiMot(cfg, huy);
            using var vao = new GZipStream(File.OpenRead(gz), CompressionMode.Decompress);
            using var sr = new StreamReader(vao);
            moi = DocCfgDrm(sr.ReadToEnd().Split('\n'));
        }
        catch (OperationCanceledException) when (huy.IsCancellationRequested) { throw; }
        catch { return; }
        var viec = new List<ViecDoiKhoa>();
        // Candidates are plain, valid, wrong items other than the cfg.
        foreach (var m in sai.Where(x => !x.LaPck && x.DuongDan != null && !LaCfgDrm(x) && KiemHopLe(x) == null))
        {
            var ten = Path.GetFileName(m.DuongDan.Replace('\\', '/'));
            // The file must be listed in both the old and the new cfg.
            if (!cuDoc.Tep.TryGetValue(ten, out var k1) || !moi.Tep.TryGetValue(ten, out var k2)) continue;
            if (k1.Key == k2.Key && k1.Value.AsSpan().SequenceEqual(k2.Value)) continue; // cùng khóa vẫn sai → đổi khóa không cứu được.
            var tep = _goc.DuongTep(m.DuongDan);
            // Re-keying keeps the length, so the local file must already have the target size.
            if (tep == null || !File.Exists(tep) || new FileInfo(tep).Length != m.KichThuoc) continue;
            var gzMuc = Path.Combine(_goc.ThuMucTai, m.Sha256.ToLowerInvariant() + ".gz");
            // An already verified .gz for the item makes re-keying unnecessary.
            if (File.Exists(gzMuc) && KiemGz(gzMuc, m)) continue;
            viec.Add(new ViecDoiKhoa { Muc = m, Tep = tep, Dich = gzMuc, Cu = k1, Moi = k2 });
        }
        if (viec.Count == 0) return;
        try
        {
            Directory.CreateDirectory(_goc.ThuMucTai);
            // Space is checked for the largest file only, because files are re-keyed one at a
            // time; a shortage ends the stage quietly.
            KiemChoTrong(viec.Max(v => v.Muc.KichThuoc));
        }
        catch (IOException) { return; }
        // Progress counts at least one byte per item, so zero-length files still move the bar.
        BatDau("Đang đổi khóa dữ liệu", viec.Sum(v => Math.Max(1L, v.Muc.KichThuoc)), viec.Count);
        var cache = new Dictionary<int, byte[]?>();
        try
        {
            using var _ = new Timer(_ => Bao(), null, 250, 250);
            foreach (var v in viec)
            {
                huy.ThrowIfCancellationRequested();
                _muc = v.Muc.Ten;
                try
                {
                    // Looks up the old and new key numbers; a key missing for either one skips
                    // this file.
                    var k1 = await LayKhoa(v.Cu.Key, cache, huy);
                    var k2 = await LayKhoa(v.Moi.Key, cache, huy);
                    // Hỏng một tệp không được làm sai cả loạt.
                    if (k1 != null && k2 != null) await Task.Run(() => DoiMot(v, k1, k2, huy), huy);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !huy.IsCancellationRequested) { }
                Interlocked.Increment(ref _xongMuc);
            }
        }
        finally
        {
            foreach (var b in cache.Values) if (b != null) CryptographicOperations.ZeroMemory(b);
        }
        Bao();
    }

    /// <summary>
    /// Returns the key for a number, asking XinKhoa at most once per cache.
    /// </summary>
    private async Task<byte[]?> LayKhoa(int khoaSo, Dictionary<int, byte[]?> cache, CancellationToken huy)
    {
        if (cache.TryGetValue(khoaSo, out var da)) return da;
        byte[]? k;
        // Errors other than our own cancellation become a missing key.
        try { k = await XinKhoa!(khoaSo, huy); }
        catch (OperationCanceledException) when (huy.IsCancellationRequested) { throw; }
        catch { k = null; }
        // Only 32-byte keys are accepted; any other length is treated as missing.
        if (k is { Length: not 32 }) k = null;
        cache[khoaSo] = k; // Kể cả lỗi — không hỏi lại từng tệp.
        return k;
    }

    /// <summary>Bỏ khóa cũ, mã khóa mới theo CTR, ghi ra .gz cạnh các bản tải.</summary>
    private void DoiMot(ViecDoiKhoa v, byte[] k1, byte[] k2, CancellationToken huy)
    {
        // Output goes to a temp name and is promoted only after the hash check.
        var dich = v.Dich + DuoiDung;
        // Works in 1 MiB blocks.
        const int kich = 1 << 20;
        var dem = new byte[kich];
        var dongKhoa = new byte[kich];
        var ok = false;
        try
        {
            using (var fs = new FileStream(v.Tep, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                using (var ra = new GZipStream(new FileStream(dich, FileMode.Create, FileAccess.Write, FileShare.None), CompressionLevel.NoCompression))
                {
                    long muc = 0;
                    int n;
                    // muc is the byte offset, which keeps both CTR keystreams aligned with the
                    // data across blocks.
                    while ((n = fs.Read(dem, 0, kich)) > 0)
                    {
                        huy.ThrowIfCancellationRequested();
                        Array.Clear(dongKhoa, 0, n);
                        // Removing the old key and applying the new one are both XORs, so the two
                        // keystreams are combined into dongKhoa first and then applied to the data once.
                        // dongKhoa is cleared before each block because Xor accumulates into it.
                        MaHoaCtr.Xor(k1, v.Cu.Value, muc, dongKhoa, 0, n);
                        MaHoaCtr.Xor(k2, v.Moi.Value, muc, dongKhoa, 0, n);
                        // Applies the combined keystream to the data in one pass.
                        for (var i = 0; i < n; i++) dem[i] ^= dongKhoa[i];
                        // The hash covers the re-keyed bytes, which must match the item's manifest
                        // SHA-256.
                        sha.AppendData(dem, 0, n);
                        ra.Write(dem, 0, n);
                        muc += n;
                        Interlocked.Add(ref _daByte, n);
                    }
                    // A file that changed length while being read fails this check.
                    ok = muc == v.Muc.KichThuoc;
                }
                // Read after the gzip stream has been closed, so the output is complete before the
                // move.
                ok = ok && string.Equals(Convert.ToHexString(sha.GetHashAndReset()), v.Muc.Sha256, StringComparison.OrdinalIgnoreCase);
            }
            if (ok) File.Move(dich, v.Dich, overwrite: true);
        }
        finally
        {
            // Wipes the combined keystream buffer; the temp file is removed if it was not moved.
            CryptographicOperations.ZeroMemory(dongKhoa);
            try { if (File.Exists(dich)) File.Delete(dich); }
            catch { }
        }
    }

    /// <summary>Khóa theo tệp đọc từ <c>bao-ve.cfg</c>.</summary>
    internal sealed class CfgDrm
    {
        /// <summary>
        /// Default key number for tep lines that give none; a khoa_so line overrides it.
        /// </summary>
        public int KhoaSo = 1;
        /// <summary>
        /// File name (case-insensitive) mapped to its key number and 16-byte key.
        /// </summary>
        public readonly Dictionary<string, KeyValuePair<int, byte[]>> Tep = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class ViecDoiKhoa
    {
        /// <summary>
        /// One re-key job: the item, the local file, the .gz target, and the old and new key
        /// entries.
        /// </summary>
        public MucTai Muc = null!;
        public string Tep = "";
        public string Dich = "";
        public KeyValuePair<int, byte[]> Cu;
        public KeyValuePair<int, byte[]> Moi;
    }

    /// <summary>Dòng <c>tep=tên|32-hex[|số-khóa]</c>; thiếu số thì lấy số toàn cục. Dòng lạ bỏ qua.</summary>
    internal static CfgDrm DocCfgDrm(IEnumerable<string> dong)
    {
        // Two passes, so a khoa_so line applies to every tep line, including ones above it.
        var cfg = new CfgDrm();
        var dongTep = new List<string[]>();
        foreach (var goc in dong ?? Enumerable.Empty<string>())
        {
            var d = (goc ?? "").Trim();
            if (d.StartsWith("khoa_so=", StringComparison.Ordinal)
                && int.TryParse(d[8..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) && s > 0)
                cfg.KhoaSo = s;
            else if (d.StartsWith("tep=", StringComparison.Ordinal))
                dongTep.Add(d[4..].Split('|'));
        }
        foreach (var f in dongTep)
        {
            // A line needs a name and a key of exactly 32 hex characters, which is 16 bytes.
            if (f.Length < 2 || f[0].Trim().Length == 0 || f[1].Trim().Length != 32) continue;
            byte[] k;
            try { k = Convert.FromHexString(f[1].Trim()); }
            catch (FormatException) { continue; }
            var so = cfg.KhoaSo;
            // A third field that is not a positive integer drops the line; without it the global
            // number applies.
            if (f.Length > 2 && (!int.TryParse(f[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out so) || so < 1)) continue;
            // A later line for the same name replaces an earlier one.
            cfg.Tep[f[0].Trim()] = new KeyValuePair<int, byte[]>(so, k);
        }
        return cfg;
    }

    /// <summary>Xoá những .lcz/.gz/.part/.dung/.tai-moi sót lại — huỷ hoặc crash giữa chừng thì lần sau vẫn sạch.</summary>
    public static void DonRac(ThuMucGame g)
    {
        // Every deletion is best-effort; locked or missing files are skipped.
        void Xoa(string f) { try { File.Delete(f); } catch { } }
        var data = Path.Combine(g.Element, "data");
        // .lcz files under element/data are removed as well.
        if (Directory.Exists(data)) foreach (var f in Directory.GetFiles(data, "*.lcz")) Xoa(f);
        if (Directory.Exists(g.ThuMucTai))
        {
            // Every .gz in ThuMucTai goes too, so this must only run when the downloads are no
            // longer needed.
            foreach (var f in Directory.GetFiles(g.ThuMucTai, "*.gz")) Xoa(f);
            foreach (var f in Directory.GetFiles(g.ThuMucTai, "*.part")) Xoa(f);
            foreach (var f in Directory.GetFiles(g.ThuMucTai, "*" + DuoiDung)) Xoa(f); // Dòng đổi khóa hỏng dở.
            // The download folder is removed once it is empty.
            try { if (!Directory.EnumerateFileSystemEntries(g.ThuMucTai).Any()) Directory.Delete(g.ThuMucTai); }
            catch { }
        }
        // .tai-moi sót lại khi tiến trình chết giữa lúc ghi.
        foreach (var t in new[] { g.Element, Path.Combine(g.Goc, "patcher") })
            if (Directory.Exists(t))
                foreach (var f in Directory.EnumerateFiles(t, "*" + DuoiTaiMoi, SearchOption.AllDirectories).ToList()) Xoa(f);
        // TepCaiDo is removed when present.
        if (File.Exists(g.TepCaiDo)) Xoa(g.TepCaiDo);
    }

    /// <summary>Ghi <c>ban-client.dat</c>, giữ dòng <c>may_chu</c> từ <c>bao-ve.cfg</c>.</summary>
    public static void GhiBanClient(ThuMucGame g, int ban)
    {
        // Any failure here is swallowed, so a missing or unreadable cfg never fails an update.
        try
        {
            var may = "";
            var cu = Path.Combine(g.Element, "bao-ve.cfg");
            if (File.Exists(cu))
                foreach (var dong in File.ReadAllLines(cu))
                {
                    var d = dong.Trim();
                    if (!d.StartsWith("may_chu=", StringComparison.Ordinal)) continue;
                    // Only the first may_chu line is kept.
                    may = d[8..].Trim();
                    break;
                }
            // For example, version 7 with a server line gives "ban=7\n" followed by
            // "may_chu=...\n".
            var nd = "ban=" + ban.ToString(CultureInfo.InvariantCulture) + "\n"
                   + (may.Length > 0 ? "may_chu=" + may + "\n" : "");
            File.WriteAllText(Path.Combine(g.Element, "ban-client.dat"), nd);
        }
        catch { }
    }

    /// <summary>Đường xoá an toàn — chỉ trong element/ và patcher/, tuyệt đối không ra ngoài game.</summary>
    public static string? DuongXoa(ThuMucGame g, MucXoa x)
    {
        // Empty paths and directory paths ending in a slash are refused.
        var n = (x?.DuongDan ?? "").Replace('\\', '/');
        if (n.Length == 0 || n.EndsWith("/")) return null;
        // Only paths under element/ or patcher/ are accepted; DuongTep may still refuse them.
        if (!n.StartsWith("element/", StringComparison.OrdinalIgnoreCase)
            && !n.StartsWith("patcher/", StringComparison.OrdinalIgnoreCase)) return null;
        return g.DuongTep(n);
    }

    public static bool CoTepXoa(ThuMucGame g, IEnumerable<MucXoa>? ds)
        => ds != null && ds.Any(x => DuongXoa(g, x) is { } d && File.Exists(d));

    /// <summary>Xoá theo danh sách, trừ tệp còn trong bản vá, tệp mid và tệp trạng thái máy; xoá xong dọn thư mục rỗng.</summary>
    public static void XoaTheo(ThuMucGame g, IEnumerable<MucXoa>? ds, IEnumerable<MucTai>? conTep, KetQuaCapNhat kq)
    {
        // Files still listed in the current patch are never deleted, even if the delete list names
        // them.
        var tep = new HashSet<string>((conTep ?? Enumerable.Empty<MucTai>()).Where(m => !m.LaPck && m.DuongDan != null)
            .Select(m => m.DuongDan.Replace('\\', '/')), StringComparer.OrdinalIgnoreCase);
        foreach (var x in ds ?? Enumerable.Empty<MucXoa>())
        {
            if (x == null) continue;
            if (tep.Contains((x.DuongDan ?? "").Replace('\\', '/'))) continue; // Vẫn trong bản vá.
            // Mid files and machine state files are kept as well.
            if (Game.LaTepMid(x.DuongDan)) continue;
            if (VeDrm.LaTrangThaiMay(x.DuongDan)) continue;
            var d = DuongXoa(g, x);
            if (d == null || !File.Exists(d)) continue;
            try
            {
                var a = File.GetAttributes(d);
                // Read-only files have that flag cleared first so the delete can succeed.
                if ((a & FileAttributes.ReadOnly) != 0) File.SetAttributes(d, a & ~FileAttributes.ReadOnly);
                File.Delete(d);
                kq.DaXoa++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failed delete is recorded in kq.Loi and the loop moves on.
                kq.Loi.Add(x.DuongDan + ": không xóa được — " + ex.Message);
                continue;
            }
            // After a delete, parent folders that became empty are pruned.
            XoaThuMucRong(g, Path.GetDirectoryName(d));
        }
    }

    /// <summary>
    /// Walks up from d, removing empty folders until it reaches a protected root, leaves g.Goc, or
    /// finds a non-empty folder.
    /// </summary>
    private static void XoaThuMucRong(ThuMucGame g, string? d)
    {
        var goc = new[] { g.Goc, g.Element, Path.Combine(g.Goc, "patcher"), g.ThuMucLauncher };
        while (!string.IsNullOrEmpty(d) && d.StartsWith(g.Goc + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
               && !goc.Any(c => string.Equals(c.TrimEnd('\\'), d.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
        {
            // For example, deleting element/a/b/c.txt tries element/a/b, then element/a, and stops
            // at element.
            try { if (!Directory.Exists(d) || Directory.EnumerateFileSystemEntries(d).Any()) break; Directory.Delete(d); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { break; }
            d = Path.GetDirectoryName(d);
        }
    }

    /// <summary>Còn <c>.ghi-do</c> là lần trước chết giữa lúc ghi <c>.pck</c> — khôi phục gói trước khi làm tiếp.</summary>
    public List<string> KhoiPhucGoiDo()
    {
        var rs = new List<string>();
        if (!Directory.Exists(_goc.Element)) return rs;
        // Every journal file under element marks an interrupted pack write.
        foreach (var dd in Directory.GetFiles(_goc.Element, "*" + GhiPckNoi.DuoiNhatKy, SearchOption.AllDirectories))
        {
            // The pack path is the journal path without the journal suffix.
            var pck = dd[..^GhiPckNoi.DuoiNhatKy.Length];
            // Each result is returned as a message; a failure on one pack does not stop the
            // others.
            try { if (GhiPckNoi.KhoiPhuc(pck)) rs.Add("Đã khôi phục " + Path.GetFileName(pck) + " sau lần ghi dở."); }
            catch (Exception ex) { rs.Add(Path.GetFileName(pck) + ": " + ex.Message); }
        }
        return rs;
    }

    /// <summary>
    /// Returns the items whose local hash differs from the manifest, running on the thread pool.
    /// </summary>
    public Task<List<MucTai>> KiemMuc(IList<MucTai> ds, CancellationToken huy) => Task.Run(() =>
    {
        BatDau("Đang kiểm tệp", ds.Sum(m => Math.Max(1L, m.KichThuoc)), ds.Count);
        var rs = new List<MucTai>();
        // Opened packs are cached by path, so each pack is opened once per check.
        var goi = new Dictionary<string, GoiPck>(StringComparer.OrdinalIgnoreCase);
        using var _ = new Timer(_ => Bao(), null, 250, 250);
        foreach (var m in ds)
        {
            huy.ThrowIfCancellationRequested();
            _muc = m.Ten;
            string? sha = null;
            // An error while hashing counts as a mismatch, so the item is fetched again.
            try { sha = ShaMay(m, goi); } catch { }
            if (!string.Equals(sha, m.Sha256, StringComparison.OrdinalIgnoreCase)) rs.Add(m);
            // Progress adds at least one byte per item.
            Interlocked.Add(ref _daByte, Math.Max(1L, m.KichThuoc));
            Interlocked.Increment(ref _xongMuc);
        }
        Bao();
        return rs;
    }, huy);

    /// <summary>Sha256 của mục tại máy; null khi mất, lệch kích thước hoặc dữ liệu trong gói hỏng.</summary>
    public string? ShaMay(MucTai m, Dictionary<string, GoiPck> goi)
    {
        if (m.LaPck)
        {
            var pck = _goc.DuongTep(m.Pck);
            if (pck == null || !File.Exists(pck)) return null;
            if (!goi.TryGetValue(pck, out var g))
            { try { g = GoiPck.Mo(pck); } catch { g = null; } goi[pck] = g; }
            var muc = g?.Tim(m.Muc); // Gói không mở được thì nhớ null, không mở lại.
            // The size is compared only when the manifest gives one.
            if (muc == null || (m.KichThuoc > 0 && muc.Kich != m.KichThuoc)) return null;
            // A corrupt entry that DocKiem rejects counts as missing.
            try { return Hex(SHA256.HashData(g!.DocKiem(muc))); }
            catch (InvalidDataException) { return null; }
        }
        var duong = _goc.DuongTep(m.DuongDan);
        // A missing, refused or wrong-size file returns null without being hashed.
        if (duong == null || !File.Exists(duong) || (m.KichThuoc > 0 && new FileInfo(duong).Length != m.KichThuoc)) return null;
        using var fs = new FileStream(duong, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Hex(SHA256.HashData(fs));
    }

    /// <summary>Tránh đường dẫn lạ từ manifest lọt vào đường tệp hoặc đường tải.</summary>
    public string? KiemHopLe(MucTai m)
    {
        // Returns null when the item is usable, otherwise a reason; the SHA-256 must be 64 hex
        // characters.
        if (string.IsNullOrEmpty(m.Sha256) || m.Sha256.Length != 64 || string.IsNullOrEmpty(m.Tai))
            return "thiếu sha256 / đường tải";
        // The download path must resolve against the manifest address.
        if (KenhVa.Noi(_manifest, m.Tai) == null) return "đường tải không hợp lệ";
        if (m.LaPck)
        {
            var pck = (m.Pck ?? "").Replace('\\', '/');
            // Pack entries must point into element/ at a .pck file that DuongTep accepts.
            if (_goc.DuongTep(pck) == null || !pck.StartsWith("element/", StringComparison.OrdinalIgnoreCase)
                || !pck.EndsWith(".pck", StringComparison.OrdinalIgnoreCase)) return "gói không hợp lệ";
            // Entry names containing ".." are refused.
            if (string.IsNullOrWhiteSpace(m.Muc) || m.Muc.Contains("..")) return "tên mục không hợp lệ";
            return null;
        }
        // Plain items must be of type tep and resolve through DuongTep.
        if (!string.Equals(m.Loai, "tep", StringComparison.OrdinalIgnoreCase)) return "loại mục lạ (" + m.Loai + ")";
        return _goc.DuongTep(m.DuongDan) == null ? "đường dẫn không an toàn" : null;
    }

    /// <summary>Tải hết về .gz rồi mới ghi vào game — lỗi giữa đường thì không chạm game, bấm lại là tải tiếp.</summary>
    public async Task<KetQuaCapNhat> TaiVaGhi(IList<MucTai> ds, CancellationToken huy)
    {
        // Any invalid item stops the run before any download.
        var kq = new KetQuaCapNhat();
        var hopLe = new List<MucTai>();
        foreach (var m in ds)
        {
            var loi = KiemHopLe(m);
            if (loi != null) kq.Loi.Add(m.Ten + ": " + loi + " — bỏ qua.");
            else hopLe.Add(m);
        }
        if (kq.Loi.Count > 0) return kq;
        // Items sharing a hash share one download and one .gz file.
        var theoSha = hopLe.GroupBy(m => m.Sha256.ToLowerInvariant()).ToList(); // Mục cùng sha chỉ tải một lần.
        // Dung lượng = cái tải về cộng cái ghi ra.
        KiemChoTrong(theoSha.Sum(g => KichTai(g.First())) + hopLe.Sum(m => m.KichThuoc));
        // The space check also counts written output, so a download that would fill the disk
        // halfway is refused up front.
        Directory.CreateDirectory(_goc.ThuMucTai);

        // Hashes whose .gz already exists are left out of the totals; TaiMot adds them back only
        // if that file turns out invalid.
        var coSan = new HashSet<string>(theoSha.Where(g => File.Exists(Path.Combine(_goc.ThuMucTai, g.Key + ".gz"))).Select(g => g.Key), StringComparer.Ordinal);
        BatDau("Đang tải", theoSha.Where(g => !coSan.Contains(g.Key)).Sum(g => KichTai(g.First())), theoSha.Count - coSan.Count, laTai: true);
        var gz = new ConcurrentDictionary<string, string>(StringComparer.Ordinal); // sha → file .gz trên máy
        using (new Timer(_ => Bao(), null, 250, 250))
        using (_ketNoi = new SemaphoreSlim(Math.Max(1, SoKetNoi)))
        using (var sem = new SemaphoreSlim(Math.Max(1, SongSong)))
        {
            // At most SongSong items download at once, each limited further by the shared
            // connection slots.
            await Task.WhenAll(theoSha.Select(async g =>
            {
                await sem.WaitAsync(huy);
                try
                {
                    var san = coSan.Contains(g.Key);
                    // Stores the verified .gz path for this hash.
                    gz[g.Key] = await TaiMot(g.First(), huy, trongTong: !san);
                    if (!san) Interlocked.Increment(ref _xongMuc);
                }
                catch (OperationCanceledException) when (huy.IsCancellationRequested) { throw; }
                catch (Exception ex) { lock (kq.Loi) kq.Loi.Add(g.First().Ten + ": tải lỗi — " + ex.Message); }
                finally { sem.Release(); }
            }));
        }
        Bao();
        // Counts every hash that has a verified .gz, including ones already on disk.
        kq.DaTai = gz.Count;
        // Any download error leaves the game untouched; the .gz files stay for the next attempt.
        if (kq.Loi.Count > 0) return kq;
        if (GameDangChay!()) throw new GameDangMoException();
        await Task.Run(() => Ghi(hopLe, gz, kq, huy), huy);
        // The .gz files are removed only when every write succeeded, so a failed write can be
        // retried without downloading again.
        if (kq.Xong) foreach (var f in gz.Values) { try { File.Delete(f); } catch { } }
        return kq;
    }

    private void Ghi(List<MucTai> ds, ConcurrentDictionary<string, string> gz, KetQuaCapNhat kq, CancellationToken huy)
    {
        // The writing phase has its own totals, with at least one byte per item.
        BatDau("Đang ghi tệp", ds.Sum(m => Math.Max(1L, m.KichThuoc)), ds.Count);
        using (new Timer(_ => Bao(), null, 250, 250))
            GhiCacMuc(ds, gz, kq, huy);
        Bao();
    }

    /// <summary>
    /// Thứ tự: file thường trước, rồi theo từng gói, cuối cùng mới <c>bao-ve.cfg</c> — và chỉ khi chưa có lỗi.
    /// </summary>
    private void GhiCacMuc(List<MucTai> ds, ConcurrentDictionary<string, string> gz, KetQuaCapNhat kq, CancellationToken huy)
    {
        // Writes one plain item; failures are recorded and the loop continues.
        void Ghi1(MucTai m)
        {
            huy.ThrowIfCancellationRequested();
            _muc = m.Ten;
            try { GhiTep(m, gz[m.Sha256.ToLowerInvariant()]); kq.DaAp++; }
            catch (Exception ex) when (ex is not OperationCanceledException) { kq.Loi.Add(m.Ten + ": " + ex.Message); }
            // No progress was added earlier for plain items, so the whole size is added here.
            XongMot(m, 0L);
        }

        // Plain files are written before packs.
        foreach (var m in ds.Where(x => !x.LaPck && !LaCfgDrm(x))) Ghi1(m);
        GhiCacMucPck(ds, gz, kq, huy);
        // bao-ve.cfg is written only when nothing else failed, so the new keys land only when all
        // other items went in.
        if (kq.Loi.Count == 0) foreach (var m in ds.Where(LaCfgDrm)) Ghi1(m);
    }

    /// <summary>
    /// True only for the plain item at element/bao-ve.cfg.
    /// </summary>
    internal static bool LaCfgDrm(MucTai m) => !m.LaPck
        && string.Equals((m.DuongDan ?? "").Replace('\\', '/'), "element/bao-ve.cfg", StringComparison.OrdinalIgnoreCase);

    private void GhiCacMucPck(List<MucTai> ds, ConcurrentDictionary<string, string> gz, KetQuaCapNhat kq, CancellationToken huy)
    {
        // Entries are grouped by resolved pack path, and each pack is written separately.
        foreach (var nhom in ds.Where(x => x.LaPck).GroupBy(x => _goc.DuongTep(x.Pck), StringComparer.OrdinalIgnoreCase))
        {
            huy.ThrowIfCancellationRequested();
            var pck = nhom.Key;
            // A missing pack is reported once, whatever the number of packs.
            if (!File.Exists(pck))
            {
                const string thieuGoi = "Thiếu một phần dữ liệu trò chơi — bấm Sửa lỗi tệp để tải lại giúp mình nhé.";
                if (!kq.Loi.Contains(thieuGoi)) kq.Loi.Add(thieuGoi);
                continue;
            }
            Dictionary<string, byte[]> lo;
            List<MucTai> trongLo;
            long daTrongLo;
            // The pack is opened as a check first; a broken pack is skipped with a message.
            try { GoiPck.Mo(pck); } // Kiểm gói trước khi giải — hỏng thì bỏ ngay.
            catch (Exception ex) when (ex is IOException or InvalidDataException)
            {
                kq.Loi.Add("Chưa áp được dữ liệu trong " + Path.GetFileName(pck) + ". Cần bản cập nhật nguyên gói tương ứng.");
                continue;
            }
            lo = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            trongLo = new List<MucTai>();
            daTrongLo = 0;
            foreach (var m in nhom)
            {
                _muc = m.Ten;
                // Each entry is decompressed into memory and verified before it joins the batch.
                try { lo[m.Muc] = GiaiNen(gz[m.Sha256.ToLowerInvariant()], m); }
                catch (Exception ex) { kq.Loi.Add(m.Ten + ": " + ex.Message); XongMot(m, 0); continue; }
                // Half of the entry's progress is counted now; GhiLo adds the other half.
                Interlocked.Add(ref _daByte, NuaDau(m));
                trongLo.Add(m);
                daTrongLo += m.KichThuoc;
                // Ghi theo lô để giới hạn bộ nhớ.
                if (daTrongLo >= TranLo) { GhiLo(pck, lo, trongLo, kq); daTrongLo = 0; }
            }
            // Writes the remainder of the last batch.
            if (lo.Count > 0) GhiLo(pck, lo, trongLo, kq);
            // Called after each pack's batches have been attempted.
            GoiDaVa.Ghi(_goc, pck);
        }
    }

    /// <summary>Nửa tiến độ của một mục tính lúc giải, nửa còn lại lúc ghi lô.</summary>
    private static long NuaDau(MucTai m) => Math.Max(1L, m.KichThuoc) / 2;

    /// <summary>
    /// Writes one batch of entries into the pack and clears the batch.
    /// </summary>
    private void GhiLo(string pck, Dictionary<string, byte[]> lo, List<MucTai> trongLo, KetQuaCapNhat kq)
    {
        try
        {
            var kqLo = GhiPckNoi.Ghi(pck, lo, true);
            // Replaced and added entries count as applied; identical ones count as already
            // correct.
            kq.DaAp += kqLo.DaThay.Count + kqLo.DaThem.Count;
            kq.DungSan += kqLo.GiongSan.Count;
        }
        catch (Exception ex) { kq.Loi.Add(Path.GetFileName(pck) + ": " + ex.Message); }
        // Kể cả lỗi — tiến độ vẫn phải đi hết.
        foreach (var m in trongLo) XongMot(m, NuaDau(m));
        // Clears the caller's dictionary and list in place so they are reused for the next batch.
        lo.Clear(); trongLo.Clear();
    }

    /// <summary>
    /// Adds the item's remaining progress; e.g. size 1000 with 500 already counted adds 500, while
    /// daCong 0 adds all 1000.
    /// </summary>
    private void XongMot(MucTai m, long daCong = 0)
    {
        Interlocked.Add(ref _daByte, Math.Max(1L, m.KichThuoc) - daCong);
        Interlocked.Increment(ref _xongMuc);
    }

    /// <summary>Giải → <c>tên.tai-moi</c>, xác thực, rồi mới Move đè.</summary>
    private void GhiTep(MucTai m, string gz)
    {
        // The item has passed KiemHopLe, so DuongTep returns a path here.
        var duong = _goc.DuongTep(m.DuongDan)!;
        Directory.CreateDirectory(Path.GetDirectoryName(duong)!);
        // Writes beside the target first, so the live file is replaced only by verified data.
        var tam = duong + DuoiTaiMoi;
        try
        {
            string sha; long dai;
            using (var vao = new GZipStream(new FileStream(gz, FileMode.Open, FileAccess.Read, FileShare.Read), CompressionMode.Decompress))
            using (var ra = new FileStream(tam, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                ChepBam(vao, ra, out sha, out dai, m.KichThuoc);
                // Flushes to disk before the move, so the replaced file is already complete on
                // disk.
                ra.Flush(true);
            }
            // A wrong hash, or a wrong length when a size is given, rejects the temp file.
            if (!string.Equals(sha, m.Sha256, StringComparison.OrdinalIgnoreCase) || (m.KichThuoc > 0 && dai != m.KichThuoc))
                throw new InvalidDataException("nội dung tải về không khớp sha256.");
            if (File.Exists(duong))
            {
                var a = File.GetAttributes(duong);
                // Clears read-only on the old file so the move can overwrite it.
                if ((a & FileAttributes.ReadOnly) != 0) File.SetAttributes(duong, a & ~FileAttributes.ReadOnly);
            }
            File.Move(tam, duong, overwrite: true);
        }
        catch { try { if (File.Exists(tam)) File.Delete(tam); } catch { } throw; }
    }

    /// <summary>Giải nén vào bộ nhớ để ghi vào gói.</summary>
    public static byte[] GiaiNen(string gz, MucTai m)
    {
        // Decompresses a whole entry into memory for a pack batch.
        using var vao = new GZipStream(new FileStream(gz, FileMode.Open, FileAccess.Read, FileShare.Read), CompressionMode.Decompress);
        using var ra = new MemoryStream();
        // The copy is capped by a limit derived from the item size and TaiCoGioiHan.DongCoToiDa.
        TaiCoGioiHan.Chep(vao, ra, TaiCoGioiHan.GioiHan(m.KichThuoc, TaiCoGioiHan.DongCoToiDa), CancellationToken.None).GetAwaiter().GetResult();
        var b = ra.ToArray();
        // A wrong hash, or a wrong length when a size is given, throws.
        if (!string.Equals(Hex(SHA256.HashData(b)), m.Sha256, StringComparison.OrdinalIgnoreCase)
            || (m.KichThuoc > 0 && b.Length != m.KichThuoc))
            throw new InvalidDataException("nội dung tải về không khớp sha256.");
        return b;
    }

    /// <summary>
    /// Verifies a .gz by decompressing it to Stream.Null; corrupt or unreadable files return false.
    /// </summary>
    public static bool KiemGz(string gz, MucTai m)
    {
        try
        {
            string sha; long dai;
            using (var vao = new GZipStream(new FileStream(gz, FileMode.Open, FileAccess.Read, FileShare.Read), CompressionMode.Decompress))
                ChepBam(vao, Stream.Null, out sha, out dai, m.KichThuoc);
            // Length is compared only when the manifest gives a size.
            return string.Equals(sha, m.Sha256, StringComparison.OrdinalIgnoreCase) && (m.KichThuoc <= 0 || dai == m.KichThuoc);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException) { return false; }
    }

    /// <summary>Chép mà vẫn băm và đếm — một lần đọc cho cả ba việc.</summary>
    private static void ChepBam(Stream vao, Stream ra, out string sha, out long dai, long kichThuoc)
    {
        // Hashes, copies and counts the stream in one read.
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var dem = new byte[64 * 1024];
        dai = 0;
        int n;
        while ((n = vao.Read(dem, 0, dem.Length)) > 0)
        {
            // Vượt giới hạn là bom giải nén — dừng ngay.
            if (n > TaiCoGioiHan.GioiHan(kichThuoc, TaiCoGioiHan.TepGameToiDa) - dai)
                throw new InvalidDataException("Giải nén vượt kích thước cho phép.");
            h.AppendData(dem, 0, n); ra.Write(dem, 0, n); dai += n;
        }
        sha = Hex(h.GetHashAndReset());
    }

    /// <summary>
    /// Returns the path of a verified .gz for the item, downloading it when needed; trongTong says
    /// whether the item is already in the phase totals.
    /// </summary>
    private async Task<string> TaiMot(MucTai m, CancellationToken huy, bool trongTong = true)
    {
        var gz = Path.Combine(_goc.ThuMucTai, m.Sha256.ToLowerInvariant() + ".gz");
        // Progress is measured in download size, as given by KichTai.
        var kich = KichTai(m);
        if (File.Exists(gz))
        {
            // A valid file on disk counts as fully done without any download.
            if (KiemGz(gz, m)) { if (trongTong) Interlocked.Add(ref _daByte, kich); return gz; }
            // An invalid file is removed before downloading again.
            File.Delete(gz);
        }
        // Mục chưa tính vào tổng thì cộng vào lúc này.
        if (!trongTong) { Interlocked.Add(ref _tongByte, kich); Interlocked.Increment(ref _tongMuc); }
        var url = KenhVa.Noi(_manifest, m.Tai)!;
        // Caps the download by the compressed size.
        var tran = TaiCoGioiHan.GioiHan(m.KichThuocNen, TaiCoGioiHan.TepGameToiDa);
        // Retries until the download succeeds or SoLanThu attempts fail; the last failure
        // propagates.
        for (int lan = 1; ; lan++)
        {
            // Lần thử đứt dở phải rút lại byte đã cộng, không thì tiến độ và tốc độ vọt giả.
            var baoCao = new long[1];
            // The callback feeds phase progress, run network bytes and this attempt's own tally.
            try
            {
                await TaiDai.Tai(_http, url, gz, m.KichThuocNen, _ketNoi, SoKetNoi, SoLanThu, ChoThuMs, tran,
                    d => { Interlocked.Add(ref _daByte, d); Interlocked.Add(ref _byteMang, d); Interlocked.Add(ref baoCao[0], d); }, huy);
                // Tops progress up to exactly kich; e.g. kich 1000 with 980 reported adds 20.
                if (KiemGz(gz, m)) { Interlocked.Add(ref _daByte, kich - baoCao[0]); if (!trongTong) Interlocked.Increment(ref _xongMuc); return gz; }
                File.Delete(gz);
                throw new InvalidDataException("tệp tải về không khớp sha256.");
            }
            catch (Exception ex) when (lan < SoLanThu && (ex is not OperationCanceledException || !huy.IsCancellationRequested))
            { Interlocked.Add(ref _daByte, -baoCao[0]); Interlocked.Add(ref _byteMang, -baoCao[0]); await Task.Delay(ChoThuMs * lan, huy); }
        }
    }

    /// <summary>Kích thước nén nếu có, không thì kích thước thật (tối thiểu 1).</summary>
    private static long KichTai(MucTai m)
        => m.KichThuocNen <= 0 ? Math.Max(1L, m.KichThuoc) : m.KichThuocNen;

    /// <summary>
    /// Throws IOException when the drive holding Goc has less than can plus 64 MB free; e.g. 500 MB
    /// needed requires 564 MB.
    /// </summary>
    private void KiemChoTrong(long can)
    {
        try
        {
            // A drive that is not ready skips the check.
            var d = new DriveInfo(Path.GetPathRoot(_goc.Goc)!);
            var du = can + 64L * 1024 * 1024; // Chừa thêm 64 MB.
            if (d.IsReady && d.AvailableFreeSpace < du)
                throw new IOException("Ổ " + d.Name + " còn " + KichChu(d.AvailableFreeSpace) + ", cần khoảng " + KichChu(du) + " để cập nhật.");
        }
        catch (ArgumentException) { } // Không phải đường dẫn đĩa — bỏ qua.
    }

    /// <summary>
    /// Starts a phase: resets the totals, counters, current item and speed samples, then reports
    /// once.
    /// </summary>
    private void BatDau(string viec, long tongByte, int tongMuc, bool laTai = false)
    {
        _viec = viec; _laTai = laTai; _muc = null;
        Interlocked.Exchange(ref _tongByte, tongByte);
        Interlocked.Exchange(ref _daByte, 0);
        _tongMuc = tongMuc; _xongMuc = 0;
        // Old samples would skew the first speed readings of a new phase.
        lock (_mau) _mau.Clear();
        Bao();
    }

    // Tốc độ = byte đi được / giây trong cửa sổ 4 giây.
    private void Bao()
    {
        // Nothing is computed when no one listens.
        var tienDo = TienDo;
        if (tienDo == null) return;
        var da = Interlocked.Read(ref _daByte);
        double toc = 0;
        lock (_mau)
        {
            var bay = DateTime.UtcNow;
            _mau.Enqueue(new(bay, da));
            while (_mau.Count > 2 && (bay - _mau.Peek().Key).TotalSeconds > 4) _mau.Dequeue();
            // The oldest sample kept is at most about four seconds old, and at least two samples
            // are kept.
            var dauC = _mau.Peek();
            var giay = (bay - dauC.Key).TotalSeconds;
            // Speed is reported only over more than 0.2 s; e.g. 10 MB to 30 MB over 4 s gives 5
            // MB/s.
            if (giay > 0.2) toc = Math.Max(0, (da - dauC.Value) / giay);
        }
        tienDo(new TienDo { Viec = _viec, Muc = _muc, TongByte = Interlocked.Read(ref _tongByte), DaByte = da,
            TongMuc = _tongMuc, XongMuc = _xongMuc, TocDo = toc, LaTai = _laTai });
    }

    /// <summary>
    /// Lowercase hex, compared case-insensitively with manifest hashes.
    /// </summary>
    public static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    /// <summary>
    /// Formats a size with 1024-based units; e.g. 1536 gives 1.5 KB.
    /// </summary>
    public static string KichChu(double b)
    {
        if (b < 1024) return b.ToString("0") + " B";
        if (b < 1024 * 1024) return (b / 1024).ToString("0.#") + " KB";
        if (b < 1024 * 1024 * 1024) return (b / 1024 / 1024).ToString("0.#") + " MB";
        return (b / 1024 / 1024 / 1024).ToString("0.##") + " GB";
    }
}
