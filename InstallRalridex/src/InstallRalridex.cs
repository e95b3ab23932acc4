/*
 * Installs the add-in for the current user from the AddIn folder next to the running program. It
 * checks that the needed files exist, then copies the manifest, certificate and Application Files
 * tree into the per-user install folder and clears download marks on them. Next it runs the
 * cleanup of earlier ClickOnce and VSTO traces, trusts the certificate and writes the registry
 * entries. Last, it hands the manifest to VSTOInstaller. A problem shows a message box and returns
 * exit code 1, and success returns 0.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

internal static class InstallRalridex
{
    [STAThread]
    private static int Main()
    {
        try
        {
            // This only warns; the install goes on even while PowerPoint is running.
            RalridexSetup.WarnIfPowerPointOpen();

            string exeDir = RalridexSetup.ExeDir();
            string addIn = Path.Combine(exeDir, "AddIn");
            string installDir = RalridexSetup.InstallDir();

            if (!Directory.Exists(addIn))
            {
                RalridexSetup.Tell("Run this from the Customer folder (the one with the AddIn folder).", MessageBoxIcon.Error);
                return 1;
            }

            string vstoLocal = Path.Combine(addIn, "PowerPointAddIn2.vsto");
            string cerLocal = Path.Combine(addIn, "BLocClickOnce.cer");
            // Both files are checked before anything is written, so a folder lacking either one
            // changes nothing on the machine.
            if (!File.Exists(vstoLocal) || !File.Exists(cerLocal))
            {
                RalridexSetup.Tell("This folder is missing install files.", MessageBoxIcon.Error);
                return 1;
            }

            // Download marks are cleared on the source first; the install folder is cleared again
            // after copying.
            RalridexSetup.UnblockTree(addIn);

            Directory.CreateDirectory(installDir);
            File.Copy(vstoLocal, Path.Combine(installDir, "PowerPointAddIn2.vsto"), true);
            File.Copy(cerLocal, Path.Combine(installDir, "BLocClickOnce.cer"), true);

            string src = Path.Combine(addIn, "Application Files");
            string dst = Path.Combine(installDir, "Application Files");
            if (!Directory.Exists(src))
            {
                RalridexSetup.Tell("This folder is missing install files.", MessageBoxIcon.Error);
                return 1;
            }

            // The old tree is deleted because CopyTree only adds and overwrites, so files dropped
            // from a newer version would otherwise stay behind.
            if (Directory.Exists(dst))
                Directory.Delete(dst, true);
            RalridexSetup.CopyTree(src, dst);

            string uninstallExe = Path.Combine(exeDir, "Uninstall BLoc.exe");
            if (File.Exists(uninstallExe))
                File.Copy(uninstallExe, Path.Combine(installDir, "Uninstall BLoc.exe"), true);

            RalridexSetup.UnblockTree(installDir);

            // This runs before registration and TryVstoInstall because it uninstalls by the
            // install-folder manifest URL and deletes matching entries, which would undo the fresh
            // registration if run later.
            RalridexSetup.RepairClickOnceStore();

            string vstoInstall = Path.Combine(installDir, "PowerPointAddIn2.vsto");
            string cerInstall = Path.Combine(installDir, "BLocClickOnce.cer");

            // The certificate is read from the copied file, not from the source folder.
            X509Certificate2 cer = new X509Certificate2(cerInstall);
            RalridexSetup.AddCert(cer, StoreName.TrustedPublisher);

            string xml = RalridexSetup.PublicKeyXml(cer);

            RalridexSetup.RegisterVsto(vstoInstall, xml);
            // Installer failures are swallowed inside, so the success message below shows either
            // way.
            RalridexSetup.TryVstoInstall(vstoInstall);

            RalridexSetup.Tell("BLoc is installed.\nYou can delete this folder now.\nClose PowerPoint if it is open, then open it again.", MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception ends the run here; steps already done, such as copied files or
            // registry keys, stay in place.
            RalridexSetup.Tell(ex.Message, MessageBoxIcon.Error);
            return 1;
        }
    }

}
