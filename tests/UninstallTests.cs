/*
 * Installs the add-in, then runs the uninstaller from the install folder or from the customer
 * folder and checks that registration, trust and matching stale entries are removed. Install
 * asserts exit code 0, so a broken installer fails there and not inside the uninstall checks.
 */
using System.IO;
using System.Threading;
using Xunit;
using H = Harness;

public class UninstallTests
{
    private static string Install()
    {
        H.Reset();
        string customer = H.Customer();
        Assert.Equal(0, H.Run(Path.Combine(customer, "Install BLoc.exe")).Item1);
        return customer;
    }

    [Fact]
    public void UninstallFromTheInstallFolderRemovesEverything()
    {
        Install();
        // Uninstall keys are told apart by their update URL, and only the one pointing at the
        // add-in's vsto must go.
        H.Seed(H.UninstallKey + @"\ours", "UrlUpdateInfo", "file:///old/BLocPPTAddIn/PowerPointAddIn2.vsto");
        H.Seed(H.UninstallKey + @"\foreign", "UrlUpdateInfo", "file:///old/Other.vsto");
        Directory.CreateDirectory(Path.Combine(H.AppsDir, "x", "powe..vsto_0000"));
        Directory.CreateDirectory(Path.Combine(H.AppsDir, "x", "powe..tion_0000"));
        bool keptWhileShown = false;

        // The user takes two seconds to press OK; the folder the program runs from stays till then.
        Assert.Equal(0, H.Run(Path.Combine(H.InstallDir, "Uninstall BLoc.exe"),
            () => { Thread.Sleep(2000); keptWhileShown = Directory.Exists(H.InstallDir); }).Item1);

        Assert.False(H.KeyExists(H.AddinKey));
        Assert.False(H.KeyExists(H.InclusionKey));
        Assert.False(H.Trusted(H.StubCert()));
        Assert.False(H.KeyExists(H.UninstallKey + @"\ours"));
        Assert.True(H.KeyExists(H.UninstallKey + @"\foreign"));
        Assert.False(Directory.Exists(Path.Combine(H.AppsDir, "x", "powe..vsto_0000")));
        Assert.True(Directory.Exists(Path.Combine(H.AppsDir, "x", "powe..tion_0000")));
        // The folder must outlast the uninstaller running from it and be gone soon after.
        Assert.True(keptWhileShown);
        Assert.True(H.GoneSoon(H.InstallDir));
    }

    [Fact]
    public void UninstallFromOutsideFindsTheCertificateInAddIn()
    {
        string customer = Install();
        // Trust must still be revoked, which requires finding the certificate in the customer
        // AddIn folder.
        File.Delete(Path.Combine(H.InstallDir, "BLocClickOnce.cer"));

        Assert.Equal(0, H.Run(Path.Combine(customer, "Uninstall BLoc.exe")).Item1);

        Assert.False(H.Trusted(H.StubCert()));
        Assert.False(Directory.Exists(H.InstallDir));
    }
}
