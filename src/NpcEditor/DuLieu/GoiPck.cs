using System.IO.Compression;
using System.Text;

namespace NpcEditor.DuLieu;

/// <summary>
/// Bản chép thay thế cho một gói. Hiện không có nên luôn trả <c>null</c>, và gói là chính bộ.
/// </summary>
internal static class GoiChoChep
{
    public static string? BanCho(string tepPck) => null;
}

/// <summary>Một tệp trong gói — toàn bộ các trường trong bảng mục lục.</summary>
public sealed class MucPck
{
    public string DuongDan = null!;
    public long ViTri;
    public int Kich;
    public int KichNen;
    internal byte[] BanGhi = null!;   // 276 byte bản ghi đã giải nén
    internal byte[] Tho = null!;      // 8 byte độ dài + bản ghi đã nén, nguyên dạng
}

/// <summary>
/// Gói Angelica 2.0.2: tệp chính có thể nối tiếp sang các phần ``.pkx``, ``.pkx1``, ...
/// Vị trí bảng mục và độ dài từng mục được mã bằng XOR với <see cref="Khoa1"/> và <see cref="Khoa2"/>.
/// </summary>
public sealed class GoiPck
{
    internal const uint Khoa1 = 2828235874;
    internal const uint Khoa2 = 4054070867;
    internal const uint DauTep = 1305093103;
    internal const uint DauCuoi = 4261281518;
    internal const uint DauCuoi2 = 4027432687;
    internal const uint PhienBan = 0x20002;
    internal const int CoMuc = 276;
    internal const int CoDuoi = 280;

    public string Ten => Path.GetFileNameWithoutExtension(Tep);
    public readonly string Tep;
    public readonly List<string> Phan = [];
    public readonly List<MucPck> Muc = [];
    private readonly Dictionary<string, MucPck> _theoDuong = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<long> _daiPhan = [];
    internal byte[] Dau = [], Duoi = [];

    private GoiPck(string tep) => Tep = tep;

    /// <summary>Dạng so khớp: đổi ``/`` thành ``\``, bỏ khoảng trắng và ``\`` ở đầu, viết thường.</summary>
    public static string Chuan(string? duongDan) =>
        (duongDan ?? "").Replace('/', '\\').Trim().TrimStart('\\').ToLowerInvariant();

    /// <summary>Mở gói cùng các phần ``.pkx`` kèm theo rồi đọc bảng mục lục.</summary>
    public static GoiPck Mo(string tep) => Mo(tep, tep);
    private static GoiPck Mo(string tep, string doc)
    {
        var g = new GoiPck(tep);
        g.Phan.Add(doc);
        var goc = Path.ChangeExtension(doc, null);
        if (File.Exists(goc + ".pkx")) g.Phan.Add(goc + ".pkx");                  // đủ 2 lá
        // Numbered parts are collected from .pkx1 upward and stop at the first missing number, so
        // a gap hides every later part.
        for (int i = 1; File.Exists(goc + ".pkx" + i); i++) g.Phan.Add(goc + ".pkx" + i);
        // Part lengths are captured once here; DocLuong relies on them to map absolute offsets, so
        // a file that grows later is not seen.
        foreach (var p in g.Phan) g._daiPhan.Add(new FileInfo(p).Length);
        g.DocMucLuc();
        return g;
    }

    internal long TongDai => _daiPhan.Sum();

