/*
 * A borderless, themed dialog base draws its own title bar and body panel, scales design pixels by
 * the screen DPI, and offers static message, yes/no and two-choice dialogs built on one private
 * routine. A derived form walks the user through logging in to a game account, picking a character
 * and redeeming a gift code. Colors come from named keys through Gd.Mau, and fonts come from
 * TaoPhong. The derived form shows one of two panels at a time: a successful DangNhap switches to
 * the gift step, and LoiPhien switches back when the service reports the session gone. Each async
 * action disables input with Ban(true) and re-enables it in finally.
 */
namespace SolleRia
{
    /// <summary>
    /// Hộp thoại chung phong cách lạnh: nền trong, thanh tiêu đề.
    /// Nội dung đặt vào <see cref="Than"/> (đã có đệm).
    /// </summary>
    public class HopThoaiLC : Form
    {
        protected readonly GoiGiaoDien Gd;
        protected readonly Panel Than;
        /// <summary>
        /// Bold font owned by the dialog; both it and Font are created in the constructor and
        /// disposed together by the Disposed handler below.
        /// </summary>
        protected readonly Font PhongDam;

        public HopThoaiLC(GoiGiaoDien gd, string tieuDe, Size coThan)
        {
            Gd = gd;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            KeyPreview = true;
            Text = tieuDe;
            Font = TaoPhong(gd, 9.75f, false);
            PhongDam = TaoPhong(gd, 10.5f, true);
            Disposed += (s, e) => { Font.Dispose(); PhongDam.Dispose(); };
            BackColor = gd.Mau("vien_hop");
            // The form's back color is the border color, and this 1-pixel padding leaves that
            // color showing around the docked title bar and body, drawing a thin frame.
            Padding = new Padding(1);

            // ---- thanh tiêu đề ----
            var thanhTieuDe = new Panel
            {
                Dock = DockStyle.Top,
                Height = P(34),
                BackColor = Sang(gd.Mau("nen_hop"), 12),
            };
            var nhan = new Label
            {
                Text = tieuDe,
                Dock = DockStyle.Fill,
                ForeColor = gd.Mau("chu_nut"),
                Font = PhongDam,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(P(12), 0, 0, 0),
            };
            var dong = new Label
            {
                Text = "✕",
                Dock = DockStyle.Right,
                Width = P(38),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = gd.Mau("chu_hop"),
                Cursor = Cursors.Hand,
            };
            // DialogResult is set before Close so ShowDialog returns Cancel, which Mo maps to -1.
            dong.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            dong.MouseEnter += (s, e) => dong.BackColor = Color.FromArgb(150, 40, 30);
            dong.MouseLeave += (s, e) => dong.BackColor = Color.Transparent;
            // The label fills the whole title bar, so it needs the same handler as the bar for a
            // left press anywhere on the bar to reach VeLop.Keo.
            MouseEventHandler keoCuaSo = (s, e) =>
            {
                if (e.Button == MouseButtons.Left) VeLop.Keo(this);
            };
            thanhTieuDe.MouseDown += keoCuaSo;
            nhan.MouseDown += keoCuaSo;
            thanhTieuDe.Controls.Add(nhan);
            thanhTieuDe.Controls.Add(dong);

            // ---- thân ----
            Than = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = gd.Mau("nen_hop"),
                ForeColor = gd.Mau("chu_hop"),
                Padding = new Padding(P(16), P(12), P(16), P(14)),
            };

            // WinForms docks children in reverse z-order, so the control added last is laid out
            // first: the title bar takes the top strip and the body fills what remains.
            Controls.Add(Than);   // Fill trước, rồi mới tới phần trên
            Controls.Add(thanhTieuDe);

            // Body size plus the 34-pixel title bar, scaled, plus 2 for the 1-pixel padding on
            // each side; at 144 DPI, 440x330 gives 662x548.
            ClientSize = new Size(P(coThan.Width) + 2, P(coThan.Height + 34) + 2);
        }

