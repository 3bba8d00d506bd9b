using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Workbench.Core.Licensing;
using Xunit;

namespace Workbench.Tests;

public class LicensingTests
{
    [Fact]
    public void SignedLicenceVerifies()
    {
        var gen = new ECKeyPairGenerator();
        gen.Init(new ECKeyGenerationParameters(X9ObjectIdentifiers.Prime256v1, new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        var spki = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetDerEncoded();
        var ring = new LicenseKeyRing().Add("t1", spki);
        var payload = new LicensePayload { Id = "1", Customer = "C", Kid = "t1", ValidUntil = new DateOnly(2030, 1, 1), UpdatesUntil = new DateOnly(2030, 1, 1) };
        var file = LicenseFile.Sign(payload, (ECPrivateKeyParameters)pair.Private);
        var st = LicenseVerifier.Verify(file.ToJson(), ring, new DateOnly(2029, 1, 1), new DateOnly(2029, 1, 1), "x");
        Assert.Equal(LicenseState.Licensed, st.State);
        Assert.Contains("\"validUntil\":\"2030-01-01\"", file.PayloadText);
    }
}
