/*
 * Covers the `.pck` package layer and the encryption helpers. Packages may be split into `.pck`
 * plus `.pkx` parts, are read and written in place, and recover from a crash at each write step.
 * Corruption is detected, and a `.lcz` file is built and opened. AES-CTR is checked at arbitrary
 * offsets. All random data comes from a seeded `System.Random`, so every run uses the same bytes.
 */
using System.Security.Cryptography;
using NpcEditor.DuLieu;

namespace SolleRia.Tests;

public class DuLieuTests
{
    /// <summary>
    /// The same seed always yields the same bytes, so failures repeat from run to run.
    /// </summary>
    static byte[] NgauNhien(int n, int hat) { var b = new byte[n]; new Random(hat).NextBytes(b); return b; }

    /// <summary>Gói tách .pck + .pkx: dựng, đọc, ghi tại chỗ (thay, thêm, giữ) và đọc lại.</summary>
    [Fact]
    public void Pck_NhieuPhan_DocRoiGhiTaiCho()
    {
        var d = TroGiup.ThuMucTam();
        var a = NgauNhien(5000, 1);
        var goi = TroGiup.TaoPck("data", ("npc\\a.dat", a), ("b.txt", TroGiup.Chu("cu cu cu cu cu cu")));
        var pck = Path.Combine(d, "data.pck");
        // Splits the built package at byte 3000: the head goes in `.pck` and the rest in `.pkx`,
        // and `Mo` must join them (`Phan.Count` is 2).
        File.WriteAllBytes(pck, goi.AsSpan(0, 3000).ToArray());
        File.WriteAllBytes(Path.Combine(d, "data.pkx"), goi.AsSpan(3000).ToArray());

        var g = GoiPck.Mo(pck);
        Assert.Equal(2, g.Phan.Count);
        // Lookup ignores case, the leading slash and the slash direction, and it also accepts the
        // package-name prefix ("data\\b.txt"); reported names use the "data\\" prefix with
        // backslashes.
        Assert.Equal(a, g.DocKiem(g.Tim("/NPC/A.DAT")!));
        Assert.NotNull(g.Tim("data\\b.txt"));

        // Three inputs cover the three outcomes: unchanged bytes, replaced content and a new
        // entry.
        var kq = GhiPckNoi.Ghi(pck, new Dictionary<string, byte[]>
        {
            ["npc/a.dat"] = a,                                   // giống sẵn
            ["b.txt"] = TroGiup.Chu("moi"),                      // thay
            ["c/d.ini"] = TroGiup.Chu("[x]\r\ny=1"),             // thêm
        });
        Assert.Equal(["data\\npc\\a.dat"], kq.GiongSan);
        Assert.Equal(["data\\b.txt"], kq.DaThay);
        Assert.Equal(["data\\c\\d.ini"], kq.DaThem);
        Assert.Equal(Path.Combine(d, "data.pkx"), kq.PhanGhi);
        // The `.pck` part keeps its 3000 bytes, and `PhanGhi` names the `.pkx`, so new data is
        // appended only to the last part.
        Assert.Equal(3000, new FileInfo(pck).Length);            // dữ liệu mới chỉ nối vào phần cuối

        var g2 = GoiPck.Mo(pck);
        Assert.Equal("moi", System.Text.Encoding.UTF8.GetString(g2.DocKiem(g2.Tim("b.txt")!)));
        Assert.Equal("[x]\r\ny=1", System.Text.Encoding.UTF8.GetString(g2.DocKiem(g2.Tim("c/d.ini")!)));
        Assert.Equal(a, g2.DocKiem(g2.Tim("npc/a.dat")!));
        // With `themMoi` false, an entry absent from the package is not added and `CoDoi` reports
        // no change.
        Assert.False(GhiPckNoi.Ghi(pck, new Dictionary<string, byte[]> { ["x.y"] = [1] }, themMoi: false).CoDoi);
    }

    /// <summary>Mất điện ở mỗi bước ghi: lần mở/ghi sau khôi phục gói về y nguyên.</summary>
    [Theory]
    [InlineData(1)] [InlineData(2)] [InlineData(3)] [InlineData(4)]
    public void Pck_MatDien_KhoiPhucNguyenTrang(int buoc)
    {
        var d = TroGiup.ThuMucTam();
        var pck = Path.Combine(d, "gfx.pck");
        var goc = TroGiup.TaoPck("gfx", ("a.bin", NgauNhien(3000, 2)));
        File.WriteAllBytes(pck, goc);
        // `ThuMatDien` is static and makes `Ghi` throw at step `buoc`; the finally block clears it
        // so later tests don't inherit the fault.
        GhiPckNoi.ThuMatDien = b => b == buoc;
        try { Assert.ThrowsAny<Exception>(() => GhiPckNoi.Ghi(pck, new Dictionary<string, byte[]> { ["a.bin"] = NgauNhien(4000, 3) })); }
        finally { GhiPckNoi.ThuMatDien = null; }
        // After the simulated crash a pending-write marker exists, `KhoiPhuc` restores the exact
        // original bytes, and the marker is then gone.
        Assert.True(GhiPckNoi.CoGhiDo(pck));
        Assert.True(GhiPckNoi.KhoiPhuc(pck));
        Assert.Equal(goc, File.ReadAllBytes(pck));
        Assert.False(GhiPckNoi.CoGhiDo(pck));
    }

