/*
 * Talks to a gift-code server over HTTPS with a pinned certificate. Logging in exchanges the
 * account name and password for a Bearer session kept in Phien, and the character-list, redeem,
 * ticket and logout calls send that session. Every instance call goes through Goi, which refuses
 * session calls while there is no session and clears Phien when the server rejects it. GoiApi
 * sends the raw request with a 30-second limit, parses the reply as JSON and turns transport, HTTP
 * and ok:false failures into LoiApi. CauLoi maps error codes to user messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia;

/// <summary>Mã quà mừng khai trương/sự kiện qua launcher. Launcher giữ phiên
/// đăng nhập máy chủ quà, gửi tài khoản+mật khẩu lấy phiên Bearer, rồi xin mã
/// theo từng nhân vật (<c>doi-qua</c>). Mật khẩu chỉ đi <b>https</b> về máy
/// chủ quà, chứng chỉ máy chủ được ghim.</summary>
public sealed class QuaTang : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _api;
    public string? Phien { get; private set; }
    public string? TaiKhoan { get; private set; }
    public bool DaDangNhap => Phien != null;

    public QuaTang(string api, ChungChiGhim ghim)
    {
        // Only an absolute https URI is accepted, so the password never travels over plain HTTP.
        if (string.IsNullOrWhiteSpace(api) || !Uri.TryCreate(api, UriKind.Absolute, out var u)
            || u.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Địa chỉ API quà phải là https:// (mật khẩu đi qua mạng).");
        if (ghim == null) throw new ArgumentException("Gói giao diện chưa có ca.crt để ghim chứng chỉ máy chủ.");
        _api = u.GetLeftPart(UriPartial.Path);
        // The client is owned by this instance and released in Dispose.
        _http = KenhVa.TaoHttp(ghim, null);
    }

    public async Task DangNhap(string taiKhoan, string matKhau, CancellationToken huy = default)
    {
        var j = await Goi(HttpMethod.Post, "dang-nhap",
            new Dictionary<string, object?> { ["tai_khoan"] = taiKhoan, ["mat_khau"] = matKhau }, canPhien: false, huy).ConfigureAwait(false);
        Phien = Chuoi(j, "phien");
        // If the server does not echo the account name, the name the user typed is kept.
        TaiKhoan = Chuoi(j, "tai_khoan") ?? taiKhoan;
        if (string.IsNullOrEmpty(Phien)) throw new LoiApi("phien", 200, "Máy chủ không trả phiên đăng nhập.");
    }

    /// <summary>Nhân vật của tài khoản (<c>nhan-vat</c>).</summary>
    public async Task<List<NhanVat>> DanhSachNhanVat(CancellationToken huy = default)
    {
        var j = await Goi(HttpMethod.Get, "nhan-vat", null, canPhien: true, huy).ConfigureAwait(false);
        // A missing or non-array "nhan_vat" gives an empty list instead of an error.
        return j.TryGetProperty("nhan_vat", out var a) && a.ValueKind == JsonValueKind.Array
            ? JsonSerializer.Deserialize<List<NhanVat>>(a.GetRawText(), KenhVa.Kieu) ?? new List<NhanVat>()
            : new List<NhanVat>();
    }

    public async Task<KetQuaDoiQua> DoiQua(long nhanVatId, string ma, CancellationToken huy = default)
    {
        var j = await Goi(HttpMethod.Post, "doi-qua",
            new Dictionary<string, object?> { ["nhan_vat_id"] = nhanVatId, ["ma"] = (ma ?? "").Trim() }, canPhien: true, huy).ConfigureAwait(false);
        // A fallback message is used when the server sends no thong_bao, and VatPham is filled
        // only when "vat_pham" is an array.
        var kq = new KetQuaDoiQua { ThongBao = Chuoi(j, "thong_bao") ?? "Đã nhận quà — xem hòm thư trong game." };
        if (j.TryGetProperty("vat_pham", out var v) && v.ValueKind == JsonValueKind.Array)
            kq.VatPham = JsonSerializer.Deserialize<List<VatPhamQua>>(v.GetRawText(), KenhVa.Kieu) ?? new List<VatPhamQua>();
        return kq;
    }

    public async Task<string> XinVe(string maMay, CancellationToken huy = default)
    {
        var ve = Chuoi(await Goi(HttpMethod.Post, "ve",
            new Dictionary<string, object?> { ["ma_may"] = maMay }, canPhien: true, huy).ConfigureAwait(false), "ve");
        // A ticket counts only if it is exactly 64 characters long; otherwise this throws with
        // code tra_loi and status 200.
        if (string.IsNullOrEmpty(ve) || ve.Length != 64) throw new LoiApi("tra_loi", 200, "Máy chủ không trả vé.");
        return ve;
    }

    public async Task DangXuat()
    {
        // Logout is best effort: errors are swallowed and Phien is cleared either way. It uses
        // CancellationToken.None so the caller cannot cancel it halfway.
        if (Phien == null) return;
        try { await Goi(HttpMethod.Post, "dang-xuat",
            new Dictionary<string, object?>(), canPhien: true, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception) { }
        Phien = null;
    }

    /// <summary>Gọi máy chủ quà: <c>?l=lenh</c> + <c>Authorization</c> (nếu có
    /// phiên). Lỗi máy chủ = HTTP lỗi hoặc <c>ok:false</c> → ném <see cref="LoiApi"/>.</summary>
    private async Task<JsonElement> Goi(HttpMethod cach, string lenh,
        Dictionary<string, object?>? than, bool canPhien, CancellationToken huy)
    {
        // Fails locally with 401 before any network traffic, so the caller gets the same error
        // shape as a server rejection.
        if (canPhien && Phien == null) throw new LoiApi("phien", 401, "Chưa đăng nhập.");
        try
        {
            return await GoiApi(_http, cach, _api + "?l=" + lenh, than, canPhien ? Phien : null, huy).ConfigureAwait(false);
        }
        catch (LoiApi e) when (e.Http == 401 || e.Ma == "phien")
        {
            Phien = null;                                    // phiên chết → coi như đăng xuất
            // The bare rethrow keeps the original LoiApi and its stack after the session is
            // dropped.
            throw;
        }
    }

    /// <summary>Gọi API: URL đầy đủ + thân JSON, hỏng HTTPS ném <see cref="LoiApi"/> có mã.
    /// Lỗi máy chủ = HTTP lỗi hoặc <c>ok:false</c> → ném <see cref="LoiApi"/>.</summary>
    public static async Task<JsonElement> GoiApi(HttpClient http, HttpMethod cach, string url,
        object? than, string? phien, CancellationToken huy)
    {
        using var req = new HttpRequestMessage(cach, url);
        // Linking the tokens lets either the caller's cancellation or the 30-second limit below
        // stop the send and the body read.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(huy);
        if (phien != null) req.Headers.Authorization = new("Bearer", phien);
        if (than != null)
        {
            req.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(than))
            { Headers = { ContentType = new("application/json") { CharSet = "utf-8" } } };
        }
        // máy chết/ngủ ngang → không treo: launcher đã chạy sẵn, GUI vẫn sống
        cts.CancelAfter(TimeSpan.FromSeconds(30));
        HttpResponseMessage res;
        try { res = await http.SendAsync(req, cts.Token).ConfigureAwait(false); }
        catch (HttpRequestException e) when (e.InnerException is System.Security.Authentication.AuthenticationException)
        {
            // A TLS authentication failure, such as a certificate that does not match the pin,
            // gets its own code chung_chi with status 0. This keeps it apart from ordinary network
            // loss, which gets mang.
            throw new LoiApi("chung_chi", 0,
                "Chứng chỉ máy chủ không khớp chứng chỉ đã ghim — không gửi gì. (" + e.InnerException.Message + ")");
        }
        catch (HttpRequestException e) { throw new LoiApi("mang", 0, "Không kết nối được máy chủ: " + e.Message); }

        using (res)
        {
            // The body is read under the same token, so the 30-second limit also covers a stalled
            // body.
            var bytes = await res.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
            JsonElement j;
            // Clone is required because the element would otherwise point into the JsonDocument
            // disposed at the end of this block.
            try { using var doc = JsonDocument.Parse(bytes); j = doc.RootElement.Clone(); }
            catch (JsonException)
            { throw new LoiApi("tra_loi", (int)res.StatusCode, "Máy chủ trả lời lạ (HTTP " + (int)res.StatusCode + ")."); }
            // Success means a 2xx status, and either the body is not an object or its "ok" is not
            // literally false. For example, 200 with {"ok":false,"ma":"het_han"} throws
            // LoiApi("het_han", 200, …).
            if (res.IsSuccessStatusCode && (j.ValueKind != JsonValueKind.Object
                || !j.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.False))
                return j;
            // When no "ma" string is present, the status is used instead: 500 with {} gives code
            // "500" and message "Lỗi 500 (HTTP 500).".
            var ma = Chuoi(j, "ma") ?? ((int)res.StatusCode).ToString();
            throw new LoiApi(ma, (int)res.StatusCode, Chuoi(j, "thong_bao") ?? CauLoi(ma, (int)res.StatusCode));
        }
    }

    /// <summary>
    /// Unknown codes fall through to a generic message that includes the code and the HTTP status.
    /// </summary>
    public static string CauLoi(string ma, int http) => ma switch
    {
        "sai" => "Sai tài khoản hoặc mật khẩu.", "khoa" => "Tài khoản đã bị khóa.",
        "thu_qua_nhieu" => "Thử quá nhiều lần — đợi 10 phút rồi thử lại.",
        "phien" => "Phiên đăng nhập đã hết — đăng nhập lại.",
        "khong_co" => "Mã quà không tồn tại.", "het_han" => "Mã quà đã hết hạn.",
        "chua_toi" => "Mã quà chưa tới ngày dùng.", "het_luot" => "Mã quà đã hết lượt.",
        "da_nhan" => "Nhân vật / tài khoản này đã nhận mã này rồi.", "tat" => "Mã quà đang tắt.",
        "nhan_vat" => "Nhân vật không thuộc tài khoản này.",
        "may_chu_ban" => "Máy chủ game đang bận — thử lại sau ít phút.", "chi_https" => "Máy chủ chỉ nhận HTTPS.",
        "thu_hoi_tk" => "Tài khoản này đã bị thu hồi quyền chơi. Liên hệ GM.",
        _ => "Lỗi " + ma + " (HTTP " + http + ").",
    };

    /// <summary>
    /// Returns null when j is not an object, or the property is missing or not a string.
    /// </summary>
    internal static string? Chuoi(JsonElement j, string ten) =>
        j.ValueKind == JsonValueKind.Object && j.TryGetProperty(ten, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    public void Dispose() => _http.Dispose();
}
