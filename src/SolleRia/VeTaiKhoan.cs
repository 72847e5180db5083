using System.Text.Json;

namespace SolleRia;

/// <summary>Vé tài khoản game gắn với máy. Launcher giữ vé trên máy và dùng nó để
/// xin khóa dữ liệu từ máy chủ.</summary>
internal static class VeTaiKhoan
{
    internal const string MaCanCapNhat = "can_cap_nhat";

    /// <summary>Lỗi vé có thể sửa bằng cách đăng nhập tài khoản game.</summary>
    internal static bool DangNhapSuaDuoc(LoiApi ex) =>
        ex != null && (ex.Ma == "ve" || ex.Ma == "can_dang_nhap");

    /// <summary>
    /// Error codes meaning the machine or account is refused; signing in again does not help.
    /// </summary>
    internal static bool BiChan(LoiApi ex) =>
        ex != null && (ex.Ma == "bi_chan" || ex.Ma == "thu_hoi_tk" || ex.Ma == "khoa"
            || ex.Ma == "qua_so_may" || ex.Ma == "qua_so_tk");

    /// <summary>Xin khóa dữ liệu: gửi thông tin máy, lấy vé (từ máy chủ, vé đã lưu,
    /// hoặc đăng nhập), rồi gọi máy chủ cấp khóa. Nếu vé cũ bị từ chối thì đăng
    /// nhập lấy vé mới và gọi lại một lần. Vé dùng được sẽ được ghi lại.</summary>
    /// <param name="khoaSo">Số thứ tự khóa cần xin.</param>
    /// <param name="suKien">Sự kiện gửi kèm thông tin máy.</param>
    /// <param name="veCo">Vé đã lưu trên máy, nếu có.</param>
    /// <param name="layVe">Lấy vé bằng đăng nhập tài khoản game.</param>
    /// <param name="ghiVe">Lưu vé sau khi xin khóa thành công.</param>
    internal static async Task<byte[]> XinKhoa(HttpClient http, Uri api, Uri nguon, string ma, int khoaSo, string suKien,
        int pbLauncher, int pbClient, string veCo, Func<Task<string>> layVe, Action<string> ghiVe, CancellationToken huy)
    {
        var m = await MaMay.Gui(http, api, ma, suKien, pbLauncher, pbClient, huy);
        if (m?.VeTrangThai == "bi_chan")
            throw new LoiApi("bi_chan", 403, "Máy này đã bị thu hồi quyền chơi. Liên hệ GM (mã máy " + m.MaNgan + ").");
        // A ticket sent by the server takes priority over the stored one.
        var ve = !string.IsNullOrWhiteSpace(m?.Ve) ? m.Ve.Trim()
            : string.IsNullOrWhiteSpace(veCo) ? null : veCo.Trim();
        var daLayVe = false;
        if (ve == null)
        {
            // Sign-in is offered only when the server explicitly asks for it; with no ticket and
            // no such request the call fails.
            if (m?.VeTrangThai != "can_dang_nhap")
                throw new LoiApi("ve", 403, "Máy chủ chưa cấp vé cho máy này.");
            ve = await LayVe(layVe);
            daLayVe = true;
        }
        byte[] khoa;
        try
        {
            khoa = await GoiKhoa(http, nguon, ma, ve, khoaSo, huy);
        }
        catch (LoiApi ex) when (!daLayVe && DangNhapSuaDuoc(ex) && layVe != null && m?.VeTrangThai != null)
        {
            ve = await LayVe(layVe);
            khoa = await GoiKhoa(http, nguon, ma, ve, khoaSo, huy);
        }
        if (khoa == null)
            throw new LoiApi("tra_loi", 200, "Máy chủ trả khóa sai dạng.");
        // The ticket is saved only after a key has been obtained and read successfully.
        ghiVe?.Invoke(ve);
        return khoa;
    }

    private static async Task<string> LayVe(Func<Task<string>> layVe)
    {
        // A missing callback is handled the same way as an empty ticket.
        var ve = layVe == null ? null : await layVe();
        if (string.IsNullOrWhiteSpace(ve))
            throw new LoiApi("can_dang_nhap", 403, "Máy này cần đăng nhập tài khoản game một lần để vào game.");
        return ve.Trim();
    }

    private static async Task<byte[]> GoiKhoa(HttpClient http, Uri nguon, string ma, string ve, int khoaSo, CancellationToken huy)
    {
        var body = new Dictionary<string, object>
        {
            { "ma_may", ma },
            { "ve", ve },
            { "khoa_so", khoaSo },
            { "phien_ban_dll", 1 },
        };
        try
        {
            return VeDrm.DocKhoa(await QuaTang.GoiApi(http, HttpMethod.Post,
                nguon.GetLeftPart(UriPartial.Authority) + "/va/khoa-du-lieu", body, null, huy));
        }
        catch (LoiApi ex) when (ex.Ma == "bi_chan")
        {
            // Rethrown with the original HTTP status but a fixed message.
            throw new LoiApi("bi_chan", ex.Http, "Máy này đã bị thu hồi quyền chơi. Liên hệ GM.");
        }
    }
}
