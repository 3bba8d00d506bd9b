using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Workbench.Core.Licensing;

/// <summary>
/// A short, stable id for this computer, which a licence can be tied to: a hash of the
/// Windows machine GUID, or of the machine name where that can't be read.
/// </summary>
public static class MachineId
{
	/// <summary>Hashes a raw machine identifier into four hyphen-separated hex groups.</summary>
	public static string FromRaw(string raw)
	{
		// Input is trimmed and lower-cased, so case or stray spaces in the raw value don't change
		// the id. Only the first 8 bytes of the hash are kept: 16 hex characters.
		var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("Talledex.Workbench.machine.v1|" + raw.Trim().ToLowerInvariant())), 0, 8);
		// The 16 characters are split 4-4-4-4, giving the hyphenated form that licences carry in
		// "machine".
		return $"{hex.Substring(0, 4)}-{hex.Substring(4, 4)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}";
	}

	/// <summary>This computer's id.</summary>
	public static string Current()
	{
		// Off Windows there is no registry, so the machine name is used instead.
		var guid = OperatingSystem.IsWindows() ? ReadMachineGuid() : null;
		// A blank or missing GUID falls back to the machine name, so renaming the computer changes
		// the id only in that case.
		return FromRaw(string.IsNullOrWhiteSpace(guid) ? Environment.MachineName : guid);
	}

	[SupportedOSPlatform("windows")]
	private static string? ReadMachineGuid()
	{
		try
		{
			// The 64-bit view is read explicitly so that a 32-bit process sees the same value as a
			// 64-bit one.
			using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
			using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
			return key?.GetValue("MachineGuid") as string;
		}
		catch(Exception e) when(e is SecurityException or UnauthorizedAccessException or IOException)
		{
			// An unreadable key returns null, and Current falls back to the machine name instead
			// of failing.
			return null;
		}
	}
}
