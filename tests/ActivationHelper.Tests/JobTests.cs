using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ActivationHelper;
using Xunit;

namespace ActivationHelper.Tests
{
    [CollectionDefinition("WMI store", DisableParallelization = true)]
    public class WmiStore { }

    /// <summary>
    /// Each job runs through Licensing as MainForm calls it, against a store that the test writes
    /// for the WMI stand-in.
    /// </summary>
    [Collection("WMI store")]
    public class JobTests : IDisposable
    {
        const string Iid = "418027361253077418542093617785120648329915043271806523371946208";
        const string Cid = "111111222222333333444444555555666666777777888888";
        const string Key = "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY";
        static readonly string Service = "[SoftwareLicensingService]\nVersion=10.0\n";
        static readonly string Office = "[SoftwareLicensingProduct]\nApplicationID=0FF1CE15-A989-479D-AF46-F275C6370663\nID=fbdb3e18-a8ef-4fb3-9183-dffd60bd0984\nName=Office 21, ProPlus\nPartialProductKey=6F7TH\nProductKeyChannel=Retail\nLicenseStatus=1\nLicenseStatusReason=5\n";
        static readonly string NoKey = "[SoftwareLicensingProduct]\nApplicationID=55c92734-d682-4d71-983e-d6ec3f16059f\nID=73111121-5638-40f6-bc11-f1d7b0d64300\nName=Windows Enterprise\nLicenseStatus=0\n";
        static readonly string OtherApp = "[SoftwareLicensingProduct]\nApplicationID=11111111-2222-3333-4444-555555555555\nID=0a1b2c3d-0000-0000-0000-000000000000\nName=Other\nPartialProductKey=AAAAA\nLicenseStatus=0\n";
        readonly string path = Path.GetTempFileName();

        static string Windows(int status = 5, string iid = Iid)
        {
            return "[SoftwareLicensingProduct]\nApplicationID=55c92734-d682-4d71-983e-d6ec3f16059f\nID=2DE67392-B7A7-462A-B1CA-108DD189F588\nName=Windows(R), Professional edition\nDescription=Windows(R) Operating System, RETAIL channel\nPartialProductKey=3v66t\nProductKeyChannel=Retail\nOfflineInstallationId=" + iid + "\nLicenseIsAddon=False\nLicenseStatus=" + status + "\nLicenseStatusReason=3221549065\n";
        }

        void Store(params string[] rows)
        {
            File.WriteAllText(path, "# test store\n" + string.Concat(rows));
            Environment.SetEnvironmentVariable("ACTIVATIONHELPER_WMI", path);
        }

        ProductLicenseInfo ScannedWindows()
        {
            return Licensing.Scan(CancellationToken.None).Items.Single(x => x.IsWindows);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ACTIVATIONHELPER_WMI", null);
            File.Delete(path);
        }

        [Fact]
        public void ScanListsWindowsFirstAndNotesWhatIsMissing()
        {
            Store(Office, NoKey, OtherApp, Windows(), Service);
            var r = Licensing.Scan(CancellationToken.None);
            Assert.Equal(new[] { "Windows(R), Professional edition|3V66T|5|3221549065", "Office 21, ProPlus|6F7TH|1|0" }, r.Items.Select(x => x.Name + "|" + x.PartialProductKey + "|" + x.LicenseStatus + "|" + x.LicenseStatusReason));
            Assert.Empty(r.Notes);
            Store(Windows(), Service);
            Assert.Equal(new[] { "Chưa thấy giấy phép Office. Kiểm tra tài khoản trong Word." }, Licensing.Scan(CancellationToken.None).Notes);
            Store(Service);
            r = Licensing.Scan(CancellationToken.None);
            Assert.Empty(r.Items);
            Assert.Equal("WMI không trả dữ liệu. 0x80041010 · Máy không cung cấp lớp cấp phép WMI tương ứng.", r.Notes[0]);
            Assert.Equal(3, r.Notes.Count);
        }

        [Fact]
        public void OnlineActivationEndsInTheRefusalAndItsAdvice()
        {
            Store(Windows(), Office, Service);
            var target = ScannedWindows();
            var steps = new List<string>();
            Assert.Equal("Chưa xác minh kích hoạt. 0xC004C003 · Key bị chặn hoặc bị từ chối. Liên hệ bên cấp phép.", Licensing.Activate(target, null, false, CancellationToken.None, steps.Add));
            Assert.Equal("Đang kích hoạt sản phẩm đã chọn…", steps[0]);
            Store(Windows(1), Office, Service);
            Assert.Equal("Sản phẩm đã được kích hoạt từ trước.", Licensing.Activate(target, null, false, CancellationToken.None, steps.Add));
        }

        [Fact]
        public void CidDepositEndsInTheRefusalOrIsRefusedForAnotherIid()
        {
            Store(Windows(), Service);
            var target = ScannedWindows();
            string cid = Licensing.ParseCid("IID: " + target.OfflineInstallationId + "\nCID: " + Cid, target.OfflineInstallationId);
            Assert.Equal("Chưa xác minh kích hoạt. 0xC004F04D · Đối chiếu IID hiện tại với CID được cấp cho chính sản phẩm này.", Licensing.Activate(target, cid, false, CancellationToken.None, s => { }));
            Assert.Equal(string.Empty, Licensing.ParseCid("IID: 9" + Iid.Substring(1) + "\nCID: " + Cid, target.OfflineInstallationId));
            Store(Windows(5, "9" + Iid.Substring(1)), Service);
            Assert.Equal("Giấy phép, kênh hoặc IID đã thay đổi. Hãy quét lại.", Licensing.Activate(target, cid, false, CancellationToken.None, s => { }));
        }

        [Fact]
        public void KeyInstallEndsInTheRefusalOrIsRefusedBeforeTheCall()
        {
            Store(Windows(), Office, Service);
            const string refused = "Không cài được key. 0xC004F050 · Đối chiếu key với đúng phiên bản và kênh cấp phép đã mua.";
            Assert.Equal(refused, Licensing.Install(true, Licensing.NormalizeProductKey("abcde fghij klmno pqrst uvwxy"), CancellationToken.None));
            Assert.Equal(refused, Licensing.Install(false, Key, CancellationToken.None));
            Assert.Equal("Key không đúng định dạng.", Licensing.Install(true, "abcde-fghij-klmno-pqrst-uvwxy", CancellationToken.None));
            Store(Windows(), Service);
            Assert.Equal("Chưa tìm thấy Office hỗ trợ cài key. Kiểm tra phiên bản hoặc tài khoản trong Word.", Licensing.Install(false, Key, CancellationToken.None));
        }

        [Fact]
        public void ReportHoldsNamesStatusAdviceAndNotesButNoKeyOrIid()
        {
            Store(Windows(), Service);
            string report = Licensing.Report(Licensing.Scan(CancellationToken.None), new DateTime(2026, 12, 23, 9, 5, 0));
            Assert.StartsWith("Activation Helper 4.0 · 23/12/2026 09:05:00\r\n", report);
            Assert.Contains("Windows · Windows(R), Professional edition", report);
            Assert.Contains("Retail | Chế độ thông báo | WMI", report);
            Assert.Contains("0xC004F009 · Đã hết thời gian ân hạn. Kiểm tra quyền sử dụng rồi kích hoạt.", report);
            Assert.Contains("Chưa thấy giấy phép Office.", report);
            Assert.DoesNotContain("3V66T", report);
            Assert.DoesNotContain(Iid, report);
        }
    }
}
