using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;

namespace SolleRia;

/// <summary>Cấu hình một máy chủ game: manifest, tệp CA, địa chỉ trạng thái và serverlist riêng.</summary>
public sealed class MayGd
{
    [JsonPropertyName("ma")]
    [Category("Máy"), DisplayName("Mã (trống = lấy từ tên)")]
    public string Ma { get; set; }
    [JsonPropertyName("ten")]
    [Category("Máy"), DisplayName("Tên hiện trong ô chọn máy chủ")]
    public string Ten { get; set; }

    [JsonPropertyName("manifest")]
    [Category("Máy"), DisplayName("Manifest (https://<máy>/va/manifest.json)")]
    public string Manifest { get; set; }
    [JsonPropertyName("ca")]
    [Category("Máy"), DisplayName("Tệp CA riêng (trống = ca.crt chung)")]
    public string Ca { get; set; }

    [JsonPropertyName("trang_thai")]
    [Category("Máy"), DisplayName("Địa chỉ trạng thái (trống = trang-thai.json cạnh manifest)")]
    public string TrangThai { get; set; }

    /// <summary>Vân tay sha256 mà CA của máy này phải có; để trống thì không đối chiếu.</summary>
    [JsonPropertyName("van_tay")]
    [Category("Máy"), DisplayName("Vân tay sha256 CA phải khớp (trống = không đối chiếu)")]
    public List<string> VanTay { get; set; } = new();

    /// <summary>Tên nhóm ở dòng đầu serverlist.txt.</summary>
    [JsonPropertyName("nhom")]
    [Category("Serverlist"), DisplayName("Tên nhóm (dòng đầu serverlist.txt)")]
    public string Nhom { get; set; }

    [JsonIgnore]
    public string MaHieuLuc => string.IsNullOrWhiteSpace(Ma) ? MaTuTen(Ten) : Ma.Trim();
    public override string ToString() => string.IsNullOrWhiteSpace(Ten) ? MaHieuLuc : Ten;

    /// <summary>Mục serverlist của máy; null khi danh sách trống hoặc toàn mục rỗng.</summary>
    [JsonPropertyName("serverlist")]
    [Category("Serverlist"), DisplayName("Mục serverlist (trống = theo manifest.may_chu.danh_sach)")]
    public List<MayChu> Serverlist { get; set; } = new();
    public PhanMayChu PhanServerlist()
    {
        // Null entries are dropped so callers can iterate the result without null checks; a null
        // list counts as empty.
        var danhSach = (Serverlist ?? new()).Where(m => m != null).ToList();
        return danhSach.Count == 0 ? null : new PhanMayChu { Nhom = Nhom, DanhSach = danhSach };
    }

    /// <summary>Mã từ tên: bỏ dấu, đ→d, giữ a–z 0–9, mọi nhóm ký tự khác thành một "-",
    /// cắt hai đầu gạch, rỗng thì "may".</summary>
    public static string MaTuTen(string ten)
    {
        var sb = new System.Text.StringBuilder();
        // FormD splits each accented letter into base letter plus combining marks, so the marks
        // can be skipped below; "Hà Nội 2" becomes "ha-noi-2".
        string mau = (ten ?? "").Normalize(System.Text.NormalizationForm.FormD);
        foreach (char k in mau)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(k) == System.Globalization.UnicodeCategory.NonSpacingMark)
                continue;
            // 'đ' and 'Đ' are standalone letters, not base plus mark, so FormD leaves them intact
            // and they are mapped by hand.
            char c = k == 'đ' || k == 'Đ' ? 'd' : char.ToLowerInvariant(k);
            // Only ASCII letters and digits are kept; any run of other characters collapses to a
            // single '-', and a leading run adds nothing because the builder is still empty.
            if (c < 128 && char.IsLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        // A trailing '-' can still remain after a final separator run, so both ends are trimmed.
        string ma = sb.ToString().Trim('-');
        return ma.Length == 0 ? "may" : ma;
    }
}

public sealed class MayChuGd
{
    [JsonPropertyName("manifest")] public string Manifest { get; set; }
    [JsonPropertyName("ca")] public string Ca { get; set; } = "ca.crt";

    [JsonPropertyName("thong_bao_tep")]
    public string ThongBaoTep { get; set; } = TepThongBao;

    /// <summary>
    /// Same path as the ThongBaoTep default, kept as a constant for code that needs it without an
    /// instance.
    /// </summary>
    public const string TepThongBao = "launcher/du-lieu/thong-bao-dang-nhap.htm";

    /// <summary>Các máy chủ game. Để trống thì dùng <c>manifest</c> / <c>ca</c> ở trên (một máy duy nhất).</summary>
    [JsonPropertyName("danh_sach")]
    [Category("Nhiều máy")]
    [DisplayName("Danh sách máy (trống = một máy, dùng manifest / ca ở trên)")]
    public List<MayGd> DanhSach { get; set; } = new();

    /// <summary>Mã máy mặc định. Rỗng thì lấy máy đầu danh sách.</summary>
    [JsonPropertyName("mac_dinh")]
    [Category("Nhiều máy")]
    [DisplayName("Máy mặc định")]
    [TypeConverter(typeof(MaMayConverter))]
    public string MacDinh { get; set; }

    public List<MayGd> CacMay()
    {
        var ds = (DanhSach ?? new()).Where(m => m != null).ToList();
        // With no usable entries, a single synthesized server built from the top-level Manifest
        // and Ca stands in, so the result is never empty and index 0 is always valid.
        if (ds.Count == 0)
            ds.Add(new MayGd { Ma = "chinh", Ten = "Máy chủ", Manifest = Manifest, Ca = Ca });
        return ds;
    }

    public MayGd TimMay(string ma)
    {
        if (string.IsNullOrEmpty(ma)) return null;
        // Matching is ordinal and case-sensitive against the effective code, so a code typed in
        // different case finds nothing.
        return CacMay().FirstOrDefault(m => string.Equals(m.MaHieuLuc, ma, System.StringComparison.Ordinal));
    }

    public MayGd MayMacDinh() => TimMay(MacDinh) ?? CacMay()[0];

    /// <summary>Bỏ mục rỗng, mã trùng thì mã sau nhận "ma-2"...; Manifest / Ca gốc được cập nhật
    /// để trỏ máy mặc định.</summary>
    public void DongBoMacDinh()
    {
        if (DanhSach == null) DanhSach = new();
        DanhSach.RemoveAll(m => m == null);
        if (DanhSach.Count == 0) return;
        var muc = new HashSet<string>(StringComparer.Ordinal);
        foreach (var m in DanhSach)
        {
            string goc = m.MaHieuLuc;
            string ma = goc;
            // The first occurrence keeps its code; later duplicates get "-2", "-3"... until
            // unused, e.g. three "hn" become "hn", "hn-2", "hn-3".
            for (int i = 2; !muc.Add(ma); i++) ma = $"{goc}-{i}";
            // A code that was derived from the name and is unchanged stays blank, so it keeps
            // following later renames.
            if (ma != goc || !string.IsNullOrWhiteSpace(m.Ma)) m.Ma = ma;
        }
        // This runs after de-duplication so the default resolves against the final codes; an
        // unknown or blank default falls back to the first entry.
        var md = TimMay(MacDinh) ?? DanhSach[0];
        MacDinh = md.MaHieuLuc;

        Manifest = md.Manifest;
        // A blank Ca on the default server leaves the shared top-level Ca unchanged, while
        // Manifest is always overwritten, even with null.
        if (!string.IsNullOrWhiteSpace(md.Ca))
            Ca = md.Ca;
    }
}
