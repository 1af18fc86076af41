namespace Valvatro.Rede.Bundle;

/// <summary>
/// One file inside the bundle: Offset and Length locate its bytes, Sha256 is the expected hash of
/// those bytes.
/// </summary>
internal sealed record BundlePayloadEntry(
    string Key,
    string FileName,
    long Offset,
    long Length,
    string Sha256);

/// <summary>
/// Payloads is matched by Key, case-insensitively, when the form looks for the "rdp" entry.
/// </summary>
internal sealed record BundleManifest(
    int FormatVersion,
    string ProductVersion,
    List<BundlePayloadEntry> Payloads);

/// <summary>
/// Ready is true when the RDP service answered as running; after a repair RestartRequired is true
/// and the service is left for the restart to load.
/// </summary>
internal sealed record NativeRdpResult(
    bool Ready,
    bool RestartRequired,
    string WindowsEdition,
    string BackupPath);
