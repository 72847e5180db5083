// Tương thích net48/Mono: phần PEM và X509 mà .NET 5+ có sẵn (ImportFromPem, CreateFromPem,
// X509CertificateLoader, TrustMode/CustomTrustStore, MatchesHostname).
using System.Formats.Asn1;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace SolleRia.TuongThich;

/// <summary>
/// Mirrors the .NET 5+ enum; the TrustMode extension below stores it as the unknown-CA verification
/// flag.
/// </summary>
public enum X509ChainTrustMode { System, CustomRootTrust }

public static class X509CertificateLoader
{
    public static X509Certificate2 LoadCertificate(byte[] b) => new(b);
}

public static class ChungChi
{
    /// <summary>Các khối DER của PEM theo nhãn.</summary>
    static IEnumerable<byte[]> KhoiPem(string pem, string nhan)
    {
        // The non-greedy Singleline match finds every block with this label across lines;
        // whitespace is removed before Base64 decoding, which throws FormatException on bad text.
        foreach (Match m in Regex.Matches(pem, "-----BEGIN " + nhan + "-----(.*?)-----END " + nhan + "-----", RegexOptions.Singleline))
            yield return Convert.FromBase64String(Regex.Replace(m.Groups[1].Value, @"\s", ""));
    }

    /// <summary>Chỉ nhận khoá công khai SubjectPublicKeyInfo ("PUBLIC KEY").</summary>
    public static void ImportFromPem(this RSA rsa, string pem)
    {
        var der = KhoiPem(pem, "PUBLIC KEY").FirstOrDefault() ?? throw new ArgumentException("Không có khối PUBLIC KEY.");
        // Reads SubjectPublicKeyInfo: the outer sequence, then the algorithm sequence, which is
        // skipped, then the bit string that holds the key sequence of modulus and exponent.
        var spki = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
        spki.ReadSequence();                                    // thuật toán
        var khoa = new AsnReader(spki.ReadBitString(out _), AsnEncodingRules.DER).ReadSequence();
        // Leading zero bytes from DER's sign padding are stripped, so 00 C3 … becomes C3 …,
        // because RSAParameters expects unsigned big-endian values.
        rsa.ImportParameters(new RSAParameters
        {
            Modulus = khoa.ReadIntegerBytes().ToArray().SkipWhile(b => b == 0).ToArray(),
            Exponent = khoa.ReadIntegerBytes().ToArray().SkipWhile(b => b == 0).ToArray(),
        });
    }

    public static void ImportFromPem(this X509Certificate2Collection bo, string pem)
    {
        // Adds every CERTIFICATE block; a PEM with no blocks adds nothing.
        foreach (var der in KhoiPem(pem, "CERTIFICATE")) bo.Add(new X509Certificate2(der));
    }

    extension(X509Certificate2)
    {
        // Uses only the first CERTIFICATE block; a PEM with none throws CryptographicException.
        public static X509Certificate2 CreateFromPem(string pem)
            => new(KhoiPem(pem, "CERTIFICATE").FirstOrDefault() ?? throw new CryptographicException("Không có khối CERTIFICATE."));
    }

    extension(X509ChainPolicy p)
    {
        /// <summary>CustomRootTrust: cho chuỗi dừng ở CA lạ; người gọi tự đối chiếu gốc với CA ghim.</summary>
        public X509ChainTrustMode TrustMode
        {
            // Setting System clears only the unknown-CA flag and leaves every other verification
            // flag unchanged.
            get => (p.VerificationFlags & X509VerificationFlags.AllowUnknownCertificateAuthority) != 0 ? X509ChainTrustMode.CustomRootTrust : X509ChainTrustMode.System;
            set
            {
                if (value == X509ChainTrustMode.CustomRootTrust) p.VerificationFlags |= X509VerificationFlags.AllowUnknownCertificateAuthority;
                else p.VerificationFlags &= ~X509VerificationFlags.AllowUnknownCertificateAuthority;
            }
        }
        // Custom roots go into ExtraStore, so they are used only to build the chain.
        public X509Certificate2Collection CustomTrustStore => p.ExtraStore;
    }

    /// <summary>Tên máy khớp SAN (DNS hoặc IP); không có SAN thì theo CN khi được phép.</summary>
    public static bool MatchesHostname(this X509Certificate2 cc, string host, bool allowWildcards = true, bool allowCommonName = true)
    {
        if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException("Tên máy rỗng.", nameof(host));
        // A trailing dot is dropped, so a name ending in a dot matches the same certificates as
        // the name without it.
        host = host.TrimEnd('.');
        bool laIp = IPAddress.TryParse(host, out var ip);
        // When a SAN extension is present it alone decides the match, and the CN is never
        // consulted.
        var san = cc.Extensions.Cast<X509Extension>().FirstOrDefault(e => e.Oid?.Value == "2.5.29.17");
        if (san != null)
        {
            var r = new AsnReader(san.RawData, AsnEncodingRules.DER).ReadSequence();
            while (r.HasData)
            {
                var tag = r.PeekTag();
                // Context tag 2 entries are read as IA5 names and compared only for names; tag 7
                // entries are read as raw address bytes and compared only for IPs; all other
                // entries are skipped.
                if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 2)
                { if (!laIp && KhopTen(r.ReadCharacterString(UniversalTagNumber.IA5String, tag), host, allowWildcards)) return true; }
                else if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 7)
                { if (laIp && new IPAddress(r.ReadOctetString(tag)).Equals(ip)) return true; }
                else r.ReadEncodedValue();
            }
            return false;
        }
        // Without a SAN, an IP host never matches, and a name host is compared with the simple
        // name only when allowCommonName is set.
        return allowCommonName && !laIp && KhopTen(cc.GetNameInfo(X509NameType.SimpleName, false), host, allowWildcards);
    }

    static bool KhopTen(string mau, string host, bool saoDuoc)
    {
        if (string.IsNullOrEmpty(mau)) return false;
        mau = mau.TrimEnd('.');
        if (string.Equals(mau, host, StringComparison.OrdinalIgnoreCase)) return true;
        // A wildcard works only as a leading *. and covers exactly one label: *.x.y matches m.x.y
        // but not a.m.x.y or x.y.
        if (!saoDuoc || !mau.StartsWith("*.")) return false;
        int cham = host.IndexOf('.');
        return cham > 0 && string.Equals(mau.Substring(1), host.Substring(cham), StringComparison.OrdinalIgnoreCase);
    }
}
