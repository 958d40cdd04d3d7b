/*
 * Runs the install and uninstall scripts from a private temp copy through the powershell wrapper
 * in stubs. It checks that the service they register goes through Stopped, Running and Stopped and
 * is then removed. The constructor copies the scripts and the ServiceManager module. PowerShell
 * runs one command and returns its exit code and trimmed standard output.
 */
using System.Diagnostics;

namespace MailPrint.Tests;

// Die Dienst-Skripte, aufgerufen wie MainForm.ServiceActionAsync es tut, über stubs/powershell (pwsh auf PATH).
public class ServiceScriptTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("mailprint-dienst-").FullName;

    public ServiceScriptTests()
    {
        foreach (var file in new[] { "install-service.ps1", "uninstall-service.ps1", "stubs/powershell", "stubs/ServiceManager/ServiceManager.psm1" })
        {
            // Creates stubs and stubs/ServiceManager first, because File.Copy needs the target
            // folder to exist.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_dir, file))!);
            File.Copy(Path.Combine(Sumatra.Repo, file), Path.Combine(_dir, file));
        }
    }

    private (int ExitCode, string Output) PowerShell(string command)
    {
        var psi = new ProcessStartInfo(Path.Combine(_dir, "stubs", "powershell"), $"-NoProfile -NonInteractive {command}")
            { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(psi)!;
        // Standard output is read to the end before WaitForExit so the child cannot stall on a
        // full pipe.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Trim());
    }

    [Fact]
    public void Scripts_RegisterStartStopAndRemoveTheService_AndFailWhereTheyCannot()
    {
        string install   = $"-ExecutionPolicy Bypass -File \"{Path.Combine(_dir, "install-service.ps1")}\"";
        string uninstall = $"-ExecutionPolicy Bypass -File \"{Path.Combine(_dir, "uninstall-service.ps1")}\"";
        string status    = "-Command (Get-Service -Name 'MailPrint').Status";

        Assert.NotEqual(0, PowerShell(install).ExitCode);   // publish/MailPrint.exe fehlt
        // A shell script named MailPrint.exe that sleeps 60 seconds, marked executable, gives the
        // service something to run.
        var exe = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "publish")).FullName, "MailPrint.exe");
        File.WriteAllText(exe, "#!/bin/sh\nexec sleep 60\n");
        File.SetUnixFileMode(exe, (UnixFileMode)0b111_101_101);

        // Once installed, the service exists in state Stopped. It is started again at the end, so
        // uninstall has to deal with a running service.
        Assert.Equal(0, PowerShell(install).ExitCode);
        Assert.Equal("Stopped", PowerShell(status).Output);
        Assert.Equal(0, PowerShell("-Command Start-Service -Name 'MailPrint'").ExitCode);
        Assert.Equal("Running", PowerShell(status).Output);
        Assert.Equal(0, PowerShell("-Command Stop-Service  -Name 'MailPrint' -Force").ExitCode);
        Assert.Equal("Stopped", PowerShell(status).Output);
        Assert.Equal(0, PowerShell("-Command Start-Service -Name 'MailPrint'").ExitCode);

        Assert.Equal(0, PowerShell(uninstall).ExitCode);      // beendet und entfernt den laufenden Dienst
        // Status fails once the service is gone, and a second uninstall fails for the same reason.
        Assert.NotEqual(0, PowerShell(status).ExitCode);
        Assert.NotEqual(0, PowerShell(uninstall).ExitCode);
    }

    public void Dispose() => Directory.Delete(_dir, true);
}
