/*
 * Reads the component bundle appended to an executable and extracts its payloads. Load works
 * backwards from the end of the file. The last 16 bytes hold the manifest length and the trailer
 * tag, and the manifest JSON sits just before them, listing each payload's key, file name, offset,
 * length and SHA-256. Extract copies one payload's byte range from the file at the stored path to
 * disk, then checks its hash. Load must therefore run first, and each Extract reopens the file.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Valvatro.Rede.Bundle;

/// <summary>
/// Bundle appended to the installer's own executable:
/// [executable][payloads][manifest: UTF-8 JSON][manifest length: Int64 little-endian]["VRBUNDLE"].
/// </summary>
internal sealed class BundlePackage
{
    private static readonly byte[] Trailer = Encoding.ASCII.GetBytes("VRBUNDLE");
    private readonly string _path;

    private BundlePackage(string path, BundleManifest manifest)
    {
        _path = path;
        Manifest = manifest;
    }

    public BundleManifest Manifest { get; }

    public static BundlePackage LoadCurrent() => Load(Assembly.GetEntryAssembly()!.Location);

    /// <summary>
    /// Throws when the file carries no bundle or its manifest cannot be read.
    /// </summary>
    public static BundlePackage Load(string path)
    {
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream);
        // Positions the stream on the 16 bytes of length plus trailer. A file shorter than that
        // makes Seek throw before the trailer check.
        stream.Seek(-(sizeof(long) + Trailer.Length), SeekOrigin.End);
        var manifestLength = reader.ReadInt64();
        if (!reader.ReadBytes(Trailer.Length).SequenceEqual(Trailer))
        {
            throw new InvalidDataException($"O instalador {Path.GetFileName(path)} não contém o pacote de componentes.");
        }

        // Example: a 120-byte manifest starts 136 bytes before the end of the file.
        stream.Seek(-(sizeof(long) + Trailer.Length + manifestLength), SeekOrigin.End);
        // The checked cast throws OverflowException for a length above Int32.MaxValue. Web
        // defaults match camelCase JSON names without regard to case.
        var manifest = JsonSerializer.Deserialize<BundleManifest>(
            reader.ReadBytes(checked((int)manifestLength)),
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        return new BundlePackage(path, manifest ?? throw new InvalidDataException("O manifesto do pacote está vazio."));
    }

    /// <summary>
    /// Writes the payload to directory/(fileName ?? its own name), replacing a file already there, and
    /// returns the full path once its SHA-256 matches the manifest.
    /// </summary>
    public string Extract(string key, string directory, string? fileName)
    {
        var entry = Manifest.Payloads.FirstOrDefault(payload =>
                string.Equals(payload.Key, key, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"O componente \"{key}\" não está no pacote.");
        Directory.CreateDirectory(directory);
        var targetPath = Path.GetFullPath(Path.Combine(directory, fileName ?? entry.FileName));
        // File.Create truncates any existing file, so a longer leftover from an earlier run cannot
        // keep stale trailing bytes.
        using (var source = File.OpenRead(_path))
        using (var target = File.Create(targetPath))
        {
            // Offsets are absolute within the whole file, counting the executable prefix.
            source.Position = entry.Offset;
            var buffer = new byte[81920];
            int read;
            for (var remaining = entry.Length; remaining > 0; remaining -= read)
            {
                // Asks for at most one buffer or the bytes still owed. A short read is fine
                // because the loop subtracts only what came back.
                read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                // If the file ends before Length bytes are copied, the copy stops, and the
                // truncated output then fails the hash check below.
                if (read == 0)
                {
                    break;
                }

                target.Write(buffer, 0, read);
            }
        }

        string hash;
        // Hashes the file as it landed on disk, after target is closed, so the check covers
        // exactly what the caller gets.
        using (var written = File.OpenRead(targetPath))
        {
            hash = Convert.ToHexString(SHA256.HashData(written));
        }

        if (!string.Equals(hash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // Deletes the bad copy before throwing, so a failed extract leaves no file behind.
            File.Delete(targetPath);
            throw new InvalidDataException($"O arquivo {Path.GetFileName(targetPath)} está corrompido no pacote (SHA-256 não confere).");
        }

        return targetPath;
    }
}
