using System.Diagnostics;
using System.Text;
using Microsoft.Win32;

namespace Valvatro.Rede.Bundle;

/// <summary>
/// Configures or repairs Windows' own RDP on Pro editions, without RDP Wrapper.
/// </summary>
internal static class NativeRdpConfigurator
{
    private const string ParametersKey = @"SYSTEM\CurrentControlSet\Services\TermService\Parameters";
    private const string TerminalServerKey = @"SYSTEM\CurrentControlSet\Control\Terminal Server";

    public static bool IsSupportedEdition(out string edition)
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        edition = key?.GetValue("ProductName") as string ?? "Windows";
        // Home edition ids begin with "Core" (Core, CoreSingleLanguage, CoreCountrySpecific...).
        return key?.GetValue("EditionID") is string editionId
            && !editionId.StartsWith("Core", StringComparison.OrdinalIgnoreCase);
    }

    public static NativeRdpResult Configure()
    {
        IsSupportedEdition(out var edition);
        using var parameters = Registry.LocalMachine.CreateSubKey(ParametersKey);
        using var terminalServer = Registry.LocalMachine.CreateSubKey(TerminalServerKey);
        var serviceDll = parameters.GetValue("ServiceDll", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        var backupPath = WriteBackup(serviceDll, terminalServer.GetValue("fDenyTSConnections"));

        // RDP Wrapper points ServiceDll at its rdpwrap.dll; the running service keeps that DLL
        // until Windows restarts.
        var restartRequired = serviceDll?.EndsWith(@"\termsrv.dll", StringComparison.OrdinalIgnoreCase) != true;
        if (restartRequired)
        {
            parameters.SetValue("ServiceDll", @"%SystemRoot%\System32\termsrv.dll", RegistryValueKind.ExpandString);
        }

        terminalServer.SetValue("fDenyTSConnections", 0, RegistryValueKind.DWord);
        // The indirect group name matches the Remote Desktop rules on a Windows in any language.
        Run("netsh.exe", "advfirewall firewall set rule group=\"@FirewallAPI.dll,-28752\" new enable=yes", 0);
        if (restartRequired)
        {
            return new NativeRdpResult(false, true, edition, backupPath);
        }

        // 1056: the service is already running.
        Run("sc.exe", "start TermService", 0, 1056);
        var ready = Run("sc.exe", "query TermService", 0).Contains("RUNNING");
        return new NativeRdpResult(ready, false, edition, backupPath);
    }

    private static string WriteBackup(string? serviceDll, object? denyConnections)
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "GalraNix",
            "Backup");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"rdp-{DateTime.Now:yyyyMMdd-HHmmss}.reg");
        // A missing value is saved as "-", which deletes it again when the file is imported.
        var dll = serviceDll is null
            ? "-"
            : "hex(2):" + string.Join(",", Encoding.Unicode.GetBytes(serviceDll + "\0").Select(b => b.ToString("x2")));
        var deny = denyConnections is int value ? $"dword:{value:x8}" : "-";
        File.WriteAllText(
            path,
            "Windows Registry Editor Version 5.00\r\n\r\n"
            + $"[HKEY_LOCAL_MACHINE\\{ParametersKey}]\r\n\"ServiceDll\"={dll}\r\n\r\n"
            + $"[HKEY_LOCAL_MACHINE\\{TerminalServerKey}]\r\n\"fDenyTSConnections\"={deny}\r\n",
            Encoding.Unicode);
        return path;
    }

    /// <summary>
    /// Runs a Windows tool and returns what it printed; an exit code not in accepted throws.
    /// </summary>
    private static string Run(string fileName, string arguments, params int[] accepted)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (!accepted.Contains(process.ExitCode))
        {
            throw new InvalidOperationException($"{fileName} {arguments} falhou (código {process.ExitCode}): {output.Trim()}");
        }

        return output;
    }
}
