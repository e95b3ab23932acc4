/*
 * Shared helpers for installing and cleaning up the add-in for the current user: paths, message
 * boxes, file copying, certificate store access, registry registration, and removal of leftover
 * ClickOnce and VSTO state. Registry work is under HKEY_CURRENT_USER, and store cleanup works
 * under LocalApplicationData. The cleanup methods find this add-in's entries by name or URL
 * matching through IsOurVstoUrl, IsOurUninstallEntry and IsPoweName. They catch errors per item,
 * so one locked key or file does not stop the rest of a sweep. RepairClickOnceStore sets the order
 * in which they run.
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
    /// Office reads this key to find and load the add-in; RegisterVsto writes it and Unregister
    /// deletes it.
    /// </summary>
    public const string AddinKey = @"Software\Microsoft\Office\PowerPoint\Addins\BLocPowerPointAddIn";
    /// <summary>
    /// Holds the Url and PublicKey values written by RegisterVsto; Unregister deletes it.
    /// </summary>
    public const string InclusionKey = @"Software\Microsoft\VSTO\Security\Inclusion\ba5e7001-1002-4ff1-ce00-ba5e70010002";

    /// <summary>
    /// TryVstoUninstallStale looks for an earlier manifest in this same folder.
    /// </summary>
    public static string InstallDir()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BLocPPTAddIn");
    }

    public static string ExeDir()
    {
        return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    }

    public static void Tell(string text, MessageBoxIcon icon)
    {
        MessageBox.Show(text, "BLoc", MessageBoxButtons.OK, icon);
    }

    public static void WarnIfPowerPointOpen()
    {
        // The process name has no ".exe"; nothing waits for PowerPoint or closes it.
        Process[] run = Process.GetProcessesByName("POWERPNT");
        if (run == null || run.Length == 0) return;
        Tell("PowerPoint is open.\nClose it, then open it again after this finishes.", MessageBoxIcon.Information);
    }

    /// <summary>
    /// Deletes the Zone.Identifier stream of every file at any depth; a file without the stream
    /// throws, and the empty catch ignores that.
    /// </summary>
    public static void UnblockTree(string root)
    {
        if (!Directory.Exists(root)) return;
        string[] files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
        for (int i = 0; i < files.Length; i++)
        {
            try { File.Delete(files[i] + ":Zone.Identifier"); }
            catch { }
        }
    }

    /// <summary>
    /// Copies recursively with overwrite, skipping .ps1 and .bat files at every depth in any case,
    /// so "Setup.PS1" is left out. Subfolders are recreated even when empty.
    /// </summary>
    public static void CopyTree(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        string[] files = Directory.GetFiles(src);
        for (int i = 0; i < files.Length; i++)
        {
            string name = Path.GetFileName(files[i]);
            string ext = Path.GetExtension(name);
            if (string.Equals(ext, ".ps1", StringComparison.OrdinalIgnoreCase)) continue;
            if (string.Equals(ext, ".bat", StringComparison.OrdinalIgnoreCase)) continue;
            File.Copy(files[i], Path.Combine(dst, name), true);
        }
        string[] dirs = Directory.GetDirectories(src);
        for (int i = 0; i < dirs.Length; i++)
            CopyTree(dirs[i], Path.Combine(dst, Path.GetFileName(dirs[i])));
    }

    public static void AddCert(X509Certificate2 cer, StoreName storeName)
    {
        // Uses the current user's store, so no machine-wide store is touched.
        X509Store store = new X509Store(storeName, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        try
        {
            X509Certificate2Collection found = store.Certificates.Find(
                X509FindType.FindByThumbprint, cer.Thumbprint, false);
            // Adds the certificate only when its thumbprint is not already there, so repeated
            // installs leave one copy.
            if (found == null || found.Count == 0)
                store.Add(cer);
        }
        finally
        {
            store.Close();
        }
    }

    public static void RemoveCert(X509Certificate2 cer, StoreName storeName)
    {
        X509Store store = new X509Store(storeName, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        try
        {
            X509Certificate2Collection found = store.Certificates.Find(
                X509FindType.FindByThumbprint, cer.Thumbprint, false);
            // Removes every certificate with the thumbprint, not just the first.
            for (int i = 0; i < found.Count; i++)
                store.Remove(found[i]);
        }
        finally
        {
            store.Close();
        }
    }

    public static string PublicKeyXml(X509Certificate2 cer)
    {
        string xml = null;
        try
        {
            // ToXmlString(false) exports only the public modulus and exponent. A null key or an
            // exception leads to the fallback below.
            if (cer.PublicKey != null && cer.PublicKey.Key != null)
                xml = cer.PublicKey.Key.ToXmlString(false);
        }
        catch { }

        if (string.IsNullOrEmpty(xml))
            xml = PublicKeyXmlFallback(cer);

        if (string.IsNullOrEmpty(xml))
            throw new InvalidOperationException("Could not read the install certificate.");

        // Strips all whitespace, so "<RSAKeyValue>\r\n  <Modulus>" becomes
        // "<RSAKeyValue><Modulus>", and the stored key is one unbroken string.
        return xml.Replace(" ", "").Replace("\r", "").Replace("\n", "").Replace("\t", "");
    }

    private static string PublicKeyXmlFallback(X509Certificate2 cer)
    {
        try
        {
            // The extension type and method are looked up by name at run time. If the type, method
            // or key is missing, the result is null rather than an exception, and PublicKeyXml
            // then throws its own message.
            Type ext = Type.GetType(
                "System.Security.Cryptography.X509Certificates.RSACertificateExtensions, " +
                "System.Core, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089",
                false);
            if (ext == null) return null;
            MethodInfo get = ext.GetMethod("GetRSAPublicKey", new Type[] { typeof(X509Certificate2) });
            if (get == null) return null;
            object rsa = get.Invoke(null, new object[] { cer });
            if (rsa == null) return null;
            MethodInfo toXml = rsa.GetType().GetMethod("ToXmlString", new Type[] { typeof(bool) });
            if (toXml == null) return null;
            return (string)toXml.Invoke(rsa, new object[] { false });
        }
        catch { return null; }
    }

    public static void RegisterVsto(string vstoPath, string publicKeyXml)
    {
        string uri = new Uri(Path.GetFullPath(vstoPath)).AbsoluteUri;

        RegistryKey addin = Registry.CurrentUser.CreateSubKey(AddinKey);
        addin.SetValue("Description", "PowerPointAddIn2");
        addin.SetValue("FriendlyName", "BLoc PowerPoint Add-in");
        // The value 3 asks Office to load the add-in at startup.
        addin.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
        addin.SetValue("Manifest", uri);
        addin.Close();

        // Pairs the manifest URL with the certificate's public key, so the VSTO runtime can match
        // the signed manifest to this key.
        RegistryKey inclusion = Registry.CurrentUser.CreateSubKey(InclusionKey);
        inclusion.SetValue("Url", uri);
        inclusion.SetValue("PublicKey", publicKeyXml);
        inclusion.Close();
    }

    public static void TryVstoInstall(string vstoPath)
    {
        try
        {
            // The path is fixed to the VSTO 10.0 installer under Common Program Files. If it or
            // the manifest is missing, the method returns without doing anything.
            string vstoExe = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                "Microsoft Shared", "VSTO", "10.0", "VSTOInstaller.exe");
            if (!File.Exists(vstoExe) || !File.Exists(vstoPath)) return;

            string uri = new Uri(Path.GetFullPath(vstoPath)).AbsoluteUri;
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = vstoExe;
            psi.Arguments = "/Install \"" + uri + "\" /Silent";
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            Process p = Process.Start(psi);
            // Waits at most 120000 ms (two minutes); after that the installer may still be running
            // while setup continues.
            if (p != null) { p.WaitForExit(120000); p.Close(); }
        }
        catch { }
    }

    public static void Unregister()
    {
        // Each key is deleted in its own try, so a missing first key does not stop removal of the
        // second.
        try { Registry.CurrentUser.DeleteSubKeyTree(AddinKey); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(InclusionKey); } catch { }
    }

    /// <summary>
    /// Order matters. Stale installs are uninstalled while their Uninstall rows still exist,
    /// because ClearRalridexUninstallKeys deletes those rows. The add-in's store folders are swept
    /// before and again after the cache cleanup.
    /// </summary>
    public static void RepairClickOnceStore()
    {
        TryVstoUninstallStale();
        ClearVstaSolutions();
        ClearRalridexUninstallKeys();
        ClearSideBySidePoweKeys();
        // Passing true deletes matching store folders even when they still hold files, unlike
        // RemoveEmptyPoweFolders.
        RemovePoweFolders(true);
        CleanOnlineAppCache();
        RemovePoweFolders(true);
    }

    // Delete our rows under HKCU\Software\Microsoft\VSTA\Solutions.
    public static void ClearVstaSolutions()
    {
        try
        {
            RegistryKey solutions = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\VSTA\Solutions", true);
            // Missing Solutions key means nothing to clear.
            if (solutions == null) return;
            string[] keys = solutions.GetSubKeyNames();
            for (int i = 0; i < keys.Length; i++)
            {
                try
                {
                    // Each child is opened read-only and closed before the writable parent deletes
                    // it; the match is on its Url value.
                    RegistryKey sol = solutions.OpenSubKey(keys[i], false);
                    if (sol == null) continue;
                    string url = sol.GetValue("Url") as string;
                    sol.Close();
                    if (string.IsNullOrEmpty(url)) continue;
                    if (IsOurVstoUrl(url))
                        solutions.DeleteSubKeyTree(keys[i]);
                }
                catch { }
            }
            solutions.Close();
        }
        catch { }
    }

    public static void CleanOnlineAppCache()
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System), "rundll32.exe");
            // Runs the ClickOnce cache cleanup through rundll32 and waits up to 30000 ms.
            psi.Arguments = "dfshim.dll,CleanOnlineAppCache";
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            Process p = Process.Start(psi);
            if (p != null) { p.WaitForExit(30000); p.Close(); }
        }
        catch { }
    }

    /// <summary>
    /// Uninstalls earlier copies before their records are deleted: first through the manifest in
    /// the install folder, then through every matching Uninstall row that has a UrlUpdateInfo. Rows
    /// matched only by display name, with no URL, are skipped here but still deleted by
    /// ClearRalridexUninstallKeys.
    /// </summary>
    private static void TryVstoUninstallStale()
    {
        try
        {
            string vstoExe = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                "Microsoft Shared", "VSTO", "10.0", "VSTOInstaller.exe");
            if (!File.Exists(vstoExe)) return;

            string localVsto = Path.Combine(InstallDir(), "PowerPointAddIn2.vsto");
            // When called from Main, the new manifest is already copied to this path, so the
            // uninstall targets whatever was registered under that same URL.
            if (File.Exists(localVsto))
                RunVstoUninstall(vstoExe, new Uri(Path.GetFullPath(localVsto)).AbsoluteUri);

            RegistryKey uninstall = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall", false);
            if (uninstall == null) return;
            string[] names = uninstall.GetSubKeyNames();
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    RegistryKey k = uninstall.OpenSubKey(names[i], false);
                    if (k == null) continue;
                    string display = k.GetValue("DisplayName") as string;
                    string url = k.GetValue("UrlUpdateInfo") as string;
                    string uninstallString = k.GetValue("UninstallString") as string;
                    k.Close();
                    if (!IsOurUninstallEntry(display, url, uninstallString))
                        continue;
                    if (!string.IsNullOrEmpty(url))
                        RunVstoUninstall(vstoExe, url);
                }
                catch { }
            }
            uninstall.Close();
        }
        catch { }
    }

    private static void RunVstoUninstall(string exe, string url)
    {
        try
        {
            // A URL containing a double quote would break the quoted argument, so it is skipped.
            if (url.IndexOf('"') >= 0) return;
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = exe;
            psi.Arguments = "/Uninstall \"" + url + "\" /Silent";
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            Process p = Process.Start(psi);
            // Waits at most 60000 ms per uninstall.
            if (p != null) { p.WaitForExit(60000); p.Close(); }
        }
        catch { }
    }

    // Remove leftover Apps & Features rows for our VSTO.
    public static void ClearRalridexUninstallKeys()
    {
        try
        {
            // The parent is opened writable for deletion; each child is opened read-only, only to
            // read its values.
            RegistryKey uninstall = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall", true);
            if (uninstall == null) return;
            string[] names = uninstall.GetSubKeyNames();
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    RegistryKey k = uninstall.OpenSubKey(names[i], false);
                    if (k == null) continue;
                    string display = k.GetValue("DisplayName") as string;
                    string url = k.GetValue("UrlUpdateInfo") as string;
                    string uninstallString = k.GetValue("UninstallString") as string;
                    k.Close();
                    // A row is deleted whether or not the uninstall above succeeded for it.
                    if (IsOurUninstallEntry(display, url, uninstallString))
                        uninstall.DeleteSubKeyTree(names[i]);
                }
                catch { }
            }
            uninstall.Close();
        }
        catch { }
    }

    /// <summary>
    /// Sweeps the per-user ClickOnce side-by-side registry. In the four lists, direct subkeys with
    /// matching names are deleted. Under PackageMetadata, the match is one level deeper, on the
    /// assembly subkeys inside each package key.
    /// </summary>
    public static void ClearSideBySidePoweKeys()
    {
        string sxs = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0";

        string[] poweKeys = new string[]
        {
            sxs + @"\Components",
            sxs + @"\Marks",
            sxs + @"\StateManager\Applications",
            sxs + @"\StateManager\Families"
        };

        for (int k = 0; k < poweKeys.Length; k++)
            DeleteMatchingSubkeys(poweKeys[k], true);

        // Clear the add-in's assembly entries under PackageMetadata.
        try
        {
            RegistryKey meta = Registry.CurrentUser.OpenSubKey(
                sxs + @"\PackageMetadata", true);
            // This return ends only the PackageMetadata part; the four lists above are already
            // swept.
            if (meta == null) return;
            string[] packs = meta.GetSubKeyNames();
            for (int i = 0; i < packs.Length; i++)
            {
                try
                {
                    RegistryKey pack = meta.OpenSubKey(packs[i], true);
                    if (pack == null) continue;
                    string[] asms = pack.GetSubKeyNames();
                    for (int j = 0; j < asms.Length; j++)
                    {
                        // The package key itself is kept even when all its matching children are
                        // removed.
                        if (!IsPoweName(asms[j])) continue;
                        try { pack.DeleteSubKeyTree(asms[j]); } catch { }
                    }
                    pack.Close();
                }
                catch { }
            }
            meta.Close();
        }
        catch { }
    }

    /// <summary>
    /// With poweOnly false every direct subkey would be deleted; each deletion is tried on its own.
    /// </summary>
    private static void DeleteMatchingSubkeys(string relativePath, bool poweOnly)
    {
        try
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(relativePath, true);
            if (key == null) return;
            string[] names = key.GetSubKeyNames();
            for (int i = 0; i < names.Length; i++)
            {
                if (poweOnly && !IsPoweName(names[i])) continue;
                try { key.DeleteSubKeyTree(names[i]); } catch { }
            }
            key.Close();
        }
        catch { }
    }

    // Remove the add-in's files and folders under the per-user Apps\2.0 store.
    public static void RemovePoweFolders(bool deleteNonEmpty)
    {
        try
        {
            string localApps = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Apps", "2.0");
            // No Apps\2.0 folder means no ClickOnce store to clean.
            if (!Directory.Exists(localApps)) return;
            RemovePoweFilesUnder(localApps);
            // Files are removed first, across the whole tree, so matching files inside
            // non-matching folders also go. Folders are removed after that.
            RemovePoweFoldersUnder(localApps, deleteNonEmpty);
        }
        catch { }
    }

    private static void RemovePoweFilesUnder(string dir)
    {
        string[] files;
        // An unreadable folder yields no files, but its subfolders are still tried unless listing
        // them fails too.
        try { files = Directory.GetFiles(dir); }
        catch { files = new string[0]; }
        for (int i = 0; i < files.Length; i++)
        {
            string name = Path.GetFileName(files[i]);
            if (!IsPoweName(name)) continue;
            try { File.Delete(files[i]); }
            catch { }
        }

        string[] dirs;
        try { dirs = Directory.GetDirectories(dir); }
        catch { return; }
        for (int i = 0; i < dirs.Length; i++)
            RemovePoweFilesUnder(dirs[i]);
    }

    /// <summary>
    /// Post-order: children are handled before their parent, so matching folders deep in the tree
    /// are removed first and a non-matching parent is never deleted.
    /// </summary>
    private static void RemovePoweFoldersUnder(string dir, bool deleteNonEmpty)
    {
        string[] dirs;
        try { dirs = Directory.GetDirectories(dir); }
        catch { return; }

        for (int i = 0; i < dirs.Length; i++)
            RemovePoweFoldersUnder(dirs[i], deleteNonEmpty);

        string name = Path.GetFileName(dir);
        if (!IsPoweName(name)) return;

        try
        {
            // When deleteNonEmpty is false, a matching folder holding any file at any depth is
            // kept.
            if (!deleteNonEmpty && DirectoryHasAnyFile(dir))
                return;
            Directory.Delete(dir, true);
        }
        catch { }
    }

    private static bool DirectoryHasAnyFile(string dir)
    {
        try
        {
            if (Directory.GetFiles(dir).Length > 0) return true;
            string[] subs = Directory.GetDirectories(dir);
            for (int i = 0; i < subs.Length; i++)
                if (DirectoryHasAnyFile(subs[i])) return true;
        }
        catch { return true; }
        return false;
    }

    private static bool IsOurVstoUrl(string url)
    {
        // Case-insensitive substring match on either the manifest file name or the install folder
        // name.
        if (string.IsNullOrEmpty(url)) return false;
        return url.IndexOf("PowerPointAddIn2.vsto", StringComparison.OrdinalIgnoreCase) >= 0
            || url.IndexOf("BLocPPTAddIn", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool IsOurUninstallEntry(string display, string url, string uninstall)
    {
        if (!string.IsNullOrEmpty(display)
            && display.IndexOf("BLoc PowerPoint", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        // URL and uninstall command are joined with "|" so one check covers both. A null URL with
        // an uninstall command containing "BLocPPTAddIn" gives "|…BLocPPTAddIn…", which matches.
        string blob = (url ?? "") + "|" + (uninstall ?? "");
        return IsOurVstoUrl(blob);
    }

    private static bool IsPoweName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // Only this add-in's own names, alone or after f_, gc_ or gi_, in any case: in full
        // ("PowerPointAddIn2.vsto") or as the ClickOnce store shortens a long name to its first
        // and last four letters ("powe..vsto_..."). Other apps' names that begin with "powe" do
        // not match.
        return PoweName.IsMatch(name);
    }

    /// <summary>
    /// For example, "f_powe..vsto_abc" matches through the f_ prefix, "powe..vsto" and "_", and
    /// "PowerPointAddIn2.dll" matches through "." after the full name. "powerpoint.exe" fails
    /// because "powe" is not followed by "..".
    /// </summary>
    private static readonly Regex PoweName = new Regex(
        @"^(f_|gc_|gi_)?(powerpointaddin2|powe\.\.(vsto|din2|\.dll))([._]|$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Empty shells only. Do not delete folders that still hold files.
    public static void RemoveEmptyPoweFolders()
    {
        RemovePoweFolders(false);
    }

    public static bool PathIsUnder(string child, string parent)
    {
        // A trailing backslash is added to both, so "C:\AppX" is not counted as under "C:\App".
        // Both are first made full paths, and the comparison ignores case.
        string c = Path.GetFullPath(child).TrimEnd('\\') + "\\";
        string p = Path.GetFullPath(parent).TrimEnd('\\') + "\\";
        return c.StartsWith(p, StringComparison.OrdinalIgnoreCase);
    }
}
