/*
 * Drives NativeRdpConfigurator against a registry and command-line tools that the tests control.
 * The static constructor points Mono's registry at a fresh folder and puts the stubs folder first
 * on PATH, so sc.exe and netsh.exe resolve to the tools in stubs/. Each test instance sets its own
 * state folder and log through STUBS_STATE and STUBS_LOG, and the assertions read files in that
 * folder, such as "firewall" and "TermService", to learn which commands ran. Seed writes the
 * edition and RDP values a test starts from. The registry folder is shared by all tests in the
 * process, so every test seeds the values it relies on.
 */
using System.Text;
using Microsoft.Win32;

namespace Valvatro.Rede.Bundle.Tests;

/// <summary>
/// Runs against Mono's registry in a fresh folder and the sc.exe and netsh.exe stand-ins of stubs/.
/// </summary>
public sealed class NativeRdpConfiguratorTests : IDisposable
{
    private const string ParametersKey = @"SYSTEM\CurrentControlSet\Services\TermService\Parameters";
    private const string TerminalServerKey = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
    private readonly string _state = Stubs.NewTemporaryDirectory();

    static NativeRdpConfiguratorTests()
    {
        // Mono reads MONO_REGISTRY_PATH once, at the first registry access.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Stubs.NewTemporaryDirectory());
        // Prepending gives the stubs folder priority over real tools of the same name.
        Environment.SetEnvironmentVariable("PATH", Stubs.Directory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public NativeRdpConfiguratorTests()
    {
        // Set in the instance constructor because xUnit creates a new instance for each test,
        // giving each test its own state folder.
        Environment.SetEnvironmentVariable("STUBS_STATE", _state);
        Environment.SetEnvironmentVariable("STUBS_LOG", Path.Combine(_state, "log"));
    }

    public void Dispose() => Directory.Delete(_state, recursive: true);

    [Fact]
    public void HomeEditionIsRefusedAndNamed()
    {
        // EditionID "Core" is the id IsSupportedEdition rejects. The ServiceDll value plays no
        // part in this test.
        Seed("Core", "Windows 10 Home", @"%SystemRoot%\System32\termsrv.dll");

        Assert.False(NativeRdpConfigurator.IsSupportedEdition(out var edition));
        Assert.Equal("Windows 10 Home", edition);
    }

    [Fact]
    public void ProEditionWithRdpWrapperIsRepairedAndNeedsRestart()
    {
        Seed("Professional", "Windows 10 Pro", @"%ProgramFiles%\RDP Wrapper\rdpwrap.dll");
        Assert.True(NativeRdpConfigurator.IsSupportedEdition(out _));

        var result = NativeRdpConfigurator.Configure();

        // A ServiceDll that does not end in termsrv.dll means a restart is needed, so Configure
        // returns before starting the service and reports not ready.
        Assert.False(result.Ready);
        Assert.True(result.RestartRequired);
        Assert.Equal("Windows 10 Pro", result.WindowsEdition);
        using (var parameters = Registry.LocalMachine.OpenSubKey(ParametersKey)!)
        {
            Assert.Equal(@"%SystemRoot%\System32\termsrv.dll", parameters.GetValue("ServiceDll", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
            Assert.Equal(RegistryValueKind.ExpandString, parameters.GetValueKind("ServiceDll"));
        }

        using (var terminalServer = Registry.LocalMachine.OpenSubKey(TerminalServerKey)!)
        {
            Assert.Equal(0, terminalServer.GetValue("fDenyTSConnections"));
        }

        Assert.Equal("@FirewallAPI.dll,-28752", File.ReadAllText(Path.Combine(_state, "firewall")).Trim());
        // No TermService state file is taken to mean the sc.exe start step never ran.
        Assert.False(File.Exists(Path.Combine(_state, "TermService")));
        var backup = File.ReadAllText(result.BackupPath, Encoding.Unicode);
        File.Delete(result.BackupPath);
        var oldServiceDll = Encoding.Unicode.GetBytes(@"%ProgramFiles%\RDP Wrapper\rdpwrap.dll");
        // BitConverter gives dashed upper-case hex pairs, rewritten here as comma-separated lower
        // case. The expected text omits the terminating null, so Contains matches the prefix of
        // the backup value, which ends with the null's bytes.
        Assert.Contains("hex(2):" + BitConverter.ToString(oldServiceDll).Replace('-', ',').ToLowerInvariant(), backup);
        // Seed set fDenyTSConnections to 1, so the backup must hold the value from before
        // Configure cleared it.
        Assert.Contains("\"fDenyTSConnections\"=dword:00000001", backup);
    }

    [Fact]
    public void ProEditionWithTermsrvEndsReadyWithTheServiceRunning()
    {
        Seed("Professional", "Windows 11 Pro", @"%SystemRoot%\System32\termsrv.dll");

        var result = NativeRdpConfigurator.Configure();
        // The backup is written under the machine-wide application data folder rather than the
        // test's state folder, so the test deletes it itself.
        File.Delete(result.BackupPath);

        Assert.True(result.Ready);
        Assert.False(result.RestartRequired);
        // With termsrv.dll already in place, no restart is needed, so Configure starts the service
        // and its query must report RUNNING.
        Assert.True(File.Exists(Path.Combine(_state, "TermService")));
    }

    /// <summary>
    /// CreateSubKey creates the keys if the registry folder is empty. ServiceDll is stored as
    /// ExpandString, the same kind Configure writes.
    /// </summary>
    private static void Seed(string editionId, string productName, string serviceDll)
    {
        using (var currentVersion = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
        {
            currentVersion.SetValue("EditionID", editionId);
            currentVersion.SetValue("ProductName", productName);
        }

        using (var parameters = Registry.LocalMachine.CreateSubKey(ParametersKey))
        {
            parameters.SetValue("ServiceDll", serviceDll, RegistryValueKind.ExpandString);
        }

        using var terminalServer = Registry.LocalMachine.CreateSubKey(TerminalServerKey);
        terminalServer.SetValue("fDenyTSConnections", 1, RegistryValueKind.DWord);
    }
}
