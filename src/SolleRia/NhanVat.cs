using System.Text.Json.Serialization;

namespace SolleRia;

/// <summary>Nhân vật của tài khoản, hiện trong ô chọn của hộp nhận quà.</summary>
public sealed class NhanVat
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("ten")] public string Ten { get; set; }
    public override string ToString() => Ten;
}

public sealed class VatPhamQua
{
    [JsonPropertyName("ten")] public string Ten { get; set; }
    [JsonPropertyName("so_luong")] public int SoLuong { get; set; }
}

public sealed class KetQuaDoiQua
{
    public string ThongBao;
    public List<VatPhamQua> VatPham = new();
}

/// <summary>Lỗi máy chủ API: mã lỗi, mã HTTP và câu báo cho người chơi.</summary>
public sealed class LoiApi : Exception
{
    public string Ma { get; }
    public int Http { get; }
    public LoiApi(string ma, int http, string thongBao) : base(thongBao) { Ma = ma; Http = http; }
}
