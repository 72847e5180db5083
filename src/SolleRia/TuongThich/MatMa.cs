// Tương thích net48/Mono: phần mật mã mà .NET 5+ có sẵn (HMACSHA256.HashData, Aes.EncryptCbc/DecryptCbc).
using System.Security.Cryptography;

namespace SolleRia.TuongThich;

public static class MatMa
{
    extension(HMACSHA256)
    {
        // Creates a new HMACSHA256 with the key on every call and disposes it after hashing.
        public static byte[] HashData(byte[] khoa, byte[] duLieu) { using var h = new HMACSHA256(khoa); return h.ComputeHash(duLieu); }
        public static byte[] HashData(byte[] khoa, ReadOnlySpan<byte> duLieu) => HMACSHA256.HashData(khoa, duLieu.ToArray());
    }

    public static byte[] EncryptCbc(this Aes aes, byte[] ro, byte[] iv, PaddingMode dem)
    {
        // Changes Mode and Padding on the Aes that is passed in, so they stay changed after the
        // call; the key is always aes.Key.
        aes.Mode = CipherMode.CBC; aes.Padding = dem;
        using var m = aes.CreateEncryptor(aes.Key, iv);
        return m.TransformFinalBlock(ro, 0, ro.Length);
    }

    public static byte[] DecryptCbc(this Aes aes, ReadOnlySpan<byte> ma, ReadOnlySpan<byte> iv, PaddingMode dem)
    {
        aes.Mode = CipherMode.CBC; aes.Padding = dem;
        // The spans are copied to arrays because these transform calls take arrays.
        using var m = aes.CreateDecryptor(aes.Key, iv.ToArray());
        var b = ma.ToArray();
        return m.TransformFinalBlock(b, 0, b.Length);
    }
}
