// Máy chủ giả: CA riêng và chứng chỉ máy chủ (127.0.0.1, localhost), làm một lần trong thư mục dữ liệu.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MayChuGia;

static class ChungChiGia
{
    public static string TepCa(string duLieu) => Path.Combine(duLieu, "ca.crt");

    /// <summary>Chứng chỉ máy chủ (kèm khoá); chưa có thì làm CA và chứng chỉ mới.</summary>
    public static X509Certificate2 MayChu(string duLieu)
    {
        var pfx = Path.Combine(duLieu, "may.pfx");
        if (!File.Exists(pfx) || !File.Exists(TepCa(duLieu)))
        {
            Directory.CreateDirectory(duLieu);
            var bay = DateTimeOffset.UtcNow;
            using var khoaCa = RSA.Create(2048);
            var yc = new CertificateRequest("CN=May Chu Gia CA", khoaCa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            yc.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            yc.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            yc.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(yc.PublicKey, false));
            using var ca = yc.CreateSelfSigned(bay.AddDays(-1), bay.AddYears(10));

            using var khoa = RSA.Create(2048);
            var ym = new CertificateRequest("CN=127.0.0.1", khoa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddIpAddress(IPAddress.Loopback);
            san.AddDnsName("localhost");
            ym.CertificateExtensions.Add(san.Build());
            ym.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            ym.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            ym.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            ym.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
            using var may = ym.Create(ca, bay.AddDays(-1), bay.AddYears(2), RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(khoa);
            File.WriteAllBytes(pfx, may.Export(X509ContentType.Pfx));
            File.WriteAllText(TepCa(duLieu), ca.ExportCertificatePem() + "\n");
        }
        return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
    }

    /// <summary>Vân tay sha256 (hex thường) của CA — trường ca_sha256 của bản ký.</summary>
    public static string VanTayCa(string duLieu)
    {
        MayChu(duLieu).Dispose();
        using var ca = X509Certificate2.CreateFromPem(File.ReadAllText(TepCa(duLieu)));
        return Chung.Sha(ca.RawData);
    }
}
