/*
 * Holds plain settings classes for the launcher window, font, button images and web panel, each
 * bound to snake_case JSON keys and some given defaults, plus a type converter that lists the
 * effective machine codes of a MayChuGd as suggestions in a property grid.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;

namespace SolleRia;

public sealed class CuaSoGd
{
    [JsonPropertyName("dong_khi_vao_game")]
    public bool DongKhiVaoGame { get; set; } = true;
    [JsonPropertyName("tieu_de")] public string TieuDe { get; set; }
    [JsonPropertyName("rong")] public int Rong { get; set; }
    [JsonPropertyName("cao")] public int Cao { get; set; }
    [JsonPropertyName("nen")] public string Nen { get; set; }
    [JsonPropertyName("bieu_tuong")] public string BieuTuong { get; set; }
    [JsonPropertyName("am_thanh_bam")] public string AmThanhBam { get; set; }
}

/// <summary>Phông hiển thị: tên và cỡ chữ.</summary>
public sealed class PhongGd
{
    [JsonPropertyName("ten")] public string Ten { get; set; } = "Segoe UI";
    [JsonPropertyName("co")] public float Co { get; set; } = 13;
}

public sealed class AnhGd
{
    [JsonPropertyName("thuong")] public string Thuong { get; set; }
    [JsonPropertyName("tro")] public string Tro { get; set; }
    [JsonPropertyName("bam")] public string Bam { get; set; }
    [JsonPropertyName("tat")] public string Tat { get; set; }
    [JsonPropertyName("day")] public string Day { get; set; }
    [JsonPropertyName("nen")] public string Nen { get; set; }
}

public sealed class WebGd
{
    [JsonPropertyName("nen")] public string Nen { get; set; }
    [JsonPropertyName("mau_nen")] public string MauNen { get; set; } = "nen_hop";
    [JsonPropertyName("mau_chu")] public string MauChu { get; set; } = "chu_hop";
    [JsonPropertyName("mau_lien_ket")] public string MauLienKet { get; set; } = "canh_bao";
    [JsonPropertyName("phu_toi")] public int PhuToi { get; set; } = 140;
}

/// <summary>Gợi ý các mã máy của danh sách cho ô "Máy mặc định"; vẫn cho gõ mã khác.</summary>
public sealed class MaMayConverter : StringConverter
{
    public override bool GetStandardValuesSupported(ITypeDescriptorContext context) => true;

    /// <summary>
    /// Returning false lets the user type a code that is not among the suggestions.
    /// </summary>
    public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) => false;

    public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
    {
        // When the context is null or the edited object is not a MayChuGd, no suggestions are
        // offered.
        var host = context?.Instance as MayChuGd;
        // With an empty DanhSach, CacMay returns its single fallback machine, so the only
        // suggestion is "chinh".
        return new StandardValuesCollection(host == null
            ? Array.Empty<string>()
            : host.CacMay().Select(m => m.MaHieuLuc).ToArray());
    }
}
