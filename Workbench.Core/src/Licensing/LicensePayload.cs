using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace Workbench.Core.Licensing;

/// <summary>
/// What a licence file says, after the signature has been checked.
///
/// A paid licence carries a number of <see cref="Features">feature</see> packs; an
/// <see cref="Edition"/> of <c>"pro"</c> unlocks everything. Whichever applies,
/// <c>Trial</c> marks a licence that was never paid for.
///
/// <b>These member names are a file format.</b> They are what the signature covers, so
/// renaming one would make every licence already issued fail to verify. Add a property,
/// and give it a default that keeps old files meaning what they always did.
/// </summary>
public sealed record LicensePayload
{
	/// <summary>The payload schema this library writes and expects. A different number is a format this version does not understand.</summary>
	public const int CurrentVersion = 1;

	/// <summary>
	/// If "v" is missing from a file, the property keeps this default and is read as the current
	/// version.
	/// </summary>
	[JsonPropertyName("v")] public int Version { get; init; } = CurrentVersion;

	/// <summary>Unique per licence.</summary>
	[JsonPropertyName("id")] public string Id { get; init; } = "";

	/// <summary>
	/// Customer is shown in the Licensed message, and IsWellFormed requires it to be non-blank.
	/// </summary>
	[JsonPropertyName("customer")] public string Customer { get; init; } = "";
	[JsonPropertyName("email")] public string? Email { get; init; }

	/// <summary>A licence that was never paid for. A trial gets no grace after its end date.</summary>
	[JsonPropertyName("trial")] public bool Trial { get; init; }

	/// <summary>
	/// <c>"pro"</c> (the default) unlocks every Pro feature. Any other edition unlocks only
	/// what the licence lists in <see cref="Features"/>.
	/// </summary>
	[JsonPropertyName("edition")] public string Edition { get; init; } = "pro";

	/// <summary>The paid packs this licence includes, when it is not <c>"pro"</c>.</summary>
	[JsonPropertyName("features")] public string[]? Features { get; init; }

	/// <summary>
	/// If "seats" is missing, the default of 1 means one seat. IsWellFormed rejects zero or fewer.
	/// </summary>
	[JsonPropertyName("seats")] public int Seats { get; init; } = 1;

	/// <summary>The one computer this licence was issued for, as <c>MachineId.Current()</c> computes it there: four hyphen-separated hex groups. Null when the licence isn`t tied to any one machine.</summary>
	[JsonPropertyName("machine")] public string? Machine { get; init; }

	/// <summary>
	/// Issued is not used by IsWellFormed or by the verifier's date rules.
	/// </summary>
	[JsonPropertyName("issued")] public DateOnly Issued { get; init; }

	/// <summary>Past this date the Pro features stop, after a grace of <see cref="LicenseVerifier.GraceDays"/> days for a paid licence.</summary>
	[JsonPropertyName("validUntil")] public DateOnly ValidUntil { get; init; }

	/// <summary>
	/// The last build date this licence covers, inclusive: a build released after it is not covered.
	/// </summary>
	[JsonPropertyName("updatesUntil")] public DateOnly UpdatesUntil { get; init; }

	/// <summary>Which of the licence keys this was signed with, so a key can be retired without invalidating everything already out.</summary>
	[JsonPropertyName("kid")] public string Kid { get; init; } = "";

	/// <summary>
	/// Computed members are kept out of JSON so that they never become part of the signed format.
	/// </summary>
	[JsonIgnore]
	public bool IsPro => string.Equals(Edition, "pro", StringComparison.OrdinalIgnoreCase);

	/// <summary>What to show in the panel and bar: "Pro", or what a paid licence lists.</summary>
	[JsonIgnore]
	public string EditionLabel => IsPro ? "Pro" : LicenseFeatures.Describe(Features);

	/// <summary>Whether this licence unlocks one named feature. A "pro" edition has every Pro feature; a paid licence knows its packs and what each one includes.</summary>
	public bool Grants(string feature)
	{
		// A "pro" edition grants only Pro features. Free ones are allowed earlier, in
		// LicenseStatus.Allows.
		if(IsPro) return LicenseFeatures.IsPro(feature);
		// Listed packs are expanded with what they depend on. With no Features list, nothing Pro
		// is granted.
		return Features is not null && LicenseFeatures.WithDependencies(Features).Contains(feature);
	}

	/// <summary>
	/// Whether the payload has every field a licence needs: the current version, an id,
	/// customer, edition and key id, both end dates, and at least one seat.
	/// </summary>
	internal bool IsWellFormed() =>
		Version == CurrentVersion
		&& !string.IsNullOrWhiteSpace(Id)
		&& !string.IsNullOrWhiteSpace(Customer)
		&& !string.IsNullOrWhiteSpace(Edition)
		&& !string.IsNullOrWhiteSpace(Kid)
		&& ValidUntil != default
		&& UpdatesUntil != default
		&& Seats >= 1;
}
