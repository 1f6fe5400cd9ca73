using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Mitania.Licensing;

/// <summary>
/// Loads a signed feature policy from a remote endpoint and from a local cache, and applies it only
/// after the ECDSA signature checks out against the embedded public key.
/// </summary>
public sealed class FeatureConfigurationService
{
    private const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEWg001xgzMOJpduSreF0Gus+AXsap
XplTdcyNCE9H8rZLyq2jKrOn05RNmg3DvVsNqGXIM8/p5VqFhuqjSfYuZQ==
-----END PUBLIC KEY-----
""";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// One client is shared by all refreshes. The short timeout bounds how long a hung request can
    /// keep the refresh lock.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(6)
    };

    /// <summary>
    /// Admits one refresh at a time. A second caller is turned away instead of queued.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public static FeatureConfigurationService Shared { get; } = new();

    public string CacheFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Vectorforge",
        "feature-policy.signed.json");

    public DateTimeOffset? LastSuccessfulRefresh { get; private set; }

    public string LastError { get; private set; } = string.Empty;

    /// <summary>
    /// The cached policy is applied synchronously before the network refresh starts, so gates read
    /// cached values at once. The refresh is deliberately not awaited, so its result and errors
    /// only show in LastError.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        LoadCachedConfiguration();
        _ = RefreshAsync(cancellationToken);
        return Task.CompletedTask;
    }

    public async Task<bool> RefreshAsync(CancellationToken cancellationToken = default)
    {
        // A zero wait means a refresh already running wins: this call returns false at once and
        // does not wait for that result.
        if (!await _refreshLock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        try
        {
            var baseUrl = LicensingConfiguration.GetDefaultApiBaseUrl();
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                LastError = "Worker licenze non configurato.";
                return false;
            }

            var knownVersion = FeaturePolicyRuntime.CurrentVersion;
            var url = baseUrl.TrimEnd('/') + "/features/config";
            // Version 0 means only embedded defaults are active, so the server is not told about
            // any known version and must send a full signed config.
            if (knownVersion > 0)
            {
                url += $"?knownVersion={knownVersion}";
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            using var response = await SharedHttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check so an error response text can be copied
            // into LastError.
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                LastError = $"HTTP {(int)response.StatusCode}: {json}";
                return false;
            }

            // An "unchanged" reply carries no signature. It is accepted only when it echoes the
            // exact version already applied, so it can never change the active policy.
            if (TryReadUnchangedResponse(json, knownVersion))
            {
                LastSuccessfulRefresh = DateTimeOffset.UtcNow;
                LastError = string.Empty;
                return true;
            }

            if (!TryReadAndApplySignedResponse(json, "worker", out var error))
            {
                LastError = error;
                return false;
            }

            // Only a response that verified and applied is written to disk. A failed save leaves
            // the in-memory policy active.
            SaveSignedCache(json);
            LastSuccessfulRefresh = DateTimeOffset.UtcNow;
            LastError = string.Empty;
            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            LastError = "Timeout aggiornamento configurazione funzioni.";
            return false;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
        finally
        {
            // Release is reached only after a successful WaitAsync, because the early return above
            // sits outside the try.
            _refreshLock.Release();
        }
    }

    private void LoadCachedConfiguration()
    {
        try
        {
            if (!File.Exists(CacheFilePath))
            {
                return;
            }

            var json = File.ReadAllText(CacheFilePath, Encoding.UTF8);
            // The cached file holds the raw server response and is verified again on every load. A
            // tampered cache is rejected the same way as a bad network reply.
            if (!TryReadAndApplySignedResponse(json, "cache firmata", out var error))
            {
                LastError = error;
            }
        }
        catch (Exception ex)
        {
            LastError = "Cache funzioni non leggibile: " + ex.Message;
        }
    }

    private static bool TryReadUnchangedResponse(string json, long knownVersion)
    {
        // With no known version there is nothing for an "unchanged" reply to confirm.
        if (knownVersion <= 0)
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            if (!root.TryGetProperty("ok", out var okElement)
                || okElement.ValueKind != JsonValueKind.True
                || !root.TryGetProperty("data", out var dataElement)
                || !dataElement.TryGetProperty("unchanged", out var unchangedElement)
                || unchangedElement.ValueKind != JsonValueKind.True)
            {
                return false;
            }

            return dataElement.TryGetProperty("configVersion", out var versionElement)
                && versionElement.TryGetInt64(out var groupVersion)
                && groupVersion == knownVersion;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the envelope, then the algorithm name, then the signature over the base64url payload
    /// text, and deserializes only after that. The signature covers the encoded string bytes, not
    /// the decoded JSON.
    /// </summary>
    private bool TryReadAndApplySignedResponse(string json, string source, out string error)
    {
        error = string.Empty;

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            if (!root.TryGetProperty("ok", out var okElement)
                || okElement.ValueKind != JsonValueKind.True)
            {
                error = "Risposta configurazione funzioni non valida.";
                return false;
            }

            if (!root.TryGetProperty("data", out var dataElement)
                || !dataElement.TryGetProperty("signedConfig", out var signedElement))
            {
                error = "Configurazione funzioni firmata mancante.";
                return false;
            }

            var algorithm = ReadString(signedElement, "algorithm");
            var payloadBase64 = ReadString(signedElement, "payloadBase64");
            var signature = ReadString(signedElement, "signature");

            if (!string.Equals(algorithm, "ECDSA-P256-SHA256", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(payloadBase64)
                || string.IsNullOrWhiteSpace(signature))
            {
                error = "Configurazione funzioni priva di firma ECDSA valida.";
                return false;
            }

            // Signature and payload are base64url. A malformed string throws here and is reported
            // through the catch.
            var signatureBytes = DecodeBase64Url(signature);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(PublicKeyPem);

            if (!ecdsa.VerifyData(
                Encoding.UTF8.GetBytes(payloadBase64),
                signatureBytes,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                error = "Firma configurazione funzioni non valida.";
                return false;
            }

            var payloadJson = Encoding.UTF8.GetString(DecodeBase64Url(payloadBase64));
            var payload = JsonSerializer.Deserialize<FeatureConfigurationPayload>(payloadJson, JsonOptions);
            // Only schema 1 is understood. Any other version is refused instead of being read
            // partially.
            if (payload == null || payload.SchemaVersion != 1)
            {
                error = "Payload configurazione funzioni non supportato.";
                return false;
            }

            return FeaturePolicyRuntime.TryApply(payload, source);
        }
        catch (Exception ex)
        {
            error = "Errore verifica configurazione funzioni: " + ex.Message;
            return false;
        }
    }

    private void SaveSignedCache(string json)
    {
        try
        {
            var directory = Path.GetDirectoryName(CacheFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Writing to a sibling temp file and then moving it over the cache means a crash
            // mid-write never leaves a truncated cache that would fail verification on the next
            // start.
            var tempPath = CacheFilePath + ".tmp";
            File.WriteAllText(tempPath, json, Encoding.UTF8);
            File.Move(tempPath, CacheFilePath, true);
        }
        catch
        {
            // La funzione resta attiva in memoria anche se non riesce a salvare la cache.
        }
    }

    private static string ReadString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return string.Empty;
        }

        return value.GetString() ?? string.Empty;
    }

    /// <summary>
    /// Converts base64url back to standard base64 and restores padding. For example, a length of 86
    /// gives 86 % 4 = 2, so "==" is added to reach 88. A remainder of 1 is never valid base64 and
    /// is left for FromBase64String to reject.
    /// </summary>
    private static byte[] DecodeBase64Url(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        switch (normalized.Length % 4)
        {
            case 2:
                normalized += "==";
                break;
            case 3:
                normalized += "=";
                break;
        }

        return Convert.FromBase64String(normalized);
    }
}
