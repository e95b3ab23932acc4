/*
 * Runs the installer executable on a freshly built customer folder and checks its effects on disk
 * and in the registry. The success test plants stale files, registry keys and cache folders, some
 * belonging to the add-in and some foreign. It then runs the installer once and expects copied
 * files, registration, trust and a silent install command, with only the add-in's stale entries
 * gone. The failure test tries three broken customer folders and expects exit code 1 with nothing
 * installed.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;
using H = Harness;

public class InstallTests
{
    /// <summary>
    /// Component keys are seeded here, and only the one named after the add-in's vsto file must be
    /// deleted.
    /// </summary>
    private const string Sxs = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0\Components";
    private const string Solutions = @"Software\Microsoft\VSTA\Solutions";

    [Fact]
    public void InstallCopiesRegistersTrustsAndClearsStaleState()
    {
        H.Reset();
        string customer = H.Customer();
        string version = Path.Combine(customer, "AddIn", "Application Files", "PowerPointAddIn2_1_0_0_0");
        // Scripts placed in the source version folder must not reach the installed copy.
        File.WriteAllText(Path.Combine(version, "setup.ps1"), "");
        File.WriteAllText(Path.Combine(version, "setup.bat"), "");
        // A leftover from an earlier install that must be gone after the run.
        string oldFile = Path.Combine(H.InstallDir, "Application Files", "old.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(oldFile));
        File.WriteAllText(oldFile, "");
        // Each stale entry has a foreign twin, so a cleanup that matched too broadly would fail
        // the matching KeyExists check below.
        H.Seed(H.UninstallKey + @"\ours", "DisplayName", "BLoc PowerPoint Add-in");
        H.Seed(H.UninstallKey + @"\foreign", "DisplayName", "Other Add-in");
        H.Seed(Solutions + @"\ours", "Url", "file:///old/PowerPointAddIn2.vsto");
        H.Seed(Solutions + @"\foreign", "Url", "file:///old/Other.vsto");
        H.Seed(Sxs + @"\powerpointaddin2.vsto_0000", "x", "");
        H.Seed(Sxs + @"\powe..tion_0000", "x", "");
        Directory.CreateDirectory(Path.Combine(H.AppsDir, "x", "powe..vsto_0000"));
        Directory.CreateDirectory(Path.Combine(H.AppsDir, "x", "powertool.exe_0000"));

        Tuple<int, string> run = H.Run(Path.Combine(customer, "Install BLoc.exe"));

        Assert.Equal(0, run.Item1);
        string vsto = Path.Combine(H.InstallDir, "PowerPointAddIn2.vsto");
        // Registry values and the command line must use the file URI of the installed manifest,
        // not the customer folder path.
        string uri = new Uri(vsto).AbsoluteUri;
        Assert.True(File.Exists(vsto));
        Assert.True(File.Exists(Path.Combine(H.InstallDir, "BLocClickOnce.cer")));
        Assert.True(File.Exists(Path.Combine(H.InstallDir, "Uninstall BLoc.exe")));
        string copied = Path.Combine(H.InstallDir, "Application Files", "PowerPointAddIn2_1_0_0_0");
        Assert.True(File.Exists(Path.Combine(copied, "PowerPointAddIn2.dll.manifest")));
        Assert.False(File.Exists(Path.Combine(copied, "setup.ps1")));
        Assert.False(File.Exists(Path.Combine(copied, "setup.bat")));
        Assert.False(File.Exists(oldFile));

        Assert.Equal(uri, H.Value(H.AddinKey, "Manifest"));
        Assert.Equal(3, H.Value(H.AddinKey, "LoadBehavior"));
        Assert.Equal(uri, H.Value(H.InclusionKey, "Url"));
        X509Certificate2 cer = H.StubCert();
        // The expected value is base64 modulus then exponent inside RSAKeyValue, so a change in
        // encoding or element order fails.
        RSAParameters key = ((RSA)cer.PublicKey.Key).ExportParameters(false);
        string xml = (string)H.Value(H.InclusionKey, "PublicKey");
        Assert.Equal("<RSAKeyValue><Modulus>" + Convert.ToBase64String(key.Modulus) + "</Modulus><Exponent>"
            + Convert.ToBase64String(key.Exponent) + "</Exponent></RSAKeyValue>", xml);
        Assert.True(H.Trusted(cer));
        Assert.Contains("VSTOInstaller.exe /Install " + uri + " /Silent", run.Item2);

        Assert.False(H.KeyExists(H.UninstallKey + @"\ours"));
        Assert.True(H.KeyExists(H.UninstallKey + @"\foreign"));
        Assert.False(H.KeyExists(Solutions + @"\ours"));
        Assert.True(H.KeyExists(Solutions + @"\foreign"));
        Assert.False(H.KeyExists(Sxs + @"\powerpointaddin2.vsto_0000"));
        Assert.True(H.KeyExists(Sxs + @"\powe..tion_0000"));
        Assert.False(Directory.Exists(Path.Combine(H.AppsDir, "x", "powe..vsto_0000")));
        Assert.True(Directory.Exists(Path.Combine(H.AppsDir, "x", "powertool.exe_0000")));
    }

    [Fact]
    public void InstallFailsWithoutItsFilesOrWithABadCertificate()
    {
        H.Reset();
        // Must fail before anything is created under the install folder.
        Assert.Equal(1, H.Run(Path.Combine(H.Customer(false), "Install BLoc.exe")).Item1);
        Assert.False(Directory.Exists(H.InstallDir));

        string noCert = H.Customer();
        File.Delete(Path.Combine(noCert, "AddIn", "BLocClickOnce.cer"));
        Assert.Equal(1, H.Run(Path.Combine(noCert, "Install BLoc.exe")).Item1);
        Assert.False(Directory.Exists(H.InstallDir));

        // For an unreadable certificate, only the absence of the add-in key is required.
        string badCert = H.Customer();
        File.WriteAllText(Path.Combine(badCert, "AddIn", "BLocClickOnce.cer"), "not a certificate");
        Assert.Equal(1, H.Run(Path.Combine(badCert, "Install BLoc.exe")).Item1);
        Assert.False(H.KeyExists(H.AddinKey));
    }
}
