/*
 * Keeps a per-file table of expected size, a Gio value and SHA-256, serialized to JSON and sealed
 * to one machine code. Ghi encrypts with AES-CBC under a key derived from that code and appends an
 * HMAC-SHA256 tag. Doc checks the tag, decrypts and rebuilds the table, returning an empty book
 * when the file is missing, altered, sealed for another machine or malformed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleRia;

/// <summary>Báo cáo kiểm tra một tệp.</summary>
public sealed class BaoCaoTep
{
    [JsonPropertyName("duong_dan")] public string DuongDan { get; set; }
    [JsonPropertyName("sha_ky_vong")] public string ShaKyVong { get; set; }
    [JsonPropertyName("sha_thuc_te")] public string ShaThucTe { get; set; }
    [JsonPropertyName("trang_thai")] public string TrangThai { get; set; }
}

/// <summary>
/// SỐ KIỂM TỆP — các mục kiểm tra của từng tệp, lưu mã hóa và gắn với máy.
/// </summary>
public sealed class SoKiemTep
{
    [JsonPropertyName("m")]
    public Dictionary<string, Dong> Muc { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    [JsonPropertyName("v")] public int ViTriSoat { get; set; }

    public sealed class Dong
    {
        /// <summary>Kích thước tệp.</summary>
        [JsonPropertyName("k")] public long Kich { get; set; }
        [JsonPropertyName("g")] public long Gio { get; set; }
        /// <summary>SHA-256 mong đợi.</summary>
        [JsonPropertyName("s")] public string Sha { get; set; }
    }

    private static readonly byte[] Dau = new byte[] { (byte)'L', (byte)'C', (byte)'S', (byte)'K', 1 };
    /// <summary>
    /// Both keys come from one SHA-256 root split by HMAC under the labels "ma" and "xac", so
    /// encryption and authentication never share a key; each is 32 bytes, giving AES-256.
    /// </summary>
    private static void Khoa(string maMay, out byte[] ma, out byte[] xac)
    {
        var goc = SHA256.HashData(Encoding.UTF8.GetBytes("lc-so-kiem|1|" + maMay));
        ma = HMACSHA256.HashData(goc, Encoding.ASCII.GetBytes("ma"));
        xac = HMACSHA256.HashData(goc, Encoding.ASCII.GetBytes("xac"));
    }
    internal static byte[] MaHoa(byte[] ro, string maMay)
    {
        Khoa(maMay, out byte[] ma, out byte[] xac);
        using var aes = Aes.Create();
        aes.Key = ma;
        byte[] iv = RandomNumberGenerator.GetBytes(16), enc = aes.EncryptCbc(ro, iv, PaddingMode.PKCS7);
        // The layout is header, 16-byte IV, ciphertext and 32-byte tag; a 40-byte JSON pads to 48,
        // giving 5+16+48+32 = 101 bytes.
        byte[] tep = new byte[Dau.Length + 16 + enc.Length + 32];
        Dau.CopyTo(tep, 0); iv.CopyTo(tep, Dau.Length); enc.CopyTo(tep, Dau.Length + 16);
        HMACSHA256.HashData(xac, tep.AsSpan(0, tep.Length - 32)).CopyTo(tep, tep.Length - 32);
        return tep;
    }
    internal static byte[] GiaiMa(byte[] b, string maMay)
    {
        // 69 bytes is the floor because PKCS7 always yields at least one 16-byte block.
        if (b == null || b.Length < Dau.Length + 16 + 16 + 32 || !b.AsSpan(0, Dau.Length).SequenceEqual(Dau)) return null;
        Khoa(maMay, out byte[] ma, out byte[] xac);
        // A file sealed under another machine code derives a different tag key, so it stops here
        // as null before any decryption.
        if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(xac, b.AsSpan(0, b.Length - 32)), b.AsSpan(b.Length - 32))) return null;
        using var aes = Aes.Create();
        aes.Key = ma;
        try { return aes.DecryptCbc(b.AsSpan(Dau.Length + 16, b.Length - Dau.Length - 16 - 32), b.AsSpan(Dau.Length, 16), PaddingMode.PKCS7); }
        catch (CryptographicException) { return null; }
    }

    public static SoKiemTep Doc(string tep, string maMay)
    {
        try
        {
            if (!File.Exists(tep)) return new SoKiemTep();
            byte[] ro = GiaiMa(File.ReadAllBytes(tep), maMay);
            var s = ro == null ? null : JsonSerializer.Deserialize<SoKiemTep>(ro);
            if (s == null) return new SoKiemTep();
            // The rebuilt table ignores case in lookups and drops null entries; if two keys
            // differing only in case survive deserialization, the copy throws and the catch
            // returns an empty book.
            s.Muc = new Dictionary<string, Dong>(
                (s.Muc ?? new Dictionary<string, Dong>()).Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value),
                StringComparer.OrdinalIgnoreCase);
            return s;
        }
        // A file that cannot be read is not taken as an empty book, so a later save cannot overwrite it.
        catch (Exception e) when (e is not IOException and not UnauthorizedAccessException) { return new SoKiemTep(); }
    }

    public void Ghi(string tep, string maMay)
    {
        byte[] ro = MaHoa(JsonSerializer.SerializeToUtf8Bytes(this), maMay);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(tep)));
        string tam = tep + ".tam";
        // Writing to a side file and then moving it over the target keeps the old book intact if
        // the write fails partway.
        File.WriteAllBytes(tam, ro); File.Move(tam, tep, true);
    }
}
