using System;
using System.IO;

namespace Workbench.Core.Licensing;

/// <summary>
/// The app's current licence, and the file that holds it. Working out that state is pure
/// (<see cref="LicenseVerifier"/>); this class does the reading, the clock and the refreshing.
///
/// The status is read once and cached. Checking it on every button would mean re-reading the
/// file before every action, and re-working out what &quot;today&quot; means mid-session
/// can&apos;t be right. <see cref="Refresh"/> is for after a change: installing, removing, or
/// the app noticing a file that has gone.
/// </summary>
public sealed class LicenseManager
{
	private readonly LicenseKeyRing _keys;
	private readonly string _licensePath;
	private readonly DateOnly _buildDate;
	private readonly Func<DateOnly> _today;

	/// <param name="licensePath">Where Help &gt; Licence reads the licence from.</param>
	/// <param name="machineId">This computer&apos;s id, <see cref="Licensing.MachineId.Current"/>.</param>
	/// <param name="buildDate">When the running build was released: from the assembly, so this stays pure.</param>
	/// <param name="today">Injected so the trial-expiry rule is testable.</param>
	public LicenseManager(LicenseKeyRing keys, string licensePath, string machineId, DateOnly buildDate, Func<DateOnly>? today = null)
	{
		_keys = keys;
		_licensePath = licensePath;
		MachineId = machineId;
		_buildDate = buildDate;
		// By default "today" is the UTC date, so near midnight it can differ from the user's local
		// date by one day.
		_today = today ?? (() => DateOnly.FromDateTime(DateTime.UtcNow));
		// Status has a value from construction on, so Check never sees a null status.
		Status = Refresh();
	}

	/// <summary>This machine`s id, so the Help panel can show it without another call.</summary>
	public string MachineId { get; }

	/// <summary>What the app concluded at start-up, re-made by <see cref="Refresh"/> after a change.</summary>
	public LicenseStatus Status { get; private set; }

	/// <summary>Whether a licence file exists where <see cref="Install"/> writes and <see cref="Refresh"/> reads.</summary>
	public bool HasLicenseFile => File.Exists(_licensePath);

	/// <summary>
	/// Where the licence lives when nothing says otherwise: one per user account, so installing
	/// once covers every project they open.
	/// </summary>
	public static string DefaultLicensePath => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Workbench", "license.wblic");

	/// <summary>Re-reads the licence file and re-works the state from today`s date.</summary>
	public LicenseStatus Refresh()
	{
		// The date is taken once, so every rule in one refresh uses the same day.
		var today = _today();
		LicenseStatus? verdict = File.Exists(_licensePath)
			? LicenseVerifier.Verify(ReadLicense(), _keys, today, _buildDate, MachineId)
			: null;

		// A lapsed full licence left in the profile mustn`t turn into "Invalid", which says
		// "not genuine" when the honest answer is "it lapsed, renew it".
		if(verdict is { GrantsPro: true }) return Status = verdict;

		// Any verdict, Invalid included, replaces Free as soon as a file exists, so a damaged file
		// is reported rather than hidden.
		if(verdict is not null) return Status = verdict;

		return Status = new LicenseStatus(
			LicenseState.Free,
			"Free edition: 3D review, measurements and comments.");
	}

	/// <summary>
	/// Verifies the text of a licence file and, only if it isn`t invalid, writes it to the
	/// licence path. A licence that fails is not written, so a bad paste can`t replace a good
	/// licence. The returned status is the result either way, so the caller can say why
	/// nothing changed.
	/// </summary>
	public LicenseStatus Install(string? fileText)
	{
		// Only Invalid is refused. An expired or UpdatesExpired licence is still written, so the
		// panel can say why Pro is locked and a later build or renewal can pick it up.
		var candidate = LicenseVerifier.Verify(fileText, _keys, _today(), _buildDate, MachineId);
		if(candidate.State == LicenseState.Invalid) return candidate;

		// The folder under LocalApplicationData may not exist on first install. CreateDirectory
		// does nothing if it is already there.
		Directory.CreateDirectory(Path.GetDirectoryName(_licensePath)!);
		// This overwrites any earlier licence. That is reached only after the new text has
		// verified as genuine.
		File.WriteAllText(_licensePath, fileText!);
		return Refresh();
	}

	/// <summary>Deletes the licence file and goes back to the free edition. Used to replace one licence with a lower one.</summary>
	public LicenseStatus Remove()
	{
		// Checking first means removing when there is no file is harmless. Refresh then lands on
		// Free.
		if(File.Exists(_licensePath)) File.Delete(_licensePath);
		return Refresh();
	}

	/// <summary>
	/// Whether <paramref name="feature"/> works right now, and why not if it doesn&apos;t.
	/// This is for the panel, so it can grey the button and say what`s needed instead of
	/// sending someone to the log afterwards.
	/// </summary>
	public FeatureAccess Check(string feature)
	{
		if(Status.Allows(feature)) return FeatureAccess.Yes;

		var what = LicenseFeatures.NeededText(feature);

		// In the Free state the status message only describes the free edition, so just the
		// requirement is shown.
		var reason = Status.State == LicenseState.Free
			? what
			: what + " " + Status.Message;

		return new(false, reason);
	}

	private string? ReadLicense()
	{
		try
		{
			// This reads on every Refresh. A read failure returns null, which the verifier treats
			// as unreadable text rather than an exception.
			return File.ReadAllText(_licensePath);
		}
		catch(IOException)
		{
			return null;
		}
		catch(UnauthorizedAccessException)
		{
			// A file this account cannot read is not a valid licence. Treat it as invalid
			// input instead of taking the call down.
			return null;
		}
	}
}
