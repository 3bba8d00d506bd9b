using Org.BouncyCastle.Security;

namespace Workbench.Core.Licensing;

/// <summary>
/// The P-256 public keys licenses verify under, by the payload's "kid".
/// A ring, never a single key, so that keys can be rotated or retired.
/// </summary>
public sealed class LicenseKeyRing
{
    private readonly Dictionary<string, byte[]> _keys = new(StringComparer.Ordinal);

    /// <summary>Keys as SubjectPublicKeyInfo (DER), base64.</summary>
    private static readonly (string Kid, string SpkiBase64)[] EmbeddedKeys =
    {
        ("k1", "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEiOKhm4UDRO5ABz3uomVMZXBpzeMhlyjgnMKE9jiU+RLr7+GlNJoIwOJ41uuOy3SGx/ELuiVWulkkRMNmmEQGXQ=="),
    };

    /// <summary>The ring this build trusts.</summary>
    public static LicenseKeyRing Embedded { get; } = FromBase64(EmbeddedKeys);

    public static LicenseKeyRing FromBase64(IEnumerable<(string Kid, string SpkiBase64)> keys)
    {
        var ring = new LicenseKeyRing();
        foreach (var (kid, b64) in keys)
            ring.Add(kid, Convert.FromBase64String(b64));
        return ring;
    }

    public LicenseKeyRing Add(string kid, byte[] subjectPublicKeyInfo)
    {
        // A repeated kid replaces the earlier key.
        _keys[kid] = subjectPublicKeyInfo;
        return this;
    }

    public bool Contains(string kid) => _keys.ContainsKey(kid);

    public LicenseKeyRing Clone()
    {
        var copy = new LicenseKeyRing();
        // The key byte arrays are shared with the copy, not duplicated; only the kid map is
        // separate.
        foreach (var (kid, spki) in _keys) copy._keys[kid] = spki;
        return copy;
    }

    public bool Verify(string kid, byte[] data, byte[] signature)
    {
        // An unknown kid fails verification instead of trying other keys.
        if (!_keys.TryGetValue(kid, out var spki)) return false;
        try
        {
            // P-256 through BouncyCastle, as Mono has no ECDsa; PLAIN-ECDSA is the fixed r|s form.
            var verifier = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            verifier.Init(false, PublicKeyFactory.CreateKey(spki));
            verifier.BlockUpdate(data, 0, data.Length);
            return verifier.VerifySignature(signature);
        }
        // BouncyCastle throws many kinds for a key or signature it cannot read: each is a failed check.
        catch (Exception) { return false; }
    }
}
