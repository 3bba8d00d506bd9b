namespace Workbench.Core.Licensing;

/// <summary>What the app believes about its licence right now.</summary>
public enum LicenseState
{
	/// <summary>No licence file. Free features only.</summary>
	Free,

	/// <summary>A trial, or a full licence: the Pro features work until <c>ValidUntil</c>.</summary>
	Licensed,

	/// <summary>Past <c>ValidUntil</c> but inside the grace window: the Pro features still work.</summary>
	Grace,

	/// <summary>Past the grace window, or a trial past its end. The Pro features are locked.</summary>
	Expired,

	/// <summary>Not a licence file, altered, signed with a key this version doesn`t know, or for another computer.</summary>
	Invalid,

	/// <summary>
	/// The build is newer than <c>UpdatesUntil</c>. The licence is genuine, but the Pro features
	/// are locked in this build.
	/// </summary>
	UpdatesExpired,
}

/// <summary>
/// A verdict: what state the app is in, what to tell the user, and, if there is one, the licence
/// it concerns. <c>DaysLeft</c> is negative once the licence has lapsed.
/// </summary>
public sealed record LicenseStatus(
	LicenseState State,
	string Message,
	LicensePayload? License = null,
	int? DaysLeft = null)
{
	/// <summary>
	/// Whether Pro features work. Grace counts: a licence that`s a day past its date still
	/// works until the grace window ends.
	/// </summary>
	public bool GrantsPro => State is LicenseState.Licensed or LicenseState.Grace;

	/// <summary>Whether one named feature works. The free features always do; a Pro one needs <see cref="GrantsPro"/> and the licence to include it.</summary>
	public bool Allows(string feature)
	{
		// Free features pass in every state, Invalid and Expired included, so a bad licence file
		// never takes away what the free edition offers.
		if(!LicenseFeatures.IsPro(feature)) return true;
		// The "== true" makes a missing License count as not granted. A Pro feature needs both a
		// working state and a licence that lists it.
		return GrantsPro && License?.Grants(feature) == true;
	}
}

/// <summary>
/// Whether one feature is available, and a sentence for the user when it isn`t.
/// </summary>
/// <param name="Allowed">Whether the feature can run.</param>
/// <param name="Reason">
/// What to tell the user when it can`t: which feature needs what. Empty when it&apos;s allowed.
/// </param>
public readonly record struct FeatureAccess(bool Allowed, string Reason)
{
	/// <summary>Allowed, with no reason to give.</summary>
	public static FeatureAccess Yes { get; } = new(true, "");
}
