// Stand-in, not HP's software: the installer that the vendor-site stand-in serves for the HP
// catalog package (sp156586.exe). Run, it installs its Intel Ethernet INF through pnputil, as a
// vendor installer does. Built with mcs and signed with the stand-in "HP Inc." certificate, whose key
// was not kept (README, stand-ins); the catalog's SHA-256 is that of the signed file.
using System;
using System.Diagnostics;
using System.IO;

static class HpEthernetSetup
{
    static int Main()
    {
        string folder = Path.Combine(Path.GetTempPath(), "sp156586-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string inf = Path.Combine(folder, "e1dexpress.inf");
        File.WriteAllText(inf, "[Version]\r\nSignature=\"$WINDOWS NT$\"\r\nClass=Net\r\nProvider=%Intel%\r\nDriverVer=09/12/2024,13.0.14.0\r\n[Manufacturer]\r\n%Intel%=Intel,NTamd64\r\n[Intel.NTamd64]\r\n%E15B8NC.DeviceDesc%=E15B8, PCI\\VEN_8086&DEV_15B8\r\n[Strings]\r\nIntel=\"Intel\"\r\nE15B8NC.DeviceDesc=\"Intel(R) Ethernet Connection (2) I219-V\"\r\n");
        var p = Process.Start(new ProcessStartInfo("pnputil.exe", "/add-driver \"" + inf + "\" /install") { UseShellExecute = false });
        p.WaitForExit();
        Console.WriteLine("HP SoftPaq sp156586: pnputil exit code " + p.ExitCode);
        return p.ExitCode;
    }
}
