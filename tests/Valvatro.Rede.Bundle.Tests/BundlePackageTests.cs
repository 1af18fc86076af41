/*
 * Tests BundlePackage against bundles packed by the real make-bundle tool through
 * Stubs.MakeBundle. Each test instance works in its own temporary folder, which Dispose deletes.
 */
namespace Valvatro.Rede.Bundle.Tests;

public sealed class BundlePackageTests : IDisposable
{
    private static readonly byte[] UserBytes = [0x4D, 0x5A, 10, 20, 30, 40];
    private static readonly byte[] RdpBytes = [0x52, 0x61, 0x72, 0x21, 7];
    private readonly string _directory = Stubs.NewTemporaryDirectory();

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void ExtractsEachPayloadUnderItsOwnNameOrTheGivenOne()
    {
        var package = BundlePackage.Load(Stubs.MakeBundle(
            _directory,
            ("usuario", "ValvatroUser.exe", UserBytes),
            ("RDP", "rdp.rar", RdpBytes)));

        var temporary = Path.Combine(_directory, "temp");
        // A null file name keeps the manifest's name. The later call with "rdp" finds the "RDP"
        // entry because key lookup ignores case.
        var userPath = package.Extract("usuario", temporary, null);
        Assert.Equal(Path.Combine(temporary, "ValvatroUser.exe"), userPath);
        Assert.Equal(UserBytes, File.ReadAllBytes(userPath));

        // Downloads may still hold a longer file from an earlier run.
        var downloads = Path.Combine(_directory, "Downloads");
        Directory.CreateDirectory(downloads);
        // A 100-byte leftover is longer than the 5-byte payload, so the assertion below proves
        // Extract truncates rather than overwrites in place.
        File.WriteAllBytes(Path.Combine(downloads, "GalraNix-rdp.rar"), new byte[100]);
        var rdpPath = package.Extract("rdp", downloads, "GalraNix-rdp.rar");
        Assert.Equal(Path.Combine(downloads, "GalraNix-rdp.rar"), rdpPath);
        Assert.Equal(RdpBytes, File.ReadAllBytes(rdpPath));

        // A key missing from the manifest throws before any directory or file work matters.
        Assert.Throws<KeyNotFoundException>(() => package.Extract("cliente", temporary, null));
    }

    [Fact]
    public void PayloadThatDoesNotMatchItsHashThrowsAndLeavesNoFile()
    {
        var bundle = Stubs.MakeBundle(_directory, ("usuario", "ValvatroUser.exe", UserBytes));
        var bytes = File.ReadAllBytes(bundle);
        var entry = BundlePackage.Load(bundle).Manifest.Payloads[0];
        // Flips one byte inside the payload itself, past the executable prefix, so the manifest
        // and its recorded hash stay intact.
        bytes[entry.Offset + 2] ^= 0xFF;
        File.WriteAllBytes(bundle, bytes);

        var extracted = Path.Combine(_directory, "temp");
        var exception = Assert.Throws<InvalidDataException>(() => BundlePackage.Load(bundle).Extract("usuario", extracted, null));
        Assert.Contains("ValvatroUser.exe", exception.Message);
        // Extract already created the folder before the hash failed, so the folder exists and must
        // be empty.
        Assert.Empty(Directory.GetFiles(extracted));
    }

    [Fact]
    public void FileWithoutBundleThrows()
    {
        var path = Path.Combine(_directory, "plain.exe");
        // With 64 zero bytes the length reads as 0 and the last 8 bytes do not match the trailer,
        // so Load throws before any JSON is parsed.
        File.WriteAllBytes(path, new byte[64]);

        Assert.Throws<InvalidDataException>(() => BundlePackage.Load(path));
    }
}
