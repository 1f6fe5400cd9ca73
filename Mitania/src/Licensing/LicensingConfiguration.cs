namespace Mitania.Licensing;

/// <summary>
/// Addresses of the licence API and of the donation page. The build names no host: both come from
/// the environment, and an empty value means the service is not configured.
/// </summary>
public static class LicensingConfiguration
{
    private const string ApiBaseUrlVariable = "MITANIA_LICENSE_API_URL";
    private const string DonationUrlVariable = "MITANIA_DONATION_URL";

    public static string GetDefaultApiBaseUrl() => ReadAbsoluteHttpUrl(ApiBaseUrlVariable);

    public static string GetDefaultDonationUrl() => ReadAbsoluteHttpUrl(DonationUrlVariable);

    /// <summary>
    /// Always false: no start argument, setting or environment variable lifts the licence check.
    /// </summary>
    public static bool IsDeveloperBypassEnabled() => false;

    /// <summary>
    /// A value that is not an absolute http or https address counts as not configured.
    /// </summary>
    private static string ReadAbsoluteHttpUrl(string variable)
    {
        var value = Environment.GetEnvironmentVariable(variable)?.Trim() ?? string.Empty;
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? value
            : string.Empty;
    }
}
