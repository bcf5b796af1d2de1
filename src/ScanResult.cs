/*
 * Two public lists start empty and are filled by callers adding entries directly.
 */
using System.Collections.Generic;

namespace ActivationHelper
{
    sealed class ScanResult
    {
        public List<ProductLicenseInfo> Items = new List<ProductLicenseInfo>();
        public List<string> Notes = new List<string>();
    }

    /// <summary>
    /// One licence record: a WMI row read by Licensing.ReadProduct, or a subscription parsed by
    /// Licensing.Subscriptions.
    /// </summary>
    sealed class ProductLicenseInfo
    {
        public string ClassName, ApplicationId, ActivationId, Name, Description, PartialProductKey, ProductKeyChannel, OfflineInstallationId;
        public bool IsWindows, LicenseIsAddon, SupportsPhoneActivation, IsSubscription;
        public int LicenseStatus;
        public uint LicenseStatusReason;
        /// <summary>
        /// Names one record: its class plus its ActivationId.
        /// </summary>
        public string Identity { get { return ClassName + "|" + ActivationId; } }
    }

    /// <summary>
    /// Exit code and both output streams of a process run by Licensing.RunProcess.
    /// </summary>
    sealed class CmdResult
    {
        public int ExitCode;
        public string StdOut, StdErr;
    }
}
