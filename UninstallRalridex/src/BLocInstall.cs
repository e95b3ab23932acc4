/*
 * Removes a per-user PowerPoint VSTO add-in. It removes the add-in's certificate from the user's
 * stores, deletes the add-in's load and trust registry entries, clears leftover ClickOnce, VSTA
 * and Uninstall state and matching store files, and finally deletes the install folder. Main
 * drives that order. The static helper class holds the shared registry paths and the name-matching
 * rules that every cleanup step uses, plus install-side helpers for copying, unblocking, adding
 * certificates, registering and running the VSTO installer. Most cleanup steps catch their own
 * errors so one bad key or file does not stop the rest. Errors that escape, such as a certificate
 * that cannot be read or removed, reach Main's handler.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class RalridexSetup
{
    /// <summary>
    /// Both keys are relative to HKEY_CURRENT_USER. RegisterVsto writes them and Unregister deletes
    /// them with all their subkeys.
    /// </summary>
    public const string AddinKey = @"Software\Microsoft\Office\PowerPoint\Addins\BLocPowerPointAddIn";
    /// <summary>
    /// This is the VSTO inclusion-list entry, which pairs the manifest URL with the publisher's RSA
    /// public key in XML form.
    /// </summary>
    public const string InclusionKey = @"Software\Microsoft\VSTO\Security\Inclusion\ba5e7001-1002-4ff1-ce00-ba5e70010002";

    /// <summary>
    /// This per-user folder under local application data is where TryVstoUninstallStale looks for
    /// the manifest and what Main deletes at the end.
    /// </summary>
    public static string InstallDir()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BLocPPTAddIn");
    }

    /// <summary>
    /// Main uses this folder to find the certificate beside the executable and to decide whether
    /// the install folder can be deleted in-process.
    /// </summary>
    public static string ExeDir()
    {
        return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    }

    public static void Tell(string text, MessageBoxIcon icon)
    {
        MessageBox.Show(text, "BLoc", MessageBoxButtons.OK, icon);
    }

    /// <summary>
    /// Only informs the user. Nothing is closed or waited on, and the steps that follow still run
    /// while PowerPoint is open.
    /// </summary>
    public static void WarnIfPowerPointOpen()
    {
        Process[] procs = Process.GetProcessesByName("POWERPNT");
        if (procs == null || procs.Length == 0) return;
        Tell("PowerPoint is open.\nClose it, then open it again after this finishes.", MessageBoxIcon.Information);
    }

    /// <summary>
    /// Deletes the Zone.Identifier alternate data stream of every file below root, which removes
    /// the downloaded-file mark. A file without that stream throws, and the error is ignored per
    /// file.
    /// </summary>
    public static void UnblockTree(string root)
    {
        if (!Directory.Exists(root)) return;
        string[] files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
        int i;
        for (i = 0; i < files.Length; i++)
        {
            try { File.Delete(files[i] + ":Zone.Identifier"); } catch { }
        }
    }

    /// <summary>
    /// Copies recursively and overwrites existing files, skipping .ps1 and .bat files at every
    /// depth. For example, src\a.dll is copied to dst\a.dll, but src\sub\setup.bat is left out.
    /// </summary>
    public static void CopyTree(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        string[] files = Directory.GetFiles(src);
        int i;
        for (i = 0; i < files.Length; i++)
        {
            string name = Path.GetFileName(files[i]);
            string ext = Path.GetExtension(name);
            if (string.Equals(ext, ".ps1", StringComparison.OrdinalIgnoreCase)) continue;
            if (string.Equals(ext, ".bat", StringComparison.OrdinalIgnoreCase)) continue;
            File.Copy(files[i], Path.Combine(dst, name), true);
        }
        string[] dirs = Directory.GetDirectories(src);
        for (i = 0; i < dirs.Length; i++)
        {
            CopyTree(dirs[i], Path.Combine(dst, Path.GetFileName(dirs[i])));
        }
    }

    /// <summary>
    /// Looks the certificate up by thumbprint first, so running this twice adds it only once. The
    /// store is closed in finally even if Find or Add throws.
    /// </summary>
    public static void AddCert(X509Certificate2 cer, StoreName storeName)
    {
        X509Store store = new X509Store(storeName, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        try
        {
            X509Certificate2Collection found = store.Certificates.Find(
                X509FindType.FindByThumbprint, cer.Thumbprint, false);
            if (found == null || found.Count == 0) store.Add(cer);
        }
        finally { store.Close(); }
    }

    /// <summary>
    /// Removes every certificate in the current-user store whose thumbprint matches; no match is a
    /// no-op. A failure to open the store is not caught here and propagates to the caller.
    /// </summary>
    public static void RemoveCert(X509Certificate2 cer, StoreName storeName)
    {
        X509Store store = new X509Store(storeName, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        try
        {
            X509Certificate2Collection found = store.Certificates.Find(
                X509FindType.FindByThumbprint, cer.Thumbprint, false);
            int i;
            for (i = 0; i < found.Count; i++) store.Remove(found[i]);
        }
        finally { store.Close(); }
    }

    /// <summary>
    /// PublicKey.Key is tried first, and any exception from it is swallowed. If it yields nothing,
    /// the reflection fallback is tried, and if that also fails the method throws. Whitespace is
    /// stripped so the stored value is one compact string, for example "&lt;RSAKeyValue&gt;\n
    /// &lt;Modulus&gt;" becomes "&lt;RSAKeyValue&gt;&lt;Modulus&gt;".
    /// </summary>
    public static string PublicKeyXml(X509Certificate2 cer)
    {
        string xml = null;
        try
        {
            if (cer.PublicKey != null && cer.PublicKey.Key != null)
                xml = cer.PublicKey.Key.ToXmlString(false);
        }
        catch { }
        if (string.IsNullOrEmpty(xml)) xml = PublicKeyXmlFallback(cer);
        if (string.IsNullOrEmpty(xml)) throw new InvalidOperationException("Could not read the install certificate.");
        return xml.Replace(" ", "").Replace("\r", "").Replace("\n", "").Replace("\t", "");
    }

    /// <summary>
    /// Looks up RSACertificateExtensions.GetRSAPublicKey in System.Core by reflection and calls
    /// ToXmlString(false) on its result, so only public parameters are exported. Any missing type,
    /// method or key returns null instead of throwing.
    /// </summary>
    private static string PublicKeyXmlFallback(X509Certificate2 cer)
    {
        try
        {
            Type ext = Type.GetType(
                "System.Security.Cryptography.X509Certificates.RSACertificateExtensions, System.Core, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", false);
            if (ext == null) return null;
            MethodInfo getKey = ext.GetMethod("GetRSAPublicKey", new Type[] { typeof(X509Certificate2) });
            if (getKey == null) return null;
            object key = getKey.Invoke(null, new object[] { cer });
            if (key == null) return null;
            MethodInfo toXml = key.GetType().GetMethod("ToXmlString", new Type[] { typeof(bool) });
            if (toXml == null) return null;
            return (string)toXml.Invoke(key, new object[] { false });
        }
        catch { return null; }
    }

    public static void RegisterVsto(string vstoPath, string publicKeyXml)
    {
        string url = new Uri(Path.GetFullPath(vstoPath)).AbsoluteUri;
        RegistryKey app = Registry.CurrentUser.CreateSubKey(AddinKey);
        app.SetValue("Description", "PowerPointAddIn2");
        app.SetValue("FriendlyName", "BLoc PowerPoint Add-in");
        app.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
        app.SetValue("Manifest", url);
        app.Close();

        RegistryKey incl = Registry.CurrentUser.CreateSubKey(InclusionKey);
        incl.SetValue("Url", url);
        incl.SetValue("PublicKey", publicKeyXml);
        incl.Close();
    }

    /// <summary>
    /// Runs VSTOInstaller silently from Common Program Files. It returns quietly if the installer
    /// or the manifest is missing, waits at most 120 seconds, and ignores the exit code and all
    /// exceptions.
    /// </summary>
    public static void TryVstoInstall(string vstoPath)
    {
        try
        {
            string exe = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                "Microsoft Shared", "VSTO", "10.0", "VSTOInstaller.exe");
            if (!File.Exists(exe) || !File.Exists(vstoPath)) return;
            string url = new Uri(Path.GetFullPath(vstoPath)).AbsoluteUri;
            ProcessStartInfo p = new ProcessStartInfo();
            p.FileName = exe;
            p.Arguments = "/Install \"" + url + "\" /Silent";
            p.CreateNoWindow = true;
            p.UseShellExecute = false;
            Process proc = Process.Start(p);
            if (proc != null) { proc.WaitForExit(120000); proc.Close(); }
        }
        catch { }
    }

    /// <summary>
    /// Each deletion has its own try, so a missing add-in key does not stop the inclusion key from
    /// being deleted.
    /// </summary>
    public static void Unregister()
    {
        try { Registry.CurrentUser.DeleteSubKeyTree(AddinKey); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(InclusionKey); } catch { }
    }

    /// <summary>Clears stale ClickOnce/VSTA/Uninstall state from an old BLoc.</summary>
    public static void RepairClickOnceStore()
    {
        // This runs before ClearRalridexUninstallKeys because it reads UrlUpdateInfo from the same
        // Uninstall entries that method deletes.
        TryVstoUninstallStale();
        ClearVstaSolutions();
        ClearRalridexUninstallKeys();
        ClearSideBySidePoweKeys();
        // The store folders are scanned once before and once after the online cache cleanup, so
        // matching files or folders still present after that cleanup are also removed.
        RemovePoweFolders(true);
        CleanOnlineAppCache();
        RemovePoweFolders(true);
    }

    /// <summary>
    /// Deletes each VSTA solution subkey whose Url names this add-in. The child is opened read-only
    /// and closed before the parent deletes its tree, and a failure on one child skips only that
    /// child.
    /// </summary>
    public static void ClearVstaSolutions()
    {
        try
        {
            RegistryKey solutions = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\VSTA\Solutions", true);
            if (solutions == null) return;
            string[] names = solutions.GetSubKeyNames();
            int i;
            for (i = 0; i < names.Length; i++)
            {
                try
                {
                    RegistryKey sub = solutions.OpenSubKey(names[i], false);
                    if (sub == null) continue;
                    string url = sub.GetValue("Url") as string;
                    sub.Close();
                    if (string.IsNullOrEmpty(url)) continue;
                    if (IsOurVstoUrl(url)) solutions.DeleteSubKeyTree(names[i]);
                }
                catch { }
            }
            solutions.Close();
        }
        catch { }
    }

    /// <summary>
    /// Runs rundll32 with dfshim.dll's CleanOnlineAppCache entry, which clears the per-user
    /// ClickOnce online application cache. It waits at most 30 seconds and ignores failures.
    /// </summary>
    public static void CleanOnlineAppCache()
    {
        try
        {
            ProcessStartInfo p = new ProcessStartInfo();
            p.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "rundll32.exe");
            p.Arguments = "dfshim.dll,CleanOnlineAppCache";
            p.CreateNoWindow = true;
            p.UseShellExecute = false;
            Process proc = Process.Start(p);
            if (proc != null) { proc.WaitForExit(30000); proc.Close(); }
        }
        catch { }
    }

    /// <summary>
    /// Uninstalls through VSTOInstaller from two sources. The first is the manifest in the install
    /// folder, if it still exists. The second is every Uninstall entry that IsOurUninstallEntry
    /// matches and that has a UrlUpdateInfo. An entry matched only by its display name, with no
    /// URL, is skipped here but still deleted later by ClearRalridexUninstallKeys.
    /// </summary>
    private static void TryVstoUninstallStale()
    {
        try
        {
            string exe = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                "Microsoft Shared", "VSTO", "10.0", "VSTOInstaller.exe");
            if (!File.Exists(exe)) return;

            string vstoPath = Path.Combine(InstallDir(), "PowerPointAddIn2.vsto");
            if (File.Exists(vstoPath)) RunVstoUninstall(exe, new Uri(Path.GetFullPath(vstoPath)).AbsoluteUri);

            RegistryKey uninstall = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", false);
            if (uninstall == null) return;
            string[] keys = uninstall.GetSubKeyNames();
            int i;
            for (i = 0; i < keys.Length; i++)
            {
                try
                {
                    RegistryKey sub = uninstall.OpenSubKey(keys[i], false);
                    if (sub == null) continue;
                    string display = sub.GetValue("DisplayName") as string;
                    string url = sub.GetValue("UrlUpdateInfo") as string;
                    string uninstallString = sub.GetValue("UninstallString") as string;
                    sub.Close();
                    if (!IsOurUninstallEntry(display, url, uninstallString)) continue;
                    if (!string.IsNullOrEmpty(url)) RunVstoUninstall(exe, url);
                }
                catch { }
            }
            uninstall.Close();
        }
        catch { }
    }

    /// <summary>
    /// Double quotes inside the URL become %22 so they cannot close the quoted argument early, and
    /// a null URL becomes an empty string. The method waits at most 60 seconds.
    /// </summary>
    private static void RunVstoUninstall(string exe, string url)
    {
        try
        {
            ProcessStartInfo p = new ProcessStartInfo();
            p.FileName = exe;
            p.Arguments = "/Uninstall \"" + (url ?? "").Replace("\"", "%22") + "\" /Silent";
            p.CreateNoWindow = true;
            p.UseShellExecute = false;
            Process proc = Process.Start(p);
            if (proc != null) { proc.WaitForExit(60000); proc.Close(); }
        }
        catch { }
    }

    /// <summary>
    /// Uses the same three values and matching rule as TryVstoUninstallStale, but opens the
    /// Uninstall key writable and deletes each matching entry with all its subkeys.
    /// </summary>
    public static void ClearRalridexUninstallKeys()
    {
        try
        {
            RegistryKey uninstall = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall", true);
            if (uninstall == null) return;
            string[] keys = uninstall.GetSubKeyNames();
            int i;
            for (i = 0; i < keys.Length; i++)
            {
                try
                {
                    RegistryKey sub = uninstall.OpenSubKey(keys[i], false);
                    if (sub == null) continue;
                    string display = sub.GetValue("DisplayName") as string;
                    string url = sub.GetValue("UrlUpdateInfo") as string;
                    string uninstallString = sub.GetValue("UninstallString") as string;
                    sub.Close();
                    if (IsOurUninstallEntry(display, url, uninstallString)) uninstall.DeleteSubKeyTree(keys[i]);
                }
                catch { }
            }
            uninstall.Close();
        }
        catch { }
    }

    /// <summary>
    /// Cleans the per-user ClickOnce deployment store under Software\Classes. In the four scanned
    /// keys the matching names are direct children; under PackageMetadata they sit one level
    /// deeper, so each child there is opened and its own children are checked.
    /// </summary>
    public static void ClearSideBySidePoweKeys()
    {
        string root = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0";
        string[] scans = {
            root + @"\Components",
            root + @"\Marks",
            root + @"\StateManager\Applications",
            root + @"\StateManager\Families"
        };
        int si;
        for (si = 0; si < scans.Length; si++)
        {
            DeleteMatchingSubkeys(scans[si], true);
        }

        try
        {
            RegistryKey meta = Registry.CurrentUser.OpenSubKey(root + @"\PackageMetadata", true);
            if (meta == null) return;
            string[] names = meta.GetSubKeyNames();
            int i;
            for (i = 0; i < names.Length; i++)
            {
                try
                {
                    RegistryKey sub = meta.OpenSubKey(names[i], true);
                    if (sub == null) continue;
                    string[] inner = sub.GetSubKeyNames();
                    int j;
                    for (j = 0; j < inner.Length; j++)
                    {
                        if (IsPoweName(inner[j]))
                        {
                            try { sub.DeleteSubKeyTree(inner[j]); } catch { }
                        }
                    }
                    sub.Close();
                }
                catch { }
            }
            meta.Close();
        }
        catch { }
    }

    /// <summary>
    /// When poweOnly is false, every child key would be deleted; every call here passes true.
    /// </summary>
    private static void DeleteMatchingSubkeys(string relativePath, bool poweOnly)
    {
        try
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(relativePath, true);
            if (key == null) return;
            string[] names = key.GetSubKeyNames();
            int i;
            for (i = 0; i < names.Length; i++)
            {
                if (!poweOnly || IsPoweName(names[i]))
                {
                    try { key.DeleteSubKeyTree(names[i]); } catch { }
                }
            }
            key.Close();
        }
        catch { }
    }

    /// <summary>
    /// The root is %LOCALAPPDATA%\Apps\2.0, the per-user ClickOnce application store. If it does
    /// not exist, nothing is done.
    /// </summary>
    public static void RemovePoweFolders(bool deleteNonEmpty)
    {
        try
        {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Apps", "2.0");
            if (!Directory.Exists(root)) return;
            // Matching files are removed across the whole tree before folders are judged. This
            // way, when deleteNonEmpty is false, a folder that held only matching files can count
            // as empty.
            RemovePoweFilesUnder(root);
            RemovePoweFoldersUnder(root, deleteNonEmpty);
        }
        catch { }
    }

    private static void RemovePoweFilesUnder(string dir)
    {
        string[] files;
        try { files = Directory.GetFiles(dir); } catch { files = new string[0]; }
        int i;
        for (i = 0; i < files.Length; i++)
        {
            string name = Path.GetFileName(files[i]);
            if (IsPoweName(name))
            {
                try { File.Delete(files[i]); } catch { }
            }
        }
        string[] subs;
        try { subs = Directory.GetDirectories(dir); } catch { return; }
        for (i = 0; i < subs.Length; i++) RemovePoweFilesUnder(subs[i]);
    }

    /// <summary>
    /// Works post-order, handling children before their parent, so nested matching folders are gone
    /// before the parent is checked. A folder is deleted only if its own name matches, so the
    /// Apps\2.0 root is never removed.
    /// </summary>
    private static void RemovePoweFoldersUnder(string dir, bool deleteNonEmpty)
    {
        string[] subs;
        try { subs = Directory.GetDirectories(dir); } catch { return; }
        int i;
        for (i = 0; i < subs.Length; i++) RemovePoweFoldersUnder(subs[i], deleteNonEmpty);

        string name = Path.GetFileName(dir);
        if (!IsPoweName(name)) return;
        try
        {
            // With deleteNonEmpty false, a matching folder is kept if any file remains anywhere
            // below it. Otherwise it is deleted recursively along with any empty subfolders.
            if (!deleteNonEmpty && DirectoryHasAnyFile(dir)) return;
            Directory.Delete(dir, true);
        }
        catch { }
    }

    /// <summary>
    /// A read error counts as containing a file, so a folder that cannot be listed is kept rather
    /// than deleted.
    /// </summary>
    private static bool DirectoryHasAnyFile(string dir)
    {
        try
        {
            if (Directory.GetFiles(dir).Length > 0) return true;
            string[] subs = Directory.GetDirectories(dir);
            int i;
            for (i = 0; i < subs.Length; i++)
            {
                if (DirectoryHasAnyFile(subs[i])) return true;
            }
        }
        catch { return true; }
        return false;
    }

    /// <summary>
    /// Case-insensitive substring test for either the manifest file name or the install folder
    /// name, so both file URIs and uninstall command lines match.
    /// </summary>
    private static bool IsOurVstoUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        if (url.IndexOf("PowerPointAddIn2.vsto", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        if (url.IndexOf("BLocPPTAddIn", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <summary>
    /// The URL and uninstall string are joined with "|" so that one substring check covers both,
    /// and nulls are treated as empty. A display name containing "BLoc PowerPoint" matches on its
    /// own.
    /// </summary>
    private static bool IsOurUninstallEntry(string display, string url, string uninstall)
    {
        if (!string.IsNullOrEmpty(display) && display.IndexOf("BLoc PowerPoint", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        string all = (url ?? "") + "|" + (uninstall ?? "");
        return IsOurVstoUrl(all);
    }

    /// <summary>
    /// Matches this add-in's own names, alone or after f_, gc_ or gi_: in full
    /// ("PowerPointAddIn2.vsto") or as the ClickOnce store shortens a long name to its first and
    /// last four letters ("powe..vsto_...", "powe...dll_...", "powe..din2_..."). Other apps whose
    /// names also begin with "powe" do not match.
    /// </summary>
    private static bool IsPoweName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        return PoweName.IsMatch(name);
    }

    /// <summary>
    /// The name must be followed by ".", "_" or the end of the string. So "gc_powe..vsto_ab12" and
    /// "PowerPointAddIn2.dll" match, while "powerpointaddin20" fails because "0" follows.
    /// </summary>
    private static readonly Regex PoweName = new Regex(
        @"^(f_|gc_|gi_)?(powerpointaddin2|powe\.\.(vsto|din2|\.dll))([._]|$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Uses the non-forcing mode, which still deletes matching files first but keeps any matching
    /// folder that contains other files.
    /// </summary>
    public static void RemoveEmptyPoweFolders()
    {
        RemovePoweFolders(false);
    }

    /// <summary>
    /// A trailing backslash is added to both paths, so C:\A\BLocPPTAddIn2 is not treated as under
    /// C:\A\BLocPPTAddIn. Equal paths count as under, and the comparison ignores case.
    /// </summary>
    public static bool PathIsUnder(string child, string parent)
    {
        string c = Path.GetFullPath(child).TrimEnd('\\') + "\\";
        string p = Path.GetFullPath(parent).TrimEnd('\\') + "\\";
        return c.StartsWith(p, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Entry point of the uninstaller. Returns 0 on success and 1 after showing an error.
/// </summary>
internal static class UninstallRalridex
{
    [STAThread]
    private static int Main()
    {
        try
        {
            RalridexSetup.WarnIfPowerPointOpen();
            string install = RalridexSetup.InstallDir();

            // The certificate is looked for in the install folder, then in an AddIn subfolder
            // beside the executable, then beside the executable itself; the first one found wins.
            // If none exists, certificate removal is skipped.
            string cerPath = Path.Combine(install, "BLocClickOnce.cer");
            if (!File.Exists(cerPath))
            {
                string beside = Path.Combine(RalridexSetup.ExeDir(), "AddIn", "BLocClickOnce.cer");
                if (File.Exists(beside)) cerPath = beside;
                else
                {
                    beside = Path.Combine(RalridexSetup.ExeDir(), "BLocClickOnce.cer");
                    if (File.Exists(beside)) cerPath = beside;
                }
            }
            if (File.Exists(cerPath))
            {
                X509Certificate2 cer = new X509Certificate2(cerPath);
                // The file is loaded only to get its thumbprint. Matching copies are removed from
                // both the current user's TrustedPublisher and Root stores.
                RalridexSetup.RemoveCert(cer, StoreName.TrustedPublisher);
                RalridexSetup.RemoveCert(cer, StoreName.Root);
            }

            // Registry and ClickOnce cleanup run before the install folder is deleted, because
            // TryVstoUninstallStale reads the manifest from that folder.
            RalridexSetup.Unregister();
            RalridexSetup.RepairClickOnceStore();

            RalridexSetup.Tell("BLoc was removed.\nClose PowerPoint if it is open.", MessageBoxIcon.Information);
            if (Directory.Exists(install))
            {
                string exeDir = RalridexSetup.ExeDir();
                // A process cannot delete the folder it runs from, so a delayed shell command is
                // used in that case. Otherwise the folder is deleted directly, and failures are
                // ignored.
                if (RalridexSetup.PathIsUnder(exeDir, install))
                {
                    ProcessStartInfo p = new ProcessStartInfo();
                    p.FileName = "cmd.exe";
                    // The ping sends two echoes about a second apart, so rd starts roughly one
                    // second later, after this process has exited and released the folder it runs
                    // from. The child is not waited on, and it is started after the success
                    // message has been dismissed.
                    p.Arguments = "/c ping 127.0.0.1 -n 2 >nul & rd /s /q \"" + install + "\"";
                    p.CreateNoWindow = true;
                    p.UseShellExecute = false;
                    Process.Start(p);
                }
                else
                {
                    try { Directory.Delete(install, true); } catch { }
                }
            }

            return 0;
        }
        catch (Exception ex)
        {
            // Any exception that escapes is shown to the user, and the process exits with code 1.
            RalridexSetup.Tell(ex.Message, MessageBoxIcon.Error);
            return 1;
        }
    }
}
