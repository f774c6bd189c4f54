/*
 * Builds, signs and checks the launcher's release catalog, which holds releases, localized news
 * and appearance settings. Sign validates a catalog, serializes it to JSON, signs those exact
 * bytes with ECDSA P-256 over SHA-256, and wraps the payload and signature as Base64 in an
 * envelope. Verify reverses this. It checks the signature over the raw payload bytes before
 * parsing them, then runs the same Validate on the result. Schema 1 catalogs expire within 30
 * days, while schema 2 catalogs use one fixed far-future expiry and give releases their own
 * download deadlines.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace Parasites.PatchCore.Distribution;
public sealed record ManifestEnvelope(string Algorithm, string KeyId, string Payload, string Signature);
public static class CatalogFormat
{
    /// <summary>
    /// Translations accepts only these keys and allows at most this many, which is nine.
    /// </summary>
    public static readonly string[] Languages = ["ru-RU","en-US","zh-CN","ja-JP","ko-KR","es-ES","th-TH","de-DE","fr-FR"];
    /// <summary>
    /// This 2 MiB cap applies both to the whole envelope and to the decoded payload inside it.
    /// </summary>
    public const int MaxEnvelope = 2097152;
    /// <summary>
    /// Schema 2 catalogs must carry exactly this ExpiresAt, and a release's DownloadUntil must fall
    /// strictly before it.
    /// </summary>
    public static readonly DateTimeOffset UnlimitedExpiry=new(9999,12,31,0,0,0,TimeSpan.Zero);
    const string Algorithm="ecdsa-p256-sha256";
    /// <summary>
    /// A null previous catalog yields no releases. A schema 1 catalog's releases are copied with
    /// DownloadUntil set to that catalog's ExpiresAt, so they keep their old download window under
    /// schema 2. Schema 2 releases are returned unchanged.
    /// </summary>
    public static ReleaseInfo[] PreserveDownloadWindows(ReleaseCatalog? previous)=>previous is null?[]:
        previous.Schema==1?[.. previous.Releases.Select(r=>r with{DownloadUntil=previous.ExpiresAt})]:previous.Releases;
    /// <summary>
    /// The fallback order is the requested language, then en-US, then the first value in dictionary
    /// order, then an empty string. For example, {"en-US":"Hi","de-DE":"Hallo"} asked for "fr-FR"
    /// gives "Hi".
    /// </summary>
    public static string Localize(IReadOnlyDictionary<string,string> values,string language)=>values.GetValueOrDefault(language)??values.GetValueOrDefault("en-US")??values.Values.FirstOrDefault()??"";
    public static void Validate(ReleaseCatalog catalog)
    {
        if(catalog.Schema is not(1 or 2) || catalog.Kind!=ReleaseCatalog.DocumentKind || catalog.Product!="the-parasites" ||
            catalog.Revision<1 || catalog.GeneratedAt==default || catalog.ExpiresAt<=catalog.GeneratedAt || (catalog.Schema==1 && catalog.ExpiresAt>catalog.GeneratedAt.AddDays(30)) ||
            (catalog.Schema>1 && catalog.ExpiresAt!=UnlimitedExpiry) || catalog.Releases is null || catalog.Releases.Length>256 || catalog.News is null || catalog.News.Length>50)throw new InvalidDataException("Invalid release catalog.");
        // IDs are compared case-insensitively, so "Beta1" and "beta1" count as duplicates.
        var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var sequences=new HashSet<long>();
        foreach(var r in catalog.Releases)
        {
            // FullBytes may be at most 2 TiB, and no release may be published after the catalog
            // was generated.
            if(r is null||!ManifestValidator.IsReleaseId(r.Id)||!ids.Add(r.Id)||!sequences.Add(r.Sequence)||r.Sequence<1||r.Channel is not("stable" or "beta")||!ManifestValidator.IsHash(r.Fingerprint)||
                r.FullBytes<0||r.FullBytes>2L*1024*1024*1024*1024||r.PublishedAt==default||r.PublishedAt>catalog.GeneratedAt)throw new InvalidDataException("Invalid catalog release.");
            Text(r.Version,100);Translations(r.Notes,16000);
            // Schema 1 forbids DownloadUntil entirely. Schema 2 allows either null or a time
            // strictly between the Unix epoch and UnlimitedExpiry.
            if(catalog.Schema==1 ? r.DownloadUntil is not null : r.DownloadUntil is { } until && (until<=DateTimeOffset.UnixEpoch||until>=UnlimitedExpiry)) throw new InvalidDataException("Invalid release download deadline.");
        }
        ids.Clear(); // News identifiers have a separate namespace from release identifiers.
        foreach(var n in catalog.News)
        {
            if(n is null||!ManifestValidator.IsReleaseId(n.Id)||!ids.Add(n.Id)||n.PublishedAt==default||n.PublishedAt>catalog.GeneratedAt)throw new InvalidDataException("Invalid news.");
            Translations(n.Title,200);Translations(n.Body,16000);
            // A link must be an absolute https URI with no user info, at most 2048 characters and
            // no control characters.
            if(n.Url is not null&&(!Uri.TryCreate(n.Url,UriKind.Absolute,out var uri)||uri.Scheme!="https"||uri.UserInfo.Length>0||n.Url.Length>2048||n.Url.Any(char.IsControl)))throw new InvalidDataException("Invalid news link.");
        }
        if(catalog.Appearance is null||!System.Text.RegularExpressions.Regex.IsMatch(catalog.Appearance.Accent??string.Empty,"^#[0-9A-Fa-f]{6}$")||!double.IsFinite(catalog.Appearance.BackgroundOpacity)||catalog.Appearance.BackgroundOpacity is < 0 or > .20)throw new InvalidDataException("Invalid appearance.");
        var hex=catalog.Appearance.Accent;
        // This is perceived brightness using integer weights of 299, 587 and 114 per thousand. For
        // #808080 it gives (128*299+128*587+128*114)/1000 = 128, which is rejected. #A0A0A0 gives
        // 160, which passes.
        var luminance=(Convert.ToInt32(hex[1..3],16)*299+Convert.ToInt32(hex[3..5],16)*587+Convert.ToInt32(hex[5..7],16)*114)/1000;
        if(luminance<140)throw new InvalidDataException("Accent is too dark for the launcher controls.");
    }
    public static void Text(string? value,int max)
    {
        // Tab, newline and carriage return are the only control characters allowed.
        if(string.IsNullOrWhiteSpace(value) || value.Length>max || value.Any(c=>char.IsControl(c) && c is not('\t' or '\n' or '\r')))throw new InvalidDataException("Invalid display text.");
    }
    static void Translations(Dictionary<string,string>? values,int max)
    {
        // An en-US entry is required so that Localize always has its fallback available.
        if(values is null || values.Count<1 || values.Count>Languages.Length || !values.ContainsKey("en-US") || values.Keys.Any(static k=>!Array.Exists(Languages,x=>x==k)))throw new InvalidDataException("English fallback and supported language keys are required.");
        foreach(var v in values.Values) Text(v,max);
    }
    public static byte[] Sign(ReleaseCatalog catalog,string keyId,ECDsa key)
    { Validate(catalog);RequireKey(key);if(!ManifestValidator.IsReleaseId(keyId))throw new InvalidDataException("Invalid key ID.");
      // The signature covers these exact bytes, and Verify checks it against the stored bytes
      // rather than against a re-serialized object.
      var payload=JsonSerializer.SerializeToUtf8Bytes(catalog,ManifestJson.Options);
      // The IEEE P1363 format gives a fixed 64-byte r||s signature for P-256, and Verify insists
      // on that length.
      var signature=key.SignData(payload,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
      var bytes=JsonSerializer.SerializeToUtf8Bytes(new ManifestEnvelope(Algorithm,keyId,Convert.ToBase64String(payload),Convert.ToBase64String(signature)),ManifestJson.Options);
      // The size is checked after wrapping, because Base64 makes the payload about 4/3 larger.
      return bytes.Length>MaxEnvelope?throw new InvalidDataException("Catalog size limit."):bytes;
    }
    public static ReleaseCatalog Verify(byte[] envelope,IReadOnlyDictionary<string,byte[]> trust)
     {ManifestJson.CheckJson(envelope,MaxEnvelope);var e=JsonSerializer.Deserialize<ManifestEnvelope>(envelope,ManifestJson.Options)??throw new InvalidDataException("Missing catalog.");
      // An unknown algorithm or key ID raises CryptographicException, while malformed input raises
      // InvalidDataException.
      if(e.Algorithm!=Algorithm||e.KeyId is null||!trust.TryGetValue(e.KeyId,out var spki))throw new CryptographicException("Untrusted catalog.");
      var payload=Convert.FromBase64String(e.Payload);var sig=Convert.FromBase64String(e.Signature);
      // The read != spki.Length check rejects trailing bytes after the key. RequireKey rejects a
      // trusted key that is not on P-256.
      using var key=ECDsa.Create();key.ImportSubjectPublicKeyInfo(spki,out var read);RequireKey(key);if(read!=spki.Length||sig.Length!=64||!key.VerifyData(payload,sig,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))throw new CryptographicException("Catalog signature mismatch.");
      // The payload is parsed only after its signature has checked out.
      ManifestJson.CheckJson(payload,MaxEnvelope);var catalog=JsonSerializer.Deserialize<ReleaseCatalog>(payload,ManifestJson.Options)??throw new InvalidDataException("Missing catalog.");
      Validate(catalog);return catalog;
     }
    /// <summary>
    /// GeneratedAt may be up to 5 minutes ahead of now to allow for clock skew. ExpiresAt must be
    /// strictly later than now.
    /// </summary>
    public static bool IsFresh(ReleaseCatalog catalog,DateTimeOffset now)=>catalog.GeneratedAt<=now.AddMinutes(5)&&catalog.ExpiresAt>now;
    /// <summary>
    /// The curves are compared by OID value, so only the named NIST P-256 curve is accepted.
    /// </summary>
    static void RequireKey(ECDsa key){var p=key.ExportParameters(false);if(p.Curve.Oid.Value!=ECCurve.NamedCurves.nistP256.Oid.Value)throw new CryptographicException("Only P-256 is supported.");}
}