        /// <summary>
        /// Converts a length designed at 96 DPI to device pixels; at 120 DPI P(34) is
        /// Math.Round(42.5), which rounds to even and gives 42.
        /// </summary>
        public int P(int x) => (int)Math.Round(x * DpiMay / 96f);
        /// <summary>
        /// Read once per process in static initialization, so every dialog uses the DPI seen at
        /// startup.
        /// </summary>
        private static readonly float DpiMay = Graphics.FromHwnd(IntPtr.Zero).DpiX;   // Mono WinForms không có DeviceDpi

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // KeyPreview is set in the constructor, so Escape reaches the form even while a child
            // control has focus.
            if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
        }

        public static Font TaoPhong(GoiGiaoDien gd, float co, bool dam)
        {
            // Falls back to Segoe UI when the theme gives no font name, and also when creating the
            // themed font throws ArgumentException.
            try { return new Font(gd.Phong.Ten ?? "Segoe UI", co, dam ? FontStyle.Bold : FontStyle.Regular); }
            catch (ArgumentException) { return new Font("Segoe UI", co, dam ? FontStyle.Bold : FontStyle.Regular); }
        }

        /// <summary>Nút theo phong cách lạnh: phẳng, viền nhạt.</summary>
        protected Button TaoNut(string chu, bool chinh, int rong = 110)
        {
            // A main button gets the accent color, white text and the bold font; hover and press
            // colors below are derived from whichever back color was chosen.
            var b = new Button
            {
                Text = chu,
                Width = P(rong),
                Height = P(32),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                BackColor = chinh ? Gd.Mau("nhan") : Gd.Mau("nen_o"),
                ForeColor = chinh ? Color.White : Gd.Mau("chu_hop"),
                Font = chinh ? PhongDam : Font,
                UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderColor = Gd.Mau("vien_hop");
            // Hover is 22 levels lighter and press 14 darker; a back color of (40,40,40) gives
            // (62,62,62) on hover and (26,26,26) when pressed.
            b.FlatAppearance.MouseOverBackColor = Sang(b.BackColor, 22);
            b.FlatAppearance.MouseDownBackColor = Sang(b.BackColor, -14);
            return b;
        }

        protected TextBox TaoO(bool matKhau = false) => new TextBox
        {
            BackColor = Gd.Mau("nen_o"),
            ForeColor = Gd.Mau("chu_hop"),
            BorderStyle = BorderStyle.FixedSingle,
            UseSystemPasswordChar = matKhau,
        };

        protected Label TaoNhan(string chu, bool phu = false) => new Label
        {
            Text = chu,
            AutoSize = true,
            ForeColor = phu ? Gd.Mau("chu_mo") : Gd.Mau("chu_hop"),
            BackColor = Color.Transparent,
        };

        /// <summary>Sáng (+) hoặc tối (−) một màu.</summary>
        public static Color Sang(Color c, int them)
        {
            // Clamps each channel to 0..255 after the shift, and alpha is forced to 255;
            // (250,10,128) lightened by 12 becomes (255,22,140).
            int Kep(int x) => Math.Max(0, Math.Min(255, x + them));
            return Color.FromArgb(255, Kep(c.R), Kep(c.G), Kep(c.B));
        }

        // ------------- hộp thoại tiện dụng -------------

        public static void Bao(IWin32Window cha, GoiGiaoDien gd, string tieuDe, string noiDung)
            => Mo(cha, gd, tieuDe, noiDung, null, null, false);

        /// <summary>
        /// True only for the "Có" button (OK, mapped to 0); "Không", Escape and the close button
        /// all give Cancel and so -1.
        /// </summary>
        public static bool Hoi(IWin32Window cha, GoiGiaoDien gd, string tieuDe, string noiDung)
            => Mo(cha, gd, tieuDe, noiDung, "Có", "Không", false) == 0;

        /// <summary>
        /// Returns 0 for the first button, 1 for the second and -1 when closed otherwise; the
        /// second button returns Retry here so it can be told apart from closing.
        /// </summary>
        public static int Chon(IWin32Window cha, GoiGiaoDien gd, string tieuDe, string noiDung, string nut1, string nut2)
            => Mo(cha, gd, tieuDe, noiDung, nut1, nut2, true);

        /// <summary>
        /// Builds a dialog for one call, measures the message, sizes the text box and buttons
        /// around it, shows it modally and maps the result to an int; the using disposes the dialog
        /// and its fonts afterwards.
        /// </summary>
        private static int Mo(IWin32Window cha, GoiGiaoDien gd, string tieuDe, string noiDung,
            string nut1, string nut2, bool haiChon = false)
        {
            bool haiNut = nut1 != null;
            using var hop = new HopThoaiLC(gd, tieuDe, new Size(460, 10));
            int rong = hop.P(428);
            var khungChu = new Size(rong, 0);
            // The width is fixed and the height left at 0, so with WordBreak the measurement
            // returns the height the wrapped text needs.
            var coChu = TextRenderer.MeasureText(noiDung ?? "", hop.Font, khungChu,
                TextFormatFlags.WordBreak | TextFormatFlags.GlyphOverhangPadding);
            // The visible height is capped at P(360); at 96 DPI a measured 500 becomes 510, which
            // is more than 360, so the box is 360 high and the scrollbar is turned on below.
            int chieuCao = Math.Min(hop.P(360), coChu.Height + 10);

            var noi = new TextBox
            {
                Text = (noiDung ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"),
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = gd.Mau("nen_hop"),
                ForeColor = gd.Mau("chu_hop"),
                ScrollBars = coChu.Height + 10 > chieuCao ? ScrollBars.Vertical : ScrollBars.None,
                Location = new Point(hop.P(16), hop.P(14)),
                Size = new Size(rong, chieuCao),
                TabStop = false,
            };
            hop.Than.Controls.Add(noi);

            var ok = hop.TaoNut(haiNut ? nut1 : "Đóng", true, 100);
            ok.DialogResult = DialogResult.OK;
            // Buttons sit P(28) below the text; a single button goes to x 344, and with two
            // buttons the first moves to 236 so the second can take 344.
            ok.Location = new Point(hop.P(haiNut ? 236 : 344), chieuCao + hop.P(28));
            hop.Than.Controls.Add(ok);
            // Enter triggers this button and so returns OK.
            hop.AcceptButton = ok;

            if (haiNut)
            {
                var no = hop.TaoNut(nut2!, false, 100);
                no.DialogResult = haiChon ? DialogResult.Retry : DialogResult.Cancel;
                no.Location = new Point(hop.P(344), chieuCao + hop.P(28));
                hop.Than.Controls.Add(no);
                // Only in yes/no mode does the second button also answer Escape; in two-choice
                // mode Escape still closes with Cancel, giving -1.
                if (!haiChon) hop.CancelButton = no;
            }

            // The client size is set again now that the text height is known; P(110) leaves room
            // for the title bar, the body padding and the button row.
            hop.ClientSize = new Size(hop.P(460) + 2, chieuCao + hop.P(110) + 2);
            // Focus is moved after the dialog is shown, since a control that is not yet visible
            // cannot take focus.
            hop.Shown += (s, e) => ok.Focus();

            return hop.ShowDialog(cha) switch
            {
                DialogResult.Retry => 1,
                DialogResult.OK => 0,
                _ => -1,
            };
        }
    }

    /// <summary>Hộp thoại: đăng nhập → chọn nhân vật → nhập mã quà.</summary>
    public sealed class NhanQuaForm : HopThoaiLC
    {
        /// <summary>
        /// _q carries out login, the character list, redemption and logout; _tt holds the saved
        /// account name and persists it with Luu.
        /// </summary>
        private readonly QuaTang _q;
        private readonly TrangThaiCai _tt;

        /// <summary>
        /// Both panels fill the body and only one is visible at a time; _bao is the status line
        /// shared by both steps.
        /// </summary>
        private readonly Panel _dangNhap, _qua;
        private readonly TextBox _tk, _mk, _ma, _ketQua;
        private readonly CheckBox _nho;
        private readonly ComboBox _nv;
        private readonly Label _bao, _chao;
        private readonly Button _nutDangNhap, _nutNhan, _nutTaiLai, _nutDangXuat;

        public NhanQuaForm(GoiGiaoDien gd, QuaTang q, TrangThaiCai tt) : base(gd, "Nhận quà", new Size(440, 330))
        {
            _q = q;
            _tt = tt;

            // ============ bước đăng nhập ============
            _dangNhap = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };

            // Its color is switched per message: "loi" for errors, "chu_mo" for progress and "tot"
            // for success.
            _bao = new Label
            {
                Dock = DockStyle.Bottom,
                Height = P(40),
                ForeColor = gd.Mau("loi"),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
            };

            var nhanGt = TaoNhan("Đăng nhập bằng tài khoản game để nhận quà. Mật khẩu chỉ gửi qua HTTPS tới máy chủ, launcher không lưu.", true);
            nhanGt.AutoSize = false; nhanGt.Size = new Size(P(400), P(40)); nhanGt.Location = new Point(0, 0);

            var nhanTk = TaoNhan("Tài khoản"); nhanTk.Location = new Point(0, P(52));
            _tk = TaoO(); _tk.Location = new Point(P(110), P(48)); _tk.Width = P(290);
            _tk.Text = tt.TaiKhoan ?? "";

            var nhanMk = TaoNhan("Mật khẩu"); nhanMk.Location = new Point(0, P(90));
            _mk = TaoO(true); _mk.Location = new Point(P(110), P(86)); _mk.Width = P(290);

            // Starts ticked whenever an account name was saved earlier.
            _nho = new CheckBox
            {
                Text = "Nhớ tài khoản (không nhớ mật khẩu)",
                AutoSize = true,
                ForeColor = gd.Mau("chu_hop"),
                FlatStyle = FlatStyle.Flat,
                Location = new Point(P(110), P(120)),
                Checked = !string.IsNullOrEmpty(tt.TaiKhoan),
            };
            _nho.FlatAppearance.BorderColor = gd.Mau("vien_hop");
            _nho.FlatAppearance.CheckedBackColor = gd.Mau("nhan");

            _nutDangNhap = TaoNut("Đăng nhập", true, 130);
            _nutDangNhap.Location = new Point(P(270), P(160));
            _nutDangNhap.Click += async (s, e) => await DangNhap();

            _dangNhap.Controls.AddRange(new Control[] { nhanGt, nhanTk, _tk, nhanMk, _mk, _nho, _nutDangNhap });

            // ============ bước đổi quà ============
            _qua = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Visible = false };

            _chao = TaoNhan(""); _chao.Location = new Point(0, P(2));

            var nhanNv = TaoNhan("Nhân vật"); nhanNv.Location = new Point(0, P(38));
            _nv = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = gd.Mau("nen_o"),
                ForeColor = gd.Mau("chu_hop"),
                Location = new Point(P(90), P(34)),
                Width = P(220),
            };
            _nutTaiLai = TaoNut("Tải lại", false, 80);
            _nutTaiLai.Location = new Point(P(320), P(32));
            _nutTaiLai.Click += async (s, e) => await TaiNhanVat();

            var nhanMa = TaoNhan("Mã quà"); nhanMa.Location = new Point(0, P(78));
            _ma = TaoO(); _ma.Location = new Point(P(90), P(74)); _ma.Width = P(220);
            // The gift code is shown and stored in upper case as it is typed.
            _ma.CharacterCasing = CharacterCasing.Upper;
            _nutNhan = TaoNut("Nhận", true, 80);
            _nutNhan.Location = new Point(P(320), P(72));
            _nutNhan.Click += async (s, e) => await DoiQua();

            _ketQua = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = gd.Mau("nen_o"),
                ForeColor = gd.Mau("chu_hop"),
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(0, P(116)),
                Size = new Size(P(400), P(80)),
            };

            _nutDangXuat = TaoNut("Đăng xuất", false, 100);
            _nutDangXuat.Location = new Point(0, P(206));
            // Goes back to the login panel once the service's logout task has finished.
            _nutDangXuat.Click += async (s, e) => { await _q.DangXuat(); HienDangNhap(); };

            _qua.Controls.AddRange(new Control[] { _chao, nhanNv, _nv, _nutTaiLai, nhanMa, _ma, _nutNhan, _ketQua, _nutDangXuat });

            // _bao is added last, so under reverse z-order docking it claims the bottom strip
            // first and the panels fill the space above it.
            Than.Controls.Add(_dangNhap);
            Than.Controls.Add(_qua);
            Than.Controls.Add(_bao);

            AcceptButton = _nutDangNhap;
            // When the account name is prefilled the cursor starts in the password box.
            Shown += (s, e) => (_tk.Text.Length > 0 ? _mk : _tk).Focus();
        }

        /// <summary>
        /// Disables every button and input and shows the wait cursor while a request is running, so
        /// no second request can start on top of it.
        /// </summary>
        private void Ban(bool ban)
        {
            UseWaitCursor = ban;
            foreach (var c in new Control[] { _nutDangNhap, _nutNhan, _nutTaiLai, _nutDangXuat, _tk, _mk, _ma, _nv })
                c.Enabled = !ban;
        }

        private void HienDangNhap()
        {
            _qua.Visible = false;
            _dangNhap.Visible = true;
            AcceptButton = _nutDangNhap;
            // The account box usually still holds the name, so focus goes to the password.
            _mk.Focus();
        }

        private async Task DangNhap()
        {
            string tk = _tk.Text.Trim(), mk = _mk.Text;
            // Only empty input is rejected here; the account name is trimmed but the password is
            // sent as typed.
            if (tk.Length == 0 || mk.Length == 0) { _bao.Text = "Nhập tài khoản và mật khẩu."; return; }
            Ban(true);
            _bao.ForeColor = Gd.Mau("chu_mo");
            _bao.Text = "Đang đăng nhập…";
            try
            {
                await _q.DangNhap(tk, mk);
                // The password is cleared as soon as login succeeds.
                _mk.Text = "";
                // Tài khoản (không gồm mật khẩu) lưu để lần sau khỏi gõ lại;
                // bỏ tick thì xóa luôn.
                _tt.TaiKhoan = _nho.Checked ? tk : null;
                // A failure to save settings is ignored so that a successful login still moves on
                // to the gift step.
                try { _tt.Luu(); } catch { }
                _bao.Text = "";
                _chao.Text = "Tài khoản: " + _q.TaiKhoan;
                _dangNhap.Visible = false;
                _qua.Visible = true;
                AcceptButton = _nutNhan;
                // TaiNhanVat runs its own Ban(true)/Ban(false) pair; its finally re-enables the
                // controls before this method's finally runs again.
                await TaiNhanVat();
            }
            catch (LoiApi ex)
            {
                _bao.ForeColor = Gd.Mau("loi");
                _bao.Text = ex.Message;
            }
            finally { Ban(false); }
        }

        private async Task TaiNhanVat()
        {
            Ban(true);
            try
            {
                var ds = await _q.DanhSachNhanVat();
                _nv.Items.Clear();
                foreach (var n in ds) _nv.Items.Add(n);
                // The first character is preselected; with an empty list nothing is selected and
                // DoiQua refuses to run.
                if (_nv.Items.Count > 0) _nv.SelectedIndex = 0;
                _bao.ForeColor = Gd.Mau("chu_mo");
                _bao.Text = ds.Count == 0
                    ? "Tài khoản chưa có nhân vật (nhân vật mới tạo có thể cần vài phút mới hiện)."
                    : "";
                // Ban(true) is still on here, so the box is enabled first to take the focus.
                _ma.Enabled = true; _ma.Focus();
            }
            catch (LoiApi ex) { LoiPhien(ex); }
            finally { Ban(false); }
        }

        private async Task DoiQua()
        {
            // The type pattern also rejects a null selection.
            if (_nv.SelectedItem is not NhanVat nv) { _bao.Text = "Chọn nhân vật nhận quà."; return; }
            if (_ma.Text.Trim().Length == 0) { _bao.Text = "Nhập mã quà."; return; }
            Ban(true);
            _bao.ForeColor = Gd.Mau("chu_mo");
            _bao.Text = "Đang đổi mã…";
            try
            {
                var r = await _q.DoiQua(nv.Id, _ma.Text);
                // One line for the message, then one "• name × count" line per item, then a
                // trailing CRLF; two items give three lines of text.
                _ketQua.Text = r.ThongBao + "\r\n"
                               + string.Join("\r\n", r.VatPham.Select(v => "• " + v.Ten + " × " + v.SoLuong))
                               + "\r\n";
                _bao.ForeColor = Gd.Mau("tot");
                _bao.Text = "Quà đã gửi vào hòm thư của " + nv.Ten + ".";
                // The code is cleared only on success, so a rejected code stays in the box for
                // editing.
                _ma.Text = "";
            }
            catch (LoiApi ex) { LoiPhien(ex); }
            finally { Ban(false); }
        }

        /// <summary>
        /// Shows the API error and returns to the login step only when the service no longer
        /// reports a login; otherwise the gift step stays open.
        /// </summary>
        private void LoiPhien(LoiApi ex)
        {
            _bao.ForeColor = Gd.Mau("loi");
            _bao.Text = ex.Message;
            // Phiên hỏng → quay lại đăng nhập.
            if (!_q.DaDangNhap) HienDangNhap();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Logs out on close, blocking for at most 3000 ms; a timeout makes Wait return false
            // and any exception is discarded, so closing always goes on.
            try { _q.DangXuat().Wait(3000); } catch { }
        }
    }
}