    /// <summary>Luôn mở chỉ đọc với <c>FileShare.ReadWrite|Delete</c> để không chặn chương trình khác đang dùng gói.</summary>
    private static FileStream MoChiaSe(string p) =>
        new(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    /// <summary>Đọc theo vị trí tuyệt đối, qua biên giữa các phần.</summary>
    private byte[] DocLuong(long viTri, int n)
    {
        var ra = new byte[n];
        int got = 0; long cuon = 0;
        for (int i = 0; i < Phan.Count && got < n; i++)
        {
            // cuon is the absolute offset where part i starts; a read may begin in one part and
            // continue in the next, so each part contributes only the bytes between its start and
            // end.
            long cuoiD = cuon + _daiPhan[i];
            long tu = viTri + got;
            if (tu < cuoiD)
            {
                using var f = MoChiaSe(Phan[i]);
                f.Seek(tu - cuon, SeekOrigin.Begin);
                // The amount taken is capped at the bytes left in this part, which can be smaller
                // than the bytes still needed.
                int lay = (int)Math.Min(n - got, cuoiD - tu);
                while (lay > 0)
                {
                    int doc = f.Read(ra, got, lay);
                    if (doc <= 0) throw new EndOfStreamException("Gói " + Path.GetFileName(Phan[i]) + " bị cụt.");
                    got += doc; lay -= doc;
                }
            }
            cuon = cuoiD;
        }
        // Reaching here with bytes missing means the request went past the combined length of all
        // parts.
        if (got < n) throw new EndOfStreamException("Đọc quá cuối gói " + Path.GetFileName(Tep) + ".");
        return ra;
    }

    private void DocMucLuc()
    {
        var dau = DocLuong(0, 12);
        if (BitConverter.ToUInt32(dau, 0) != DauTep)
        {
            var thuMuc = Path.GetDirectoryName(Tep); var ten = Path.GetFileName(Tep);
            bool maHoa = File.Exists(Tep + ".goc-drm") || (thuMuc != null && File.Exists(Path.Combine(thuMuc, "bao-ve.cfg")))
                      || string.Equals(ten, "surfaces.pck", StringComparison.OrdinalIgnoreCase)
                      || string.Equals(ten, "configs.pck", StringComparison.OrdinalIgnoreCase)
                      || string.Equals(ten, "interfaces.pck", StringComparison.OrdinalIgnoreCase);
            throw new InvalidDataException(Path.GetFileName(Tep) +
                (maHoa ? ": đang MÃ HÓA DRM — dùng 'Tệp › Khôi phục client (bỏ mã hóa DRM)' trước khi mở / đóng gói. Mã hóa là bước CUỐI khi phát hành."
                    : ": không phải gói Angelica .pck."));
        }
        // The 280-byte trailer is at the very end of the last part, so it is read from the
        // combined length of every part.
        long len = TongDai; var duoi = DocLuong(len - CoDuoi, CoDuoi);
        Dau = dau; Duoi = duoi;
        // The version word sits at offset 276, right after the first 276 bytes of the trailer.
        uint pb = BitConverter.ToUInt32(duoi, CoMuc);
        if (pb != PhienBan) throw new InvalidDataException(Path.GetFileName(Tep) + ": phiên bản gói 0x" + pb.ToString("X8") + " chưa hỗ trợ (chỉ 2.0.2).");
        if (BitConverter.ToUInt32(duoi, 0) != DauCuoi || BitConverter.ToUInt32(duoi, 268) != DauCuoi2)
            throw new InvalidDataException(Path.GetFileName(Tep) + ": đuôi gói sai dấu.");

        int soMuc = BitConverter.ToInt32(duoi, 272);
        long viTriMucLuc = BitConverter.ToUInt32(duoi, 8) ^ Khoa1;
        // The start is XOR-decoded with Khoa1 and must fall strictly inside the data before the
        // trailer, otherwise the table read below would run into or past the trailer.
        if (viTriMucLuc <= 0 || viTriMucLuc >= len - CoDuoi || soMuc < 0)
            throw new InvalidDataException(Path.GetFileName(Tep) + ": vị trí bảng mục sai.");

        // The table runs from its decoded start up to the trailer, so its length is the total size
        // minus the trailer minus that start; the earlier range check keeps this positive.
        var raw = DocLuong(viTriMucLuc, (int)(len - CoDuoi - viTriMucLuc)); // bảng mục nằm ngay trước đuôi
        var GBK = Encoding.GetEncoding(936);
        int o = 0;
        for (int i = 0; i < soMuc; i++)
        {
            if (o + 8 > raw.Length) throw new InvalidDataException(Path.GetFileName(Tep) + ": bảng mục cụt ở mục " + i + ".");
            int c1 = (int)BitConverter.ToUInt32(raw, o) ^ unchecked((int)Khoa1);
            int c2 = (int)BitConverter.ToUInt32(raw, o + 4) ^ unchecked((int)Khoa2);
            o += 8;
            // Each entry stores its length twice, XORed with different keys; a mismatch, a
            // non-positive length or a length past the table end means the table is damaged.
            if (c1 != c2 || c1 <= 0 || o + c1 > raw.Length)
                throw new InvalidDataException(Path.GetFileName(Tep) + ": mục " + i + " hỏng.");
            // A stored length shorter than the 276-byte record means the record is
            // zlib-compressed; otherwise the first 276 bytes are taken as they are.
            var rec = c1 < CoMuc ? GiaiNen(raw, o, c1, CoMuc) : raw.Skip(o).Take(CoMuc).ToArray();
            if (rec.Length != CoMuc) throw new InvalidDataException(Path.GetFileName(Tep) + ": mục " + i + " giải ra " + rec.Length + " byte (cần " + CoMuc + ").");
            var tho = new byte[8 + c1];                       // nguyên dạng độ dài + phần đã nén
            // Starting at o - 8 keeps the two encoded length words in Tho, so the entry can be
            // written back byte for byte.
            Buffer.BlockCopy(raw, o - 8, tho, 0, tho.Length);
            o += c1;

            // The path field is at most 260 bytes and ends at the first zero byte; with no zero,
            // all 260 bytes are decoded with GBK (code page 936).
            int he = Array.IndexOf<byte>(rec, 0, 0, 260);
            var m = new MucPck
            {
                DuongDan = GBK.GetString(rec, 0, he < 0 ? 260 : he),
                ViTri = BitConverter.ToUInt32(rec, 260),
                Kich = BitConverter.ToInt32(rec, 264),
                KichNen = BitConverter.ToInt32(rec, 268),
                BanGhi = rec, Tho = tho,
            };
            Muc.Add(m);
            // On a duplicate normalized path, the later entry replaces the earlier one in the
            // lookup, while Muc keeps both.
            _theoDuong[Chuan(m.DuongDan)] = m;
        }
    }

    /// <summary>Giải zlib tối đa <paramref name="dai"/> byte; dữ liệu thiếu thì trả mảng ngắn hơn.</summary>
    private static byte[] GiaiNen(byte[] b, int o, int n, int dai)
    {
        using var ms = new MemoryStream(b, o, n);
        using var z = new ZLibStream(ms, CompressionMode.Decompress);
        var ra = new byte[dai];
        int got = 0, k;
        while (got < dai && (k = z.Read(ra, got, dai - got)) > 0) got += k;
        if (got != dai) Array.Resize(ref ra, got);
        return ra;
    }

    /// <summary>Tìm theo đường dẫn đã chuẩn hóa; không thấy thì thử bỏ hoặc thêm tiền tố tên gói.</summary>
    public MucPck? Tim(string? duongDan)
    {
        var d = Chuan(duongDan);
        if (_theoDuong.TryGetValue(d, out var m)) return m;

        var g = Ten.ToLowerInvariant() + "\\";
        // A path that already has the archive-name prefix is retried without it; otherwise the
        // prefix is added, so both forms find the same entry.
        if (d.StartsWith(g, StringComparison.Ordinal)) return _theoDuong.TryGetValue(d[g.Length..], out m) ? m : null;
        return _theoDuong.TryGetValue(g + d, out m) ? m : null;
    }

    /// <summary>Đọc rồi giải nén, không kiểm độ dài giải ra.</summary>
    public byte[] Doc(MucPck m)
    {
        var th = DocLuong(m.ViTri, m.KichNen);
        // A compressed size equal to or larger than the original size means the data was stored
        // uncompressed.
        return m.KichNen >= m.Kich ? th : GiaiNen(th, 0, th.Length, m.Kich);
    }

    /// <summary>Đọc <b>và kiểm trọn</b>: dữ liệu nén hỏng hoặc độ dài giải ra khác khai báo thì ném lỗi.</summary>
    public byte[] DocKiem(MucPck m)
    {
        var th = DocLuong(m.ViTri, m.KichNen);
        // Data stored uncompressed is returned without any length check.
        if (m.KichNen >= m.Kich) return th;
        using var ms = new MemoryStream(th); using var z = new ZLibStream(ms, CompressionMode.Decompress);
        using var ra = new MemoryStream(m.Kich);
        z.CopyTo(ra);
        if (ra.Length != m.Kich) throw new InvalidDataException(m.DuongDan + ": giải ra " + ra.Length + " byte (khai báo " + m.Kich + ").");
        return ra.ToArray();
    }

    /// <summary>Đoạn đã nén <b>nguyên dạng</b>, không giải nén.</summary>
    internal byte[] DocTho(MucPck m) => DocLuong(m.ViTri, m.KichNen);

    /// <summary>Mở tệp chỉ đọc với <c>FileShare.ReadWrite|Delete</c>.</summary>
    internal static FileStream MoDoc(string p) => MoChiaSe(p);

    /// <summary>Giải zlib cả mảng, tối đa <paramref name="dai"/> byte.</summary>
    internal static byte[] GiaiNenMot(byte[] b, int dai) => GiaiNen(b, 0, b.Length, dai);

    /// <summary>Dấu vết của gói; có bản chép thay thế thì lấy dấu vết của bản đó kèm tiền tố ``cho|``.</summary>
    internal static string DauVet(string tep)
    {
        if (GoiChoChep.BanCho(tep) is { } ban) return "cho|" + DauVetTep(ban);
        return DauVetTep(tep)!;
    }

    /// <summary>Kích thước và thời gian ghi của tệp chính và từng phần ``.pkx``; tệp không có thì trả <c>null</c>.</summary>
    internal static string? DauVetTep(string tep)
    {
        var f1 = new FileInfo(tep);
        if (!f1.Exists) return null;
        var s = new StringBuilder();
        // The trace is size@UTC ticks for the main file, then |size@ticks for .pkx, .pkx1 and
        // onward until the first missing numbered part, the same parts Mo reads.
        s.Append(f1.Length).Append('@').Append(f1.LastWriteTimeUtc.Ticks);
        var goc = Path.ChangeExtension(tep, null);
        for (int i = 0; ; i++)
        {
            var f = new FileInfo(goc + ".pkx" + (i == 0 ? "" : i.ToString()));
            if (!f.Exists) { if (i == 0) continue; break; }
            s.Append('|').Append(f.Length).Append('@').Append(f.LastWriteTimeUtc.Ticks);
        }
        return s.ToString();
    }

    private sealed class MucDem
    {
        public string? DauVet;
        public GoiPck? Goi;
        public System.Runtime.ExceptionServices.ExceptionDispatchInfo? Loi;
        public readonly object Khoa = new();
    }
    private static readonly Dictionary<string, MucDem> _dem = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Lấy gói từ bộ nhớ đệm; chỉ mở lại khi dấu vết tệp đổi. Lỗi mở cũng được nhớ.
    /// Khóa <b>từng mục</b> thay vì cả bảng.</summary>
    public static GoiPck Lay(string tep)
    {
        var k = Path.GetFullPath(tep);
        // The cache key stays the full path of the requested file even when a replacement copy is
        // opened.
        var thayThe = GoiChoChep.BanCho(k) ?? k;                 // mở bản thay thế nhưng giữ khóa gốc
        var d = DauVetTep(thayThe);
        if (d == null) throw new FileNotFoundException("Không có gói " + k, k);
        // The cho| prefix keeps a trace taken from a replacement copy different from one taken
        // from the original file.
        if (thayThe != k) d = "cho|" + d;

        MucDem ghi;
        // The table lock is held only to find or create the entry, so opening one archive does not
        // block lookups of other archives.
        lock (_dem) if (!_dem.TryGetValue(k, out ghi!)) _dem[k] = ghi = new();
        lock (ghi.Khoa)
        {
            if (ghi.DauVet != d)                                 // dấu vết đổi ⇒ mở lại
            {
                try { ghi.Goi = Mo(k, thayThe); ghi.Loi = null; }    // thất bại cũng nhớ, để không mở lại mỗi lần tra
                catch (Exception ex) { ghi.Goi = null; ghi.Loi = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex); }
                ghi.DauVet = d;
            }
            // A stored error is thrown again with its original stack trace until the file trace
            // changes.
            if (ghi.Loi != null) ghi.Loi.Throw();
            return ghi.Goi!;
        }
    }

