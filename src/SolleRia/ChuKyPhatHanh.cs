/*
 * Verifies signed release packages and pins private certificate authorities for an update channel.
 * DangKy registers each HttpClient once, storing a verification key and the pinned CA fingerprints
 * in its own Kenh, and GanMoc seeds the highest signing number already seen. Doc fetches the
 * signature package beside a manifest address and checks it with Kiem. It then rejects replays and
 * version rollbacks and records what it accepted. DocBoCai reads the manifest through Doc and
 * checks the installer bytes against the signed SHA-256. Ky builds the payload shape Kiem accepts,
 * and ChungChiGhim supplies the fingerprints plus a TLS check that accepts only chains ending at a
 * pinned CA.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace SolleRia;

/// <summary>
/// Xác nhận bản phát hành bằng public key RSA nhúng sẵn.
/// Thông số ký: RSA PKCS#1 v1.5 + SHA-256 trên bytes của du_lieu.
/// Payload server: { "du_lieu": "base64", "chu_ky": "base64" }; du_lieu chứa loai, dia_chi,
/// so_ky, cap_luc, het_han, ca_sha256, bo_cai_sha256 và manifest.
/// </summary>
public static class ChuKyPhatHanh
{
    private const string KhoaCongKhai = "-----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEApriibMuvfJgKgm2Okf1T\nNJK5Y+37m0WSPioYGQIwtSsDXZJS6uS8+ctlCVG/iRc1cpScTSF/+x3e4/RIZ4fE\njNy+PQyZWQAvceJeN45Qq05OJ433uJVWpcbiQXT9MOAeFLGKnRsxzLwSPFZhUShV\nzWZYPmb8x92N1zzuO7FznjLA5hPSqxQHF50dcGyISpnfZvpajJRB+z9NTpPo1Fxk\nu7eUVxUZWiaLr0AKjcaopsmjOqhle3Y/lm61cNtpQ4ZJ2mRCOfVy8s/kbbimeq69\n2Efl2miPPglt18w93z7YWN7d3ortz4TU089oxQMHDtcx1jrAvIg1/fKMuq5XX3px\nLI8HDG5fLJ1R+QWIq4KyvgqdpIkKM6QCyMgWZl14i7iA9edMgdNJ7Gaj+wIToIxw\nmhNHn+rxiJJ7jNJoAIonQ27JD9wC+mLAPMTA3X/4QLBxnMMuCQClls4fWNl4NOQD\nU5xledgsCecIOAmdcA8KnacRbrVADl/EiIE1PO0zjq7JAgMBAAE=\n-----END PUBLIC KEY-----";

    /// <summary>
    /// Keyed by the client instance itself, so each HttpClient carries its own state and the entry
    /// can go away with the client.
    /// </summary>
    private static readonly ConditionalWeakTable<HttpClient, Kenh> CacKenh = new();

    /// <summary>
    /// Result of Kiem: the cloned manifest element, the signing number, the expiry in Unix seconds
    /// and the lowercase installer digest.
    /// </summary>
    public sealed class DaKy
    {
        public JsonElement NoiDung;
        public long So;
        public long HetHan;
        public string? BoCaiSha;
    }

    /// <summary>
    /// Per-client state. Moc is the highest signing number accepted and Bam is the uppercase hex
    /// SHA-256 of the package that carried it. Ban and Manifest hold the last accepted manifest and
    /// its address. KhoaDoc lets one Doc run at a time per client.
    /// </summary>
    private sealed class Kenh
    {
        public string? Khoa;
        public string[]? Ca;
        public long Moc;
        public string? Bam;
        public Action<long>? Luu;
        public Uri? Manifest;
        public BanVa? Ban;
        public readonly SemaphoreSlim KhoaDoc = new(1, 1);
    }

    public static void DangKy(HttpClient http, ChungChiGhim ca, string? khoa = null)
    {
        // ConditionalWeakTable.Add throws if this client is already registered. A null key falls
        // back to the embedded public key.
        CacKenh.Add(http, new Kenh { Khoa = khoa ?? KhoaCongKhai, Ca = ca.VanTay });
    }

    /// <summary>Nâng mốc số ký đã nhớ và gắn hàm lưu mốc mới.</summary>
    public static void GanMoc(HttpClient http, long moc, Action<long>? luu)
    {
        var k = CacKenh.GetValue(http, _ => throw new InvalidOperationException("Kênh chưa đăng ký."));
        // Math.Max keeps the mark from moving back: with Moc 7, GanMoc(http, 3, f) leaves 7. Luu
        // is replaced even when null, which turns persistence off.
        k.Moc = Math.Max(k.Moc, moc);
        k.Luu = luu;
    }

    public static DaKy Kiem(byte[] goi, Uri nguon, string[]? ca = null, string? khoa = null)
    {
        // Caps the raw package at 16 * 1024 * 1024 = 16,777,216 bytes before parsing.
        if (goi is null || goi.Length > 16 * 1024 * 1024)
            throw new InvalidDataException("Gói chữ ký quá lớn.");
        using var doc = JsonDocument.Parse(goi);
        byte[] noi = Convert.FromBase64String(doc.RootElement.GetProperty("du_lieu").GetString()!),
            sig = Convert.FromBase64String(doc.RootElement.GetProperty("chu_ky").GetString()!);
        if (noi.Length > 16 * 1024 * 1024 || sig.Length > 1024)
            throw new InvalidDataException("Chữ ký không hợp lệ.");
        using var rsa = RSA.Create();
        rsa.ImportFromPem(khoa ?? KhoaCongKhai);
        // The signature covers the exact decoded du_lieu bytes, and no field inside them is read
        // until it verifies.
        if (!rsa.VerifyData(noi, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("Bản phát hành không có chữ ký hợp lệ.");
        using var m = JsonDocument.Parse(noi);
        var root = m.RootElement;
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        long iat = root.GetProperty("cap_luc").GetInt64(),
            exp = root.GetProperty("het_han").GetInt64(),
            so = root.GetProperty("so_ky").GetInt64();
        // Allows cap_luc up to 300 seconds ahead for clock skew and requires het_han to be after
        // both now and cap_luc. Lifetime is capped at 90 days = 7,776,000 seconds, so cap_luc 1000
        // with het_han 7,777,001 fails.
        if (root.GetProperty("loai").GetString() != "prilania-phat-hanh-v1"
            || so < 1 || iat > now + 300 || exp <= now || exp <= iat
            || exp - iat > 90L * 24 * 60 * 60)
            throw new InvalidDataException("Bản phát hành hết hạn hoặc đồng hồ không hợp lệ.");
        if (nguon == null || root.GetProperty("dia_chi").GetString() != nguon.GetLeftPart(UriPartial.Path))
            throw new InvalidDataException("Chữ ký thuộc máy chủ/đường phát hành khác.");
        // Both lists are sorted ordinally, so order does not matter but counts and duplicates do.
        // The check is skipped when ca is null.
        if (ca != null && !root.GetProperty("ca_sha256").EnumerateArray()
            .Select(x => x.GetString()!).OrderBy(x => x, StringComparer.Ordinal)
            .SequenceEqual(ca.OrderBy(x => x, StringComparer.Ordinal)))
            throw new InvalidDataException("CA của gói giao diện không khớp bản phát hành đã ký.");
        string bo = root.GetProperty("bo_cai_sha256").GetString() ?? "";
        // Must be exactly 64 hex characters, the hex length of a SHA-256 digest. It is returned
        // lowercased.
        if (bo.Length != 64 || bo.Any(c => !Uri.IsHexDigit(c)))
            throw new InvalidDataException("Thiếu dấu vân tay bộ cài đã ký.");
        // Clone copies the manifest out, because m is disposed when Kiem returns.
        return new DaKy
        {
            NoiDung = root.GetProperty("manifest").Clone(),
            So = so,
            HetHan = exp,
            BoCaiSha = bo.ToLowerInvariant()
        };
    }

    /// <summary>
    /// Serializes the fields, stamps cap_luc with the current time, and signs the exact serialized
    /// bytes with PKCS#1 v1.5 and SHA-256. Inputs are not checked here, so an over-long lifetime or
    /// a malformed digest is rejected only later, by Kiem.
    /// </summary>
    public static byte[] Ky(RSA rsa, JsonElement manifest, Uri diaChi,
        string[] ca, string boCaiSha, long so, DateTimeOffset hetHan)
    {
        var noi = JsonSerializer.SerializeToUtf8Bytes(new
        {
            loai = "prilania-phat-hanh-v1",
            dia_chi = diaChi.GetLeftPart(UriPartial.Path),
            so_ky = so,
            cap_luc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            het_han = hetHan.ToUnixTimeSeconds(),
            ca_sha256 = ca,
            bo_cai_sha256 = boCaiSha,
            manifest
        });
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            du_lieu = Convert.ToBase64String(noi),
            chu_ky = Convert.ToBase64String(
                rsa.SignData(noi, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        });
    }

    public static async Task<BanVa> Doc(HttpClient http, Uri u, CancellationToken ct)
    {
        var k = CacKenh.GetValue(http, _ => throw new InvalidOperationException("Kênh cập nhật chưa có khóa tin cậy."));
        // Serializes reads per client, so the mark, hash and last manifest are checked and updated
        // as one step.
        await k.KhoaDoc.WaitAsync(ct).ConfigureAwait(false);
        try
        {
        var dia = new Uri(u.GetLeftPart(UriPartial.Path) + ".ky.json");
        byte[] raw = await TaiCoGioiHan.Tai(http, dia, 16 << 20, ct).ConfigureAwait(false);
        var da = Kiem(raw, u, k.Ca, k.Khoa);
        // Hash of the whole signed package, which tells apart two packages that carry the same
        // signing number.
        string bam = Convert.ToHexString(SHA256.HashData(raw));
        // With Moc 5 and Bam X, a package numbered 4 fails. Number 5 passes only if its hash is X
        // or no hash is stored yet, as right after GanMoc. Number 6 passes.
        if (da.So < k.Moc || da.So == k.Moc && k.Bam != null && k.Bam != bam)
            throw new InvalidDataException("Máy chủ đang phát lại hoặc thay nội dung một bản ký cũ.");
        var ban = JsonSerializer.Deserialize<BanVa>(da.NoiDung, KenhVa.Kieu)
                  ?? throw new InvalidDataException("Manifest đã ký rỗng.");
        // Compared with the last accepted manifest. A missing launcher part counts as version 0.
        if (k.Ban != null && (ban.PhienBan < k.Ban.PhienBan
            || (ban.Launcher?.DongCo?.PhienBan ?? 0) < (k.Ban.Launcher?.DongCo?.PhienBan ?? 0)
            || (ban.Launcher?.GiaoDien?.PhienBan ?? 0) < (k.Ban.Launcher?.GiaoDien?.PhienBan ?? 0)))
            throw new InvalidDataException("Không cho hạ phiên bản bảo mật.");
        // Every check runs before any state changes, so a rejected package leaves Moc, Bam and Ban
        // untouched. Luu runs only when the number rises.
        if (da.So > k.Moc) k.Luu?.Invoke(da.So);
        k.Moc = da.So;
        k.Bam = bam; k.Manifest = u; k.Ban = ban;
        ban.SoKy = da.So; ban.BoCaiSha = da.BoCaiSha;
        // The raw signed package is attached to the manifest and to each launcher part present.
        ban.BangChung = raw;
        if (ban.Launcher?.DongCo != null) ban.Launcher.DongCo.BangChung = raw;
        if (ban.Launcher?.GiaoDien != null) ban.Launcher.GiaoDien.BangChung = raw;
        return ban;
        }
        finally { k.KhoaDoc.Release(); }
    }

    public static async Task<DayDu> DocBoCai(HttpClient http, Uri u, CancellationToken ct)
    {
        var k = CacKenh.GetValue(http, _ => throw new InvalidOperationException("Bộ cài chưa có khóa tin cậy."));
        // Reuses the last accepted manifest address, or else manifest.json resolved against u. Doc
        // sets k.Manifest, which the next statement reads.
        var bv = await Doc(http, k.Manifest ?? new Uri(u, "manifest.json"), ct).ConfigureAwait(false);
        var dia = KenhVa.Noi(k.Manifest, string.IsNullOrWhiteSpace(bv.BoCai) ? "/va/day-du.json" : bv.BoCai)
            ?? throw new InvalidDataException("Đường bộ cài đã ký không hợp lệ.");
        byte[] b = await TaiCoGioiHan.Tai(http, dia, 16 << 20, ct).ConfigureAwait(false);
        // ToHexString yields uppercase while BoCaiSha is lowercase, hence the case-insensitive
        // comparison.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(b)), bv.BoCaiSha, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Bộ cài không khớp chữ ký phát hành; thử lại sau khi máy chủ phát xong.");
        return JsonSerializer.Deserialize<DayDu>(b, KenhVa.Kieu)
               ?? throw new InvalidDataException("Bộ cài rỗng.");
    }
}

/// <summary>Ghim CA riêng: chuỗi chứng chỉ máy chủ phải dựng tới một trong các CA đã ghim
/// (so khớp DER).</summary>
public sealed class ChungChiGhim
{
    private readonly X509Certificate2[] _ca;
    public ChungChiGhim(IEnumerable<X509Certificate2> ca)
    {
        // Null entries are dropped, and a null or empty input leaves no CA and throws.
        _ca = [.. (ca ?? Enumerable.Empty<X509Certificate2>()).Where(c => c != null)];
        if (_ca.Length == 0)
            throw new ArgumentException("Chưa có CA nào để ghim.");
    }
    /// <summary>
    /// Lowercase hex SHA-256 of each DER certificate, the form Kiem compares against ca_sha256.
    /// </summary>
    public string[] VanTay => [.. _ca.Select(c => Convert.ToHexString(SHA256.HashData(c.RawData)).ToLowerInvariant())];
    public int SoCa => _ca.Length;
    public static ChungChiGhim? Doc(byte[]? b)
    {
        if (b == null || b.Length == 0) return null;
        var danh = new List<X509Certificate2>();
        // ASCII text is used only to detect PEM; otherwise the bytes load as one binary
        // certificate. Parse failures return null instead of throwing.
        var chu = Encoding.ASCII.GetString(b);
        try
        {
            if (chu.Contains("-----BEGIN CERTIFICATE-----"))
            {
                var bo = new X509Certificate2Collection();
                bo.ImportFromPem(chu);
                danh.AddRange(bo.Cast<X509Certificate2>());
            }
            else danh.Add(X509CertificateLoader.LoadCertificate(b));
        }
        catch (CryptographicException) { return null; }
        return danh.Count == 0 ? null : new ChungChiGhim(danh);
    }

    public bool KiemTra(object? nguoiGui, X509Certificate? cc, X509Chain? chuoi, SslPolicyErrors loi)
    {
        // A missing certificate or a hostname mismatch fails at once. Chain errors against the
        // system store are not consulted, because XauChuoi decides trust from the pinned CAs.
        if (cc == null || (loi & SslPolicyErrors.RemoteCertificateNotAvailable) != 0) return false;
        if ((loi & SslPolicyErrors.RemoteCertificateNameMismatch) != 0) return false;
        var trungGian = new List<X509Certificate2>();
        // Elements of the platform-built chain are offered to XauChuoi only as intermediates.
        if (chuoi != null) foreach (var e in chuoi.ChainElements) trungGian.Add(e.Certificate);
        return XauChuoi(cc as X509Certificate2 ?? new X509Certificate2(cc), trungGian);
    }

    /// <summary>Dựng chuỗi tới CA ghim; <paramref name="trungGian"/> chỉ dùng làm chứng chỉ
    /// trung gian, không kiểm tra thu hồi.</summary>
    public bool XauChuoi(X509Certificate2 may, IEnumerable<X509Certificate2>? trungGian)
    {
        using var xc = new X509Chain();
        xc.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        foreach (var ca in _ca) xc.ChainPolicy.CustomTrustStore.Add(ca);
        xc.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (trungGian != null) foreach (var tt in trungGian) xc.ChainPolicy.ExtraStore.Add(tt);
        // Build can succeed only through the custom store. The last element is then compared byte
        // for byte with the pinned DER, so a root that merely shares a name does not count.
        if (!xc.Build(may)) return false;
        var goc = xc.ChainElements[^1].Certificate;
        return _ca.Any(ca => goc.RawData.AsSpan().SequenceEqual(ca.RawData));
    }

    public static bool DungTen(X509Certificate2 may, string host)
    {
        // Wildcards and the common name are accepted. A host string that MatchesHostname rejects
        // with ArgumentException yields false.
        try { return may.MatchesHostname(host, allowWildcards: true, allowCommonName: true); }
        catch (ArgumentException) { return false; }
    }

    public static List<(string Ten, string VanTay, bool LaCa)>? DocDeXem(byte[]? b)
    {
        if (b is null || b.Length == 0) return null;
        var danh = new List<X509Certificate2>();
        try
        {
            var chu = Encoding.ASCII.GetString(b);
            if (chu.Contains("-----BEGIN CERTIFICATE-----"))
            {
                var bo = new X509Certificate2Collection();
                bo.ImportFromPem(chu);
                danh.AddRange(bo.Cast<X509Certificate2>());
            }
            else danh.Add(X509CertificateLoader.LoadCertificate(b));
        }
        catch (CryptographicException) { return null; }
        // Per certificate: the simple name, a fingerprint in the same form as VanTay, and whether
        // a basic constraints extension marks it as a CA. No trust check is made.
        return danh.Count == 0 ? null : [.. danh.Select(c => (
            c.GetNameInfo(X509NameType.SimpleName, false),
            Convert.ToHexString(SHA256.HashData(c.RawData)).ToLowerInvariant(),
            c.Extensions.OfType<X509BasicConstraintsExtension>().Any(e => e.CertificateAuthority)))];
    }
}

public sealed class MucDoHoa
{
    public string? Khoa;
    public string? KhoaGame;
    public string? Ten;
    public string? Thap;
    public string? Cao;
    public int Max;
    public bool Dao;
    /// <summary>
    /// True whenever Thap is null, whatever the other fields hold.
    /// </summary>
    public bool LaOTich => Thap == null;
}
