/*
 * Two public lists start empty and are filled by callers adding entries directly.
 */
using System.Collections.Generic;

namespace ActivationHelper
{
    // ---- MODEL ----
    sealed class ScanResult
    {
        public List<ProductLicenseInfo> Items = new List<ProductLicenseInfo>();
        public List<string> Notes = new List<string>();
    }
}
