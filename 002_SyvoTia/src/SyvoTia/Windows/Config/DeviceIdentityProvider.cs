/*
 * Builds one device identifier when Create runs and returns that same Result from every Get. The
 * identifier is a name-based version 5 UUID, made from the SMBIOS product UUID or, when none is
 * usable, from the registry MachineGuid. If neither can be read, the result is Unavailable. The
 * source tag in the hashed name makes the same raw value give different ids depending on where it
 * came from. WMI and registry errors of the caught kinds are treated as a missing value.
 */
using System.Buffers.Binary;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SyvoTia.Windows.Config;

internal sealed class DeviceIdentityProvider
{
	private const string NamePrefix = "com.syvotia.windows:ordinary-device-id:v1:";
	private static readonly Guid OrdinaryIdNamespace = new("d5234a73-281d-51d7-a52c-0e698454a232");

	private readonly Result _value;

	private DeviceIdentityProvider(Result value) => _value = value;

	internal Result Get() => _value;

	internal static DeviceIdentityProvider Create() =>
		new(OrdinaryIdentity());

	private static Result GodModeIdentity()
	{
		var v = MvpVpnCredentials.TryGetGodModeDeviceId();
		return v is null ? new Result.Unavailable() : new Result.Available(v.ToLowerInvariant());
	}

	/// <summary>
	/// Order matters: SMBIOS is tried first, and MachineGuid is only a fallback.
	/// </summary>
	private static Result OrdinaryIdentity()
	{
		var smBios = TryGetSmBiosUuid();
		if (smBios is not null)
			return new Result.Available(UuidV5(OrdinaryIdNamespace, NamePrefix + "sm-bios:" + smBios));

		var machineGuid = TryGetMachineGuid();
		if (machineGuid is not null)
			return new Result.Available(UuidV5(OrdinaryIdNamespace, NamePrefix + "machine-guid:" + machineGuid));

		return new Result.Unavailable();
	}

	private static string? TryGetSmBiosUuid()
	{
		try
		{
			using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
			using var results = searcher.Get();
			foreach (ManagementObject result in results)
			{
				var raw = result["UUID"]?.ToString()?.Trim();
				// An unparseable UUID or a placeholder one (all 00 or all FF bytes) is skipped,
				// and the next row is tried.
				if (!Guid.TryParse(raw, out var id) || IsPlaceholder(id))
					continue;
				// A lowercase "D" format keeps the hashed name identical however WMI formatted the
				// UUID.
				return id.ToString("D").ToLowerInvariant();
			}
		}
		catch (ManagementException)
		{
			return null;
		}
		catch (UnauthorizedAccessException)
		{
			return null;
		}

		return null;
	}

	private static string? TryGetMachineGuid()
	{
		try
		{
			// Registry64 reads the 64-bit hive even from a 32-bit process.
			using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
			using var key = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
			return key?.GetValue("MachineGuid") is string guid && !string.IsNullOrWhiteSpace(guid)
				? guid.Trim().ToLowerInvariant()
				: null;
		}
		catch (UnauthorizedAccessException) { return null; }
		catch (System.Security.SecurityException) { return null; }
		catch (IOException) { return null; }
	}

	private static bool IsPlaceholder(Guid value)
	{
		var bytes = Convert.FromHexString(value.ToString("N"));
		return bytes.All(b => b == byte.MinValue) || bytes.All(b => b == byte.MaxValue);
	}

	/// <summary>
	/// RFC 4122 §4.3 v5 UUID.
	/// </summary>
	private static string UuidV5(Guid nameSpace, string name)
	{
		// Hex from "N" gives the namespace bytes in textual order, which the RFC needs, unlike
		// Guid.ToByteArray's mixed-endian layout.
		var nsBytes = Convert.FromHexString(nameSpace.ToString("N"));
		var nameBytes = Encoding.UTF8.GetBytes(name);
		var buffer = new byte[nsBytes.Length + nameBytes.Length];
		Buffer.BlockCopy(nsBytes, 0, buffer, 0, nsBytes.Length);
		Buffer.BlockCopy(nameBytes, 0, buffer, nsBytes.Length, nameBytes.Length);
		var hash = SHA1.HashData(buffer);
		// Sets the version nibble to 5.
		hash[6] = (byte)((hash[6] & 0x0f) | 0x50);
		// Sets the RFC 4122 variant bits to 10.
		hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
		// SHA-1 gives 20 bytes, and only the first 16 form the UUID.
		var hex = Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
		return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
	}

	internal abstract record Result
	{
		internal sealed record Available(string DeviceId) : Result;

		internal sealed record Unavailable : Result;
	}
}
