/*
 * Checks licence verification and the manager that stores a licence file. It uses an EC P-256 key
 * pair generated when the class loads, whose public key is the only entry in the test key ring.
 * Payloads are signed here and verified against a fixed day, a build day and a machine code. The
 * resulting state, message, days left and feature checks are compared with what each case expects,
 * and a second key pair, absent from the ring, stands for a signer the ring does not know.
 */
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Workbench.Core.Licensing;
using Xunit;

namespace Workbench.Tests;

/// <summary>Licences signed with a key pair made here, for a ring of the tests' own.</summary>
public class LicensingTests
{
    static readonly AsymmetricCipherKeyPair Pair = NewPair(), Stranger = NewPair();
    /// <summary>
    /// The public key is registered as DER SubjectPublicKeyInfo under t1, the id the payload names
    /// in Kid.
    /// </summary>
    static readonly LicenseKeyRing Ring = new LicenseKeyRing().Add("t1", SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(Pair.Public).GetDerEncoded());
    static readonly DateTime Today = new(2030, 6, 15);
    const string Machine = "ABCD-EF01-2345-6789";

    static AsymmetricCipherKeyPair NewPair()
    {
        var gen = new ECKeyPairGenerator();
        gen.Init(new ECKeyGenerationParameters(X9ObjectIdentifiers.Prime256v1, new SecureRandom()));
        return gen.GenerateKeyPair();
    }

    /// <summary>
    /// Days are counted from the fixed Today, so no result depends on the real clock.
    /// </summary>
    static DateOnly Day(int offset) => DateOnly.FromDateTime(Today.AddDays(offset));

    // Tied to this machine as written lower-case with spaces: the verifier trims and ignores case.
    static LicensePayload Payload(int validDays = 30, bool trial = false) => new()
    {
        Id = "1", Customer = "C", Kid = "t1", Trial = trial, Machine = " abcd-ef01-2345-6789 ",
        ValidUntil = Day(validDays), UpdatesUntil = Day(0),
    };

    static string Signed(LicensePayload p, AsymmetricCipherKeyPair? key = null)
        => LicenseFile.Sign(p, (ECPrivateKeyParameters)(key ?? Pair).Private).ToJson();

    [Theory]
    [InlineData(0, false, 0, LicenseState.Licensed, 0)]      // the last day still counts
    [InlineData(-14, false, 0, LicenseState.Grace, 0)]       // last day of grace
    [InlineData(-15, false, 0, LicenseState.Expired, -15)]
    [InlineData(-1, true, 0, LicenseState.Expired, -1)]      // a trial gets no grace
    [InlineData(30, false, 1, LicenseState.UpdatesExpired, null)]
    public void DatesGiveTheirVerdict(int validDays, bool trial, int buildAfterUpdates, LicenseState state, int? daysLeft)
    {
        // The fourth argument is the build day. Being one day past UpdatesUntil gives
        // UpdatesExpired even though ValidUntil is 30 days ahead.
        var st = LicenseVerifier.Verify(Signed(Payload(validDays, trial)), Ring, Day(0), Day(buildAfterUpdates), Machine);
        Assert.Equal(state, st.State);
        Assert.Equal(daysLeft, st.DaysLeft);
        // With the default edition, Bcf is allowed only in the Licensed and Grace rows.
        Assert.Equal(state is LicenseState.Licensed or LicenseState.Grace, st.Allows(LicenseFeatures.Bcf));
    }

    [Theory]
    [InlineData("text", "not a licence file")]
    [InlineData("kid", "key this version does not know")]
    [InlineData("altered", "altered")]
    [InlineData("stranger", "altered")]
    [InlineData("machine", "another computer")]
    [InlineData("version", "format this version does not understand")]
    public void BadLicencesAreInvalid(string how, string message)
    {
        var p = Payload();
        // Each case changes one thing in an otherwise valid licence. The default arm covers
        // "version" by raising the payload version to 2.
        string text = how switch
        {
            "text" => "{\"hello\": 1}",
            "kid" => Signed(p with { Kid = "t9" }),
            "altered" => Altered(LicenseFile.Sign(p, (ECPrivateKeyParameters)Pair.Private)),
            "stranger" => Signed(p, Stranger),
            "machine" => Signed(p with { Machine = "1111-2222-3333-4444" }),
            _ => Signed(p with { Version = 2 }),
        };
        // The same day serves as today and as the build day, so only the changed part can make the
        // licence fail.
        var st = LicenseVerifier.Verify(text, Ring, Day(0), Day(0), Machine);
        Assert.Equal(LicenseState.Invalid, st.State);
        Assert.Contains(message, st.Message);
        // An Invalid status denies Weights.
        Assert.False(st.Allows(LicenseFeatures.Weights));

        // Swaps the customer "C" for "D" in the signed payload text but keeps the old signature,
        // so the content no longer matches it.
        static string Altered(LicenseFile f) => (f with { PayloadText = f.PayloadText.Replace("\"C\"", "\"D\"") }).ToJson();
    }

