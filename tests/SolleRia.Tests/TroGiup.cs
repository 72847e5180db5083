using System.Text;
using NpcEditor.DuLieu;

// WinForms của Mono không chịu nhiều luồng giao diện cùng lúc: chạy test lần lượt.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolleRia.Tests;

/// <summary>Dữ liệu thử do test tự dựng: thư mục tạm, gói .pck.</summary>
static class TroGiup
{
    static TroGiup() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    static readonly System.Collections.Concurrent.BlockingCollection<Action> ViecGiaoDien = new();

    /// <summary>Chạy việc trên MỘT luồng giao diện chung: WinForms của Mono gửi mọi await của form về luồng
    /// đầu tiên dựng điều khiển, còn xunit chạy mỗi test trên một luồng tuỳ ý.</summary>
    public static void GiaoDien(Action viec)
    {
        lock (ViecGiaoDien)
            if (_luong == null)
            {
                _luong = new Thread(() => { foreach (var v in ViecGiaoDien.GetConsumingEnumerable()) v(); }) { IsBackground = true };
                _luong.SetApartmentState(ApartmentState.STA);
                _luong.Start();
            }
        System.Runtime.ExceptionServices.ExceptionDispatchInfo? loi = null;
        using var xong = new ManualResetEventSlim();
        ViecGiaoDien.Add(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());
            try { viec(); } catch (Exception e) { loi = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e); }
            finally { xong.Set(); }
        });
        xong.Wait();
        loi?.Throw();
    }
    static Thread? _luong;

    public static string ThuMucTam()
    {
        var d = Path.Combine(Path.GetTempPath(), "lc-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Gói Angelica 2.0.2 với các mục cho trước (đường dẫn chưa có tiền tố tên gói).</summary>
    public static byte[] TaoPck(string tenGoi, params (string Duong, byte[] NoiDung)[] muc)
    {
        var ms = new MemoryStream();
        ms.Write(new byte[12], 0, 12);
        var mucLuc = new List<byte[]>();
        foreach (var (duong, nd) in muc)
        {
            long vt = ms.Position;
            var z = GhiPckNoi.Nen(nd);
            ms.Write(z, 0, z.Length);
            var r = new byte[276];
            var ten = GhiPckNoi.TenGbk(GhiPckNoi.DuongTrongGoi(tenGoi, duong));
            Buffer.BlockCopy(ten, 0, r, 0, ten.Length);
            GhiPckNoi.DatU32(r, 260, (uint)vt); GhiPckNoi.DatU32(r, 264, (uint)nd.Length); GhiPckNoi.DatU32(r, 268, (uint)z.Length);
            mucLuc.Add(GhiPckNoi.MaHoaMuc(r));
        }
        long vtMucLuc = ms.Position;
        foreach (var m in mucLuc) ms.Write(m, 0, m.Length);
        var duoi = new byte[280];
        GhiPckNoi.DatU32(duoi, 0, GoiPck.DauCuoi);
        GhiPckNoi.DatU32(duoi, 8, (uint)vtMucLuc ^ GoiPck.Khoa1);
        GhiPckNoi.DatU32(duoi, 268, GoiPck.DauCuoi2);
        GhiPckNoi.DatU32(duoi, 272, (uint)muc.Length);
        GhiPckNoi.DatU32(duoi, 276, GoiPck.PhienBan);
        ms.Write(duoi, 0, duoi.Length);
        var b = ms.ToArray();
        GhiPckNoi.DatU32(b, 0, GoiPck.DauTep);
        GhiPckNoi.DatU32(b, 4, (uint)b.Length);
        return b;
    }

    /// <summary>Khoá công khai RSA dạng PEM "PUBLIC KEY" (SubjectPublicKeyInfo).</summary>
    public static string PemCongKhai(System.Security.Cryptography.RSA r)
    {
        var p = r.ExportParameters(false);
        var k = new System.Formats.Asn1.AsnWriter(System.Formats.Asn1.AsnEncodingRules.DER);
        using (k.PushSequence()) { k.WriteIntegerUnsigned(p.Modulus); k.WriteIntegerUnsigned(p.Exponent); }
        var w = new System.Formats.Asn1.AsnWriter(System.Formats.Asn1.AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            using (w.PushSequence()) { w.WriteObjectIdentifier("1.2.840.113549.1.1.1"); w.WriteNull(); }
            w.WriteBitString(k.Encode());
        }
        return "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(w.Encode(), Base64FormattingOptions.InsertLineBreaks) + "\n-----END PUBLIC KEY-----";
    }

    public static byte[] Chu(string s) => Encoding.UTF8.GetBytes(s);
}
