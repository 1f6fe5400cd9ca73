/*
 * Data shapes for a signed offline license: an envelope carrying the payload both as an object and
 * as Base64, along with its signature and its algorithm, key id and format strings, plus the
 * payload fields. Both types are plain mutable classes whose string members default to empty.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Mitania.Licensing;

public sealed class SignedOfflineLicense
{
    public SignedLicensePayload Payload { get; set; } = new();
    public string PayloadBase64 { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
    public string Algorithm { get; set; } = string.Empty;
    public string KeyId { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
}

public sealed class SignedLicensePayload
{
    public string LicenseId { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;
    public string CustomerEmail { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public int MaxDevices { get; set; }
    public int ActiveDevices { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? ServerTime { get; set; }
    public DateTimeOffset? IssuedAt { get; set; }
    public DateTimeOffset? NotBefore { get; set; }
    /// <summary>
    /// Defaults to 30 when not set.
    /// </summary>
    public int OfflineGraceDays { get; set; } = 30;
    public int Schema { get; set; }
}
