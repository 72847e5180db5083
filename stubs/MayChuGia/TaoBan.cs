// Máy chủ giả: dựng một bản phát hành từ thư mục game (gzip từng tệp, manifest.json, day-du.json, .ky.json).
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using NpcEditor.DuLieu;

namespace MayChuGia;

/// <summary>
/// Builds one release from the element/ and patcher/ files of a game folder. Each file's bytes are
/// gzipped once into web/va/tep under their SHA-256 name. Every file goes into day-du.json. In
/// manifest.json, .pck packs are replaced by one entry per item inside them, .pkx parts are left
/// out, and files missing since the last build are listed for deletion. A payload holding the
/// manifest and the day-du.json hash is then RSA-signed into manifest.json.ky.json. ban-cu.json and
/// so-ky.txt carry the version, each entry's last-changed version and the signing counter to the
/// next run.
/// </summary>
static class TaoBan
{
    public static void Chay(string game, string duLieu, string[] a)
    {
        game = Path.GetFullPath(game);
        var va = Path.Combine(duLieu, "web", "va");
        var tepGz = Path.Combine(va, "tep");
        Directory.CreateDirectory(tepGz);
        var diaChi = Chung.Tham(a, "--dia-chi", "https://127.0.0.1:8443").TrimEnd('/');
        var tepCu = Path.Combine(duLieu, "ban-cu.json");
        var cu = File.Exists(tepCu) ? JsonNode.Parse(File.ReadAllText(tepCu))!.AsObject() : new JsonObject();
        var tuBanCu = cu["tu_ban"]?.AsObject() ?? new JsonObject();
        int ban = int.Parse(Chung.Tham(a, "--phien-ban", ((cu["phien_ban"]?.GetValue<int>() ?? 0) + 1).ToString()));

        // Mỗi mục mang tu_ban = bản mà nội dung của nó đổi lần cuối.
        var tuBan = new JsonObject();
        int TuBan(string khoa, string sha)
        {
            var c = tuBanCu[khoa];
            int tb = c != null && (string)c["sha"] == sha ? (int)c["tu_ban"] : ban;
            tuBan[khoa] = new JsonObject { ["sha"] = sha, ["tu_ban"] = tb };
            return tb;
        }
        JsonObject Muc(byte[] b, string tai = null)
        {
            var sha = Chung.Sha(b);
            var gz = Path.Combine(tepGz, sha + ".gz");
            if (!File.Exists(gz))
            {
                using var ms = new MemoryStream();
                using (var z = new GZipStream(ms, CompressionLevel.Optimal, true)) z.Write(b);
                File.WriteAllBytes(gz, ms.ToArray());
            }
            return new JsonObject { ["sha256"] = sha, ["kich_thuoc"] = b.LongLength, ["kich_thuoc_nen"] = new FileInfo(gz).Length,
                ["tai"] = (tai ?? "") + "tep/" + sha + ".gz", ["nen"] = "gzip" };
        }

        var tep = new JsonArray();
        var dayDu = new JsonArray();
        long lonNhat = 0;
        foreach (var f in Directory.GetFiles(game, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
        {
            var rel = Path.GetRelativePath(game, f).Replace('\\', '/');
            if (!rel.StartsWith("element/") && !rel.StartsWith("patcher/")) continue;
            var b = File.ReadAllBytes(f);
            var m = Muc(b);
            m["duong_dan"] = rel; m["tu_ban"] = TuBan("tep:" + rel, (string)m["sha256"]);
            lonNhat = Math.Max(lonNhat, (long)m["kich_thuoc_nen"]);
            dayDu.Add(m);
            // Gói .pck: bản vá kê từng mục trong gói; phần .pkx đi theo gói.
            if (rel.EndsWith(".pck", StringComparison.OrdinalIgnoreCase))
            {
                var g = GoiPck.Mo(f);
                foreach (var e in g.Muc)
                {
                    var mp = Muc(g.DocKiem(e));
                    mp["loai"] = "pck"; mp["pck"] = rel; mp["muc"] = e.DuongDan;
                    mp["tu_ban"] = TuBan("pck:" + rel + "|" + e.DuongDan, (string)mp["sha256"]);
                    tep.Add(mp);
                }
            }
            else if (!System.Text.RegularExpressions.Regex.IsMatch(rel, @"\.pkx\d*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                tep.Add(m.DeepClone());
        }
        // Tệp có ở bản trước mà nay không còn → xoá.
        var xoa = cu["xoa"]?.AsArray().DeepClone().AsArray() ?? new JsonArray();
        foreach (var (khoa, _) in tuBanCu)
            if (khoa.StartsWith("tep:") && tuBan[khoa] == null)
                xoa.Add(new JsonObject { ["duong_dan"] = khoa[4..], ["tu_ban"] = ban });

        JsonObject Nhom(string thuMuc, string pb)
        {
            if (thuMuc == null) return null;
            var ds = new JsonArray();
            foreach (var f in Directory.GetFiles(thuMuc, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
            {
                var m = Muc(File.ReadAllBytes(f));
                m["duong_dan"] = Path.GetRelativePath(thuMuc, f).Replace('\\', '/');
                ds.Add(m);
            }
            return new JsonObject { ["phien_ban"] = int.Parse(pb ?? "1"), ["tep"] = ds };
        }

        var dd = new JsonObject { ["phien_ban"] = ban, ["ten_ban"] = Chung.Tham(a, "--ten", "v" + ban), ["tep"] = dayDu,
            ["xoa"] = xoa.DeepClone(), ["san_sang"] = true, ["tep_nen_lon_nhat"] = lonNhat };
        var ddBytes = JsonSerializer.SerializeToUtf8Bytes(dd);
        File.WriteAllBytes(Path.Combine(va, "day-du.json"), ddBytes);

        var mf = new JsonObject
        {
            ["phien_ban"] = ban, ["ten_ban"] = Chung.Tham(a, "--ten", "v" + ban), ["tep"] = tep, ["xoa"] = xoa,
            ["bo_cai"] = "day-du.json", ["bat_buoc"] = a.Contains("--bat-buoc"), ["api"] = diaChi + "/va/api",
            ["launcher"] = new JsonObject
            {
                ["dong_co"] = Nhom(Chung.Tham(a, "--dong-co"), Chung.Tham(a, "--pb-dong-co")),
                ["giao_dien"] = Nhom(Chung.Tham(a, "--giao-dien"), Chung.Tham(a, "--pb-giao-dien")),
            },
        };
        foreach (var (ten, tepPhu) in new[] { ("tin", "tin.json"), ("trang", "trang.json"), ("may_chu", "may-chu.json") })
            if (File.Exists(Path.Combine(duLieu, tepPhu))) mf[ten] = JsonNode.Parse(File.ReadAllText(Path.Combine(duLieu, tepPhu)));
        var mfBytes = JsonSerializer.SerializeToUtf8Bytes(mf);
        File.WriteAllBytes(Path.Combine(va, "manifest.json"), mfBytes);

        var tepSo = Path.Combine(duLieu, "so-ky.txt");
        long so = (File.Exists(tepSo) ? long.Parse(File.ReadAllText(tepSo)) : 0) + 1;
        File.WriteAllText(tepSo, so.ToString());
        using var rsa = KhoaKy(duLieu, Chung.Tham(a, "--khoa"));
        var bay = DateTimeOffset.UtcNow;
        var noi = JsonSerializer.SerializeToUtf8Bytes(new
        {
            loai = "prilania-phat-hanh-v1",
            dia_chi = diaChi + "/va/manifest.json",
            so_ky = so,
            cap_luc = bay.ToUnixTimeSeconds(),
            het_han = bay.AddDays(30).ToUnixTimeSeconds(),
            ca_sha256 = new[] { ChungChiGia.VanTayCa(duLieu) },
            bo_cai_sha256 = Chung.Sha(ddBytes),
            manifest = JsonDocument.Parse(mfBytes).RootElement,
        });
        File.WriteAllBytes(Path.Combine(va, "manifest.json.ky.json"), JsonSerializer.SerializeToUtf8Bytes(new
        {
            du_lieu = Convert.ToBase64String(noi),
            chu_ky = Convert.ToBase64String(rsa.SignData(noi, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
        }));
        File.WriteAllText(tepCu, new JsonObject { ["phien_ban"] = ban, ["tu_ban"] = tuBan, ["xoa"] = xoa.DeepClone() }.ToJsonString());
        Console.WriteLine("Bản " + ban + ": " + tep.Count + " mục vá, " + dayDu.Count + " tệp đầy đủ, số ký " + so + ".");
    }

    /// <summary>Khoá ký: tệp được giao (XML RSAKeyValue hoặc PEM), không thì khoá riêng của máy chủ giả.</summary>
    static RSA KhoaKy(string duLieu, string tep)
    {
        var rsa = RSA.Create(2048);
        var rieng = Path.Combine(duLieu, "khoa-ky-rieng.pem");
        if (tep == null)
        {
            if (!File.Exists(rieng)) File.WriteAllText(rieng, rsa.ExportRSAPrivateKeyPem());
            tep = rieng;
        }
        var chu = File.ReadAllText(tep);
        if (chu.TrimStart().StartsWith("<RSAKeyValue>")) rsa.FromXmlString(chu); else rsa.ImportFromPem(chu);
        return rsa;
    }
}
