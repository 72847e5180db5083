using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace NpcEditor.DuLieu;

/// <summary>
/// Gói nén phát hành (.lcz): vỏ bọc một PCK để phát hành. Đầu 80 byte, sau đó dữ liệu
/// nén Brotli (chất lượng 9, cửa sổ 2^24) rồi mã hóa AES-256-CTR. Nonce của lớp nén
/// được dẫn từ HMAC-SHA256(khóa, miền + nonce dịch), tách khỏi nonce của dữ liệu gốc.
/// </summary>
internal static class GoiNen
{
    public const string Duoi = ".lcz";
    static readonly byte[] Dau = Encoding.ASCII.GetBytes("LCZ1");
    static readonly byte[] MienNonce = Encoding.ASCII.GetBytes("LongChu/lcz/v1");
    /// <summary>
    /// Layout: 0 marker, 4 key number, 8 original size, 16 data nonce, 32 package nonce, 48
    /// SHA-256.
    /// </summary>
    const int CoDau = 80;                     // 4 dấu + 4 khóa số + 8 cỡ gốc + 2×16 nonce + 32 sha
    private const int ChatLuong = 9;
    private const int CuaSo = 24;

    /// <summary>Cỡ tối thiểu (byte).</summary>
    public const long CoToiThieu = 262144;
    /// <summary>Tỉ lệ nén tối đa.</summary>
    public const double TyLeToiDa = 0.80;

    /// <summary>Đầu gói .lcz; DocDau trả null nếu không phải vỏ.</summary>
    public sealed class DauGoi
    {
        public int KhoaSo;          // số hiệu khóa
        public long CoGoc;          // cỡ PCK trước vỏ
        public byte[] NonceDich, NonceGoi;
        public string ShaDich;      // SHA256 (hex) của PCK trước vỏ
    }

    public static DauGoi DocDau(Stream s)
    {
        var h = new byte[CoDau];
        // Stream.Read may return fewer bytes than asked, so reading loops until 80 bytes arrive or
        // the stream ends.
        int n = 0, dem; while (n < CoDau && (dem = s.Read(h, n, CoDau - n)) > 0) n += dem;
        if (n < CoDau || h[0] != Dau[0] || h[1] != Dau[1] || h[2] != Dau[2] || h[3] != Dau[3]) return null;
        var d = new DauGoi
        {
            KhoaSo = BitConverter.ToInt32(h, 4),
            CoGoc = BitConverter.ToInt64(h, 8),
            NonceDich = new byte[16], NonceGoi = new byte[16],
        };
        Buffer.BlockCopy(h, 16, d.NonceDich, 0, 16);
        Buffer.BlockCopy(h, 32, d.NonceGoi, 0, 16);
        d.ShaDich = Convert.ToHexString(h, 48, 32).ToLowerInvariant();
        // A negative declared size is treated as not a package.
        if (d.CoGoc < 0) return null;
        return d;
    }

    /// <summary>Đóng gói: nén Brotli, mã hóa AES-CTR, ghi đầu gói rồi dữ liệu.</summary>
    public static void Dung(string tepGoc, string ra, byte[] khoa, int khoaSo, byte[] nonceDich, string shaDich)
    {
        var goc = File.ReadAllBytes(tepGoc);
        var nen = NenBrotli(goc);
        var vaoHmac = new byte[MienNonce.Length + nonceDich.Length];
        Buffer.BlockCopy(MienNonce, 0, vaoHmac, 0, MienNonce.Length);
        Buffer.BlockCopy(nonceDich, 0, vaoHmac, MienNonce.Length, nonceDich.Length);
        // The package nonce is the first 16 bytes of HMAC(key, domain + data nonce), so the same
        // key never reuses the data layer's keystream.
        var nonceGoi = new byte[16]; Buffer.BlockCopy(HMACSHA256.HashData(khoa, vaoHmac), 0, nonceGoi, 0, 16);
        MaHoaCtr.Xor(khoa, nonceGoi, 0, nen, 0, nen.Length);
        var dau = new byte[CoDau];
        Buffer.BlockCopy(Dau, 0, dau, 0, 4);
        BitConverter.TryWriteBytes(dau.AsSpan(4), khoaSo);
        // The original size is later used to reject output that is too long or too short.
        BitConverter.TryWriteBytes(dau.AsSpan(8), (long)goc.Length);
        Buffer.BlockCopy(nonceDich, 0, dau, 16, 16);
        Buffer.BlockCopy(nonceGoi, 0, dau, 32, 16);
        Buffer.BlockCopy(Convert.FromHexString(shaDich), 0, dau, 48, 32);
        using var fs = new FileStream(ra, FileMode.Create, FileAccess.Write, FileShare.None);
        fs.Write(dau, 0, CoDau);
        fs.Write(nen, 0, nen.Length);
    }

    static byte[] NenBrotli(byte[] goc)
    {
        using var enc = new BrotliEncoder(ChatLuong, CuaSo);
        using var ms = new MemoryStream();
        var chunk = new byte[1 << 20];
        ReadOnlySpan<byte> input = goc;
        OperationStatus trangThai;
        do
        {
            // isFinalBlock is true on every call because all input is already present; the loop
            // only drains output in 1 MB chunks.
            trangThai = enc.Compress(input, chunk, out var daTieu, out var daSinh, isFinalBlock: true);
            ms.Write(chunk, 0, daSinh);
            input = input.Slice(daTieu);
        }
        while (trangThai != OperationStatus.Done);
        return ms.ToArray();
    }

    /// <summary>Giải gói .lcz ra luồng PCK gốc.</summary>
    public static void Mo(Stream goi, DauGoi d, byte[] khoa, Stream ra)
    {
        var dem = new byte[1 << 20];
        try
        {
            // Layers unwrap outside-in: AES-CTR with the package nonce, Brotli, then CTR with the
            // data nonce on the output.
            using var br = new BrotliStream(new LuongCtr(goi, khoa, d.NonceGoi), CompressionMode.Decompress);
            long nhan = 0; int doc;
            while ((doc = br.Read(dem, 0, dem.Length)) > 0)
            {
                // Output is checked against the declared size before writing, so extra data never
                // reaches the output stream.
                if (doc > d.CoGoc - nhan) throw new InvalidDataException("gói nén dài hơn khai báo.");
                // The data-layer keystream position is the count of bytes already produced, so
                // chunk sizes have no effect.
                MaHoaCtr.Xor(khoa, d.NonceDich, nhan, dem, 0, doc);
                ra.Write(dem, 0, doc);
                nhan += doc;
            }
            if (nhan != d.CoGoc) throw new InvalidDataException("gói nén ngắn hơn khai báo.");
        }
        finally { Array.Clear(dem, 0, dem.Length); }   // xóa dữ liệu đã giải khỏi bộ đệm
    }

    /// <summary>Luồng đọc giải AES-CTR, đưa vào Brotli giải.</summary>
    sealed class LuongCtr(Stream vao, byte[] khoa, byte[] nonce) : Stream
    {
        long viTri;
        public override int Read(byte[] buffer, int offset, int count)
        {
            int da = vao.Read(buffer, offset, count);
            // The position advances by the bytes actually read, keeping the keystream aligned
            // however short the reads are.
            if (da > 0) { MaHoaCtr.Xor(khoa, nonce, viTri, buffer, offset, da); viTri += da; }
            return da;
        }
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException(); public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
