/*
 * Exercises release signing and the machine-bound check file. A bundle signed by
 * `ChuKyPhatHanh.Ky` with a throwaway RSA key must verify under that key's public PEM, and it must
 * be refused for each single mismatch: key, address, CA list, expiry, validity length, bundle hash
 * or payload bytes. A `SoKiemTep` written for one machine id must read back only for that id and
 * only while its bytes are unchanged.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SolleRia.Tests;

public class ChuKyTests
{
    /// <summary>
    /// Created once and shared by every `Ky` call in the class, so `Pem(Khoa)` always matches the
    /// bundles signed here.
    /// </summary>
    static readonly RSA Khoa = RSA.Create(2048);
    static string Pem(RSA r) => TroGiup.PemCongKhai(r);
    static readonly Uri Dia = new("https://127.0.0.1:8443/va/manifest.json");
    /// <summary>
    /// 64 lowercase hex characters, the shape of a SHA-256 digest; the "xyz" case below shows that
    /// a value without this shape is refused.
    /// </summary>
    static readonly string Bo = new('a', 64);
    static JsonElement Manifest => JsonDocument.Parse("{\"phien_ban\":3}").RootElement;

    /// <summary>Ký rồi kiểm bằng khoá thử; mỗi chỗ sai bị từ chối.</summary>
    [Fact]
    public void Ky_RoiKiem_VaCacLanTuChoi()
    {
        var pem = Pem(Khoa);
        var goi = ChuKyPhatHanh.Ky(Khoa, Manifest, Dia, ["ca1", "ca2"], Bo, 5, DateTimeOffset.UtcNow.AddDays(1));
        // Verification passes for the same address with an added query and for the CA fingerprints
        // in reversed order, so neither the query nor the list order matters here.
        var da = ChuKyPhatHanh.Kiem(goi, new Uri(Dia + "?x=1"), ["ca2", "ca1"], pem);
        // `So` is the sequence number 5 given to `Ky`, and `NoiDung` is the signed manifest.
        Assert.Equal(5, da.So);
        Assert.Equal(3, da.NoiDung.GetProperty("phien_ban").GetInt32());

        // khoá nhúng sẵn không nhận chữ ký của khoá thử
        Assert.Throws<InvalidDataException>(() => ChuKyPhatHanh.Kiem(goi, Dia));
        Assert.Throws<InvalidDataException>(() => ChuKyPhatHanh.Kiem(goi, Dia, null, Pem(RSA.Create(2048))));
        Assert.Throws<InvalidDataException>(() => ChuKyPhatHanh.Kiem(goi, new Uri("https://127.0.0.1:8443/khac/manifest.json"), null, pem));
        // A CA list missing one of the two signed fingerprints is refused.
        Assert.Throws<InvalidDataException>(() => ChuKyPhatHanh.Kiem(goi, Dia, ["ca1"], pem));
        // Expiry one second in the past must fail, while one day ahead passed above.
        var hetHan = ChuKyPhatHanh.Ky(Khoa, Manifest, Dia, [], Bo, 5, DateTimeOffset.UtcNow.AddSeconds(-1));
        Assert.Throws<InvalidDataException>(() => ChuKyPhatHanh.Kiem(hetHan, Dia, null, pem));
        // A lifetime of 91 days ahead is refused, so verification also sets an upper limit on how
        // far away expiry may be.
        var quaDai = ChuKyPhatHanh.Ky(Khoa, Manifest, Dia, [], Bo, 5, DateTimeOffset.UtcNow.AddDays(91));
        Assert.Throws<InvalidDataException>(() => ChuKyPhatHanh.Kiem(quaDai, Dia, null, pem));
        var thieuBo = ChuKyPhatHanh.Ky(Khoa, Manifest, Dia, [], "xyz", 5, DateTimeOffset.UtcNow.AddDays(1));
        Assert.Throws<InvalidDataException>(() => ChuKyPhatHanh.Kiem(thieuBo, Dia, null, pem));
        // sửa một byte của du_lieu
        var j = JsonDocument.Parse(goi).RootElement;
        // Flips the low bit of the second-to-last payload byte and keeps the old `chu_ky`, so any
        // change to `du_lieu` under an unchanged signature must be rejected.
        var noi = Convert.FromBase64String(j.GetProperty("du_lieu").GetString()!); noi[^2] ^= 1;
        var sua = JsonSerializer.SerializeToUtf8Bytes(new { du_lieu = Convert.ToBase64String(noi), chu_ky = j.GetProperty("chu_ky").GetString() });
        Assert.Throws<InvalidDataException>(() => ChuKyPhatHanh.Kiem(sua, Dia, null, pem));
    }

    /// <summary>Sổ kiểm tệp đọc lại được trên cùng máy; máy khác hoặc tệp bị sửa thì rỗng.</summary>
    [Fact]
    public void SoKiemTep_GanVoiMay()
    {
        var tep = Path.Combine(TroGiup.ThuMucTam(), "so", "kiem.dat");
        var s = new SoKiemTep { ViTriSoat = 4 };
        // The entry is stored under a mixed-case path; the read below finds it under the
        // lower-case form.
        s.Muc["Element/A.pck"] = new SoKiemTep.Dong { Kich = 10, Gio = 20, Sha = "ab" };
        s.Ghi(tep, "may-1");
        var doc = SoKiemTep.Doc(tep, "may-1");
        Assert.Equal(4, doc.ViTriSoat);
        Assert.Equal("ab", doc.Muc["element/a.pck"].Sha);
        // A different machine id gives an empty `Muc` rather than an exception.
        Assert.Empty(SoKiemTep.Doc(tep, "may-2").Muc);
        // One flipped bit at offset 30 also gives an empty result instead of throwing, so the
        // written file is longer than 30 bytes.
        var b = File.ReadAllBytes(tep); b[30] ^= 1; File.WriteAllBytes(tep, b);
        Assert.Empty(SoKiemTep.Doc(tep, "may-1").Muc);
    }
}
