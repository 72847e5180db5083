/*
 * Loads the launcher's UI package, which is a JSON manifest plus asset files, and serves those
 * files, images, text and colours to the drawing code. Nap tries, in order, an explicit path, a
 * folder or zip next to the launcher, a zip appended to the exe, and a zip embedded as a resource;
 * if none of these yields a package, it falls back to the built-in MacDinh layout. Each loader
 * stores a reader closure in _doc, so DocTep and Anh work the same over disk or memory. The exe
 * trailer helpers write and read the appended zip in the same byte layout. Json serialises the
 * package back with compact options.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace SolleRia
{
    /// <summary>
    /// Gói giao diện launcher, đọc bằng System.Text.Json.
    ///
    /// <para>Một gói là một <b>nguồn</b> byte: thư mục (dev) hoặc file zip (phát hành) hoặc zip
    /// gắn ngay dưới exe. <see cref="DocTep"/> trả byte gốc của từng tệp và <see cref="Anh"/>
    /// giải mã thành <see cref="Bitmap"/> cho việc vẽ. Cách này khiến mã dựng giao diện không
    /// phải biết bên dưới là thư mục hay zip.</para>
    /// </summary>
    public sealed class GoiGiaoDien
    {
        /// <summary>
        /// Name of the manifest at the package root; DocThuMuc, DocZip and Nap all look for it.
        /// </summary>
        public const string TenTep = "giao-dien.json";
        /// <summary>
        /// Doc rejects any manifest whose "loai" differs from this value.
        /// </summary>
        public const string Loai = "lc-giao-dien";
        /// <summary>
        /// Newest manifest format this code accepts; Doc rejects anything higher.
        /// </summary>
        public const int DinhDang = 1;

        /// <summary>
        /// Human-readable description of where the package came from, for messages; it is not
        /// serialised.
        /// </summary>
        [JsonIgnore]
        public string Nguon;

        // ── Thuộc tính gói ───────────────────────────────────────────────

        [JsonPropertyName("loai")]             public string LoaiGoi { get; set; } = Loai;
        /// <summary>
        /// Defaults to the current format, so a package built in code and written by Json carries
        /// DinhDang.
        /// </summary>
        [JsonPropertyName("phien_ban_dinh_dang")] public int PhienBanDinhDang { get; set; } = DinhDang;
        [JsonPropertyName("phien_ban")]        public int PhienBan { get; set; }
        [JsonPropertyName("ten")]              public string Ten { get; set; }

        [JsonPropertyName("may_chu")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public MayChuGd MayChu { get; set; } = new MayChuGd();

        [JsonPropertyName("cua_so")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public CuaSoGd CuaSo { get; set; } = new CuaSoGd();

        [JsonPropertyName("phong")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public PhongGd Phong { get; set; } = new PhongGd();

        [JsonPropertyName("mau")]
        public Dictionary<string, string> BangMau { get; set; } = new Dictionary<string, string>();

        [JsonPropertyName("tinh_nang")]
        public Dictionary<string, bool> TinhNang { get; set; } = new Dictionary<string, bool>();

        [JsonPropertyName("chu")]
        public Dictionary<string, string> BangChu { get; set; } = new Dictionary<string, string>();

        [JsonPropertyName("lien_ket")]
        public List<LienKetGd> LienKet { get; set; } = new List<LienKetGd>();

        [JsonPropertyName("web")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public WebGd Web { get; set; } = new WebGd();

        [JsonPropertyName("vung")]
        public List<VungGd> Vung { get; set; } = new List<VungGd>();

        // Đọc tệp trong gói.
        private Func<string, byte[]> _doc;

        /// <summary>Mã máy đang dùng, tra trong <see cref="MayChu"/>.</summary>
        [JsonIgnore]
        public string MaDangDung;

        // ── Đọc gói ──────────────────────────────────────────────────────

        public static GoiGiaoDien DocThuMuc(string thuMuc)
        {
            // The absolute root is captured by the reader closure and used to resolve every
            // relative asset name.
            var goc = Path.GetFullPath(thuMuc);
            // The manifest is read eagerly, so a missing giao-dien.json throws here rather than on
            // first use.
            var g = Doc(File.ReadAllBytes(Path.Combine(goc, TenTep)));
            g.Nguon = "thư mục " + goc;
            // Assets are read from disk on every call, not cached; only Anh keeps decoded images.
            g._doc = (rel) =>
            {
                // A null result from ThuMucGame.DuongAnToan, or a missing file, makes DocTep
                // return null instead of throwing.
                var duong = ThuMucGame.DuongAnToan(goc, rel);
                return duong != null && File.Exists(duong) ? File.ReadAllBytes(duong) : null;
            };
            return g;
        }

        public static GoiGiaoDien DocZip(byte[] zip, string nguon)
        {
            // Cả gói lên bộ nhớ một lần — gói giao diện vài trăm KB là cùng.
            var tep = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            // The whole archive is copied into a dictionary up front, so the zip stream is not
            // needed after loading; keys ignore case.
            using (var kho = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
            {
                foreach (var e in kho.Entries)
                {
                    // Folder entries (zero length, trailing slash) carry no data and are skipped.
                    if (e.Length == 0 && e.FullName.EndsWith("/")) continue;
                    using (var ds = e.Open())
                    using (var ms = new MemoryStream())
                    {
                        ds.CopyTo(ms);
                        // Keys are normalised to forward slashes with no leading slash, e.g.
                        // "\\anh\\nen.png" becomes "anh/nen.png"; a later entry with the same
                        // normalised name overwrites an earlier one.
                        tep[e.FullName.Replace('\\', '/').TrimStart('/')] = ms.ToArray();
                    }
                }
            }

            // Gói có thể nằm trong một thư mục của zip (mở bằng Explorer sẽ tự tạo thư mục) —
            // tìm tiền tố chung cho giao-dien.json để vẫn đọc được.
            var sau = tep.Keys.FirstOrDefault(k => k.EndsWith("/" + TenTep, StringComparison.OrdinalIgnoreCase)
                && !tep.ContainsKey(TenTep));
            // When the root has no giao-dien.json, the first nested one sets the prefix, e.g.
            // "goi/giao-dien.json" gives "goi/"; otherwise the prefix is empty.
            var tien = sau == null ? "" : sau.Substring(0, sau.Length - TenTep.Length);
            // Neither the root nor any nested folder has a manifest, so the zip cannot be a
            // package.
            if (!tep.TryGetValue(tien + TenTep, out var cai))
                throw new InvalidDataException("Gói giao diện thiếu " + TenTep + ".");

            var g = Doc(cai);
            g.Nguon = nguon;
            // Asset names are resolved under the same prefix as the manifest, so names stay
            // relative to the manifest's folder.
            g._doc = (rel) =>
            {
                if (rel == null || !tep.TryGetValue(tien + rel.Replace('\\', '/').TrimStart('/'), out var b))
                    return null;
                return b;
            };
            return g;
        }

        public static GoiGiaoDien Doc(byte[] json)
        {
            // A JSON literal null deserialises to null and is rejected just below.
            var g = JsonSerializer.Deserialize<GoiGiaoDien>(json, KenhVa.Kieu);
            // An omitted "loai" keeps the initializer value and passes; only an explicit different
            // or null value fails.
            if (g == null || g.LoaiGoi != Loai)
                throw new InvalidDataException(TenTep + " không phải gói giao diện launcher (loai ≠ " + Loai + ").");
            // Equal or older formats load; a newer one means this launcher cannot read it.
            if (g.PhienBanDinhDang > DinhDang)
                throw new InvalidDataException("Gói giao diện định dạng " + g.PhienBanDinhDang +
                    " mới hơn động cơ (" + DinhDang + ") — cần cập nhật launcher.");

            // An explicit JSON null overrides the property initializers, so every object and
            // collection is re-created here; after Doc, callers can dereference them without null
            // checks.
            g.MayChu = g.MayChu ?? new MayChuGd();
            // Null list entries are dropped so loops over machines never meet a null item.
            g.MayChu.DanhSach = (g.MayChu.DanhSach ?? new List<MayGd>()).Where(m => m != null).ToList();
            foreach (var may in g.MayChu.DanhSach)
            {
                may.VanTay = may.VanTay ?? new List<string>();
                may.Serverlist = may.Serverlist ?? new List<MayChu>();
            }
            g.CuaSo = g.CuaSo ?? new CuaSoGd();
            g.Phong = g.Phong ?? new PhongGd();
            g.BangMau = g.BangMau ?? new Dictionary<string, string>();
            g.TinhNang = g.TinhNang ?? new Dictionary<string, bool>();
            g.BangChu = g.BangChu ?? new Dictionary<string, string>();
            g.LienKet = g.LienKet ?? new List<LienKetGd>();
            g.Web = g.Web ?? new WebGd();
            // Null regions are dropped too, so TimVung's lambda can read v.Id without a check.
            g.Vung = (g.Vung ?? new List<VungGd>()).Where(v => v != null).ToList();
            return g;
        }

        /// <summary>
        /// Eight-byte ASCII marker that ends an exe with an attached package; it must be exactly 8
        /// bytes for the 16-byte trailer math.
        /// </summary>
        private static readonly byte[] DauDuoi = System.Text.Encoding.ASCII.GetBytes("LCGDZIP1");

        /// <summary>
        /// Nạp gói giao diện theo thứ tự: tham số → thư mục cạnh exe → file zip cạnh exe →
        /// gắn dưới exe → đóng sẵn trong exe → mặc định tối thiểu.
        /// <para><c>exe</c>: đường exe đang chạy; gói đóng bằng <see cref="GanDuoiExe"/>
        /// (trình đóng gói) nằm ngay dưới exe được nhận trước gói đóng sẵn trong exe — nên
        /// đổi gói chỉ cần gắn lại, không phải biên dịch lại.</para>
        /// </summary>
        public static GoiGiaoDien Nap(string thamSo, string thuMucLauncher, List<string> loi,
            string exe = null)
        {
            // Sources are deferred lambdas, so nothing is read until the loop below; their order
            // is the priority.
            var nguon = new List<Func<GoiGiaoDien>>();
            // The argument may name either a package folder or a zip file.
            if (!string.IsNullOrEmpty(thamSo))
                nguon.Add(() => Directory.Exists(thamSo)
                    ? DocThuMuc(thamSo)
                    : DocZip(File.ReadAllBytes(thamSo), "zip " + thamSo));

            var thuMuc = Path.Combine(thuMucLauncher, "giao-dien");
            // The folder is only offered when it holds a manifest, so an empty folder does not
            // shadow the zip below.
            if (File.Exists(Path.Combine(thuMuc, TenTep))) nguon.Add(() => DocThuMuc(thuMuc));

            var zip = Path.Combine(thuMucLauncher, "giao-dien.zip");
            if (File.Exists(zip)) nguon.Add(() => DocZip(File.ReadAllBytes(zip), "zip " + zip));

            // With no exe path, the attached-package source is not added.
            if (!string.IsNullOrEmpty(exe))
                nguon.Add(() =>
                {
                    var duoi = DocDuoiExe(exe);
                    // Returning null when there is no trailer lets the loop move on without
                    // logging an error.
                    return duoi != null ? DocZip(duoi, "gắn trong " + Path.GetFileName(exe)) : null;
                });

            nguon.Add(() =>
            {
                // Embedded resource looked up by the exact name "giao-dien.zip"; if it is absent
                // the stream is null and this source yields nothing.
                using (var ts = Assembly.GetExecutingAssembly().GetManifestResourceStream("giao-dien.zip"))
                {
                    if (ts == null) return null;
                    var ms = new MemoryStream();
                    ts.CopyTo(ms);
                    return DocZip(ms.ToArray(), "đóng sẵn trong exe");
                }
            });

            // The first source that returns a package wins; a throwing source is logged to loi
            // (when given) and the next one is tried.
            foreach (var f in nguon)
                try
                {
                    var g = f();
                    if (g != null) return g;
                }
                catch (Exception e)
                {
                    if (loi != null) loi.Add("Gói giao diện hỏng, bỏ qua: " + e.Message);
                }
            // Reached when every source was absent or failed, so Nap never returns null.
            return MacDinh();
        }

        // ── Đóng gói NGAY SAU exe ────────────────────────────────────────
        // Gói giao diện gắn dưới exe: [exe][zip][8 byte dài zip LE][đuôi "LCGDZIP1"]. Phát hành
        // vẫn là đúng 1 file, đổi giao diện là ghi đè phần đuôi, không phải biên dịch lại.
        /// <summary>Gói nhúng dưới exe; <c>null</c> khi không có.</summary>
        public static byte[] DocDuoiExe(string exe)
        {
            // Trailer layout read backwards from the end: 8-byte length, then the 8-byte marker,
            // with the zip just before them.
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return null;
            using (var fs = new FileStream(exe, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            {
                // Anything shorter than the 16-byte trailer cannot carry a package.
                if (fs.Length < 16) return null;
                var cuoi = new byte[16];
                fs.Seek(-16, SeekOrigin.End);
                fs.ReadExactly(cuoi, 0, 16);
                // Bytes 8 to 15 of the tail must equal the marker, or the exe has nothing
                // attached.
                if (!cuoi.AsSpan(8).SequenceEqual(DauDuoi)) return null;
                // Read with BitConverter, the same way GanDuoiExe writes it.
                long dai = BitConverter.ToInt64(cuoi, 0);
                // The length must be positive, must fit before the trailer and must not exceed 64
                // MiB. For a 1,000,016-byte file with dai 200,000, the seek below lands at offset
                // 800,000.
                if (dai <= 0 || dai > fs.Length - 16 || dai > 64 * 1024 * 1024) return null;
                var goi = new byte[dai];
                fs.Seek(-16 - dai, SeekOrigin.End);
                fs.ReadExactly(goi, 0, goi.Length);
                return goi;
            }
        }

        /// <summary>Bỏ phần nhúng (nếu có) để thoát về còn đúng exe.</summary>
        public static byte[] CatDuoiExe(byte[] exe)
        {
            // Without a valid trailer the same array comes back unchanged.
            if (exe == null || exe.Length < 16 || !exe.AsSpan(exe.Length - 8).SequenceEqual(DauDuoi))
                return exe;
            // The length sits just before the marker, in the last 16 bytes.
            long dai = BitConverter.ToInt64(exe, exe.Length - 16);
            if (dai <= 0 || dai > exe.Length - 16) return exe;
            // Keeps only the bytes before the zip. For example, 1,000,016 bytes with dai 200,000
            // leaves 800,000.
            return exe.AsSpan(0, (int)(exe.Length - 16 - dai)).ToArray();
        }

        /// <summary>Nối gói vào sau exe (bỏ gói cũ nếu đang có).</summary>
        public static byte[] GanDuoiExe(byte[] exe, byte[] zip)
        {
            // Any old attachment is stripped first, so repeated attaching replaces the package
            // instead of stacking trailers.
            exe = CatDuoiExe(exe);
            // Capacity is exactly exe plus zip plus trailer, so the stream never grows.
            var ms = new MemoryStream(exe.Length + zip.Length + 16);
            ms.Write(exe, 0, exe.Length);
            ms.Write(zip, 0, zip.Length);
            // Length first and marker last; DocDuoiExe and CatDuoiExe depend on this order.
            ms.Write(BitConverter.GetBytes((long)zip.Length), 0, 8);
            ms.Write(DauDuoi, 0, DauDuoi.Length);
            return ms.ToArray();
        }

        /// <summary>Đóng một thư mục thành zip — trình đóng gói.</summary>
        public static byte[] NenThuMuc(string thuMuc)
        {
            // Trailing separators are trimmed so that Substring(goc.Length + 1) removes exactly
            // the root and one separator, e.g. "C:\\goi\\anh\\a.png" gives "anh/a.png".
            var goc = Path.GetFullPath(thuMuc).TrimEnd('\\', Path.DirectorySeparatorChar);
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable; the archive must be disposed before ToArray so the
                // zip's central directory is written.
                using (var kho = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    // Thứ tự ổn định — Directory.GetFiles không hứa thứ tự nào.
                    foreach (var f in Directory.GetFiles(goc, "*", SearchOption.AllDirectories)
                        .OrderBy(x => x, StringComparer.Ordinal))
                    {
                        var tuongDoi = f.Substring(goc.Length + 1).Replace('\\', '/');
                        using (var dich = kho.CreateEntry(tuongDoi, CompressionLevel.Optimal).Open())
                        {
                            var b = File.ReadAllBytes(f);
                            dich.Write(b, 0, b.Length);
                        }
                    }
                }
                return ms.ToArray();
            }
        }

        // ── Ghim chứng chỉ ───────────────────────────────────────────────
        // Ghim TỪNG MÁY: mỗi máy có thể khai tệp chứng chỉ riêng, không khai thì dùng tệp chung
        // của danh sách máy.

        /// <summary>Chứng chỉ ghim của máy đang dùng (không tìm thấy thì máy mặc định).</summary>
        public ChungChiGhim Ghim()
        {
            // An unknown MaDangDung falls back to the default machine; the error text is discarded
            // here.
            return GhimCua(MayChu.TimMay(MaDangDung) ?? MayChu.MayMacDinh(), out _);
        }

        /// <summary>Chứng chỉ ghim của một máy cụ thể — dùng cho đối chiếu khớp lúc chọn máy.</summary>
        public ChungChiGhim GhimCua(MayGd may, out string loi)
        {
            loi = null;
            if (may == null) return null;
            // A machine's own certificate file overrides the shared MayChu.Ca.
            var ca = string.IsNullOrWhiteSpace(may.Ca) ? MayChu.Ca : may.Ca;
            // A missing file makes DocTep return null; a null from ChungChiGhim.Doc is reported in
            // loi.
            var chungchi = ChungChiGhim.Doc(DocTep(ca));
            if (chungchi == null) { loi = "chưa có chứng chỉ ghim (" + ca + ")"; return null; }
            // Đối chiếu vân tay khai cho máy như một tập, không xét thứ tự. Chỗ trống = không kiểm.
            var vt = (may.VanTay ?? new List<string>())
                .Select(x => (x ?? "").Replace(":", "").Replace(" ", "").Trim().ToLowerInvariant())
                .Where(x => x.Length > 0).OrderBy(x => x, StringComparer.Ordinal).ToArray();
            // Declared fingerprints are stripped of colons and spaces and lowercased, e.g. "AB:CD
            // ef" becomes "abcdef". Both lists are then sorted and must match exactly, including
            // count; the certificate's values are compared as they are.
            if (vt.Length > 0 &&
                !vt.SequenceEqual(chungchi.VanTay.OrderBy(x => x, StringComparer.Ordinal)))
            {
                // The machine appears in the message through its string form.
                loi = "CA " + ca + " không khớp vân tay khai cho máy \"" + may + "\"";
                return null;
            }
            return chungchi;
        }

        public static GoiGiaoDien MacDinh()
        {
            // Built-in fallback layout; it has no _doc reader, so DocTep and Anh return null for
            // every asset.
            var g = new GoiGiaoDien { Ten = "Mặc định", Nguon = "mặc định" };
            // An explicit size is set so KichThuoc does not depend on a background image.
            g.CuaSo.Rong = 860; g.CuaSo.Cao = 520;

            // Shorthand for regions that need only id, kind and bounds.
            Func<string, string, int, int, int, int, VungGd> v = (id, loai, x, y, w, h) =>
                new VungGd { Id = id, Loai = loai, X = x, Y = y, Rong = w, Cao = h };

            g.Vung.Add(new VungGd { Id = "tieu_de", Loai = "chu", X = 24, Y = 14, Rong = 600, Cao = 30, CoChu = 15, Dam = true, MauChu = "chu_nut", Can = "trai" });
            g.Vung.Add(v("thu_nho", "nut", 780, 12, 32, 28));
            g.Vung.Add(v("dong", "nut", 816, 12, 32, 28));
            g.Vung.Add(v("tin", "tin", 24, 56, 560, 300));
            g.Vung.Add(v("may_chu", "may_chu", 600, 56, 236, 300));
            string[] nut = { "dang_ky", "nhan_qua", "thong_bao", "huong_dan", "nhat_ky", "thu_muc", "sua_loi", "cai_dat", "lien_ket" };
            // Nine buttons in a row at x = 24 + i·66, from 24 up to 552, each 62 wide, which
            // leaves a 4-pixel gap.
            for (int i = 0; i < nut.Length; i++) g.Vung.Add(v(nut[i], "nut", 24 + i * 66, 368, 62, 30));
            g.Vung.Add(new VungGd { Id = "trang_thai", Loai = "chu", X = 24, Y = 408, Rong = 440, Cao = 20, Can = "trai" });
            g.Vung.Add(new VungGd { Id = "phien_ban_client", Loai = "chu", X = 470, Y = 408, Rong = 150, Cao = 20, Can = "phai", MauChu = "chu_phu" });
            g.Vung.Add(new VungGd { Id = "thong_tin", Loai = "chu", X = 24, Y = 428, Rong = 440, Cao = 20, Can = "trai", MauChu = "chu_phu" });
            g.Vung.Add(new VungGd { Id = "phien_ban_launcher", Loai = "chu", X = 470, Y = 428, Rong = 150, Cao = 20, Can = "phai", MauChu = "chu_mo" });
            g.Vung.Add(v("tien_do_tep", "tien_do", 24, 454, 596, 12));
            g.Vung.Add(v("tien_do_tong", "tien_do", 24, 474, 596, 16));
            g.Vung.Add(new VungGd { Id = "vao_game", Loai = "nut", X = 640, Y = 404, Rong = 196, Cao = 88, CoChu = 17, Dam = true });
            return g;
        }

        // ── Đọc & vẽ ─────────────────────────────────────────────────────

        /// <summary>Byte của tệp trong gói; <c>null</c> nếu không có.</summary>
        public byte[] DocTep(string rel)
        {
            // An empty name or a missing reader gives null without calling the closure.
            return !string.IsNullOrEmpty(rel) && _doc != null ? _doc(rel) : null;
        }

        /// <summary>
        /// Decoded images keyed case-insensitively; failures are stored as null too, so a bad or
        /// missing asset is read only once.
        /// </summary>
        private readonly Dictionary<string, Bitmap> _anh = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Giải mã ảnh trong gói, cache lại; không có/không đọc được → <c>null</c>.</summary>
        public Bitmap Anh(string rel)
        {
            // Null and empty names are not cached.
            if (string.IsNullOrEmpty(rel)) return null;
            // A cached null is returned as well, so failed decodes are not retried.
            if (_anh.TryGetValue(rel, out var cache)) return cache;
            var bytes = DocTep(rel);
            if (bytes != null)
            {
                try
                {
                    // Chép sang Bitmap mới để không phải giữ MemoryStream — GDI+ giải mã lười.
                    using (var ms = new MemoryStream(bytes))
                    using (var img = Image.FromStream(ms))
                        cache = new Bitmap(img);
                }
                catch (Exception) { cache = null; }
            }
            // The result, successful or null, is recorded for later calls.
            _anh[rel] = cache;
            return cache;
        }

        /// <summary>Chữ theo khoá <c>chu</c>; không có thì về chữ gốc của launcher.</summary>
        public string Chu(string khoa)
        {
            // A null key gives an empty string rather than throwing.
            if (khoa == null) return "";
            string s;
            // Lookup order is package text, then the launcher default, then the key itself, so a
            // missing entry still shows something.
            if (BangChu.TryGetValue(khoa, out s)) return s;
            return ChuMacDinh.TryGetValue(khoa, out s) ? s : khoa;
        }

        /// <summary>Chữ có tham số <c>{0}</c>.</summary>
        public string Chu(string khoa, object thamSo)
        {
            // Invariant culture keeps number formatting stable; text with unbalanced braces makes
            // string.Format throw FormatException.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, Chu(khoa), thamSo);
        }

        /// <summary>
        /// Màu theo khoá <c>mau</c> hoặc mã #RRGGBB(AA). Tra <c>mau</c> trước, rồi
        /// <see cref="MauMacDinh"/>, rồi mới coi là mã thẳng.
        /// </summary>
        public Color Mau(string khoaHoacMa, string macDinh = "chu")
        {
            var a = khoaHoacMa;
            // Follows up to three name-to-name aliases until a "#" code appears. For example, a
            // package entry "nut":"nhan" resolves to "nhan", then to MauMacDinh's hex value.
            for (int i = 0; i < 3 && a != null && !a.StartsWith("#"); i++)
            {
                string s;
                a = BangMau.TryGetValue(a, out s) ? s
                    : (MauMacDinh.TryGetValue(a, out s) ? s : null);
            }
            Color c;
            // Succeeds only when the chain ended in a parsable hex code.
            if (a != null && DocMa(a, out c)) return c;
            // Falls back once to the macDinh key; passing null as the next default stops further
            // recursion, and white is the final fallback.
            if (khoaHoacMa != macDinh && macDinh != null) return Mau(macDinh, null);
            return Color.White;
        }

        /// <summary>
        /// Seven characters mean opaque RGB. Nine characters put alpha in the first two hex digits,
        /// e.g. "#80FF0000" gives alpha 128 and red 255.
        /// </summary>
        public static bool DocMa(string s, out Color c)
        {
            c = Color.Empty;
            uint giaTri;
            // A lone "#" or non-hex digits fail the parse.
            if (s == null || !s.StartsWith("#") ||
                !uint.TryParse(s.Substring(1), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out giaTri)) return false;
            if (s.Length == 7)
            {
                c = Color.FromArgb(255, (int)(giaTri >> 16) & 0xFF, (int)(giaTri >> 8) & 0xFF, (int)giaTri & 0xFF);
                return true;
            }
            if (s.Length == 9)
            {
                c = Color.FromArgb((int)(giaTri >> 24) & 0xFF, (int)(giaTri >> 16) & 0xFF,
                    (int)(giaTri >> 8) & 0xFF, (int)giaTri & 0xFF);
                return true;
            }
            // Any other length, such as "#FFF", is rejected.
            return false;
        }

        /// <summary>Bật tính năng? Không khai thì bật.</summary>
        public bool Bat(string tinhNang)
        {
            bool b;
            // Only an explicit false disables a feature; a missing key, or a null name, counts as
            // enabled.
            return tinhNang == null || !TinhNang.TryGetValue(tinhNang, out b) || b;
        }

        /// <summary>Tính năng mà vùng <c>id</c> phụ thuộc; tính năng tắt thì vùng đó không dựng.</summary>
        public static string TinhNangCua(string id)
        {
            // Maps a region id to the feature key that gates it; "tin" and "thong_bao" share the
            // "tin" switch.
            switch (id)
            {
                case "nhan_qua": return "nhan_qua";
                case "dang_ky": return "dang_ky";
                case "tin": case "thong_bao": return "tin";
                case "cai_dat": return "cai_dat_do_hoa";
                case "sua_loi": return "sua_loi";
                case "may_chu": return "chon_may_chu";
                case "nhat_ky": return "nhat_ky";
                case "thu_muc": return "mo_thu_muc";
                case "lien_ket": return "lien_ket_ngoai";
                case "huong_dan": return "huong_dan";
                // Regions without a feature give null, and Bat(null) is true, so they are always
                // built.
                default: return null;
            }
        }

        public VungGd TimVung(string id)
        {
            // Returns the first region with a matching id, or null when there is none.
            return Vung.FirstOrDefault(v => v.Id == id);
        }

        public Size KichThuoc
        {
            get
            {
                // Size order: configured width and height when positive, then the background
                // image's size, then 860×520.
                var nen = Anh(CuaSo.Nen);
                int r = CuaSo.Rong > 0 ? CuaSo.Rong : (nen != null ? nen.Width : 860);
                int c = CuaSo.Cao > 0 ? CuaSo.Cao : (nen != null ? nen.Height : 520);
                return new Size(r, c);
            }
        }

        // JavaScriptEncoder.UnsafeRelaxedJsonEscaping: chữ có dấu lưu thẳng, không \uXXXX.
        private static JsonSerializerOptions TaoKieuGhi()
        {
            // When writing MayGd and MayChuGd, any collection property that is empty or null is
            // left out of the JSON.
            var r = new DefaultJsonTypeInfoResolver();
            r.Modifiers.Add(ti =>
            {
                if (ti.Type != typeof(MayGd) && ti.Type != typeof(MayChuGd)) return;
                foreach (var p in ti.Properties)
                    if (typeof(System.Collections.ICollection).IsAssignableFrom(p.PropertyType))
                        p.ShouldSerialize = (o, v) =>
                        {
                            var c = v as System.Collections.ICollection;
                            return c != null && c.Count > 0;
                        };
            });
            // Null properties are also omitted, which keeps written manifests short.
            return new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                TypeInfoResolver = r,
            };
        }

        /// <summary>Ghi gói ra JSON (UTF-8).</summary>
        public byte[] Json()
        {
            // Json calls MayChu.DongBoMacDinh first, so whatever it changes ends up in the written
            // JSON.
            MayChu.DongBoMacDinh();
            return JsonSerializer.SerializeToUtf8Bytes(this, KieuGhi);
        }

        /// <summary>
        /// Built once and shared by every Json call.
        /// </summary>
        private static readonly JsonSerializerOptions KieuGhi = TaoKieuGhi();

        /// <summary>
        /// Launcher texts that Chu falls back to when the package has no entry for a key; the "{0}"
        /// entries are meant for the overload with a parameter.
        /// </summary>
        public static readonly Dictionary<string, string> ChuMacDinh = new Dictionary<string, string>
        {
            {"tieu_de","Võ Lâm Ngoại Truyện — Thiên Hạc"},{"vao_game","VÀO GAME"},
            {"cap_nhat","CẬP NHẬT"},{"dung","DỪNG"},{"dang_kiem","ĐANG KIỂM"},{"thu_lai","THỬ LẠI"},
            {"dang_ky","Đăng ký"},{"nhan_qua","Nhận quà"},{"thong_bao","Thông báo"},
            {"nhat_ky","Nhật ký"},{"thu_muc","Thư mục"},{"sua_loi","Sửa lỗi tệp"},
            {"cai_dat","Đồ họa"},{"lien_ket","Trang chủ"},{"huong_dan","Hướng dẫn"},
            {"thu_nho","Thu nhỏ"},{"dong","Đóng"},
            {"huong_dan_chua_co","Cẩm nang đang được chuẩn bị, bạn quay lại sau nhé."},
            {"may_chu","MÁY CHỦ"},{"tin","TIN TỨC & CẬP NHẬT"},{"xem_thong_bao","Xem bảng Thông Báo ›"},
            {"phien_ban_client","Client: v{0}"},{"phien_ban_launcher","Launcher: v{0}"},
            {"dang_ket_noi","Đang kết nối máy chủ cập nhật…"},
            {"san_sang","Client đã là bản mới nhất — sẵn sàng vào game."},
            {"co_cap_nhat","Có bản cập nhật v{0} — bấm CẬP NHẬT."},
            {"bat_buoc","Có bản cập nhật v{0} — cập nhật xong là vào game được."},
            {"bao_tri","Máy chủ đang bảo trì."},{"tat","Máy chủ chưa mở."},
            {"du_lieu_bao_tri","Máy chủ đang bảo trì, bạn thử lại sau ít phút nhé."},
            {"mat_ket_noi","Không kết nối được máy chủ cập nhật — vẫn vào game được với bản đang có."},
            {"cap_nhat_xong","Cập nhật xong v{0}."},{"vao_ngay","Vào game không cập nhật ›"},
            {"tai_game","TẢI GAME"},
            {"chua_co_game","Chưa có game — bấm TẢI GAME (tải {0}, cần trống khoảng {1})."},
            {"tai_tiep","Đã tải dở — bấm TẢI GAME để tải tiếp (còn khoảng {0})."},
            {"chua_mo_bo_cai","Máy chủ chưa mở bộ cài đầy đủ — thử lại sau."},
            {"khong_tai_duoc","Không kết nối được máy chủ — chưa tải game được."},
            {"tai_xong","Tải game xong v{0} — sẵn sàng vào game."},
            {"chua_co_client","Client: chưa có"},
            {"bat_buoc_mat_ket_noi","Cần cập nhật bản v{0} để vào game — hãy kết nối mạng rồi bấm Thử lại."},
            {"can_cap_nhat_exe","Có bản cập nhật mới. Vui lòng cập nhật trong Thiên Hạc Launcher rồi vào game."},
            {"mat_may_cap_nhat","Không kết nối được máy chủ cập nhật. Bạn vẫn có thể vào game bằng bản đang có (v{0}). Bản mới, nếu có, sẽ được tải ở lần mở sau."},
            {"dang_thu_may_game","Không kết nối được máy chủ cập nhật — đang kiểm tra kết nối tới máy chủ game…"},
            {"mang_bi_chan","Kết nối tới máy chủ Thiên Hạc đang bị chặn trên máy này, có thể do tường lửa hoặc phần mềm diệt virus. Hãy cho phép Thiên Hạc Launcher truy cập mạng rồi bấm Thử lại."},
            {"mang_khong_ket_noi","Không kết nối được máy chủ Thiên Hạc. Hãy kiểm tra kết nối mạng rồi bấm Thử lại."},
            {"may_chu_tam_dung","Máy chủ Thiên Hạc đang bảo trì hoặc tạm dừng. Vui lòng xem thông báo trên trang chủ và thử lại sau."},
            {"can_mang_xac_thuc","Cần kết nối mạng để xác thực máy này trước khi vào game. Hãy kết nối mạng rồi bấm Thử lại."},
            {"qua_nhieu_lan","Bạn mở game quá nhiều lần trong thời gian ngắn. Vui lòng đợi vài phút rồi thử lại."},
            {"tien_do_tren_may","{0}% · làm trên máy, không tải thêm dữ liệu"},
            {"thu_muc_goc","Thư mục gốc của máy làm việc — launcher không cài, không tự cập nhật, không mở game ở đây. Thử bản gốc: chạy element\\elementclient.exe."},
            {"da_tai","Đã tải {0} / {1}"},{"kiem_toan_ven","Đang kiểm tra tệp game… {0}%"},
        };

        /// <summary>
        /// Colour fallbacks that Mau consults after BangMau, as hex codes in the forms DocMa
        /// parses.
        /// </summary>
        public static readonly Dictionary<string, string> MauMacDinh = new Dictionary<string, string>
        {
            {"chu","#E4F1FF"},{"chu_phu","#A4FCD5"},{"chu_mo","#8A8F96"},{"chu_nut","#FBE086"},
            {"chu_nut_tat","#7A7A7A"},{"vien_chu","#2A1606"},
            {"nhan","#DC8238"},{"loi","#FF8A7A"},{"canh_bao","#FFC861"},{"tot","#8BE38B"},
            {"nen_hop","#1B1A17"},{"nen_o","#2A2824"},{"vien_hop","#8C6E46"},{"chu_hop","#EDE3CF"},
            {"nen_tin","#9A0E0D0B"},{"nen","#201D19"},
        };
    }
}
