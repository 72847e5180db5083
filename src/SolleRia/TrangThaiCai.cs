using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleRia;

/// <summary>Trạng thái cài đặt trên máy: <c>&lt;DuLieu&gt;/trang-thai-cai.json</c>.</summary>
public sealed class TrangThaiCai
{
    [JsonPropertyName("phien_ban_client")] public int PhienBanClient { get; set; }
    [JsonPropertyName("ten_ban")] public string TenBan { get; set; }
    [JsonPropertyName("cap_nhat_luc")] public string CapNhatLuc { get; set; }
    /// <summary>Tên tài khoản được nhớ; không bao giờ có mật khẩu.</summary>
    [JsonPropertyName("tai_khoan")] public string TaiKhoan { get; set; }
    /// <summary>Số ký phát hành cao nhất đã nhận — chống phát lại.</summary>
    [JsonPropertyName("moc_ky")] public long MocKy { get; set; }
    /// <summary>Mã máy chủ đã chọn.</summary>
    [JsonPropertyName("may")] public string May { get; set; }

    private string _tep;

    public static TrangThaiCai Doc(ThuMucGame g)
    {
        var tep = Path.Combine(g.DuLieu, "trang-thai-cai.json");
        TrangThaiCai tt = null;
        try { if (File.Exists(tep)) tt = JsonSerializer.Deserialize<TrangThaiCai>(File.ReadAllBytes(tep), KenhVa.Kieu); }
        catch (Exception e) when (e is JsonException or IOException) { }
        tt ??= new TrangThaiCai();
        tt._tep = tep;
        return tt;
    }

    public void Luu() => Game.GhiTam(_tep, JsonSerializer.SerializeToUtf8Bytes(this, new JsonSerializerOptions { WriteIndented = true }));

    public void DaCaiClient(int ban, string ten) { PhienBanClient = ban; TenBan = ten; }
}
