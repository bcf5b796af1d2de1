/*
 * Runs a Windows Forms window that lists licence records, shows diagnostics for the selected one,
 * and starts online activation, confirmation-ID submission, VAMT-assisted submission or
 * product-key installation. Every job goes through Run, which runs the optional action on a worker
 * thread and then always rescans, so the grid reflects the state after each command. The fields
 * running and fresh gate every button: running is non-null while a job is in flight, and fresh is
 * true only once a completed scan has been shown. UpdateActions recomputes all enabled states and
 * texts from those two fields and the selected row, and it must be called after any change to
 * them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ActivationHelper
{
    /// <summary>
    /// Coordinates throughout are for 96 DPI; AutoScaleMode.Dpi rescales them on other displays.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private const AnchorStyles Wide = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        private const AnchorStyles RightTop = AnchorStyles.Top | AnchorStyles.Right;
        private const AnchorStyles Low = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        private static readonly Color Ink = Color.FromArgb(21, 47, 81);
        private static readonly Color Blue = Color.FromArgb(26, 86, 178);
        private static readonly Color Light = Color.FromArgb(231, 240, 253);
        private static readonly Color Muted = Color.FromArgb(69, 89, 113);

        private ListView grid;
        private TabControl tabs;
        private Label summary, notes, selected, detail, availability, status, keyHint;
        private Button scan, export, stop, online, proxy, copy, paste, deposit, install;
        private ProgressBar progress;
        private TextBox key, iid, cid;
        private ComboBox family;
        /// <summary>
        /// The last completed scan. It is null from the start of a job until ShowResult runs again.
        /// </summary>
        private ScanResult result;
        /// <summary>
        /// Time of the scan now on screen, reused for the summary, the report file name and the
        /// report body.
        /// </summary>
        private DateTime scanned;
        /// <summary>
        /// Non-null exactly while a job runs, so at most one job exists at a time; Run sets and
        /// clears it.
        /// </summary>
        private CancellationTokenSource running;
        /// <summary>
        /// True only after ShowResult for the latest job. Actions that change licences or export
        /// data require it, so they never act on a stale grid.
        /// </summary>
        private bool fresh;

        public MainForm()
        {
            SuspendLayout();
            Text = "Activation Helper   •   4.0   |   sampleauthor";
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10F);
            ForeColor = Ink;
            BackColor = Color.FromArgb(244, 247, 252);
            ClientSize = new Size(934, 664);
            // Taken after ClientSize is set, so the window cannot shrink below its designed size.
            MinimumSize = Size;
            StartPosition = FormStartPosition.CenterScreen;
            // A missing or unreadable icon only leaves the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Panel head = Place(this, new Panel { BackColor = Ink }, 0, 0, 934, 71, Wide);
            Caption(head, "Activation Helper", 22, 6, 360, 38, 19F, Color.White, true, AnchorStyles.Top | AnchorStyles.Left);
            Caption(head, "WINDOWS   /   OFFICE      •      4.0      •      sampleauthor", 25, 40, 485, 24, 9F, Color.FromArgb(173, 202, 242), false, AnchorStyles.Top | AnchorStyles.Left);
            // The banner text and its colour both follow SecurityConfig.IsOneTimeUse.
            Label oneUse = Caption(head, SecurityConfig.IsOneTimeUse ? "Dùng một lần  •  Tự xóa EXE khi đóng" : "Chế độ dùng lâu dài", 503, 13, 406, 44, 10F,
                SecurityConfig.IsOneTimeUse ? Color.PeachPuff : Color.White, true, RightTop);
            oneUse.TextAlign = ContentAlignment.MiddleRight;

            summary = Caption(this, "Giấy phép trên máy", 23, 82, 439, 38, 13F, Ink, true, Wide);
            export = ActionButton(this, "Xuất báo cáo", 487, 83, 138, SaveReport, false, RightTop);
            stop = ActionButton(this, "Dừng", 635, 83, 92, delegate { CancelJob(); }, false, RightTop);
            scan = ActionButton(this, "Quét lại giấy phép", 737, 83, 174, async delegate { await Run(); }, true, RightTop);

            grid = Place(this, new ListView
            {
                View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
                BorderStyle = BorderStyle.FixedSingle, HeaderStyle = ColumnHeaderStyle.Nonclickable,
                ShowItemToolTips = true, ForeColor = Ink
            }, 23, 131, 888, 156, AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            grid.Columns.Add("Sản phẩm", 352);
            grid.Columns.Add("Kênh", 117);
            grid.Columns.Add("Đuôi key", 99);
            grid.Columns.Add("Trạng thái", 177);
            grid.Columns.Add("Mã lỗi", 118);
            // The first column takes the leftover width, never below 160. Example: client width
            // 888 minus the other columns (117+99+177+118=511), a 17-pixel scroll bar and 5 gives
            // 355.
            grid.SizeChanged += delegate { grid.Columns[0].Width = Math.Max(160, grid.ClientSize.Width - grid.Columns.Cast<ColumnHeader>().Skip(1).Sum(c => c.Width) - SystemInformation.VerticalScrollBarWidth - 5); };

            notes = Caption(this, string.Empty, 23, 289, 888, 42, 9.25F, Muted, false, Low);
            tabs = Place(this, new TabControl { Padding = new Point(20, 6) }, 22, 337, 890, 231, Low);

            TabPage diag = Page("Chẩn đoán");
            TabPage off = Page("IID và CID");
            TabPage keyPage = Page("Cài key");
            tabs.SelectedIndex = 0;

            selected = Caption(diag, string.Empty, 17, 10, 843, 33, 12F, Ink, true, Wide);
            detail = Caption(diag, string.Empty, 17, 43, 843, 53, 10F, Muted, false, Wide);
            online = ActionButton(diag, "Kích hoạt trực tuyến", 19, 103, 209, async delegate { await Activate(0); }, true, AnchorStyles.Top | AnchorStyles.Left);
            ActionButton(diag, "Cài đặt Windows", 239, 103, 179, delegate { OpenLink("ms-settings:activation"); }, false, AnchorStyles.Top | AnchorStyles.Left);
            ActionButton(diag, "Xem IID và CID", 429, 103, 162, delegate { tabs.SelectedTab = off; }, false, AnchorStyles.Top | AnchorStyles.Left);
            Caption(diag, "Chỉ kích hoạt giấy phép bạn được quyền sử dụng. Ứng dụng sẽ kiểm tra lại trạng thái sau khi gửi.",
                17, 146, 846, 37, 9.5F, Muted, false, Wide);

            Caption(off, "IID", 18, 11, 50, 32, 10F, Ink, true, AnchorStyles.Top | AnchorStyles.Left);
            iid = Place(off, new TextBox { ReadOnly = true, BackColor = Color.White, AccessibleName = "Installation ID", Font = new Font("Consolas", 10F) }, 71, 16, 615, 28, AnchorStyles.Top | AnchorStyles.Left);
            copy = ActionButton(off, "Sao chép IID", 701, 9, 159, CopyIid, false, AnchorStyles.Top | AnchorStyles.Left);
            Caption(off, "CID", 18, 56, 50, 32, 10F, Ink, true, AnchorStyles.Top | AnchorStyles.Left);
            cid = Place(off, new TextBox { UseSystemPasswordChar = true, MaxLength = 256, AccessibleName = "Confirmation ID" }, 71, 60, 615, 28, AnchorStyles.Top | AnchorStyles.Left);
            paste = ActionButton(off, "Dán kết quả", 701, 54, 159, PasteResult, false, AnchorStyles.Top | AnchorStyles.Left);
            deposit = ActionButton(off, "Nộp CID", 71, 104, 139, async delegate { await Activate(1); }, true, AnchorStyles.Top | AnchorStyles.Left);
            proxy = ActionButton(off, "Tự lấy và nộp CID qua VAMT", 220, 104, 280, async delegate { await Activate(2); }, false, AnchorStyles.Top | AnchorStyles.Left);
            ActionButton(off, "Cổng Microsoft", 510, 104, 176, delegate { OpenLink("https://visualsupport.microsoft.com/"); }, false, AnchorStyles.Top | AnchorStyles.Left);
            availability = Caption(off, string.Empty, 17, 146, 849, 42, 9.25F, Muted, false, AnchorStyles.Top | AnchorStyles.Left);

            Caption(keyPage, "Chọn sản phẩm", 17, 11, 198, 30, 10F, Ink, true, AnchorStyles.Top | AnchorStyles.Left);
            Caption(keyPage, "Key gồm 25 ký tự", 220, 11, 320, 30, 10F, Ink, true, AnchorStyles.Top | AnchorStyles.Left);
            family = Place(keyPage, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Dòng sản phẩm" }, 20, 48, 180, 30, AnchorStyles.Top | AnchorStyles.Left);
            family.Items.AddRange(new object[] { "Windows", "Office" });
            family.SelectedIndex = 0;
            key = Place(keyPage, new TextBox { UseSystemPasswordChar = true, MaxLength = 128, AccessibleName = "Khóa sản phẩm" }, 223, 48, 441, 30, AnchorStyles.Top | AnchorStyles.Left);
            install = ActionButton(keyPage, "Cài key", 682, 42, 176, async delegate { await Install(); }, true, AnchorStyles.Top | AnchorStyles.Left);
            keyHint = Caption(keyPage, string.Empty, 17, 83, 843, 40, 10F, Muted, false, AnchorStyles.Top | AnchorStyles.Left);
            Caption(keyPage, "Cài key có thể thay thế key hiện tại. Dịch vụ cấp phép xác định phiên bản theo key. Hãy kiểm tra lại sản phẩm trước khi xác nhận.",
                17, 125, 841, 51, 9.5F, Muted, false, AnchorStyles.Top | AnchorStyles.Left);

            progress = Place(this, new ProgressBar { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Visible = false }, 23, 581, 888, 5, Low);
            status = Caption(this, "Sẵn sàng", 23, 591, 888, 58, 10F, Ink, false, Low);
            // Clearing the CID on every selection change stops a code entered for one licence from
            // being submitted against another.
            grid.SelectedIndexChanged += delegate { cid.Clear(); UpdateActions(); };
            key.TextChanged += delegate { KeyState(); };
            cid.TextChanged += delegate { CidState(); };
            FormClosing += CheckClose;
            // The first scan starts once the window is visible, so the form appears before the
            // possibly slow query.
            Shown += async delegate { await Run(); };
            UpdateActions();
            ResumeLayout(true);
        }

        /// <summary>
        /// Null unless exactly one row is selected and its Tag holds a ProductLicenseInfo. Every
        /// caller treats null as "no target".
        /// </summary>
        private ProductLicenseInfo Current { get { return grid.SelectedItems.Count == 1 ? grid.SelectedItems[0].Tag as ProductLicenseInfo : null; } }

        /// <summary>
        /// Sets bounds before adding and anchoring, so the anchor distances are measured from the
        /// designed position.
        /// </summary>
        private static T Place<T>(Control parent, T c, int x, int y, int w, int h,
            AnchorStyles a = AnchorStyles.Top | AnchorStyles.Left) where T : Control
        {
            c.SetBounds(x, y, w, h);
            parent.Controls.Add(c);
            c.Anchor = a;
            return c;
        }

        private static Label Caption(Control parent, string text, int x, int y, int w, int h,
            float size, Color color, bool bold = false,
            AnchorStyles anchor = AnchorStyles.Top | AnchorStyles.Left)
        {
            // UseMnemonic is off so an ampersand in product names or messages shows literally
            // instead of underlining the next character.
            return Place(parent, new Label
            {
                Text = text, ForeColor = color, BackColor = Color.Transparent,
                Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
                UseMnemonic = false
            }, x, y, w, h, anchor);
        }

        private static Button ActionButton(Control parent, string text, int x, int y, int w,
            EventHandler click, bool primary = false,
            AnchorStyles a = AnchorStyles.Top | AnchorStyles.Left)
        {
            // All buttons are 36 pixels high. The primary flag picks the filled blue style, the
            // others get the light style.
            Button button = new Button
            {
                Text = text, FlatStyle = FlatStyle.Flat, BackColor = primary ? Blue : Light,
                ForeColor = primary ? Color.White : Blue, Cursor = Cursors.Hand,
                UseMnemonic = false,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
            };
            button.FlatAppearance.BorderSize = 0;
            // Flat buttons keep their custom BackColor when disabled, so this handler greys the
            // colour and resets the cursor itself.
            button.EnabledChanged += delegate
            {
                button.BackColor = button.Enabled ? (primary ? Blue : Light) : Color.FromArgb(232, 235, 239);
                button.Cursor = button.Enabled ? Cursors.Hand : Cursors.Default;
            };
            button.Click += click;
            return Place(parent, button, x, y, w, 36, a);
        }

        private TabPage Page(string title)
        {
            TabPage page = new TabPage(title) { BackColor = Color.White, ForeColor = Ink };
            tabs.TabPages.Add(page);
            page.CreateControl();
            return page;
        }

        /// <summary>
        /// Rebuilds every enabled state and text from running, fresh and the selection; it ends by
        /// calling KeyState and CidState so those buttons follow the same gate.
        /// </summary>
        private void UpdateActions()
        {
            ProductLicenseInfo p = Current;
            // This local fresh shadows the field and also requires idle, so no action button is
            // enabled during a job.
            bool idle = running == null, fresh = idle && this.fresh;
            scan.Enabled = idle;
            // The && short-circuits, so running is only dereferenced when a job exists. Stop stays
            // disabled once cancellation has been requested.
            stop.Enabled = !idle && !running.IsCancellationRequested;
            export.Enabled = fresh && result != null;
            tabs.Enabled = grid.Enabled = idle;
            progress.Visible = !idle;
            selected.Text = p == null ? "Chưa chọn giấy phép" : p.Name + "   ·   " + Licensing.Status(p.LicenseStatus);
            detail.Text = Licensing.Detail(p);
            online.Enabled = fresh && Licensing.ValidTarget(p) && !Licensing.StopForReview(p.LicenseStatusReason);
            bool offlineTarget = fresh && Licensing.Offline(p);
            // Subscription items never expose an IID here, and the text box stays empty unless
            // Licensing.IsIid accepts the value.
            bool hasIid = fresh && p != null && !p.IsSubscription && Licensing.IsIid(p.OfflineInstallationId);
            iid.Text = hasIid ? p.OfflineInstallationId : string.Empty;
            copy.Enabled = hasIid;
            cid.Enabled = paste.Enabled = offlineTarget;
            // The VAMT button needs an offline-capable target, a licence that Licensing.CanProxy
            // accepts and Licensing.HasVamt.
            proxy.Enabled = offlineTarget && Licensing.CanProxy(p) && Licensing.HasVamt();
            availability.Text = !offlineTarget ? "Không thể nộp CID cho mục này. " + Licensing.Detail(p) :
                proxy.Enabled ? "VAMT cần bản ghi khớp với máy và IID. Bạn cũng có thể dán CID 48 chữ số hoặc cặp IID và CID." :
                "Nhập CID 48 chữ số hoặc dán cặp IID và CID. Tự lấy CID cần VAMT đã cấu hình và giấy phép phù hợp.";
            KeyState();
            CidState();
        }
        /// <summary>
        /// ParseCid returns an empty string for unusable input, so the button enables only for a
        /// CID that parses against the shown IID.
        /// </summary>
        private void CidState()
        {
            deposit.Enabled = running == null && fresh && Licensing.Offline(Current) &&
                Licensing.ParseCid(cid.Text, iid.Text) != string.Empty;
        }
        private void KeyState()
        {
            // NormalizeProductKey yields either a 29-character hyphenated key or an empty string.
            // Only the first counts as valid.
            string normalized = Licensing.NormalizeProductKey(key.Text);
            install.Enabled = running == null && fresh && normalized.Length == 29;
            keyHint.Text = key.TextLength == 0 ? "Nhập key có hoặc không có dấu gạch ngang." :
                normalized == string.Empty ? "Sai định dạng. Cần 5 nhóm, mỗi nhóm 5 chữ hoặc số." :
                "Đúng định dạng  •  Đuôi " + normalized.Substring(24) + "  •  Chưa xác minh quyền sử dụng.";
        }

        /// <summary>
        /// Runs one job: the optional action on the thread pool, then a full rescan. The suffix and
        /// win arguments, passed only by Install, let the result be checked against the key just
        /// installed.
        /// </summary>
        private async Task Run(Func<CancellationToken, Action<string>, string> action = null, string suffix = null, bool win = false)
        {
            using (CancellationTokenSource job = new CancellationTokenSource())
            {
                // Clearing result and fresh first disables every licence action and the export
                // until the new scan is shown.
                running = job; result = null; fresh = false; cid.Clear(); summary.Text = UiText.ScanTitle;
                notes.Text = "Đang kiểm tra";
                status.Text = action == null ? UiText.ScanRunning : UiText.JobRunning;
                UpdateActions();
                CancellationToken token = job.Token;
                // Progress is created on the UI thread, so its callback runs there. The check
                // drops messages from a cancelled or superseded job.
                IProgress<string> report = new Progress<string>(delegate(string s) { if (running == job && !token.IsCancellationRequested) status.Text = s; });
                try
                {
                    // The action's returned text becomes the status and stays after the rescan, so
                    // its outcome is shown; an exception from it skips the rescan.
                    if (action != null) status.Text = await Task.Run(() => action(token, report.Report));
                    ScanResult data = await Task.Run(() => Licensing.Scan(token));
                    // After the await, a cancelled or replaced job returns without touching the
                    // grid, and finally still clears running.
                    if (running != job || token.IsCancellationRequested) return;
                    // The selection is read before ShowResult rebuilds the grid, so the same
                    // licence can be reselected.
                    ShowResult(data, Current);
                    if (suffix != null)
                    {
                        // Matches the installed key by product family and last five characters,
                        // because only the partial key is visible in scan data.
                        ProductLicenseInfo match = data.Items.FirstOrDefault(delegate(ProductLicenseInfo x) { return x.IsWindows == win && x.PartialProductKey == suffix; });
                        // The code treats status 1 as the good state (it is also painted green in
                        // ShowResult). A match in any other state is reported for review.
                        if (match != null && match.LicenseStatus != 1)
                        {
                            status.Text = UiText.KeyNeedsReview;
                        }
                        else if (match != null) status.Text = UiText.KeyApplied;
                        else notes.Text = UiText.KeyReviewNotice + "   " + notes.Text;
                    }
                    else if (action == null) status.Text = UiText.ScanDone;
                }
                catch (OperationCanceledException) { status.Text = fresh ? UiText.Stopped : "Đã dừng"; }
                catch (Exception ex) { status.Text = ex.Message.Length == 0 ? "Tác vụ chưa hoàn tất" : ex.Message; }
                finally { if (running == job) { running = null; UpdateActions(); } }
            }
        }

        /// <summary>
        /// Mode 0 activates online, mode 1 submits the typed CID and mode 2 asks Licensing.Activate
        /// to obtain and submit the CID through VAMT.
        /// </summary>
        private async Task Activate(int mode)
        {
            ProductLicenseInfo p = Current;
            // Repeats the button gates, so a stale click during or just after a scan does nothing.
            if (!fresh || running != null || !Licensing.ValidTarget(p)) return;
            // The CID is parsed against the licence's own IID rather than the text box. An empty
            // result aborts mode 1 silently.
            string code = mode == 1 ? Licensing.ParseCid(cid.Text, p.OfflineInstallationId) : null;
            if (mode == 1 && code.Length == 0) return;
            string act = mode == 0 ? "Kích hoạt trực tuyến" :
                mode == 1 ? "Nộp CID cho IID đã chọn" : "Lấy CID từ Microsoft qua VAMT và nộp cho IID đã chọn";
            // The dialog names the product, channel and key suffix. Ask defaults to No, so
            // pressing Enter cancels.
            if (!Ask(act + "?\n\n" + p.Name + "\n" + Licensing.Channel(p) + "   ·   Đuôi key " +
                p.PartialProductKey + "\n\nThao tác có thể sử dụng một lượt kích hoạt.")) return;
            // The CID box is cleared before the job starts; the captured code is the only copy the
            // lambda uses.
            cid.Clear();
            await Run(delegate(CancellationToken t, Action<string> log) { return Licensing.Activate(p, code, mode == 2, t, log); });
        }

        private async Task Install()
        {
            string normalized = Licensing.NormalizeProductKey(key.Text);
            // Index 0 of the family list is Windows, and any other index is treated as Office.
            bool win = family.SelectedIndex == 0;
            if (normalized == string.Empty || running != null || !fresh) return;
            if (!Ask("Cài key " + (win ? "Windows" : "Office") + " có đuôi " + normalized.Substring(24) +
                "?\n\nKey có thể thay thế giấy phép đang dùng. Dịch vụ cấp phép chọn sản phẩm theo key. Chỉ tiếp tục nếu đã kiểm tra đúng phiên bản.")) return;
            // The key is cleared from the box before the job, so it is not left on screen.
            key.Clear();
            tabs.SelectedIndex = 0;
            // The last five characters travel into Run for the post-install match. The action's
            // own progress callback is ignored.
            await Run(delegate(CancellationToken t, Action<string> log) { return Licensing.Install(win, normalized, t); }, normalized.Substring(24), win);
        }

        private bool Ask(string message)
        {
            // MessageBoxDefaultButton.Button2 makes No the default answer for every confirmation.
            return MessageBox.Show(this, message, "Xác nhận thao tác", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }
        /// <summary>
        /// Only requests cancellation. The job ends, and Run's finally re-enables controls, once
        /// the worker observes the token.
        /// </summary>
        private void CancelJob()
        {
            if (running == null) return;
            running.Cancel();
            stop.Enabled = false;
            status.Text = "Đang chờ thao tác hiện tại dừng an toàn…";
        }
        /// <summary>
        /// A close is always refused while a job runs. The user can only request cancellation here
        /// and close after the job ends.
        /// </summary>
        private void CheckClose(object sender, FormClosingEventArgs e)
        {
            if (running == null) return;
            e.Cancel = true;
            CancellationTokenSource job = running;
            // The modal dialog pumps messages, so the job may finish while it is open.
            // ReferenceEquals checks that the same job is still running before cancelling.
            if (!job.IsCancellationRequested && Ask("Có tác vụ đang chạy. Yêu cầu dừng và giữ cửa sổ mở?\n\nLệnh đã gửi không thể hoàn tác. Bạn có thể đóng sau khi tác vụ kết thúc.") && ReferenceEquals(running, job))
                CancelJob();
        }
        private void CopyIid(object sender, EventArgs e)
        {
            // Copies only a value that IsIid accepts. Clipboard failures, for example when another
            // process holds it, only change the status text.
            if (!Licensing.IsIid(iid.Text)) return;
            try { Clipboard.SetText(iid.Text); status.Text = "Đã sao chép IID. Hãy xóa nội dung khay nhớ sau khi sử dụng."; }
            catch { status.Text = "Không truy cập được khay nhớ. Hãy chọn và sao chép IID thủ công."; }
        }
        private void PasteResult(object sender, EventArgs e)
        {
            // Clearing first means a rejected or unreadable clipboard leaves the CID box empty
            // rather than holding an older value.
            cid.Clear();
            try
            {
                // ParseCid checks against the shown IID. When no valid IID is shown, iid.Text is
                // empty, and what ParseCid accepts then depends on its rules.
                string value = Licensing.ParseCid(Clipboard.GetText(), iid.Text);
                if (value == string.Empty) { status.Text = "Cần CID gồm 48 số hoặc hai dòng “IID: …” và “CID: …” khớp với giấy phép đã chọn."; return; }
                cid.Text = value;
                status.Text = "Đã nhận CID đúng định dạng. Hãy kiểm tra sản phẩm trước khi nộp.";
            }
            catch { status.Text = "Không đọc được khay nhớ."; }
        }
        private void OpenLink(string link)
        {
            // Shell execution lets the OS choose the handler for both the ms-settings: URI and the
            // web address. On failure the link is shown for manual use.
            try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); }
            catch { status.Text = "Mở thủ công trên máy này  ·  " + link; }
        }
        private void SaveReport(object sender, EventArgs e)
        {
            // Export uses only the scan on screen, and only once it is complete.
            if (!fresh || result == null) return;
            using (SaveFileDialog save = new SaveFileDialog
            {
                Title = "Xuất báo cáo không kèm key, IID, CID",
                Filter = "Văn bản (*.txt)|*.txt",
                FileName = "KiemTra-" + scanned.ToString("yyyyMMdd-HHmmss") + ".txt",
                DefaultExt = "txt", OverwritePrompt = true
            })
            {
                if (save.ShowDialog(this) != DialogResult.OK) return;
                // The extension is checked again because a name typed in the dialog can bypass the
                // filter.
                if (!string.Equals(Path.GetExtension(save.FileName), ".txt", StringComparison.OrdinalIgnoreCase))
                {
                    status.Text = "Chỉ xuất tệp .txt.";
                    return;
                }
                try
                {
                    // Write errors such as denied access or a locked file become a status message,
                    // not an exception.
                    File.WriteAllText(save.FileName, Licensing.Report(result, scanned), Encoding.UTF8);
                    status.Text = "Đã lưu báo cáo. Tệp báo cáo được giữ lại khi đóng ứng dụng.";
                }
                catch { status.Text = "Không ghi được báo cáo. Kiểm tra quyền ghi hoặc chọn thư mục khác."; }
            }
        }
        /// <summary>
        /// Stores and displays a completed scan. It sets fresh, which enables the licence actions,
        /// and tries to reselect the row that was selected before the rescan.
        /// </summary>
        private void ShowResult(ScanResult data, ProductLicenseInfo previous)
        {
            result = data; scanned = DateTime.Now; fresh = true;
            // BeginUpdate defers repainting while rows are rebuilt. EndUpdate comes only after the
            // selection is restored.
            grid.BeginUpdate(); grid.Items.Clear(); cid.Clear();
            ListViewItem keep = null;
            foreach (ProductLicenseInfo p in data.Items)
            {
                ListViewItem item = new ListViewItem(new[] { p.Name, Licensing.Channel(p),
                    p.IsSubscription ? "—" : p.PartialProductKey,
                    Licensing.Status(p.LicenseStatus), Licensing.Code(p.LicenseStatusReason) });
                item.Tag = p;
                item.ToolTipText = p.Name + "  ·  " + Licensing.Detail(p);
                // Needed for the per-cell status colour and row shading below to take effect.
                item.UseItemStyleForSubItems = false;
                item.SubItems[3].ForeColor = p.LicenseStatus == 1 ? Color.FromArgb(14, 114, 78) : Color.FromArgb(152, 77, 12);
                // The count before Add is this row's index, so the second, fourth and later
                // even-numbered rows get the shaded background.
                if (grid.Items.Count % 2 != 0)
                    foreach (ListViewItem.ListViewSubItem cell in item.SubItems)
                        cell.BackColor = Color.FromArgb(246, 249, 253);
                grid.Items.Add(item);
                // A row counts as the same licence only when both Identity and partial key match.
                // A newly installed key therefore does not keep the old selection.
                if (previous != null && previous.Identity == p.Identity && previous.PartialProductKey == p.PartialProductKey)
                    keep = item;
            }
            // With no earlier match, a single-row result is selected automatically so its actions
            // are available at once.
            if (keep == null && grid.Items.Count == 1) keep = grid.Items[0];
            // Selecting raises SelectedIndexChanged, which clears the CID and runs UpdateActions.
            // UpdateActions is called again at the end so the texts are set even when no row is
            // selected.
            if (keep != null) { keep.Selected = true; keep.Focused = true; keep.EnsureVisible(); }
            grid.EndUpdate();
            summary.Text = data.Items.Count + " giấy phép   ·   " + scanned.ToString("HH:mm:ss");
            notes.Text = data.Notes.Count > 0 ? string.Join("   ", data.Notes.ToArray()) :
                "Chọn một dòng để xem chẩn đoán và các thao tác phù hợp.";
            UpdateActions();
        }
    }
}
