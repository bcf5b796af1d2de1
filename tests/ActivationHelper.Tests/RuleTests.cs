using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ActivationHelper;
using Xunit;

namespace ActivationHelper.Tests
{
    public class RuleTests
    {
        const string Iid = "123456789012345678901234567890123456789012345678901234567890123";
        const string Cid = "111111222222333333444444555555666666777777888888";

        static ProductLicenseInfo Retail()
        {
            return new ProductLicenseInfo { ClassName = "SoftwareLicensingProduct", IsWindows = true, ActivationId = "2de67392-b7a7-462a-b1ca-108dd189f588", Name = "Windows(R), Professional edition", ProductKeyChannel = "Retail", PartialProductKey = "3V66T", OfflineInstallationId = Iid, SupportsPhoneActivation = true, LicenseStatus = 0, LicenseStatusReason = 3221549076u };
        }

        [Fact]
        public void ProductKeyIsNormalisedOrRefused()
        {
            Assert.Equal("ABCDE-FGHIJ-KLMNO-PQRST-UVWXY", Licensing.NormalizeProductKey(" abcde fghij–klmno\tpqrst-uvwxy "));
            Assert.Equal("ABCDE-FGHIJ-KLMNO-PQRST-UVWXY", Licensing.NormalizeProductKey("ABCDEFGHIJKLMNOPQRSTUVWXY"));
            Assert.Equal(string.Empty, Licensing.NormalizeProductKey("ABCDE-FGHIJ-KLMNO-PQRST-UVWX"));
            Assert.Equal(string.Empty, Licensing.NormalizeProductKey("ABCDEF-GHIJ-KLMNO-PQRST-UVWXY"));
            Assert.Equal(string.Empty, Licensing.NormalizeProductKey(null));
        }

        [Fact]
        public void CidIsParsedOnlyForTheCurrentIid()
        {
            Assert.Equal(Cid, Licensing.ParseCid("111111-222222-333333 444444-555555-666666-777777-888888", Iid));
            Assert.Equal(Cid, Licensing.ParseCid("IID: " + Iid + "\r\nCID: " + Cid, Iid));
            Assert.Equal(string.Empty, Licensing.ParseCid("IID: 9" + Iid.Substring(1) + "\nCID: " + Cid, Iid));
            Assert.Equal(string.Empty, Licensing.ParseCid("CID: " + Cid + "\nIID: " + Iid, Iid));
            Assert.Equal(string.Empty, Licensing.ParseCid(new string('0', 48), Iid));
            Assert.Equal(string.Empty, Licensing.ParseCid(Cid.Substring(1), Iid));
            Assert.Equal(string.Empty, Licensing.ParseCid(Cid, new string('0', 63)));
            Assert.Equal(string.Empty, Licensing.ParseCid(Cid, Iid.Substring(1)));
        }

        [Fact]
        public void ChannelChecksGvlkBeforeVolume()
        {
            Assert.Equal("KMS", Licensing.Channel(new ProductLicenseInfo { ProductKeyChannel = "Volume:GVLK" }));
            Assert.Equal("MAK", Licensing.Channel(new ProductLicenseInfo { ProductKeyChannel = "Volume:MAK" }));
            Assert.Equal("Volume", Licensing.Channel(new ProductLicenseInfo { Description = "Office VOLUME_KMS channel" }));
            Assert.Equal("Tài khoản", Licensing.Channel(new ProductLicenseInfo { IsSubscription = true, ProductKeyChannel = "Retail" }));
        }