    [Fact]
    public void UnreadableKeyOrSignatureFailsTheCheck()
    {
        var spki = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(Pair.Public).GetDerEncoded();
        spki[12] ^= 1;   // an algorithm no reader knows
        // Verify returns false rather than throwing when the stored key cannot be read.
        Assert.False(new LicenseKeyRing().Add("t1", spki).Verify("t1", [1], new byte[64]));
        // A two-byte signature cannot verify and likewise yields false.
        Assert.False(Ring.Verify("t1", [1], [1, 2]));
    }

    [Theory]
    [InlineData(LicenseState.Licensed, "packs", LicenseFeatures.Piping, true)]   // iso brings piping
    [InlineData(LicenseState.Licensed, "packs", LicenseFeatures.Bcf, false)]
    [InlineData(LicenseState.Grace, "pro", LicenseFeatures.Weights, true)]
    [InlineData(LicenseState.Expired, "pro", LicenseFeatures.Weights, false)]
    [InlineData(LicenseState.Invalid, "pro", "measure", true)]                  // free features never lock
    public void FeaturesFollowStateAndPacks(LicenseState state, string edition, string feature, bool allowed)
    {
        // The packs edition plus the Isometric pack grants Piping but not Bcf. Pro grants Weights
        // in Grace but not once Expired, and measure stays open even for an Invalid status.
        var p = Payload() with { Edition = edition, Features = new[] { LicenseFeatures.Isometric } };
        Assert.Equal(allowed, new LicenseStatus(state, "", p).Allows(feature));
    }

    [Fact]
    public void ManagerInstallsOnlyWhatIsNotInvalid()
    {
        var dir = Path.Combine(Path.GetTempPath(), "wb-lic-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(dir, "license.wblic");
        try
        {
            // The licence folder does not exist yet, so the manager starts with no file and a Free
            // status.
            var m = new LicenseManager(Ring, path, Machine, Day(0), () => Day(0));
            Assert.Equal(LicenseState.Free, m.Status.State);
            var free = m.Check(LicenseFeatures.Weights);
            Assert.False(free.Allowed);
            // With no licence, the denial reason is the generic text for the feature that is
            // needed.
            Assert.Equal(LicenseFeatures.NeededText(LicenseFeatures.Weights), free.Reason);
            Assert.True(m.Check("measure").Allowed);

            Assert.Equal(LicenseState.Invalid, m.Install(Signed(Payload(), Stranger)).State);
            // A licence from a key outside the ring comes back Invalid, is not written and leaves
            // the Free status in place.
            Assert.False(File.Exists(path));
            Assert.Equal(LicenseState.Free, m.Status.State);

            // A lapsed licence is still written, so the panel can say why Pro is locked.
            Assert.Equal(LicenseState.Expired, m.Install(Signed(Payload(-30))).State);
            Assert.True(m.HasLicenseFile);
            // The denial reason ends with the status message, here the expiry.
            Assert.EndsWith(m.Status.Message, m.Check(LicenseFeatures.Weights).Reason);

            Assert.Equal(LicenseState.Licensed, m.Install(Signed(Payload())).State);
            Assert.True(m.Check(LicenseFeatures.Weights).Allowed);

            File.WriteAllText(path, "damaged");
            // Refresh rereads the file, so unparsable content turns the status Invalid. Remove
            // then deletes the file and goes back to Free.
            Assert.Equal(LicenseState.Invalid, m.Refresh().State);
            Assert.Equal(LicenseState.Free, m.Remove().State);
            Assert.False(File.Exists(path));
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }
}