    /// <summary>Như <see cref="Lay"/> nhưng trả <c>null</c> thay vì ném.</summary>
    public static GoiPck? LayHoacNull(string? tep)
    {
        try { return string.IsNullOrEmpty(tep) || !File.Exists(tep) ? null : Lay(tep); }
        catch (Exception) { return null; }
    }
    /// <summary>Bỏ ghi nhớ một gói, hoặc tất cả khi không nêu tệp.</summary>
    public static void BoDem(string? tep = null)
    {
        // Keys are full paths, so the given path is normalized the same way Lay does before it is
        // removed.
        lock (_dem) { if (tep == null) _dem.Clear(); else _dem.Remove(Path.GetFullPath(tep)); }
    }

    /// <summary>Thư mục → danh sách đường dẫn tệp nằm <b>trực tiếp</b> trong nó, theo thứ tự trong mục lục (so khớp <c>Ordinal</c>).
    /// Đường dẫn thiếu tiền tố tên gói thì được thêm vào. Dựng một lần rồi giữ lại.</summary>
    internal Dictionary<string, List<string>> ThuMucCon
    {
        get
        {
            if (_thuMucCon != null) return _thuMucCon;
            var r = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            var g = Ten.ToLowerInvariant() + "\\";
            foreach (var m in Muc)
            {
                // Entries without the archive-name prefix are given it, so every path has at least
                // one backslash and c is never negative.
                var d = Chuan(m.DuongDan); if (!d.StartsWith(g, StringComparison.Ordinal)) d = g + d;
                int c = d.LastIndexOf('\\');
                if (!r.TryGetValue(d[..c], out var ds)) r[d[..c]] = ds = [];
                ds.Add(d);
            }
            return _thuMucCon = r;
        }
    }
    private Dictionary<string, List<string>>? _thuMucCon;
}

/// <summary>Kết quả ghép nội dung — để cột thông báo và ghi nhật ký.</summary>
public sealed class KetQuaGhiNoi
{
    public string Goi = null!, PhanGhi = null!;
    public long KichCu, KichMoi;
    public bool DaKhoiPhuc;
    public readonly List<string> DaThay = [], DaThem = [], GiongSan = [], KhongCo = [];
    public bool CoDoi => DaThay.Count + DaThem.Count > 0;
}
