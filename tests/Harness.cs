using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the built exes as their users do, under Mono with stubs/ as the working directory, and
/// reads and clears the registry, certificate stores and local app data of this HOME, which the
/// programs share with the test process.
/// </summary>
internal static class Harness
{
    public static readonly string Root = FindRoot();
    public static readonly string Stubs = Path.Combine(Root, "stubs");
    public static readonly string InstallDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BLocPPTAddIn");
    public static readonly string AppsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", "2.0");
    public const string AddinKey = @"Software\Microsoft\Office\PowerPoint\Addins\BLocPowerPointAddIn";
    public const string InclusionKey = @"Software\Microsoft\VSTO\Security\Inclusion\ba5e7001-1002-4ff1-ce00-ba5e70010002";
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    private static string FindRoot()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return dir;
    }

    /// <summary>Clears what earlier runs left in this HOME, which must be a temporary one.</summary>
    public static void Reset()
    {
        string home = Environment.GetEnvironmentVariable("HOME") ?? "";
        Assert.True(home.StartsWith(Path.GetTempPath()), "Run the tests with HOME set to a fresh temporary folder.");
        foreach (string dir in new[] { InstallDir, AppsDir })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Registry.CurrentUser.DeleteSubKeyTree("Software", false);
        foreach (StoreName name in new[] { StoreName.TrustedPublisher, StoreName.Root })
        {
            X509Store store = new X509Store(name, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.RemoveRange(new X509Certificate2Collection(store.Certificates));
            store.Close();
        }
    }

    /// <summary>A new Customer folder: both built exes and, unless left out, a copy of stubs/AddIn.</summary>
    public static string Customer(bool withAddIn = true)
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        foreach (string exe in new[] { "Install BLoc.exe", "Uninstall BLoc.exe" })
            File.Copy(Path.Combine(Root, "bin", exe), Path.Combine(dir, exe));
        if (withAddIn) CopyTree(Path.Combine(Stubs, "AddIn"), Path.Combine(dir, "AddIn"));
        return dir;
    }

    private static void CopyTree(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (string f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)));
        foreach (string d in Directory.GetDirectories(src)) CopyTree(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    /// <summary>
    /// Runs the exe under Mono and presses Return on each "BLoc" message box until it exits,
    /// calling onBox first while the box is shown. Returns the exit code and what the program and
    /// the stand-ins it started printed.
    /// </summary>
    public static Tuple<int, string> Run(string exe, Action onBox = null)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\"");
        psi.WorkingDirectory = Stubs;
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        using (Process p = Process.Start(psi))
        {
            Task<string> output = p.StandardOutput.ReadToEndAsync();
            DateTime limit = DateTime.Now.AddSeconds(60);
            while (!p.WaitForExit(300))
            {
                if (DateTime.Now > limit) { p.Kill(); Assert.Fail(exe + " did not finish"); }
                foreach (string id in Xdotool("search --name ^BLoc$").Split('\n'))
                    if (id.Trim().Length > 0)
                    {
                        if (onBox != null) onBox();
                        Xdotool("key --window " + id.Trim() + " Return");
                    }
            }
            return Tuple.Create(p.ExitCode, output.Result);
        }
    }

    private static string Xdotool(string args)
    {
        ProcessStartInfo psi = new ProcessStartInfo("xdotool", args);
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        using (Process p = Process.Start(psi))
        {
            string text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return text;
        }
    }

    public static void Seed(string key, string name, string value)
    {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue(name, value);
    }

    public static object Value(string key, string name)
    {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key))
            return k == null ? null : k.GetValue(name);
    }

    public static bool KeyExists(string key)
    {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key)) return k != null;
    }

    public static X509Certificate2 StubCert()
    {
        return new X509Certificate2(Path.Combine(Stubs, "AddIn", "BLocClickOnce.cer"));
    }

    public static bool Trusted(X509Certificate2 cer)
    {
        X509Store store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        try { return store.Certificates.Find(X509FindType.FindByThumbprint, cer.Thumbprint, false).Count > 0; }
        finally { store.Close(); }
    }

    /// <summary>Waits up to ten seconds for a folder to be gone.</summary>
    public static bool GoneSoon(string dir)
    {
        for (int i = 0; i < 50 && Directory.Exists(dir); i++) Thread.Sleep(200);
        return !Directory.Exists(dir);
    }
}
