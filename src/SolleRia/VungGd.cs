using System.Text.Json.Serialization;

namespace SolleRia;

/// <summary>Một vùng trên cửa sổ chính: nút, chữ, tin, máy chủ hoặc thanh tiến độ.</summary>
public sealed class VungGd
{
    [JsonPropertyName("id")] public string Id { get; set; }
    /// <summary>nut, chu, tin, may_chu, tien_do.</summary>
    [JsonPropertyName("loai")] public string Loai { get; set; }
    [JsonPropertyName("x")] public int X { get; set; }
    [JsonPropertyName("y")] public int Y { get; set; }
    [JsonPropertyName("rong")] public int Rong { get; set; }
    [JsonPropertyName("cao")] public int Cao { get; set; }
    /// <summary>Cỡ chữ; 0 = cỡ của phông gói.</summary>
    [JsonPropertyName("co_chu")] public float CoChu { get; set; }
    [JsonPropertyName("dam")] public bool Dam { get; set; }
    [JsonPropertyName("mau_chu")] public string MauChu { get; set; }
    [JsonPropertyName("vien_chu")] public string VienChu { get; set; }
    /// <summary>trai, giua, phai.</summary>
    [JsonPropertyName("can")] public string Can { get; set; }
    [JsonPropertyName("anh")] public AnhGd Anh { get; set; }
    /// <summary>Khung chữ bên trong vùng: x, y, rộng, cao.</summary>
    [JsonPropertyName("vung_chu")] public int[] VungChu { get; set; }
}

/// <summary>Liên kết ngoài của gói giao diện.</summary>
public sealed class LienKetGd
{
    [JsonPropertyName("ten")] public string Ten { get; set; }
    [JsonPropertyName("url")] public string Url { get; set; }
}
