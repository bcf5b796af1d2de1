/*
 * Reads Windows and Office licence records from two WMI classes into ProductLicenseInfo objects
 * and turns their status numbers and error codes into Vietnamese labels and advice. Scan combines
 * those records with Microsoft 365 subscriptions parsed from a PowerShell diagnostic script, and
 * Detail and Report format them. Install and Activate call WMI licensing methods, refresh the
 * service, and then re-read the records. A result is reported as verified only when the re-read
 * record matches the target on Identity, partial key and platform. ValidTarget, Offline, CanProxy,
 * StopForReview and Match decide whether an activation may go ahead. A CID comes either from the
 * user, checked against the current IID, or from VAMT cmdlets run in a 32-bit PowerShell that
 * receives the IID on standard input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ActivationHelper {
static class Licensing
{
    /// <summary>
    /// ReadProduct compares ApplicationID case-insensitively against these. A
    /// SoftwareLicensingProduct row with any other ID is dropped, and an
    /// OfficeSoftwareProtectionProduct row with the Windows ID is dropped.
    /// </summary>
    const string WIN_APP_ID    = "55c92734-d682-4d71-983e-d6ec3f16059f";
    const string OFFICE_APP_ID = "0ff1ce15-a989-479d-af46-f275c6370663";
    const string OFFICE_ALT    = "0ff1ce16-a989-479d-af46-f275c6370663";
    const string Spp = "SoftwareLicensingProduct", Ospp = "OfficeSoftwareProtectionProduct";

    static bool Eq(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Index lookup for LicenseStatus 0 to 6. Any other value, including the -1 that GetPropInt
    /// returns when the status cannot be read, gives the undetermined label.
    /// </summary>
    public static string Status(int n) { string[] a={"Chưa kích hoạt","Đã kích hoạt","Thời gian ân hạn","Cần kích hoạt lại","Cần xác thực","Chế độ thông báo","Ân hạn mở rộng"}; return n<0||n>=a.Length?"Chưa xác định":a[n]; }
    public static string Channel(ProductLicenseInfo p) {
        if (p.IsSubscription) return "Tài khoản";
        // The checks run in order on the upper-cased channel plus description, so "Volume:GVLK"
        // gives KMS before the VOLUME test is reached, and "Volume:MAK" gives MAK. A text that
        // matches none of the words gives the unknown label.
        string z=(p.ProductKeyChannel+" "+p.Description).ToUpperInvariant();
        if (z.Contains("KMSCLIENT")||z.Contains("GVLK")) return "KMS"; if (z.Contains("MAK")) return "MAK"; if (z.Contains("OEM")) return "OEM"; if (z.Contains("RETAIL")) return "Retail"; return z.Contains("VOLUME")?"Volume":"Chưa rõ";
    }
    /// <summary>
    /// Zero gives an empty string, so messages show no code for success. Other values become eight
    /// upper-case hex digits, e.g. 255 gives "0x000000FF".
    /// </summary>
    public static string Code(uint n) { return n==0?string.Empty:"0x"+n.ToString("X8"); }
    public static string Advice(uint n) {
        // Codes that share the same advice are grouped into one case. Zero gets a general check
        // before activating, and any unlisted code gets the default pointer to Microsoft's
        // troubleshooter.
        switch (n) { case 3221549136u: case 3221549584u: case 3221536769u: case 3221544982u: return "Đối chiếu key với đúng phiên bản và kênh cấp phép đã mua."; case 3221549137u: case 3221536771u: return "Key bị chặn hoặc bị từ chối. Liên hệ bên cấp phép."; case 3221536800u: case 3221536801u: case 3221536776u: return "Kiểm tra hạn mức và số thiết bị với Microsoft hoặc quản trị viên."; case 3221549071u: case 3221549585u: return "Nếu đã thay phần cứng, chạy Khắc phục sự cố kích hoạt Windows."; case 2147942523u: case 2147951403u: case 3221549172u: return "Kết nối mạng hoặc VPN của đơn vị rồi kiểm tra máy chủ KMS."; case 3221549112u: case 3221549113u: case 3221549121u: case 3221549122u: return "Liên hệ quản trị viên kiểm tra điều kiện kích hoạt của máy chủ KMS."; case 3221549093u: case 2147942405u: return "Kiểm tra quyền quản trị và chính sách của tổ chức."; case 2147810322u: return "Cập nhật Windows, mở lại Office và kiểm tra tài khoản."; case 2147954429u: case 2147954402u: case 2147954407u: case 3221552131u: return "Kiểm tra mạng và proxy. Xác minh trạng thái trước khi gửi lại."; case 3221549157u: case 3221549156u: case 3221549568u: return "Liên hệ Microsoft để xác minh giấy phép."; case 3221549133u: case 3221549100u: return "Đối chiếu IID hiện tại với CID được cấp cho chính sản phẩm này."; case 2147954575u: case 3221549164u: return "Kiểm tra ngày, múi giờ và đồng bộ đồng hồ trước khi thử lại."; case 3221549076u: case 3221549587u: case 2151641089u: return "Kiểm tra tài khoản Microsoft, bản Windows và giấy phép số."; case 2147749904u: return "Máy không cung cấp lớp cấp phép WMI tương ứng."; case 3221549065u: return "Đã hết thời gian ân hạn. Kiểm tra quyền sử dụng rồi kích hoạt."; case 3221549074u: return "Khởi động lại và dùng trình khắc phục sự cố kích hoạt."; case 0u: return "Kiểm tra phiên bản và kết nối mạng trước khi kích hoạt."; default: return "Đối chiếu mã với trình khắc phục sự cố của Microsoft."; }
    }
    /// <summary>
    /// These twelve codes halt Offline and Activate. Each of them also appears in a case of Advice,
    /// so Detail shows that advice instead of making an attempt.
    /// </summary>
    public static bool StopForReview(uint n) { return n==3221536769u || n==3221536771u || n==3221536800u || n==3221536801u || n==3221549136u || n==3221549137u || n==3221549156u || n==3221549157u || n==3221536776u || n==3221544982u || n==3221549568u || n==3221549584u; }
    public static string NormalizeProductKey(string s) {
        // Two dash-like characters are turned into ASCII hyphens before matching. A null input
        // becomes empty and is then rejected by the pattern.
        string k=(s??"").Trim().Replace('–','-').Replace('‑','-').ToUpperInvariant();
        // Accepts either 25 bare characters or five groups of five separated by hyphens, spaces or
        // tabs. For example "abcde fghij-klmno pqrst-uvwxy" becomes
        // "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY". Anything else returns an empty string.
        if (!Regex.IsMatch(k, @"\A(?:[A-Z0-9]{25}|[A-Z0-9]{5}(?:[- \t]+[A-Z0-9]{5}){4})\z")) return string.Empty;
        k=Regex.Replace(k,@"[- \t]",string.Empty); return string.Join("-",Enumerable.Range(0,5).Select(i=>k.Substring(i*5,5)));
    }
    /// <summary>
    /// Only whitespace and hyphens are removed. Other characters stay, so callers still test the
    /// result with a digit-only pattern.
    /// </summary>
    public static string Digits(string s) { return Regex.Replace(s??string.Empty,"[\\s-]",string.Empty); }
    /// <summary>
    /// A string of only zeros is refused even at a valid length. The length must be exactly 50, 54
    /// or 63 digits.
    /// </summary>
    public static bool IsIid(string s) { return s!=null && s.Any(c=>c!='0') && Regex.IsMatch(s,@"\A(?:[0-9]{50}|[0-9]{54}|[0-9]{63})\z"); }
    public static string ParseCid(string raw,string iid) {
        // Nothing is accepted unless the IID is valid. Null, empty and over-long (more than 8192
        // characters) input also returns an empty string.
        if (!IsIid(iid) || string.IsNullOrEmpty(raw) || raw.Length>8192) return string.Empty;
        string c=Digits(raw); if (c!=new string('0',48) && Regex.IsMatch(c,@"\A[0-9]{48}\z")) return c;
        // The two-line form must have exactly two labelled lines: an installation-ID label first
        // and a confirmation-ID label second. Its IID digits must equal the current IID, so a
        // pasted pair issued for another product is refused.
        var m=Regex.Matches(raw,@"(?im)^[ \t]*(Installation[ \t]*ID|Confirmation[ \t]*ID|IID|CID)[ \t]*[:=]([^\r\n]*)");
        if (m.Count!=2 || !m[0].Groups[1].Value.StartsWith("I",StringComparison.OrdinalIgnoreCase) || !m[1].Groups[1].Value.StartsWith("C",StringComparison.OrdinalIgnoreCase) || Digits(m[0].Groups[2].Value)!=iid) return string.Empty;
        c=Digits(m[1].Groups[2].Value); return c!=new string('0',48) && Regex.IsMatch(c,@"\A[0-9]{48}\z")?c:string.Empty;
    }
    /// <summary>
    /// An activation target must be a WMI row, not a subscription or add-on, with status 0 or 2 to
    /// 6 (not already activated). Its ActivationId must parse as a GUID, because Activate builds
    /// its ID query from that GUID, and it must have a five-character partial key.
    /// </summary>
    public static bool ValidTarget(ProductLicenseInfo p) { Guid g; return p!=null && !p.IsSubscription && !p.LicenseIsAddon && p.LicenseStatus>=0 && p.LicenseStatus<=6 && p.LicenseStatus!=1 && (p.ClassName==Spp||p.ClassName==Ospp) && Guid.TryParse(p.ActivationId,out g) && Regex.IsMatch(p.PartialProductKey??string.Empty,"^[A-Z0-9]{5}$"); }
    /// <summary>
    /// Offline handling is limited to OEM, MAK and Retail channels whose name does not mention 365
    /// or Subscription. KMS and unknown channels are excluded, as are rows without a valid IID or
    /// with a review code.
    /// </summary>
    public static bool Offline(ProductLicenseInfo p) { if (!ValidTarget(p) || !IsIid(p.OfflineInstallationId) || StopForReview(p.LicenseStatusReason)) return false; string c=Channel(p); return (c=="OEM"||c=="MAK"||c=="Retail") && !Regex.IsMatch(p.Name??"","365|Subscription",RegexOptions.IgnoreCase); }
    /// <summary>
    /// Proxy activation through VAMT further excludes OEM, leaving only Retail and MAK.
    /// </summary>
    public static bool CanProxy(ProductLicenseInfo p) { return Offline(p) && (Channel(p)=="Retail"||Channel(p)=="MAK") && p.SupportsPhoneActivation; }
    /// <summary>
    /// HResult is reinterpreted as unsigned so it matches Advice's cases. For example, -2147024891
    /// becomes 2147942405.
    /// </summary>
    public static string Error(Exception ex) { if (ex is OperationCanceledException) return "Đã dừng chờ. Quét lại trước khi thực hiện thao tác tiếp theo."; if (ex is TimeoutException) return "Quá thời gian chờ. Chưa xác nhận kết quả, không tự gửi lại."; uint n=unchecked((uint)ex.HResult); return Code(n)+" · "+Advice(n); }

    // ---------- WMI ----------
    private static string GetNativeSystem32Dir()
    {
        string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
        {
            // 32-bit process on 64-bit OS: use the native System32 via the Sysnative alias.
            string sysnative = Path.Combine(winDir, "Sysnative");
            if (Directory.Exists(sysnative)) return sysnative;
        }
        // This path is used with a 64-bit process, on a 32-bit OS, or when Sysnative is missing.
        // RunProcess and PowerShell use the result, so a 32-bit build still starts the native
        // PowerShell.
        return Path.Combine(winDir, "System32");
    }

    /// <summary>
    /// A property that the class lacks throws on access. These getters turn that, and a null value,
    /// into a default, so a missing field never aborts a scan.
    /// </summary>
    static string GetPropString(ManagementBaseObject obj, string propName)
    {
        try { object v = obj[propName]; return v != null ? Convert.ToString(v) : string.Empty; }
        catch { return string.Empty; }
    }

    static int GetPropInt(ManagementBaseObject obj, string propName, int defaultVal)
    {
        try { object v = obj[propName]; return v != null ? Convert.ToInt32(v) : defaultVal; }
        catch { return defaultVal; }
    }

    static bool GetPropBool(ManagementBaseObject obj, string propName, bool defaultVal)
    {
        try { object v = obj[propName]; return v != null ? Convert.ToBoolean(v) : defaultVal; }
        catch { return defaultVal; }
    }

    /// <summary>
    /// Parsing through long accepts both signed and unsigned text, and the unchecked cast keeps the
    /// low 32 bits, e.g. "-1" gives 4294967295. Unparseable text gives 0, which Detail treats as no
    /// reason.
    /// </summary>
    static uint Number(ManagementBaseObject obj, string prop)
    {
        long l;
        return long.TryParse(GetPropString(obj, prop), out l) ? unchecked((uint)l) : 0U;
    }
    /// <summary>
    /// Falls back to a generic label for empty or over-long names (more than 180 characters), for
    /// characters outside the allowed set, or for any text containing a full 5x5 key pattern. This
    /// keeps a key embedded in a name out of the UI and the report.
    /// </summary>
    public static string PublicName(string s) { return string.IsNullOrWhiteSpace(s) || s.Length>180 || !Regex.IsMatch(s,@"\A[\p{L}0-9\p{M} _\-.,®()\/]+\z") || Regex.IsMatch(s,@"([A-Za-z0-9]{5}-){4}[A-Za-z0-9]{5}")?"Sản phẩm Microsoft":s.Trim(); }
    static ProductLicenseInfo ReadProduct(ManagementObject mo, string cls) {
        string appId=GetPropString(mo,"ApplicationID").Trim(), id=GetPropString(mo,"ID").Trim(), key=GetPropString(mo,"PartialProductKey").Trim().ToUpperInvariant();
        bool win=Eq(appId,WIN_APP_ID);
        if (cls==Spp && !win && !Eq(appId,OFFICE_APP_ID) && !Eq(appId,OFFICE_ALT)) return null;
        if (cls==Ospp && win) return null;
        // A row without an installed five-character key tail is skipped, so every returned record
        // has a partial key.
        if (!Regex.IsMatch(key,"^[A-Z0-9]{5}$")) return null;
        ProductLicenseInfo p=new ProductLicenseInfo { ClassName=cls, IsWindows=win, ApplicationId=appId, ActivationId=id, Name=PublicName(GetPropString(mo,"Name")), Description=GetPropString(mo,"Description"), PartialProductKey=key, ProductKeyChannel=GetPropString(mo,"ProductKeyChannel"), OfflineInstallationId=Digits(GetPropString(mo,"OfflineInstallationId")), LicenseIsAddon=GetPropBool(mo,"LicenseIsAddon",false), LicenseStatus=GetPropInt(mo,"LicenseStatus",-1), LicenseStatusReason=Number(mo,"LicenseStatusReason") };
        // An activated row has its reason cleared, so a leftover code cannot trigger advice or a
        // review stop. Phone support follows from a valid IID. Windows add-ons are dropped, while
        // Office add-ons are kept and later rejected by ValidTarget.
        if (p.LicenseStatus==1) p.LicenseStatusReason=0; p.SupportsPhoneActivation=IsIid(p.OfflineInstallationId); if (win && p.LicenseIsAddon) return null; return p;
    }
    /// <summary>
    /// Each WMI query gets a 15 second timeout.
    /// </summary>
    static ManagementObjectSearcher Search(string query) { var q=new ManagementObjectSearcher(query); q.Options.Timeout=TimeSpan.FromSeconds(15); return q; }
    /// <summary>
    /// Each object is disposed after reading. A missing class throws out of Get, and Scan and
    /// Install catch that.
    /// </summary>
    static List<ProductLicenseInfo> Products(string cls) { var list=new List<ProductLicenseInfo>(); using (var s=Search("SELECT * FROM "+cls+" WHERE PartialProductKey IS NOT NULL")) using (var c=s.Get()) foreach(ManagementObject o in c) using(o){ var p=ReadProduct(o,cls); if(p!=null) list.Add(p);} return list; }
    /// <summary>
    /// Take(2) is enough to tell one match from duplicates, and duplicates count as no match. The
    /// single candidate must also share the partial key and platform. With matchIID it must also
    /// carry an identical valid IID, which guards a deposit against a changed installation.
    /// </summary>
    public static ProductLicenseInfo Match(IEnumerable<ProductLicenseInfo> list,ProductLicenseInfo target,bool matchIID) { if(target==null || string.IsNullOrEmpty(target.ActivationId)) return null; var m=list.Where(x=>Eq(x.Identity,target.Identity)).Take(2).ToList(); if(m.Count!=1)return null; var c=m[0]; return Eq(c.PartialProductKey,target.PartialProductKey) && c.IsWindows==target.IsWindows && (!matchIID || (IsIid(c.OfflineInstallationId) && c.OfflineInstallationId==target.OfflineInstallationId)) ? c : null; }
    /// <summary>
    /// Success means the unique matching record now reports status 1.
    /// </summary>
    public static bool Verified(IEnumerable<ProductLicenseInfo> list,ProductLicenseInfo target) { var p=Match(list,target,false); return p!=null && p.LicenseStatus==1; }

    // ---------- Processes and subscriptions ----------
    static string FindOffice(string name) { foreach (var root in new[]{Environment.SpecialFolder.ProgramFiles,Environment.SpecialFolder.ProgramFilesX86}) foreach (var v in new[]{"Office16","root\\Office16","Office15"}) { string b=Environment.GetFolderPath(root); if(string.IsNullOrEmpty(b))continue; string p=Path.Combine(b,"Microsoft Office",v,name); if(File.Exists(p))return p; } return string.Empty; }
    static CmdResult RunProcess(string exe,string args,int timeout,CancellationToken cancel,string input=null) {
        // Both output streams start reading before input is written and before the wait, so a full
        // pipe cannot stall the child. The input line is followed by closing stdin, which ends the
        // child's ReadLine. On cancellation or timeout the process is killed and
        // OperationCanceledException or TimeoutException is thrown. The streams then get two more
        // seconds to finish.
        var psi=new ProcessStartInfo(exe,args){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=GetNativeSystem32Dir(),RedirectStandardError=true,RedirectStandardOutput=true,RedirectStandardInput=input!=null}; using (var p=new Process{StartInfo=psi}) { cancel.ThrowIfCancellationRequested(); var sw=Stopwatch.StartNew(); p.Start(); var so=p.StandardOutput.ReadToEndAsync(); var se=p.StandardError.ReadToEndAsync(); if(input!=null){p.StandardInput.WriteLine(input);p.StandardInput.Close();} while(!p.WaitForExit(100)){ if(cancel.IsCancellationRequested || sw.ElapsedMilliseconds>timeout){try{p.Kill();p.WaitForExit(1500);}catch{} cancel.ThrowIfCancellationRequested(); throw new TimeoutException();}} if(!Task.WaitAll(new Task[]{so,se},2000)) throw new TimeoutException(); return new CmdResult{ExitCode=p.ExitCode,StdOut=so.Result,StdErr=se.Result};}}
    static string PowerShell() { return Path.Combine(GetNativeSystem32Dir(),"WindowsPowerShell\\v1.0\\powershell.exe"); }
    /// <summary>
    /// Splitting on braces parses each object on its own, and name and state may appear in either
    /// order. For example {"Product":"X","State":"Grace"} adds X with status 2, and unknown states
    /// give -1. Values stop at the first character outside letters, digits, _ . or -, so a name
    /// with spaces is cut short.
    /// </summary>
    public static List<ProductLicenseInfo> Subscriptions(string raw) {
        var list=new List<ProductLicenseInfo>();string name=null,state=null;
        foreach(string block in Regex.Split(raw??string.Empty,"[{}]")) { state=null;name=null; foreach(Match m in Regex.Matches(block,"(?im)[\"']?\\b(Product(?:\\s*Name)?|License\\s*(?:State|Status)|State)[\"']?\\s*[:=]\\s*[\"']?([a-z0-9_.-]+)")) { if(m.Groups[1].Value.StartsWith("Product",StringComparison.OrdinalIgnoreCase)) name=PublicName(m.Groups[2].Value); else state=m.Groups[2].Value.ToUpperInvariant(); if(name!=null && state!=null) { int n=state=="LICENSED"||state=="ACTIVATED"?1:state=="UNLICENSED"||state=="EXPIRED"||state=="DEACTIVATED"?0:state=="GRACE"||state=="INGRACE"?2:-1; list.Add(new ProductLicenseInfo{IsSubscription=true,Name=name,LicenseStatus=n,ClassName="vNext",ActivationId=name,PartialProductKey=string.Empty}); state=null;name=null; } } }
        return list;
    }
    public static ScanResult Scan(CancellationToken cancel) {
        var r=new ScanResult();
        // A failure on the Windows class adds a note. A failure on the Office protection class
        // adds none.
        foreach(string c in new[]{Spp,Ospp}) { cancel.ThrowIfCancellationRequested(); try{r.Items.AddRange(Products(c));}catch(Exception ex){if(c==Spp)r.Notes.Add("WMI không trả dữ liệu. "+Error(ex));}}
        cancel.ThrowIfCancellationRequested();
        string v=FindOffice("vnextdiag.ps1");
        // A non-zero exit counts as an empty list and adds a note. Cancellation is rethrown so it
        // is not reported as an unreadable source.
        if(v!=string.Empty) { try{var sub=RunProcess(PowerShell(),"-NoLogo -NonInteractive -NoProfile -File \""+v+"\" -action list",30000,cancel);var list=sub.ExitCode==0?Subscriptions(sub.StdOut):new List<ProductLicenseInfo>();r.Items.AddRange(list);if(list.Count==0)r.Notes.Add("Chưa xác minh thuê bao. Mở Word → Tệp → Tài khoản.");}catch(OperationCanceledException){throw;}catch(Exception){r.Notes.Add("Không đọc được vNext. Kiểm tra tài khoản Office.");} }
        if(!r.Items.Any(t=>t.IsWindows))r.Notes.Add("Windows chưa trả giấy phép có đuôi key. Xem Cài đặt → Kích hoạt.");
        if(!r.Items.Any(t=>!t.IsWindows))r.Notes.Add("Chưa thấy giấy phép Office. Kiểm tra tài khoản trong Word.");
        // Windows entries come first, then the rest in name order.
        r.Items=r.Items.OrderByDescending(x=>x.IsWindows).ThenBy(x=>x.Name).ToList();return r;
    }
    /// <summary>
    /// The first matching case wins. An unreadable status (below 0) stops before any code advice, a
    /// nonzero reason shows its code and advice, and KMS gets a network hint instead of IID/CID
    /// guidance.
    /// </summary>
    public static string Detail(ProductLicenseInfo p) { if(p==null)return "Chọn một giấy phép trong danh sách để xem hướng xử lý.";if(p.IsSubscription)return "Microsoft 365 · Xác minh tài khoản đã được cấp phép trong Word → Tệp → Tài khoản.";if(p.LicenseIsAddon)return "Thành phần bổ sung. Kiểm tra giấy phép của ứng dụng chính.";if(p.LicenseStatus==1)return "Đã xác nhận giấy phép qua WMI. Không cần kích hoạt lại.";if(p.LicenseStatus<0)return "Chưa đọc được trạng thái giấy phép. Không tự gửi yêu cầu kích hoạt.";if(p.LicenseStatusReason!=0)return Code(p.LicenseStatusReason)+" · "+Advice(p.LicenseStatusReason);return Channel(p)=="KMS"?"Kết nối mạng hoặc VPN của tổ chức. KMS không dùng IID và CID cá nhân.":Advice(0); }
    /// <summary>
    /// The timestamp uses a day/month/year format. Each item gets a platform line, a channel,
    /// status and source line, and its Detail, and the scan notes follow all items. Names pass
    /// through PublicName again.
    /// </summary>
    public static string Report(ScanResult result,DateTime scanned) { var s=new System.Text.StringBuilder("Activation Helper 4.0 · "+scanned.ToString("dd/MM/yyyy HH:mm:ss")+"\r\n");foreach(var x in result.Items){s.AppendLine().AppendLine((x.IsWindows?"Windows":"Office")+" · "+PublicName(x.Name));s.AppendLine(Channel(x)+" | "+Status(x.LicenseStatus)+" | "+(x.IsSubscription?"vNext":"WMI"));s.AppendLine(Detail(x));}foreach(string n in result.Notes)s.AppendLine(n);return s.ToString(); }

    // ---------- Licensing actions ----------
    static uint Call(ManagementObject obj,string method,Dictionary<string,string> args) { using (var p=args==null?null:obj.GetMethodParameters(method)){ if(args!=null) foreach(var kv in args) p[kv.Key]=kv.Value; using(var result=obj.InvokeMethod(method,p,new InvokeMethodOptions{Timeout=TimeSpan.FromSeconds(45)})){ if(result==null || result["ReturnValue"]==null)throw new InvalidOperationException(); return Convert.ToUInt32(result["ReturnValue"]);}} }
    /// <summary>
    /// Chooses the service class that owns the product class, so methods go to the matching
    /// service.
    /// </summary>
    static string Service(string cls) { return cls==Ospp?"OfficeSoftwareProtectionService":"SoftwareLicensingService"; }
    /// <summary>
    /// Only the first service instance is refreshed. Errors are ignored because the re-read that
    /// follows is what decides the result.
    /// </summary>
    static void Refresh(string cls) { try { using(var s=Search("SELECT * FROM "+Service(cls))) using(var c=s.Get()) foreach(ManagementObject o in c) using(o){Call(o,"RefreshLicenseStatus",null); break;}} catch{} }
    /// <summary>
    /// The key must already be in normalised 29-character form. For Office, finding rows under both
    /// services refuses the install, and an InvalidClass error means no Office protection service
    /// exists. Exactly one service instance is required. Afterwards exactly one record of the right
    /// platform must carry the last group, e.g. Substring(24) of "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE" is
    /// "EEEEE". Only the status is reported; nothing is activated here.
    /// </summary>
    public static string Install(bool win,string key,CancellationToken cancel) { if(string.IsNullOrEmpty(key) || NormalizeProductKey(key)!=key || key.Length!=29)return "Key không đúng định dạng."; string cls=Spp; if(!win) { bool hasOffice=Products(Spp).Any(x=>!x.IsWindows); bool hasOspp=false; try{hasOspp=Products(Ospp).Count>0;}catch(ManagementException ex){if(ex.ErrorCode!=ManagementStatus.InvalidClass)throw;} if(hasOffice&&hasOspp)return "Có nhiều dịch vụ Office. Hãy đổi key trong ứng dụng Office tương ứng."; if(hasOspp)cls=Ospp; if(!hasOffice&&!hasOspp&&FindOffice("OSPP.VBS")==string.Empty)return "Chưa tìm thấy Office hỗ trợ cài key. Kiểm tra phiên bản hoặc tài khoản trong Word."; } cancel.ThrowIfCancellationRequested(); using(var s=Search("SELECT * FROM "+Service(cls))) using(var c=s.Get()) { if(c.Count!=1)return "Không xác định được dịch vụ cấp phép."; foreach(ManagementObject o in c) using(o){cancel.ThrowIfCancellationRequested(); uint n=Call(o,"InstallProductKey",new Dictionary<string,string>{{"ProductKey",key}}); if(n!=0)return "Không cài được key. "+Code(n)+" · "+Advice(n);}} Refresh(cls); var after=Products(cls).Where(p=>p.IsWindows==win&&p.PartialProductKey==key.Substring(24)).ToList(); if(after.Count!=1)return "Đã gửi lệnh cài. Chưa xác minh được duy nhất một bản ghi khớp. Kiểm tra phiên bản trước khi tiếp tục."; return "Đã tìm thấy đuôi key mới trên "+after[0].Name+". Trạng thái hiện tại · "+Status(after[0].LicenseStatus)+"."; }
    static string ProxyCID(string iid, CancellationToken cancel) {
        if(!IsIid(iid)) return string.Empty;
        // On a 64-bit OS this step runs in the 32-bit PowerShell host.
        string powerShell=Environment.Is64BitOperatingSystem?Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"SysWOW64\\WindowsPowerShell\\v1.0\\powershell.exe"):PowerShell();
        // The IID arrives on stdin and must match an IID pattern again. Exit codes 2 to 7 each
        // mark a different failed step, and all of them yield no CID. Exactly one VAMT product
        // whose FQDN names this machine and whose IID equals the input is used. A missing CID is
        // requested, and the reply is rechecked against the IID. Inside the 32-bit host,
        // ProgramFiles resolves to the same folder HasVamt checks.
        var r=RunProcess(powerShell,
            "-NoProfile -NoLogo -NonInteractive -Command \"$ErrorActionPreference='Stop'\n"+
            "$WarningPreference='SilentlyContinue'\n$ProgressPreference='SilentlyContinue'\ntry{\n"+
            "$id=[Console]::ReadLine()\nif($id -notmatch '^([0-9]{50}|[0-9]{54}|[0-9]{63})$'){exit 2}\n"+
            "$path=Join-Path ([Environment]::GetFolderPath('ProgramFiles')) 'Windows Kits\\10\\Assessment and Deployment Kit\\VAMT3\\VAMT.psd1'\n"+
            "if(!(Test-Path -LiteralPath $path -PathType Leaf)){exit 3}\n"+
            "Import-Module -Name $path -ErrorAction Stop | Out-Null\n"+
            "$net=[System.Net.NetworkInformation.IPGlobalProperties]::GetIPGlobalProperties()\n"+
            "$hosts=@([Environment]::MachineName,$net.HostName,($net.HostName+'.'+$net.DomainName))\n"+
            "function NumberField($x,$names){\n foreach($n in $names){$f=$x.PSObject.Properties[$n];if($null -ne $f -and $f.Value){return ([string]$f.Value -replace '[\\s-]','')}}\n return ''\n}\n"+
            "$ikeys=@('InstallationId','OfflineInstallationId','IID','InstallationIdentifier')\n"+
            "$ckeys=@('ConfirmationId','OfflineConfirmationId','CID','ConfirmationIdentifier')\n"+
            "$list=@(Get-VamtProduct -DbCommandTimeout 20 | Where-Object {\n $machine=([string]$_.FullyQualifiedDomainName).TrimEnd('.')\n $machine -and ($hosts -contains $machine) -and ((NumberField $_ $ikeys) -ceq $id)\n})\n"+
            "if($list.Count -ne 1){exit 4}\n$cid=NumberField $list[0] $ckeys\n"+
            "if($cid -notmatch '^[0-9]{48}$'){\n $updated=@(Get-VamtConfirmationId -Products $list -ErrorAction Stop)\n if($updated.Count -ne 1 -or (NumberField $updated[0] $ikeys) -cne $id){exit 5}\n $cid=NumberField $updated[0] $ckeys\n}\nif($cid -notmatch '^[0-9]{48}$'){exit 6}\n"+
            "[Console]::WriteLine($cid)\n}catch{exit 7}\"",
            85000,cancel,iid);
        // Only a zero exit with exactly 48 digits on stdout counts.
        string cid=r.StdOut.Trim(); return r.ExitCode==0 && Regex.IsMatch(cid,"^[0-9]{48}$") ? cid : string.Empty;
    }
    /// <summary>
    /// On a 64-bit OS this checks the x86 Program Files folder, the folder the 32-bit host running
    /// ProxyCID resolves ProgramFiles to.
    /// </summary>
    public static bool HasVamt() { string p=Environment.GetFolderPath(Environment.Is64BitOperatingSystem?Environment.SpecialFolder.ProgramFilesX86:Environment.SpecialFolder.ProgramFiles); return !string.IsNullOrWhiteSpace(p) && File.Exists(Path.Combine(p,"Windows Kits\\10\\Assessment and Deployment Kit\\VAMT3\\VAMT.psd1")); }
    /// <summary>
    /// A null cid means online activation, and a non-null cid means depositing that CID for the
    /// target's IID. Progress receives status text for the UI.
    /// </summary>
    public static string Activate(ProductLicenseInfo target,string cid,bool vamt,CancellationToken cancel,Action<string> progress) {
        if(!ValidTarget(target))return "Chưa có mục tiêu phù hợp. Quét lại giấy phép."; if(StopForReview(target.LicenseStatusReason))return Detail(target);
        cancel.ThrowIfCancellationRequested();
        // The proxy path re-reads the live record and requires an unchanged IID, proxy eligibility
        // and the same channel. The VAMT result then replaces any CID the caller passed in.
        if(vamt) { var t=Match(Products(target.ClassName),target,true); if(!CanProxy(t)||Channel(t)!=Channel(target)||!HasVamt())return "Giấy phép không phù hợp hoặc IID đã thay đổi. Quét lại."; progress("Đang kiểm tra bản ghi VAMT của máy này…"); cid=ProxyCID(t.OfflineInstallationId,cancel);if(cid.Length==0)return "Chưa có CID từ VAMT. Kiểm tra bản ghi trên máy và trạng thái yêu cầu trước khi thử lại."; }
        if(cid!=null && (!Offline(target)||cid.Length!=48||ParseCid(cid,target.OfflineInstallationId)!=cid))return "Cần CID hợp lệ cho IID hiện tại.";
        // Rebuilding the ID from the parsed GUID keeps the query string limited to GUID
        // characters.
        Guid id; if(!Guid.TryParse(target.ActivationId,out id))return "Không nhận diện được sản phẩm.";
        progress(cid==null?"Đang kích hoạt sản phẩm đã chọn…":"Đang đối chiếu IID và nộp CID…"); uint rv=0;
        using(var s=Search("SELECT * FROM "+target.ClassName+" WHERE ID='"+id.ToString()+"'")) using(var c=s.Get()) { if(c.Count!=1)return "Giấy phép đã thay đổi hoặc có nhiều bản ghi trùng.";
            // The live row is compared again, including its IID when depositing. An already
            // activated product returns before any method call.
            foreach(ManagementObject o in c) using(o){ var live=ReadProduct(o,target.ClassName); if(live==null || Match(new[]{live},target,cid!=null)==null || Channel(live)!=Channel(target))return "Giấy phép, kênh hoặc IID đã thay đổi. Hãy quét lại."; if(live.LicenseStatus==1)return "Sản phẩm đã được kích hoạt từ trước."; if(!ValidTarget(live)||StopForReview(live.LicenseStatusReason)||cid!=null&&!Offline(live))return Detail(live); cancel.ThrowIfCancellationRequested();
                // A thrown call is turned into its HResult, so verification below still runs and
                // the code is reported.
                try{rv=cid==null?Call(o,"Activate",null):Call(o,"DepositOfflineConfirmationId",new Dictionary<string,string>{{"InstallationId",live.OfflineInstallationId},{"ConfirmationId",cid}});}catch(Exception ex){rv=unchecked((uint)ex.HResult);}
            }
        }
        // Three re-reads, after 300 ms and then 950 ms each, wait on the cancel handle so
        // cancelling stops the wait at once. Success is claimed only when the match shows status
        // 1. Otherwise the call's code is reported first, then the record's reason, then a general
        // rescan hint.
        progress("Đang đọc lại đúng giấy phép vừa xử lý…");Refresh(target.ClassName);ProductLicenseInfo after=null;for(int i=0;i<3;i++){if(cancel.WaitHandle.WaitOne(i==0?300:950))cancel.ThrowIfCancellationRequested(); after=Match(Products(target.ClassName),target,false);if(after!=null&&after.LicenseStatus==1)return "Đã xác minh kích hoạt · "+after.Name;}if(rv!=0)return "Chưa xác minh kích hoạt. "+Code(rv)+" · "+Advice(rv);return after!=null&&after.LicenseStatusReason!=0?"Chưa xác minh kích hoạt. "+Detail(after):"Chưa xác minh kích hoạt. Hãy quét lại trước khi thử tiếp.";
    }
}
}
