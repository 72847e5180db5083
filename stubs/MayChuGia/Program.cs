// MÁY CHỦ GIẢ (stand-in) thay cho máy chủ cập nhật, máy chủ tài khoản/quà và máy chủ khoá dữ liệu của game.
// Không phải máy chủ thật: chỉ để chạy thử launcher trên máy này (127.0.0.1).
//   chay <dữ liệu> [--cong 8443] [--giao-dien <thư mục gói>]   phục vụ HTTPS; chép ca.crt vào gói giao diện nếu có
//   tao-ban <game> <dữ liệu> [--phien-ban N] [--ten T] [--khoa tệp] [--dia-chi https://127.0.0.1:8443] [--bat-buoc]
//           [--dong-co <thư mục> --pb-dong-co N] [--giao-dien <thư mục> --pb-giao-dien N]
// Máy chủ khoá dữ liệu (/va/khoa-du-lieu) LUÔN từ chối.
using System.Text;
using MayChuGia;

Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
if (args.Length >= 2 && args[0] == "chay") return await MayWeb.Chay(args[1], Chung.Tham(args, "--cong", "8443"), Chung.Tham(args, "--giao-dien"));
if (args.Length >= 3 && args[0] == "tao-ban") { TaoBan.Chay(args[1], args[2], args); return 0; }
Console.Error.WriteLine("Dùng: chay <dữ liệu> [--cong N] [--giao-dien <thư mục>] | tao-ban <game> <dữ liệu> [...]");
return 2;

namespace MayChuGia
{
    static class Chung
    {
        public static string Tham(string[] a, string ten, string macDinh = null)
        {
            int i = Array.IndexOf(a, ten);
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : macDinh;
        }
        public static string Sha(byte[] b) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(b)).ToLowerInvariant();
    }
}