        [Fact]
        public void TargetsAreLimitedByStatusChannelAndIid()
        {
            var p = Retail();
            Assert.True(Licensing.ValidTarget(p) && Licensing.Offline(p) && Licensing.CanProxy(p));
            p.LicenseStatus = 1;
            Assert.False(Licensing.ValidTarget(p));
            p = Retail(); p.LicenseIsAddon = true;
            Assert.False(Licensing.ValidTarget(p));
            p = Retail(); p.ActivationId = "not a guid";
            Assert.False(Licensing.ValidTarget(p));
            p = Retail(); p.ProductKeyChannel = "OEM:DM";
            Assert.True(Licensing.Offline(p));
            Assert.False(Licensing.CanProxy(p));
            p = Retail(); p.ProductKeyChannel = "Volume:GVLK";
            Assert.True(Licensing.ValidTarget(p));
            Assert.False(Licensing.Offline(p));
            p = Retail(); p.Name = "Office 365 ProPlus";
            Assert.False(Licensing.Offline(p));
            p = Retail(); p.OfflineInstallationId = string.Empty; p.SupportsPhoneActivation = false;
            Assert.False(Licensing.Offline(p));
        }

        [Fact]
        public void ReviewCodeStopsDetailAndActivate()
        {
            var p = Retail(); p.LicenseStatusReason = 3221549137u;
            Assert.True(Licensing.StopForReview(p.LicenseStatusReason));
            Assert.False(Licensing.Offline(p));
            Assert.Equal("0xC004F051 · Key bị chặn hoặc bị từ chối. Liên hệ bên cấp phép.", Licensing.Detail(p));
            Assert.Equal(Licensing.Detail(p), Licensing.Activate(p, null, false, CancellationToken.None, s => Assert.Fail(s)));
            Assert.Equal("0xC004F014 · Kiểm tra tài khoản Microsoft, bản Windows và giấy phép số.", Licensing.Detail(Retail()));
        }

        [Fact]
        public void SubscriptionsAreParsedPerObject()
        {
            var list = Licensing.Subscriptions("[{\"State\":\"Grace\",\"Product\":\"O365ProPlusRetail\"},{\"ProductName\":\"VisioPro\",\"LicenseState\":\"Licensed\"},{\"Product\":\"Lone\"},{\"State\":\"Unlicensed\"},{'Product'='X1','State'='Odd'}]");
            Assert.Equal(new[] { "O365ProPlusRetail:2", "VisioPro:1", "X1:-1" }, list.Select(x => x.Name + ":" + x.LicenseStatus));
            Assert.All(list, x => Assert.True(x.IsSubscription && !Licensing.ValidTarget(x)));
            Assert.Empty(Licensing.Subscriptions(null));
        }

        [Fact]
        public void MatchNeedsOneRecordWithTheSameKeyTailAndIid()
        {
            var target = Retail();
            Assert.Same(target, Licensing.Match(new[] { target }, Retail(), true));
            Assert.Null(Licensing.Match(new[] { Retail(), Retail() }, target, false));
            var other = Retail(); other.PartialProductKey = "XXXXX";
            Assert.Null(Licensing.Match(new[] { other }, target, false));
            var changed = Retail(); changed.OfflineInstallationId = "9" + Iid.Substring(1);
            Assert.Same(changed, Licensing.Match(new[] { changed }, target, false));
            Assert.Null(Licensing.Match(new[] { changed }, target, true));
            var office = Retail(); office.ClassName = "OfficeSoftwareProtectionProduct";
            Assert.Null(Licensing.Match(new[] { office }, target, false));
        }

        [Fact]
        public void PublicNameHidesEmbeddedKey()
        {
            Assert.Equal("Office 16, Professional Plus", Licensing.PublicName(" Office 16, Professional Plus "));
            Assert.Equal("Sản phẩm Microsoft", Licensing.PublicName("Office ABCDE-FGHIJ-KLMNO-PQRST-UVWXY"));
            Assert.Equal("Sản phẩm Microsoft", Licensing.PublicName("Office <script>"));
            Assert.Equal("Sản phẩm Microsoft", Licensing.PublicName(new string('a', 181)));
        }

        [Fact]
        public void ErrorNamesCodeCancelAndTimeout()
        {
            Assert.Equal("0x80070005 · Kiểm tra quyền quản trị và chính sách của tổ chức.", Licensing.Error(new COMException("denied", unchecked((int)0x80070005))));
            Assert.StartsWith("Đã dừng chờ.", Licensing.Error(new OperationCanceledException()));
            Assert.StartsWith("Quá thời gian chờ.", Licensing.Error(new TimeoutException()));
        }
    }
}
