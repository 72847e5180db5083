using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace SolleRia;

/// <summary>Mã máy và sự kiện máy gửi lên API.</summary>
public static class MaMay
{
    public sealed class TraLoi
    {
        [JsonPropertyName("ve_trang_thai")] public string VeTrangThai { get; set; }
        [JsonPropertyName("ve")] public string Ve { get; set; }
        [JsonPropertyName("ma_ngan")] public string MaNgan { get; set; }
    }

    /// <summary>Mã máy ổn định, dạng hex.</summary>
    public static string Lay()
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("lc-may|" + Environment.MachineName.ToLowerInvariant()))).ToLowerInvariant();

    /// <summary>Gửi sự kiện máy tới <c>api?l=may</c>; không có api thì null.</summary>
    public static async Task<TraLoi?> Gui(HttpClient http, Uri? api, string ma, string suKien, int pbLauncher, int pbClient, CancellationToken huy)
    {
        if (api == null) return null;
        var j = await QuaTang.GoiApi(http, HttpMethod.Post, api.GetLeftPart(UriPartial.Path) + "?l=may",
            new Dictionary<string, object> { ["ma_may"] = ma, ["su_kien"] = suKien, ["phien_ban_launcher"] = pbLauncher, ["phien_ban_client"] = pbClient },
            null, huy).ConfigureAwait(false);
        return System.Text.Json.JsonSerializer.Deserialize<TraLoi>(j.GetRawText(), KenhVa.Kieu);
    }
}
