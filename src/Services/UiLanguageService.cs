/*
 * Keeps the UI language as PL, DE or EN in one shared instance, raises LanguageChanged only when
 * that value changes, and rewrites documentation links so their language path segment follows it.
 */
namespace TorveNia.Services;

public sealed class UiLanguageService
{
    private const string DocumentationHost = "wiki.docs-vendor.example";
    private string _currentLanguage = "EN";

    private UiLanguageService()
    {
        // The catalog receives this instance while the constructor is still running, before
        // Instance is assigned.
        Texts = new UiTextCatalog(this);
    }

    public static UiLanguageService Instance { get; } = new();

    public event EventHandler? LanguageChanged;

    public UiTextCatalog Texts { get; }

    public string CurrentLanguage => _currentLanguage;

    public bool IsPolish => string.Equals(_currentLanguage, "PL", StringComparison.Ordinal);

    public bool IsGerman => string.Equals(_currentLanguage, "DE", StringComparison.Ordinal);

    public string GetLocalizedDocumentationUrl(string? documentationUrl)
    {
        if (string.IsNullOrWhiteSpace(documentationUrl))
        {
            // Null becomes an empty string, while whitespace is returned unchanged.
            return documentationUrl ?? string.Empty;
        }

        if (!Uri.TryCreate(documentationUrl, UriKind.Absolute, out var uri))
        {
            return documentationUrl;
        }

        if (!string.Equals(uri.Host, DocumentationHost, StringComparison.OrdinalIgnoreCase))
        {
            return documentationUrl;
        }

        // For example "/en/guide/intro" splits into "", "en", "guide", "intro", so index 1 holds
        // the language and at least one segment must follow it.
        var segments = uri.AbsolutePath.Split('/');
        if (segments.Length < 3)
        {
            return documentationUrl;
        }

        if (!string.Equals(segments[1], "pl", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(segments[1], "en", StringComparison.OrdinalIgnoreCase))
        {
            return documentationUrl;
        }

        // German maps to "en" because only pl and en paths are switched.
        segments[1] = IsPolish ? "pl" : "en";
        var builder = new UriBuilder(uri) { Path = string.Join('/', segments) };
        return builder.Uri.AbsoluteUri;
    }

    public void SetLanguage(string language)
    {
        // Any other input, null included, normalizes to EN.
        var normalized = string.Equals(language, "PL", StringComparison.OrdinalIgnoreCase)
            ? "PL"
            : string.Equals(language, "DE", StringComparison.OrdinalIgnoreCase)
                ? "DE"
                : "EN";
        // Returning here keeps subscribers from being notified when the language has not changed.
        if (string.Equals(_currentLanguage, normalized, StringComparison.Ordinal))
        {
            return;
        }

        _currentLanguage = normalized;
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }
}
