using System.Text.Json.Serialization;

namespace VirtualToken.Contracts;

/// <summary>
/// Resolved identity of the process that connected to the broker.
/// </summary>
public sealed class CallerIdentity
{
    /// <summary>Normalized image path of the connecting process.</summary>
    [JsonPropertyName("image_path")]
    public string? ImagePath { get; init; }

    /// <summary>SHA-256 of the image bytes, or null.</summary>
    [JsonPropertyName("image_sha256")]
    public string? ImageSha256 { get; init; }

    /// <summary>Signature verification status of the image.</summary>
    [JsonPropertyName("signature_status")]
    public string? SignatureStatus { get; init; }

    /// <summary>Signer common name, or null.</summary>
    [JsonPropertyName("publisher_cn")]
    public string? PublisherCn { get; init; }

    /// <summary>Signer certificate SHA-1 thumbprint, or null.</summary>
    [JsonPropertyName("signer_cert_thumbprint_sha1")]
    public string? SignerCertThumbprintSha1 { get; init; }

    /// <summary>Signer certificate SHA-256 thumbprint, or null.</summary>
    [JsonPropertyName("signer_cert_thumbprint_sha256")]
    public string? SignerCertThumbprintSha256 { get; init; }

    /// <summary>Version info <c>CompanyName</c>, or null.</summary>
    [JsonPropertyName("company_name")]
    public string? CompanyName { get; init; }

    /// <summary>Version info <c>ProductName</c>, or null.</summary>
    [JsonPropertyName("product_name")]
    public string? ProductName { get; init; }

    /// <summary>Version info <c>FileVersion</c>, or null.</summary>
    [JsonPropertyName("file_version")]
    public string? FileVersion { get; init; }

    /// <summary>Process name, or null.</summary>
    [JsonPropertyName("process_name")]
    public string? ProcessName { get; init; }

    /// <summary>PID of the connecting process, or null.</summary>
    [JsonPropertyName("process_id")]
    public int? ProcessId { get; init; }

    /// <summary>Display name of the caller, or null.</summary>
    [JsonPropertyName("display_name")]
    public string? DisplayName { get; init; }

    /// <summary>Classification bucket of the caller, or null.</summary>
    [JsonPropertyName("category")]
    public string? Category { get; init; }

    /// <summary>Optional document name, or null.</summary>
    [JsonPropertyName("document_name")]
    public string? DocumentName { get; init; }

    /// <summary>Origin hint, or null.</summary>
    [JsonPropertyName("origin")]
    public string? Origin { get; init; }

    /// <summary>Broker's local classification, or null.</summary>
    [JsonPropertyName("local_classification")]
    public string? LocalClassification { get; init; }

    /// <summary>
    /// Returns a copy with the broker-supplied process context folded in.
    /// Image path, hash and signature details are preserved.
    /// </summary>
    public CallerIdentity WithBrokerContext(
        int processId,
        string processName,
        string? displayName,
        string? category,
        string? documentName,
        string? origin,
        string? localClassification) => new()
        {
            ImagePath = ImagePath,
            ImageSha256 = ImageSha256,
            SignatureStatus = SignatureStatus,
            PublisherCn = PublisherCn,
            SignerCertThumbprintSha1 = SignerCertThumbprintSha1,
            SignerCertThumbprintSha256 = SignerCertThumbprintSha256,
            CompanyName = CompanyName,
            ProductName = ProductName,
            FileVersion = FileVersion,
            // Keep an already recorded process name; fall back to the supplied one
            // only when none was recorded.
            ProcessName = string.IsNullOrWhiteSpace(ProcessName) ? processName : ProcessName,
            ProcessId = ProcessId ?? processId,
            DisplayName = displayName,
            Category = category,
            DocumentName = documentName,
            Origin = origin,
            LocalClassification = localClassification
        };

    /// <summary>
    /// Returns a copy whose <see cref="LocalClassification"/> is replaced; all other
    /// values are preserved.
    /// </summary>
    public CallerIdentity WithLocalClassification(string localClassification) => new()
    {
        ImagePath = ImagePath,
        ImageSha256 = ImageSha256,
        SignatureStatus = SignatureStatus,
        PublisherCn = PublisherCn,
        SignerCertThumbprintSha1 = SignerCertThumbprintSha1,
        SignerCertThumbprintSha256 = SignerCertThumbprintSha256,
        CompanyName = CompanyName,
        ProductName = ProductName,
        FileVersion = FileVersion,
        ProcessName = ProcessName,
        ProcessId = ProcessId,
        DisplayName = DisplayName,
        Category = Category,
        DocumentName = DocumentName,
        Origin = Origin,
        LocalClassification = localClassification
    };
}
