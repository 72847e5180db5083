using System.Security.Cryptography;

namespace NpcEditor.DuLieu;

/// <summary>
/// AES-256-CTR: khóa 32 byte, nonce 128 bit; bộ đếm khối i = nonce + i (cộng big-endian
/// có nhớ trong 16 byte). Mã hóa và giải là cùng một phép XOR.
/// </summary>
internal static class MaHoaCtr
{
    public const int CoKhoi = 16;

    /// <summary>XOR keystream vào buf[off..off+len]; viTri là vị trí tuyệt đối trong luồng.</summary>
    public static void Xor(byte[] khoa, byte[] nonce, long viTri, byte[] buf, int off, int len)
    {
        if (khoa == null || khoa.Length != 32) throw new ArgumentException("khóa phải 32 byte (AES-256).");
        if (nonce == null || nonce.Length != CoKhoi) throw new ArgumentException("nonce phải 16 byte.");

        using var aes = Aes.Create();
        aes.Key = khoa; aes.Mode = CipherMode.ECB; aes.Padding = PaddingMode.None;
        using var enc = aes.CreateEncryptor();
        var dem = new byte[CoKhoi];
        var ks = new byte[CoKhoi];
        // Example: viTri 37 starts at block 2, byte 5 of its keystream.
        long khoi = viTri / CoKhoi;
        int trongKhoi = (int)(viTri % CoKhoi);
        int stop = off + len;
        for (int i = off; i < stop;)
        {
            DatDem(dem, nonce, khoi);
            enc.TransformBlock(dem, 0, CoKhoi, ks, 0);
            for (; trongKhoi < CoKhoi && i < stop; trongKhoi++, i++)
                buf[i] ^= ks[trongKhoi];
            // Only the first block begins mid-block; later blocks start at byte 0.
            trongKhoi = 0; khoi++;
        }
    }

    /// <summary>dem = nonce + khoi (big-endian), cộng nhớ trong 16 byte.</summary>
    static void DatDem(byte[] dem, byte[] nonce, long khoi)
    {
        Buffer.BlockCopy(nonce, 0, dem, 0, CoKhoi);
        ulong v = (ulong)khoi;
        // The loop stops once no value or carry is left; a carry out of byte 0 is dropped, so the
        // counter wraps within 128 bits.
        for (int j = 15; j >= 0 && v > 0; j--)
        {
            int x = dem[j] + (int)(v & 0xFF);
            dem[j] = (byte)x;
            // The next step adds the carry from this byte on top of the next byte of the block
            // index.
            v = (v >> 8) + (uint)(x >> 8);
        }
    }

    /// <summary>Mã hóa/giải tệp tại chỗ: ghi ra tệp tạm rồi thay tệp gốc.</summary>
    public static void TepTaiCho(string tep, byte[] khoa, byte[] nonce)
    {
        var tam = tep + ".ctr-tam";
        using (var vao = new FileStream(tep, FileMode.Open, FileAccess.Read, FileShare.None))
        using (var ra = new FileStream(tam, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var dem = new byte[1 << 20];
            long viTri = 0; int da;
            while ((da = vao.Read(dem, 0, dem.Length)) > 0)
            {
                Xor(khoa, nonce, viTri, dem, 0, da);
                ra.Write(dem, 0, da);
                viTri += da;
            }
        }
        // The original is replaced only after the full temporary copy is written and closed; a
        // failure before that leaves the original unchanged.
        File.Move(tam, tep, true);
    }
}
