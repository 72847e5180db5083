using System.Text.Json.Serialization;

namespace SolleRia;

/// <summary>Một mục tải trong manifest: tệp rời, hoặc một mục nằm trong gói .pck.</summary>
public sealed class MucTai
{
    [JsonPropertyName("duong_dan")] public string DuongDan { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; }
    [JsonPropertyName("kich_thuoc")] public long KichThuoc { get; set; }
    [JsonPropertyName("kich_thuoc_nen")] public long KichThuocNen { get; set; }
    /// <summary>Đường tải, tương đối theo manifest.</summary>
    [JsonPropertyName("tai")] public string Tai { get; set; }
    /// <summary>"tep" = tệp rời; "pck" = mục trong gói.</summary>
    [JsonPropertyName("loai")] public string Loai { get; set; } = "tep";
    [JsonPropertyName("pck")] public string Pck { get; set; }
    [JsonPropertyName("muc")] public string Muc { get; set; }
    [JsonPropertyName("tu_ban")] public int TuBan { get; set; }
    /// <summary>"gzip" hoặc trống.</summary>
    [JsonPropertyName("nen")] public string Nen { get; set; }
    [JsonPropertyName("chi_khi_thieu")] public bool ChiKhiThieu { get; set; }

    [JsonIgnore] public bool LaPck => string.Equals(Loai, "pck", StringComparison.OrdinalIgnoreCase);
    /// <summary>Tên hiện ra: gói/mục với mục trong gói, còn lại là đường dẫn.</summary>
    [JsonIgnore] public string Ten => LaPck ? Pck + "/" + Muc : DuongDan;
}

/// <summary>Tệp phải xoá từ một bản.</summary>
public sealed class MucXoa
{
    [JsonPropertyName("duong_dan")] public string DuongDan { get; set; }
    [JsonPropertyName("tu_ban")] public int TuBan { get; set; }
}

/// <summary>Nhóm tệp của launcher (động cơ hoặc giao diện) có phiên bản riêng.</summary>
public sealed class NhomLauncher
{
    [JsonPropertyName("phien_ban")] public int PhienBan { get; set; }
    [JsonPropertyName("tep")] public List<MucTai> Tep { get; set; } = new();
    [JsonPropertyName("xoa")] public List<MucXoa> Xoa { get; set; } = new();
    /// <summary>Gói ký đã nhận nhóm này.</summary>
    [JsonIgnore] public byte[] BangChung { get; set; }
}

public sealed class PhanLauncher
{
    [JsonPropertyName("dong_co")] public NhomLauncher DongCo { get; set; }
    [JsonPropertyName("giao_dien")] public NhomLauncher GiaoDien { get; set; }
}

/// <summary>Manifest bản vá (đã ký).</summary>
public sealed class BanVa
{
    [JsonPropertyName("phien_ban")] public int PhienBan { get; set; }
    [JsonPropertyName("ten_ban")] public string TenBan { get; set; }
    [JsonPropertyName("tep")] public List<MucTai> Tep { get; set; } = new();
    [JsonPropertyName("xoa")] public List<MucXoa> Xoa { get; set; } = new();
    private List<MucTai> _tepNen = new();
    /// <summary>Bản nén .lcz của tệp; không bao giờ null.</summary>
    [JsonPropertyName("tep_nen")] public List<MucTai> TepNen { get => _tepNen; set => _tepNen = value ?? new(); }
    /// <summary>Đường tới day-du.json.</summary>
    [JsonPropertyName("bo_cai")] public string BoCai { get; set; }
    [JsonPropertyName("launcher")] public PhanLauncher Launcher { get; set; }
    [JsonPropertyName("bat_buoc")] public bool BatBuoc { get; set; }
    /// <summary>API tài khoản / quà.</summary>
    [JsonPropertyName("api")] public string Api { get; set; }
    /// <summary>Mã trang (dang_ky, thong_bao, huong_dan) → địa chỉ.</summary>
    [JsonPropertyName("trang")] public Dictionary<string, string> Trang { get; set; } = new();
    [JsonPropertyName("tin")] public List<string> Tin { get; set; } = new();
    [JsonPropertyName("may_chu")] public PhanMayChu MayChu { get; set; }

    [JsonIgnore] public long SoKy { get; set; }
    [JsonIgnore] public string BoCaiSha { get; set; }
    [JsonIgnore] public byte[] BangChung { get; set; }
}

/// <summary>Danh sách đầy đủ để tải cả game.</summary>
public sealed class DayDu
{
    [JsonPropertyName("phien_ban")] public int PhienBan { get; set; }
    [JsonPropertyName("ten_ban")] public string TenBan { get; set; }
    [JsonPropertyName("tep")] public List<MucTai> Tep { get; set; } = new();
    [JsonPropertyName("xoa")] public List<MucXoa> Xoa { get; set; } = new();
    [JsonPropertyName("san_sang")] public bool SanSang { get; set; }
    [JsonPropertyName("tep_nen_lon_nhat")] public long TepNenLonNhat { get; set; }
}

/// <summary>Một dòng serverlist.txt.</summary>
public sealed class MayChu
{
    [JsonPropertyName("ten")] public string Ten { get; set; }
    [JsonPropertyName("dia_chi")] public string DiaChi { get; set; }
    [JsonPropertyName("cong")] public int Cong { get; set; } = KiemMang.CongGame;
}

/// <summary>Nội dung serverlist.txt: tên nhóm rồi danh sách máy.</summary>
public sealed class PhanMayChu
{
    [JsonPropertyName("nhom")] public string Nhom { get; set; }
    [JsonPropertyName("danh_sach")] public List<MayChu> DanhSach { get; set; } = new();
}

/// <summary>Tệp trạng thái máy chủ (trang-thai.json).</summary>
public sealed class TrangThaiMay
{
    /// <summary>"mo", "bao_tri" hoặc "tat".</summary>
    [JsonPropertyName("trang_thai")] public string TrangThai { get; set; }
    [JsonPropertyName("thong_bao")] public string ThongBao { get; set; }
}
