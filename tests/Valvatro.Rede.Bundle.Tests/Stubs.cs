/*
 * Locates the repository's stubs folder and builds test fixtures from it: fresh temporary
 * directories and bundles packed by its make-bundle tool. Directory is resolved once, when the
 * class is first used, and throws if no stubs folder lies on the path up from the test output.
 */
using System.Diagnostics;

namespace Valvatro.Rede.Bundle.Tests;

/// <summary>
/// The repository's stubs/ folder, found above the test output.
/// </summary>
internal static class Stubs
{
    public static readonly string Directory = FindDirectory(AppContext.BaseDirectory);

    public static string NewTemporaryDirectory()
    {
        // A GUID-named folder under valvatro-tests gives every caller a folder no other test
        // shares.
        var path = Path.Combine(Path.GetTempPath(), "valvatro-tests", Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Packs the payloads with stubs/make-bundle, as the release does, and returns the bundle.
    /// </summary>
    public static string MakeBundle(string directory, params (string Key, string FileName, byte[] Bytes)[] payloads)
    {
        var installer = Path.Combine(directory, "installer.exe");
        // Five-byte executable prefix that the payloads are appended after.
        File.WriteAllBytes(installer, [0x4D, 0x5A, 1, 2, 3]);
        var output = Path.Combine(directory, "bundle.exe");
        var arguments = $"\"{output}\" \"{installer}\"";
        foreach (var payload in payloads)
        {
            var path = Path.Combine(directory, payload.FileName);
            File.WriteAllBytes(path, payload.Bytes);
            // Each payload is passed as one quoted key=path argument, after the output and
            // installer paths.
            arguments += $" \"{payload.Key}={path}\"";
        }

        using var process = Process.Start(new ProcessStartInfo(Path.Combine(Directory, "make-bundle"), arguments) { UseShellExecute = false })!;
        process.WaitForExit();
        // A failed pack fails the test here rather than later inside BundlePackage.Load.
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    private static string FindDirectory(string start)
    {
        // Walks up from the test output toward the filesystem root and takes the nearest stubs
        // folder.
        for (var directory = new DirectoryInfo(start); directory is not null; directory = directory.Parent)
        {
            var stubs = Path.Combine(directory.FullName, "stubs");
            if (System.IO.Directory.Exists(stubs))
            {
                return stubs;
            }
        }

        throw new DirectoryNotFoundException("stubs/ não encontrado acima de " + start);
    }
}
