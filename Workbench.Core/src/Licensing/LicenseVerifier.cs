using System;

namespace Workbench.Core.Licensing;

/// <summary>
/// Turns a licence file into a verdict the app acts on. Pure: no clock, no file, no registry,
/// so these rules can be tested without inventing a fake system.
///
/// The order matters. The signature is checked first, against a named key, and everything
/// else is checked in terms of it. A signature that doesn`t verify yields <see cref="LicenseState.Invalid"/>
/// whatever the file claims about itself: reading the expiry or the machine off an unsigned
/// file and then checking is how these checks usually break.
/// </summary>
public static class LicenseVerifier
{
	/// <summary>
	/// <para>
	/// How long after a paid licence expires its Pro features keep working, so a licence
	/// that lapses while a piece of work is open doesn`t stop that work.
	/// </para>
	/// <para>
	/// Trials are different: they carry no grace and are expired the day after their end date.
	/// </para>
	/// </summary>
	public const int GraceDays = 14;

	public static LicenseStatus Verify(string? fileText, LicenseKeyRing keys, DateOnly today, DateOnly buildDate, string? machineId)
	{
		// Text that can't be split into a payload and a signature stops here, before any key is
		// looked up.
		if(!LicenseFile.TryParse(fileText, out var file))
			return Invalid("This is not a licence file.");

		// The id inside is only a pointer to a key we already trust; the signature is the
		// evidence. An id we don`t know is a licence for somewhere this app isn`t.
		var kid = file!.ClaimedKid();
		if(kid is null || !keys.Contains(kid))
			return Invalid("This licence was signed with a key this version does not know. Update the app or ask for a new licence.");

		// Over the exact bytes of the payload half, never over a re-serialised copy of it.
		// Re-serialising would hash JSON that differs from what was signed in member order,
		// property naming or escaping, and a genuine licence from a newer version whose
		// payload carries a field this version doesn't know would stop verifying.
		if(!keys.Verify(kid, System.Text.Encoding.UTF8.GetBytes(file.PayloadText), file.Signature))
			return Invalid("The licence file has been altered or is not genuine.");

		// The payload is read only after its exact bytes have verified. That keeps a malformed or
		// wrong-version payload apart from a forged one, which gets a different message.
		if(!file.TryReadPayload(out var p))
			return Invalid("This licence has a format this version does not understand. Update the app.");

		// The licence's machine is trimmed and compared case-insensitively. A null machineId never
		// matches a tied licence, but a licence with no machine passes on any computer.
		if(p!.Machine is not null && !string.Equals(p.Machine.Trim(), machineId, StringComparison.OrdinalIgnoreCase))
			return new(LicenseState.Invalid,
				"This licence is for another computer. Copy the machine ID from Help > Licence and ask for a licence for it.", p);

		// A build from after UpdatesUntil isn't covered. It is deliberately not "Invalid": the
		// licence is genuine, this build is just newer than it covers.
		if(buildDate > p.UpdatesUntil)
			return new(LicenseState.UpdatesExpired,
				"Your licence covers updates until " + Date(p.UpdatesUntil) + ", and this version is newer. Renew the licence, or use an older version.", p);

		// This counts whole days and includes the end date. ValidUntil two days after today gives
		// 2; on ValidUntil itself it gives 0, which is still Licensed.
		var daysLeft = p.ValidUntil.DayNumber - today.DayNumber;
		if(daysLeft >= 0)
			return new(LicenseState.Licensed,
				(p.Trial ? "Trial licence for " : "Licensed to ") + p.Customer + " until " + Date(p.ValidUntil) + ".", p, daysLeft);

		// A trial jumps straight from Licensed to Expired, with no grace step in between.
		if(p.Trial)
			return new(LicenseState.Expired,
				"Your trial licence ended on " + Date(p.ValidUntil) + ". Ask for a licence to use the Pro features again.", p, daysLeft);

		// daysLeft is negative here. Three days past ValidUntil gives 14 + (-3) = 11. Fourteen
		// days past gives 0, which is still Grace, and fifteen days past gives -1, which is
		// Expired.
		var graceLeft = GraceDays + daysLeft;
		if(graceLeft >= 0)
			return new(LicenseState.Grace,
				$"Your licence expired on {Date(p.ValidUntil)}. Pro features stop working in {Days(graceLeft)}; renew the licence to keep them.", p, graceLeft);

		return new(LicenseState.Expired,
			"Your licence expired on " + Date(p.ValidUntil) + ". Renew it to use the Pro features again.", p, daysLeft);
	}

	private static LicenseStatus Invalid(string message) => new(LicenseState.Invalid, message);
	/// <summary>
	/// The invariant culture keeps messages as yyyy-MM-dd whatever the user's locale is.
	/// </summary>
	private static string Date(DateOnly d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
	private static string Days(int n) => n == 1 ? "1 day" : n + " days";
}
