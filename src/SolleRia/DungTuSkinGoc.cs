/*
 * Builds a launcher interface package from the 2016 skin archive in a client folder. It reads the
 * non-empty ZIP entries into memory and finds each named region on the colour-coded main-map
 * image, then writes images, an optional click sound, an optional certificate and a JSON
 * descriptor into an output folder. Dung drives the flow. DocMauXml supplies the expected map
 * colour for each region name, DoKhung groups map pixels by exact colour, and Hungary pairs names
 * with groups. Lay falls back to fixed rectangles when a region is missing. VeLaiLongNut repaints
 * the round start-button images before they are saved, and ChayDongLenh wraps everything for
 * command-line use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace SolleRia
{
    /// <summary>
    /// Cầu nối giữa "skin gốc Việt hóa" và "giao diện PrilaNia".
    ///
    /// Skin gốc 2016 không phải file PNG đặt sẵn — nó nằm trong một file .zip cùng vô
    /// số ảnh nút phục vụ logic cũ (Regist/Service/FullCheck/DisplaySettings/Play...).
    ///
    /// Bộ dựng đọc toàn bộ ZIP trong bộ nhớ, lấy màu định danh của từng nút trong
    /// mainuni.xml, rồi tìm vị trí thật bằng màu đó trong main-map. Nút nào không tìm
    /// được thì dùng tọa độ mặc định của skin gốc.
    /// </summary>
    public static class DungTuSkinGoc
    {
        /// <summary>
        /// These paths are relative to a client folder and are joined with it through Path.Combine.
        /// TimGocSkin also uses the presence of ZipSkin as its marker for a usable source.
        /// </summary>
        public const string ZipSkin = @"patcher\skin\2016LUNCHER输出.zip";
        public const string XmlSkin = @"patcher\skin\mainuni.xml";
        public const string AmThanh = @"patcher\skin\sounds\click.wav";

        /// <summary>
        /// Khi vá một client gốc đã có stamp giao diện, client/patcher/skin đã bị thay.
        /// Ngoài chính client, trình dựng tìm thêm thư mục goc-cu-tham-khao bên trong hoặc cạnh client.
        /// </summary>
        public static string TimGocSkin(string client)
        {
            if (string.IsNullOrEmpty(client)) return null;
            // TrimEnd drops a trailing backslash so GetDirectoryName returns the real parent, not
            // the folder itself. For example, C:\game\ gives the parent C:\. The parent can be
            // null, and the candidate list guards against that.
            string cha = Path.GetDirectoryName(Path.GetFullPath(client).TrimEnd('\\'));
            // Candidates are tried in this order: the client itself, its goc-cu-tham-khao
            // subfolder, then a goc-cu-tham-khao folder beside it. The first one that holds the
            // skin ZIP wins.
            string[] ungCu =
            {
                client,
                Path.Combine(client, "goc-cu-tham-khao"),
                cha == null ? null : Path.Combine(cha, "goc-cu-tham-khao"),
            };
            foreach (string ung in ungCu)
                if (ung != null && File.Exists(Path.Combine(ung, ZipSkin))) return ung;
            // Null means no candidate holds the ZIP. ChayDongLenh then falls back to the client
            // path as given.
            return null;
        }

        /// <summary>
        /// Argument layout: a[1] is the client folder, a[2] the output folder, and the optional
        /// a[3] and a[4] are the manifest and the CA file. a[0] is not read. Returns 0 on success
        /// and 1 on any exception.
        /// </summary>
        public static int ChayDongLenh(string[] a)
        {
            string ra = a[2];
            try
            {
                // When no candidate holds the ZIP, the raw client path is passed on, so Dung fails
                // with its own error and that error lands in dung.log.
                GoiGiaoDien g = Dung(TimGocSkin(a[1]) ?? a[1], ra,
                    a.Length > 3 ? a[3] : null, a.Length > 4 ? a[4] : null);
                // The region count comes from the package that DocThuMuc re-reads from disk, so it
                // reflects what was actually written.
                File.WriteAllText(Path.Combine(ra, "dung.log"),
                    "Đã dựng gói giao diện: " + g.Vung.Count + " vùng.\r\n", System.Text.Encoding.UTF8);
                return 0;
            }
            catch (Exception loi)
            {
                // Phải để lại lý do thật để biết lỗi ở đâu.
                try
                {
                    // Dung may have failed before it created any folder, so the output folder is
                    // created here before the log is written.
                    Directory.CreateDirectory(ra);
                    File.WriteAllText(Path.Combine(ra, "dung.log"), loi.ToString(), System.Text.Encoding.UTF8);
                }
                catch (Exception) { }
                return 1;
            }
        }

        // ------------------------------------------------------------- Dựng từ skin gốc

        public static GoiGiaoDien Dung(string client, string ra, string manifest, string tepCa)
        {
            string zip = Path.Combine(client, ZipSkin);
            // Entries are keyed case-insensitively by bare file name, without any folder part, so
            // lay and luu look images up by name alone.
            Dictionary<string, byte[]> skin = DocZip(zip);
            // lay copies the stream-backed Image into a new Bitmap, so the result stays valid
            // after the stream is disposed. The caller owns the bitmap and disposes it. An unknown
            // name throws FileNotFoundException with the entry name.
            Func<string, Bitmap> lay = ten =>
            {
                byte[] duLieu;
                if (!skin.TryGetValue(ten, out duLieu)) throw new FileNotFoundException("Skin gốc thiếu " + ten);
                using (MemoryStream ms = new MemoryStream(duLieu))
                using (Image anh = Image.FromStream(ms)) return new Bitmap(anh);
            };

            Directory.CreateDirectory(Path.Combine(ra, "anh"));
            // luu writes the entry bytes unchanged into ra/anh and returns the relative path
            // stored in the package. Unlike lay, an unknown name surfaces as KeyNotFoundException
            // from the dictionary indexer.
            Func<string, string> luu = ten =>
            {
                File.WriteAllBytes(Path.Combine(ra, "anh", ten), skin[ten]);
                return "anh/" + ten;
            };

            Dictionary<string, Rectangle> khung;
            // main-map is used only for measuring. The rectangles found in its pixels are used
            // directly as window coordinates below.
            using (Bitmap map = lay("main-map.png"))
                khung = DoKhung(map, DocMauXml(Path.Combine(client, XmlSkin)));

            Size kichThuocNen;
            // The window size comes from the background image, so region coordinates line up with
            // it.
            using (Bitmap nen = lay("main-bg.png"))
                kichThuocNen = nen.Size;

            // The manifest defaults to an empty string. The CA name ca.crt matches the file copied
            // near the end, but it is set even when no copy happens.
            GoiGiaoDien g = new GoiGiaoDien
            {
                PhienBan = 1,
                Ten = "Launcher gốc 2016 — Việt hóa",
                MayChu = new MayChuGd { Manifest = manifest ?? "", Ca = "ca.crt" },
                CuaSo = new CuaSoGd
                {
                    TieuDe = "Võ Lâm Ngoại Truyện — PrilaNia",
                    Rong = kichThuocNen.Width,
                    Cao = kichThuocNen.Height,
                    Nen = luu("main-bg.png"),
                    DongKhiVaoGame = true
                },
                Phong = new PhongGd { Ten = "Segoe UI", Co = 13f }
            };

            // Regions refer to these palette entries by key through MauChu, for example chu_phu
            // and chu_nut. Some regions give a literal hex colour instead.
            g.BangMau["chu"] = "#E4F1FF";
            g.BangMau["chu_phu"] = "#A4FCD5";
            g.BangMau["chu_nut"] = "#FBE086";
            g.BangMau["nhan"] = "#DC8238";
            g.BangMau["nen_tin"] = "#A0100E0B";
            g.LienKet.Add(new LienKetGd { Ten = "Trang chủ", Url = "" });
            // The embedded \n splits each button label over two lines.
            g.BangChu["vao_game"] = "VÀO\nGAME";
            g.BangChu["cap_nhat"] = "CẬP\nNHẬT";
            g.BangChu["dang_kiem"] = "ĐANG\nKIỂM";

            // Each pair maps a source start-button state image to the name it is saved under.
            string[][] cach =
            {
                new[]{ "startbutton-bg", "vao-game-thuong" },
                new[]{ "startbutton-focused", "vao-game-tro" },
                new[]{ "startbutton-clicked", "vao-game-bam" },
                new[]{ "startbutton-disabled", "vao-game-tat" }
            };
            // chuVao keeps the text box of the first image processed, which is the normal state.
            // kt ends up holding the size of the last image, which sizes the button region.
            Rectangle chuVao = Rectangle.Empty;
            Size kt = Size.Empty;
            foreach (string[] muc in cach)
            using (Bitmap anh = lay(muc[0] + ".png"))
            {
                // VeLaiLongNut paints onto anh in place. The file saved next is therefore the
                // repainted image, not the original entry.
                Rectangle hinhChu = VeLaiLongNut(anh);
                if (chuVao.IsEmpty) chuVao = hinhChu;
                kt = anh.Size;
                anh.Save(Path.Combine(ra, "anh", muc[1] + ".png"), ImageFormat.Png);
                // Only the normal-state image produces the icon. Its text box, grown by 6 px on
                // each side, is scaled into a 64×64 square.
                if (muc[1] == "vao-game-thuong")
                using (Bitmap hop = new Bitmap(64, 64))
                using (Graphics ve = Graphics.FromImage(hop))
                {
                    ve.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    ve.DrawImage(anh, new Rectangle(0, 0, 64, 64),
                        Rectangle.Inflate(hinhChu, 6, 6), GraphicsUnit.Pixel);
                    hop.Save(Path.Combine(ra, "anh", "bieu-tuong.png"), ImageFormat.Png);
                    g.CuaSo.BieuTuong = "anh/bieu-tuong.png";
                }
            }
            // The button image is centred inside the Play region. With the default rectangle
            // (993,568,172,195) and a 150×150 image, X = 993 + 11 = 1004 and Y = 568 + 22 = 590,
            // because integer division turns 22.5 into 22.
            Rectangle nutChay = Lay(khung, "Play", new Rectangle(993, 568, 172, 195));
            Rectangle chay = new Rectangle(
                nutChay.X + (nutChay.Width - kt.Width) / 2,
                nutChay.Y + (nutChay.Height - kt.Height) / 2,
                kt.Width, kt.Height);
            // VungChu is in the button image's own pixel coordinates as returned by VeLaiLongNut,
            // not in window coordinates.
            g.Vung.Add(new VungGd
            {
                Id = "vao_game", Loai = "nut", X = chay.X, Y = chay.Y,
                Rong = chay.Width, Cao = chay.Height,
                Anh = new AnhGd
                {
                    Thuong = "anh/vao-game-thuong.png",
                    Tro = "anh/vao-game-tro.png",
                    Bam = "anh/vao-game-bam.png",
                    Tat = "anh/vao-game-tat.png"
                },
                CoChu = 21f, Dam = true, MauChu = "#3B1B06", VienChu = "#FFF8E6",
                VungChu = new[] { chuVao.X, chuVao.Y, chuVao.Width, chuVao.Height }
            });
            // This caption strip sits under the button. It is 20 px wider on each side and
            // overlaps the button's bottom edge by 2 px.
            g.Vung.Add(new VungGd
            {
                Id = "vao_ngay", Loai = "chu", X = chay.X - 20,
                Y = chay.Bottom - 2, Rong = chay.Width + 40, Cao = 20,
                Can = "giua", CoChu = 12.5f, MauChu = "chu_phu"
            });

            // Giữ launcher lên theo 8 viên trái→phải của 1button-bg, thay vì tự giãn nút.
            string[] tenKhung =
            {
                "Regist", "Service", "HomePage", "BBS",
                "CleanPack", "FullCheck", "DisplaySettings", "UpdateSettings"
            };
            // Located rectangles are used only when all eight names were found. They are sorted
            // left to right, so the i-th slot goes to the i-th NutNho id whatever the name order.
            // Otherwise a fixed row of 89×37 slots is built, for example slot 3 at x = 302 + 3*89
            // = 569. Lay's size check is not applied here.
            List<Rectangle> khungNho = tenKhung.Where(khung.ContainsKey).Select(n => khung[n])
                .OrderBy(r => r.X).ToList();
            if (khungNho.Count != tenKhung.Length)
                khungNho = Enumerable.Range(0, 8).Select(i => new Rectangle(302 + i * 89, 374, 89, 37)).ToList();

            // All eight small buttons share one AnhGd, so their four state images are written only
            // once.
            AnhGd anhNutNho = new AnhGd
            {
                Thuong = luu("1button-bg.png"),
                Tro = luu("1button-focused.png"),
                Bam = luu("1button-clicked.png"),
                Tat = luu("1button-disabled.png")
            };
            for (int i = 0; i < NutNho.Length; i++)
            {
                // Needs khungNho.Count >= NutNho.Length; both are 8 here.
                Rectangle k = khungNho[i];
                // Each 88×39 button is centred in its slot. In a default 89×37 slot the offsets
                // are (89-88)/2 = 0 and (37-39)/2 = -1.
                g.Vung.Add(new VungGd
                {
                    Id = NutNho[i], Loai = "nut",
                    X = k.X + (k.Width - 88) / 2, Y = k.Y + (k.Height - 39) / 2,
                    Rong = 88, Cao = 39, Anh = anhNutNho, CoChu = 13.5f, Dam = true,
                    MauChu = "chu_nut"
                });
            }

            // The minimize and close images are 44×43 and centred in their regions. Neither button
            // sets a disabled-state image.
            Rectangle nutMini = Lay(khung, "Minimize", new Rectangle(1037, 322, 39, 44));
            Rectangle nutDong = Lay(khung, "Closebox", new Rectangle(1076, 303, 42, 48));
            g.Vung.Add(new VungGd
            {
                Id = "thu_nho", Loai = "nut", X = nutMini.X + (nutMini.Width - 44) / 2,
                Y = nutMini.Y + (nutMini.Height - 43) / 2, Rong = 44, Cao = 43,
                Anh = new AnhGd { Thuong = luu("minimize_button-bg.png"),
                    Tro = luu("minimize_button-hover.png"), Bam = luu("minimize_button-clicked.png") }
            });
            g.Vung.Add(new VungGd
            {
                Id = "dong", Loai = "nut", X = nutDong.X + (nutDong.Width - 44) / 2,
                Y = nutDong.Y + (nutDong.Height - 43) / 2, Rong = 44, Cao = 43,
                Anh = new AnhGd { Thuong = luu("xbutton-bg.png"),
                    Tro = luu("xbutton-hover.png"), Bam = luu("xbutton-clicked.png") }
            });

            // The status and info rows are widened 40 px to the left of the measured strip, and
            // the version rows 20 px to the right. Each row is 2 px taller than measured.
            Rectangle trangThai = Lay(khung, "UpdateState", new Rectangle(353, 617, 450, 19));
            Rectangle dongTin = Lay(khung, "UpdateInfo", new Rectangle(353, 636, 450, 18));
            Rectangle clientVersion = Lay(khung, "ElementVersion", new Rectangle(803, 617, 130, 19));
            Rectangle serverVersion = Lay(khung, "ServerVersion", new Rectangle(803, 636, 130, 18));
            g.Vung.Add(new VungGd { Id = "trang_thai", Loai = "chu", X = trangThai.X - 40, Y = trangThai.Y - 1, Rong = trangThai.Width + 40, Cao = trangThai.Height + 2, Can = "trai", CoChu = 13.5f, Dam = true });
            g.Vung.Add(new VungGd { Id = "thong_tin", Loai = "chu", X = dongTin.X - 40, Y = dongTin.Y, Rong = dongTin.Width + 40, Cao = dongTin.Height + 2, Can = "trai", CoChu = 12.5f, MauChu = "chu_phu" });
            g.Vung.Add(new VungGd { Id = "phien_ban_client", Loai = "chu", X = clientVersion.X, Y = clientVersion.Y - 1, Rong = clientVersion.Width + 20, Cao = clientVersion.Height + 2, Can = "phai", CoChu = 12.5f, MauChu = "chu_phu" });
            g.Vung.Add(new VungGd { Id = "phien_ban_launcher", Loai = "chu", X = serverVersion.X, Y = serverVersion.Y, Rong = serverVersion.Width + 20, Cao = serverVersion.Height + 2, Can = "phai", CoChu = 12f, MauChu = "#9AB7AE" });

            // Each triple holds a map name, a region id and a fill image. A progress bar takes the
            // size of its fill image and is centred in the located or default slot.
            foreach (string[] muc in new[]{ new[] { "FileProgress", "tien_do_tep", "progress-filled2.png" },
                new[] { "TotalProgress", "tien_do_tong", "progress-filled1.png" } })
            {
                Rectangle k = Lay(khung, muc[0], muc[0] == "FileProgress" ? new Rectangle(312, 664, 649, 35) : new Rectangle(297, 703, 683, 32));
                Size ks; using (Bitmap anh = lay(muc[2])) ks = anh.Size;
                g.Vung.Add(new VungGd { Id = muc[1], Loai = "tien_do", X = k.X + (k.Width - ks.Width) / 2, Y = k.Y + (k.Height - ks.Height) / 2,
                    Rong = ks.Width, Cao = ks.Height,
                    Anh = new AnhGd { Day = luu(muc[2]) } });
            }

            // The browser area is split into news on the left and a 196 px server list on the
            // right, with an 8 px gap. With the default width of 665, the news region is 665 - 196
            // - 8 = 461 px wide and the server list starts at 328 + 665 - 196 = 797.
            Rectangle browser = Lay(khung, "UpdateBrowser", new Rectangle(328, 428, 665, 185));
            int rongMayChu = 196;
            g.Vung.Add(new VungGd { Id = "tin", Loai = "tin", X = browser.X, Y = browser.Y, Rong = browser.Width - rongMayChu - 8, Cao = browser.Height, CoChu = 13f });
            g.Vung.Add(new VungGd { Id = "may_chu", Loai = "may_chu", X = browser.Right - rongMayChu, Y = browser.Y, Rong = rongMayChu, Cao = browser.Height, CoChu = 13f });

            string wav = Path.Combine(client, AmThanh);
            // The click sound is optional. When the file is missing, AmThanhBam stays unset.
            if (File.Exists(wav))
            {
                Directory.CreateDirectory(Path.Combine(ra, "am-thanh"));
                File.Copy(wav, Path.Combine(ra, "am-thanh", "click.wav"), true);
                g.CuaSo.AmThanhBam = "am-thanh/click.wav";
            }
            // The CA file is copied only when a path is given and the file exists.
            if (!string.IsNullOrEmpty(tepCa) && File.Exists(tepCa))
                File.Copy(tepCa, Path.Combine(ra, "ca.crt"), true);
            // The descriptor is written and then re-read from the folder, so the returned package
            // matches what was saved.
            File.WriteAllBytes(Path.Combine(ra, GoiGiaoDien.TenTep), g.Json());
            return GoiGiaoDien.DocThuMuc(ra);
        }

        /// <summary>
        /// A found rectangle 2 px or smaller in either dimension is treated as a stray match, and
        /// the default is returned instead.
        /// </summary>
        private static Rectangle Lay(Dictionary<string, Rectangle> k, string ten, Rectangle macDinh)
        {
            Rectangle r;
            return k.TryGetValue(ten, out r) && r.Width > 2 && r.Height > 2 ? r : macDinh;
        }

        /// <summary>
        /// Zero-length entries are skipped, which also drops folder entries. Because only the bare
        /// name is used as the key, same-named files in different folders overwrite each other and
        /// the last one read wins.
        /// </summary>
        private static Dictionary<string, byte[]> DocZip(string zip)
        {
            Dictionary<string, byte[]> kq = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            using (ZipArchive z = ZipFile.OpenRead(zip))
            foreach (ZipArchiveEntry muc in z.Entries)
            {
                if (muc.Length == 0) continue;
                using (Stream vao = muc.Open()) using (MemoryStream ra = new MemoryStream())
                { vao.CopyTo(ra); kq[muc.Name] = ra.ToArray(); }
            }
            return kq;
        }

        /// <summary>
        /// MauGoc holds the fallback map colours for names the XML does not supply. DocMauXml
        /// copies it, so the static table is never changed.
        /// </summary>
        private static readonly Dictionary<string, Color> MauGoc = new Dictionary<string, Color>
        {
            { "ElementVersion", Color.FromArgb(22, 22, 22) },
            { "ServerVersion", Color.FromArgb(209, 207, 58) },
            { "UpdateInfo", Color.FromArgb(33, 33, 33) },
            { "UpdateState", Color.FromArgb(44, 44, 44) },
            { "Play", Color.FromArgb(128, 0, 0) },
            { "CleanPack", Color.FromArgb(192, 192, 192) },
            { "FullCheck", Color.FromArgb(128, 128, 128) },
            { "DisplaySettings", Color.FromArgb(128, 0, 128) },
            { "UpdateSettings", Color.FromArgb(0, 0, 255) },
            { "Regist", Color.FromArgb(128, 0, 255) },
            { "HomePage", Color.FromArgb(0, 64, 128) },
            { "Service", Color.FromArgb(0, 128, 255) },
            { "BBS", Color.FromArgb(128, 128, 255) },
            { "Minimize", Color.FromArgb(20, 20, 20) },
            { "Closebox", Color.FromArgb(0, 0, 0) },
            { "UpdateBrowser", Color.FromArgb(255, 0, 0) },
            { "TotalProgress", Color.FromArgb(128, 128, 64) },
            { "FileProgress", Color.FromArgb(0, 128, 0) }
        };
        /// <summary>
        /// These are the ids of the eight small buttons, assigned to slots from left to right.
        /// </summary>
        private static readonly string[] NutNho =
        {
            "dang_ky", "nhan_qua", "thong_bao", "nhat_ky", "thu_muc", "sua_loi", "cai_dat", "lien_ket"
        };

        /// <summary>
        /// Đọc màu định danh (MapColor) của từng nút trong cửa sổ MainWindow của XML gốc.
        /// Nút nào không có trong XML, hoặc XML không đọc được, giữ màu mặc định của skin gốc.
        /// </summary>
        public static Dictionary<string, Color> DocMauXml(string xml)
        {
            Dictionary<string, Color> kq = new Dictionary<string, Color>(MauGoc);
            try
            {
                // Only the first SkinWindow named MainWindow is read, and its descendants are
                // scanned at every depth.
                XElement cua = XDocument.Load(xml).Root.Elements("SkinWindow")
                    .FirstOrDefault(e => (string)e.Attribute("Name") == "MainWindow");
                if (cua == null) return kq;
                foreach (XElement e in cua.Descendants())
                {
                    string ten = (string)e.Attribute("Name");
                    string mauMap = (string)e.Attribute("MapColor");
                    if (ten == null || mauMap == null) continue;
                    // MapColor is read as "R,G,B", and values with another part count are ignored.
                    // A non-number, or a value outside 0..255, throws. The catch then returns
                    // whatever was collected up to that point on top of the defaults.
                    int[] p = mauMap.Split(',').Select(x => int.Parse(x.Trim())).ToArray();
                    if (p.Length == 3) kq[ten] = Color.FromArgb(p[0], p[1], p[2]);
                }
            }
            catch (Exception) { }
            return kq;
        }

        /// <summary>
        /// Gom các điểm ảnh của main-map theo màu, rồi gán mỗi nút cho cụm màu gần nhất
        /// bằng thuật toán Hungary; trả về khung bao của từng nút tìm được.
        /// </summary>
        public static Dictionary<string, Rectangle> DoKhung(Bitmap map, Dictionary<string, Color> mau)
        {
            // cum maps a 24-bit RGB key to an array of [pixel count, minX, minY, maxX, maxY].
            Dictionary<int, int[]> cum = new Dictionary<int, int[]>();
            // Locking as 32bppArgb gives 4 bytes per pixel in B, G, R, A order, which the key
            // built below relies on.
            BitmapData d = map.LockBits(new Rectangle(0, 0, map.Width, map.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // A single row buffer of Stride bytes is reused for every scanline.
                byte[] m = new byte[d.Stride];
                for (int y = 0; y < map.Height; y++)
                {
                    Marshal.Copy(d.Scan0 + y * d.Stride, m, 0, d.Stride);
                    for (int x = 0; x < map.Width; x++)
                    {
                        // Alpha is ignored, so pixels with the same RGB share a group. For
                        // example, the bytes B=0, G=0, R=128 give the key 0x800000.
                        int khoa = (m[x * 4 + 2] << 16) | (m[x * 4 + 1] << 8) | m[x * 4];
                        int[] o;
                        if (!cum.TryGetValue(khoa, out o)) cum[khoa] = o = new[] { 0, x, y, x, y };
                        o[0]++;
                        if (x < o[1]) o[1] = x;
                        if (y < o[2]) o[2] = y;
                        if (x > o[3]) o[3] = x;
                        if (y > o[4]) o[4] = y;
                    }
                }
            }
            finally { map.UnlockBits(d); }
            // Colour groups with fewer than 20 pixels are dropped before matching.
            List<KeyValuePair<int, int[]>> doKe = cum.Where(c => c.Value[0] >= 20).ToList();
            List<string> ten = mau.Keys.ToList();
            // The columns are the real groups plus one dummy per name, so every name can be
            // assigned even when groups run out. Each dummy costs 10000.
            int khungSo = ten.Count, mucSo = doKe.Count + khungSo;
            int[,] gia = new int[khungSo, mucSo];
            for (int i = 0; i < khungSo; i++)
            for (int j = 0; j < mucSo; j++)
            {
                if (j >= doKe.Count) { gia[i, j] = 10000; continue; }
                int hop = doKe[j].Key;
                int r = Math.Abs(((hop >> 16) & 0xff) - mau[ten[i]].R);
                int l = Math.Abs(((hop >> 8) & 0xff) - mau[ten[i]].G);
                int b = Math.Abs((hop & 0xff) - mau[ten[i]].B);
                // A name fits a group only if every channel differs by at most 12, and the cost is
                // the sum of the differences, at most 36. For example, expected (128,0,0) against
                // group (124,3,0) costs 7. A misfit costs 100000, so the solver prefers a dummy
                // over it.
                gia[i, j] = r <= 12 && l <= 12 && b <= 12 ? r + l + b : 100000;
            }
            int[] gan = Hungary(gia, khungSo, mucSo);
            Dictionary<string, Rectangle> kq = new Dictionary<string, Rectangle>();
            for (int i = 0; i < khungSo; i++)
            {
                int j = gan[i];
                // A name matched to a dummy or to a misfit group is left out, so Lay later uses
                // that name's default.
                if (j < 0 || gia[i, j] >= 10000) continue;
                int[] o = doKe[j].Value;
                // The +1 turns the inclusive max pixel into the exclusive right and bottom edges
                // that FromLTRB expects.
                kq[ten[i]] = Rectangle.FromLTRB(o[1], o[2], o[3] + 1, o[4] + 1);
            }
            return kq;
        }

        // Thuật toán Hungary O(n^3) cho bài toán gán chi phí nhỏ nhất.
        private static int[] Hungary(int[,] a, int n, int m)
        {
            int[] u = new int[n + 1], v = new int[m + 1], p = new int[m + 1], way = new int[m + 1];
            for (int i = 1; i <= n; i++)
            {
                p[0] = i;
                int j0 = 0;
                // int.MaxValue / 4 serves as infinity and leaves headroom so adding costs cannot
                // overflow.
                int[] min = Enumerable.Repeat(int.MaxValue / 4, m + 1).ToArray();
                bool[] da = new bool[m + 1];
                do
                {
                    da[j0] = true;
                    int i0 = p[j0], delta = int.MaxValue / 4, j1 = 0;
                    // For each unvisited column, this updates the reduced-cost slack and picks the
                    // column with the smallest slack as delta.
                    for (int j = 1; j <= m; j++) if (!da[j])
                    {
                        int cur = a[i0 - 1, j - 1] - u[i0] - v[j];
                        if (cur < min[j]) { min[j] = cur; way[j] = j0; }
                        if (min[j] < delta) { delta = min[j]; j1 = j; }
                    }
                    // Shifting the potentials by delta keeps the reduced costs non-negative and
                    // makes column j1 tight.
                    for (int j = 0; j <= m; j++)
                        if (da[j]) { u[p[j]] += delta; v[j] -= delta; }
                        else min[j] -= delta;
                    j0 = j1;
                } while (p[j0] != 0);
                // Walking back along way shifts each assignment one step along the path, which
                // seats the new row.
                do { int j1 = way[j0]; p[j0] = p[j1]; j0 = j1; } while (j0 != 0);
            }
            int[] kq = Enumerable.Repeat(-1, n).ToArray();
            for (int j = 1; j <= m; j++) if (p[j] > 0) kq[p[j] - 1] = j - 1;
            return kq;
        }

        /// <summary>
        /// Tìm hình tròn của nút từ tâm ảnh, lấy màu trung bình các điểm sáng trên viền,
        /// tô lại lòng nút bằng dải màu từ sáng ở giữa tới màu viền, thêm vệt bóng phía trên
        /// và đường viền tối. Trả về vùng dành cho chữ bên trong hình tròn.
        /// </summary>
        public static Rectangle VeLaiLongNut(Bitmap b)
        {
            // A pixel counts as part of the button when its alpha is at least 250. The span is
            // scanned outward from the image centre, first across the middle row and then up and
            // down the column through giua.
            int y = b.Height / 2, x = b.Width / 2; Func<int,int,bool> duoc=(i,j)=>b.GetPixel(i,j).A>=250;
            int trai = x; while (trai > 0 && duoc(trai - 1, y)) trai--;
            int phai = x; while (phai < b.Width - 1 && duoc(phai + 1, y)) phai++;
            int giua = (trai + phai) / 2;
            int tren = y; while (tren > 0 && duoc(giua, tren - 1)) tren--;
            int duoi = y; while (duoi < b.Height - 1 && duoc(giua, duoi + 1)) duoi++;
            int tam = (tren + duoi) / 2;
            // The radius is half the smaller span. For example, spans of 120 and 116 give rim =
            // 58.
            float rim = Math.Min(phai - trai, duoi - tren) / 2f;
            // Below a 10 px radius the image is left unpainted, and the whole image is returned as
            // the text area.
            if (rim < 10) return new Rectangle(0, 0, b.Width, b.Height);
            List<Color> bong = new List<Color>();
            for (int i = 0; i < 72; i++)
            {
                double goc = i * Math.PI / 36;
                // 72 samples are taken at 5° steps on a circle 6 px inside the rim, and their
                // brightness is weighed with the usual 0.3/0.59/0.11 luma weights.
                Color p = b.GetPixel((int)(giua + (rim - 6) * Math.Cos(goc)), (int)(tam + (rim - 6) * Math.Sin(goc)));
                // Chỉ giữ các điểm sáng trên viền.
                if (0.3*p.R+0.59*p.G+0.11*p.B>95) bong.Add(p);
            }
            // A fixed colour is used when no sample is bright enough, so the average below never
            // runs on an empty list.
            if (bong.Count == 0) bong.Add(Color.FromArgb(120, 200, 210));
            Color dac = Color.FromArgb((int)bong.Average(c => c.R), (int)bong.Average(c => c.G), (int)bong.Average(c => c.B));
            // sang blends a colour toward white by t. With R = 100 and t = 0.62, the result is 100
            // + 155*0.62 ≈ 196.
            Func<Color, double, Color> sang = (c, t) => Color.FromArgb(
                (int)(c.R + (255 - c.R) * t), (int)(c.G + (255 - c.G) * t), (int)(c.B + (255 - c.B) * t));
            // Painting 3 px inside the measured rim leaves the outermost ring of the original art
            // visible.
            float rim2 = rim - 3;
            using (Graphics g = Graphics.FromImage(b))
            using (GraphicsPath p = new GraphicsPath())
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                p.AddEllipse(giua - rim2, tam - rim2, rim2 * 2, rim2 * 2);
                // The bright gradient centre is shifted up and left by 20% and 25% of rim2.
                using (PathGradientBrush toMau = new PathGradientBrush(p)
                { CenterColor = sang(dac, 0.62), SurroundColors = new[] { dac },
                  CenterPoint = new PointF(giua - rim2 * 0.2f, tam - rim2 * 0.25f) })
                    g.FillPath(toMau, p);
                using (GraphicsPath lo = new GraphicsPath())
                {
                    // The highlight ellipse spans 1.24·rim2 in width and runs from 0.9·rim2 to
                    // 0.12·rim2 above the centre. It fades from white at alpha 120 to transparent
                    // along the 90° direction.
                    RectangleF hinh = new RectangleF(giua - rim2 * 0.62f, tam - rim2 * 0.9f, rim2 * 1.24f, rim2 * 0.78f);
                    lo.AddEllipse(hinh);
                    using (LinearGradientBrush bongLon = new LinearGradientBrush(hinh,
                        Color.FromArgb(120, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90))
                        g.FillPath(bongLon, lo);
                }
                // The outline is the sampled colour scaled to 45% at alpha 150, drawn on the same
                // circle as the fill.
                using (Pen vien = new Pen(Color.FromArgb(150, (int)(dac.R * 0.45), (int)(dac.G * 0.45), (int)(dac.B * 0.45)), 1.6f))
                    g.DrawEllipse(vien, giua - rim2, tam - rim2, rim2 * 2, rim2 * 2);
            }
            // The text box is a square with half-side 0.86·rim2, centred on the button. For
            // example, rim2 = 55 gives half-side 47 and a 94×94 box.
            int cach = (int)(rim2 * 0.86f);
            return new Rectangle(giua - cach, tam - cach, cach * 2, cach * 2);
        }
    }
}