    [Fact]
    public void Pck_HongThiBaoLoi()
    {
        var d = TroGiup.ThuMucTam();
        var pck = Path.Combine(d, "a.pck");
        var goi = TroGiup.TaoPck("a", ("x.txt", TroGiup.Chu(new string('x', 400))));
        goi[14] ^= 0xFF;                                          // dữ liệu nén của mục
        File.WriteAllBytes(pck, goi);
        var g = GoiPck.Mo(pck);
        // Damaged compressed data is not caught by `Mo`; it fails only when `DocKiem` reads the
        // entry.
        Assert.ThrowsAny<Exception>(() => g.DocKiem(g.Muc[0]));
        goi[0] ^= 1;                                              // sai dấu đầu
        File.WriteAllBytes(pck, goi);
        Assert.Throws<InvalidDataException>(() => GoiPck.Mo(pck));
        // A file of 100 zero bytes is refused when opened.
        File.WriteAllBytes(pck, new byte[100]);
        Assert.Throws<InvalidDataException>(() => GoiPck.Mo(pck));
    }

    /// <summary>.lcz: Brotli + AES-CTR dựng rồi mở ra đúng bản gốc; sai khoá thì lỗi.</summary>
    [Fact]
    public void Lcz_DungRoiMo()
    {
        var d = TroGiup.ThuMucTam();
        var goc = Path.Combine(d, "data.pck");
        var nd = new byte[300_000];
        // `%` and `/` bind tighter than `^`, so each byte is (i mod 251) XOR (i / 1000), which
        // gives data that is patterned but not constant.
        for (int i = 0; i < nd.Length; i++) nd[i] = (byte)(i % 251 ^ i / 1000);
        File.WriteAllBytes(goc, nd);
        byte[] khoa = NgauNhien(32, 4), nonce = NgauNhien(16, 5);
        // `Convert.ToHexString` gives uppercase hex, and the header returns it lowercased (see
        // `ShaDich`).
        var sha = Convert.ToHexString(SHA256.HashData(nd));
        var lcz = goc + GoiNen.Duoi;
        GoiNen.Dung(goc, lcz, khoa, 7, nonce, sha);

        using var vao = File.OpenRead(lcz);
        var dau = GoiNen.DocDau(vao)!;
        // The key number 7 passed to `Dung` is recorded in the header.
        Assert.Equal(7, dau.KhoaSo);
        Assert.Equal(nd.Length, dau.CoGoc);
        Assert.Equal(sha.ToLowerInvariant(), dau.ShaDich);
        var ra = new MemoryStream();
        // `Mo` removes the Brotli and outer layers, but the result is still CTR-encrypted, so the
        // test applies `Xor` from offset 0 to get the plaintext.
        GoiNen.Mo(vao, dau, khoa, ra);
        var moRa = ra.ToArray();
        MaHoaCtr.Xor(khoa, nonce, 0, moRa, 0, moRa.Length);      // lớp dữ liệu: CTR với nonce dịch
        Assert.Equal(nd, moRa);

        vao.Position = 0;
        var dau2 = GoiNen.DocDau(vao)!;
        // A wrong 32-byte key must fail during `Mo`, and 40 zero bytes give a null header rather
        // than an exception.
        Assert.ThrowsAny<Exception>(() => GoiNen.Mo(vao, dau2, NgauNhien(32, 6), new MemoryStream()));
        Assert.Null(GoiNen.DocDau(new MemoryStream(new byte[40])));
    }

    /// <summary>AES-CTR ở vị trí bất kỳ: từng mẩu lệch khối cho cùng kết quả như một lần.</summary>
    [Fact]
    public void MaHoaCtr_ViTriBatKy()
    {
        byte[] khoa = NgauNhien(32, 7), nonce = Enumerable.Repeat((byte)0xFF, 16).ToArray(); // nhớ tràn qua 16 byte
        var ca = NgauNhien(1000, 8);
        var mot = (byte[])ca.Clone();
        MaHoaCtr.Xor(khoa, nonce, 0, mot, 0, mot.Length);
        var tung = (byte[])ca.Clone();
        // The pieces 0–5, 5–32, 32–33, 33–533 and 533–1000 cover all 1000 bytes and start both
        // inside blocks and on block edges, so each call must find its counter block from the
        // offset alone.
        foreach (var (tu, dai) in new[] { (0, 5), (5, 27), (32, 1), (33, 500), (533, 467) })
            MaHoaCtr.Xor(khoa, nonce, tu, tung, tu, dai);
        Assert.Equal(mot, tung);
        // khối 0 là AES(nonce)
        using var aes = Aes.Create(); aes.Key = khoa; aes.Mode = CipherMode.ECB; aes.Padding = PaddingMode.None;
        var ks = aes.CreateEncryptor().TransformFinalBlock(nonce, 0, 16);
        // Byte 3 equals plaintext XOR AES-ECB(nonce) at byte 3, which shows that the first counter
        // block is the nonce itself.
        Assert.Equal(ca[3] ^ ks[3], mot[3]);
        // A 16-byte key is refused with `ArgumentException`.
        Assert.Throws<ArgumentException>(() => MaHoaCtr.Xor(new byte[16], nonce, 0, mot, 0, 1));
        var tep = Path.Combine(TroGiup.ThuMucTam(), "f");
        File.WriteAllBytes(tep, ca);
        // `TepTaiCho` encrypts the whole file in place from offset 0 and must match the one-shot
        // result.
        MaHoaCtr.TepTaiCho(tep, khoa, nonce);
        Assert.Equal(mot, File.ReadAllBytes(tep));
    }
}
