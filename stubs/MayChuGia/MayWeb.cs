// Máy chủ giả: HTTPS trên 127.0.0.1 — tệp tĩnh (có Range) từ <dữ liệu>/web, API tài khoản/quà từ tệp dữ liệu,
// và máy chủ khoá dữ liệu luôn từ chối.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

namespace MayChuGia;

static class MayWeb
{
    static string _duLieu;
    static readonly ConcurrentDictionary<string, string> Phien = new();   // phiên Bearer → tài khoản
    static readonly object KhoaGhi = new();

    public static async Task<int> Chay(string duLieu, string cong, string giaoDien)
    {
        _duLieu = Path.GetFullPath(duLieu);
        var cc = ChungChiGia.MayChu(_duLieu);
        if (giaoDien != null) File.Copy(ChungChiGia.TepCa(_duLieu), Path.Combine(giaoDien, "ca.crt"), true);
        var web = Path.Combine(_duLieu, "web");
        Directory.CreateDirectory(web);

        var b = WebApplication.CreateSlimBuilder();
        b.Logging.SetMinimumLevel(LogLevel.Warning);
        b.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, int.Parse(cong), l => l.UseHttps(cc)));
        var app = b.Build();
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(web), ServeUnknownFileTypes = true });
        app.MapMethods("/va/api", ["GET", "POST"], (Func<HttpContext, Task<IResult>>)Api);
        app.MapPost("/va/khoa-du-lieu", (Func<HttpContext, Task<IResult>>)KhoaDuLieu);
        app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("san-sang https://127.0.0.1:" + cong));
        await app.RunAsync();
        return 0;
    }

    static IResult Loi(int http, string ma, string thongBao) => Results.Json(new { ok = false, ma, thong_bao = thongBao }, statusCode: http);

    static JsonNode Doc(string tep, string macDinh) { var f = Path.Combine(_duLieu, tep); return JsonNode.Parse(File.Exists(f) ? File.ReadAllText(f) : macDinh); }
    static void Luu(string tep, JsonNode n) => File.WriteAllText(Path.Combine(_duLieu, tep), n.ToJsonString());

    static async Task<IResult> Api(HttpContext c)
    {
        string l = c.Request.Query["l"];
        var than = c.Request.Method == "POST" ? await JsonNode.ParseAsync(c.Request.Body) : null;
        string taiKhoan = null;
        var au = c.Request.Headers.Authorization.ToString();
        if (au.StartsWith("Bearer ")) Phien.TryGetValue(au[7..], out taiKhoan);
        var tk = taiKhoan == null ? null : Doc("tai-khoan.json", "[]").AsArray().FirstOrDefault(x => (string)x["tai_khoan"] == taiKhoan);
        if (l is "dang-xuat" or "nhan-vat" or "doi-qua" or "ve" && tk == null) return Loi(401, "phien", "Phiên đăng nhập đã hết — đăng nhập lại.");
        lock (KhoaGhi)
            switch (l)
            {
                case "dang-nhap":
                    {
                        var ten = (string)than?["tai_khoan"];
                        var a = Doc("tai-khoan.json", "[]").AsArray().FirstOrDefault(x => (string)x["tai_khoan"] == ten);
                        if (a == null || (string)a["mat_khau"] != (string)than["mat_khau"]) return Loi(403, "sai", "Sai tài khoản hoặc mật khẩu.");
                        if ((bool?)a["khoa"] == true) return Loi(403, "khoa", "Tài khoản đã bị khóa.");
                        var p = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                        Phien[p] = ten;
                        return Results.Json(new { ok = true, phien = p, tai_khoan = ten });
                    }
                case "dang-xuat":
                    Phien.TryRemove(au[7..], out _);
                    return Results.Json(new { ok = true });
                case "nhan-vat":
                    return Results.Json(new { ok = true, nhan_vat = tk["nhan_vat"] });
                case "doi-qua":
                    {
                        long id = (long?)than?["nhan_vat_id"] ?? 0;
                        if (!(tk["nhan_vat"]?.AsArray() ?? []).Any(n => (long)n["id"] == id)) return Loi(403, "nhan_vat", "Nhân vật không thuộc tài khoản này.");
                        var ma = ((string)than["ma"] ?? "").Trim().ToUpperInvariant();
                        var q = Doc("ma-qua.json", "[]").AsArray().FirstOrDefault(x => ((string)x["ma"]).ToUpperInvariant() == ma);
                        if (q == null) return Loi(404, "khong_co", "Mã quà không tồn tại.");
                        if ((bool?)q["tat"] == true) return Loi(403, "tat", "Mã quà đang tắt.");
                        var bay = DateTimeOffset.UtcNow;
                        if (q["tu"] != null && DateTimeOffset.Parse((string)q["tu"]) > bay) return Loi(403, "chua_toi", "Mã quà chưa tới ngày dùng.");
                        if (q["het_han"] != null && DateTimeOffset.Parse((string)q["het_han"]) <= bay) return Loi(403, "het_han", "Mã quà đã hết hạn.");
                        var da = Doc("da-nhan.json", "[]").AsArray();
                        if (da.Any(x => (string)x["ma"] == ma && (long)x["nhan_vat_id"] == id)) return Loi(409, "da_nhan", "Nhân vật này đã nhận mã này rồi.");
                        if (q["luot"] != null && da.Count(x => (string)x["ma"] == ma) >= (int)q["luot"]) return Loi(403, "het_luot", "Mã quà đã hết lượt.");
                        da.Add(new JsonObject { ["ma"] = ma, ["nhan_vat_id"] = id, ["luc"] = bay.ToString("o") });
                        Luu("da-nhan.json", da);
                        return Results.Json(new { ok = true, thong_bao = "Đã gửi quà vào hòm thư nhân vật.", vat_pham = q["vat_pham"] });
                    }
                case "ve":
                    {
                        var maMay = (string)than?["ma_may"];
                        if (string.IsNullOrEmpty(maMay)) return Loi(400, "ma_may", "Thiếu mã máy.");
                        var ve = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                        var may = Doc("may.json", "{}").AsObject();
                        may[maMay] = new JsonObject { ["ve"] = ve, ["tai_khoan"] = taiKhoan, ["bi_chan"] = (bool?)may[maMay]?["bi_chan"] ?? false };
                        Luu("may.json", may);
                        return Results.Json(new { ok = true, ve });
                    }
                case "may":
                    {
                        var maMay = (string)than?["ma_may"] ?? "";
                        var m = Doc("may.json", "{}")[maMay];
                        var ngan = maMay.Length >= 8 ? maMay[..8].ToUpperInvariant() : maMay;
                        if ((bool?)m?["bi_chan"] == true) return Results.Json(new { ok = true, ve_trang_thai = "bi_chan", ma_ngan = ngan });
                        return Results.Json(new { ok = true, ve_trang_thai = m?["ve"] != null ? "co" : "can_dang_nhap", ma_ngan = ngan });
                    }
                default:
                    return Loi(404, "lenh", "Lệnh API không có: " + l);
            }
    }

    /// <summary>Máy chủ khoá dữ liệu giả: kiểm vé rồi LUÔN từ chối cấp khoá.</summary>
    static async Task<IResult> KhoaDuLieu(HttpContext c)
    {
        var than = await JsonNode.ParseAsync(c.Request.Body);
        var m = Doc("may.json", "{}")[(string)than?["ma_may"] ?? ""];
        if (m?["ve"] == null || (string)m["ve"] != (string)than["ve"]) return Loi(403, "ve", "Vé của máy này không còn hiệu lực — đăng nhập lại.");
        return Loi(403, "tu_choi", "Máy chủ thử không cấp khoá dữ liệu.");
    }
}
