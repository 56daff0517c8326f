using System.Runtime.Versioning;
using SharpGen.Runtime;
using Vortice.DXGI;

namespace MiteZo.Hardware.Dxgi;

/// <summary>
/// Enumerates every DXGI adapter on the host, skipping the WARP software adapter
/// (<c>Microsoft Basic Render Driver</c>).
/// </summary>
[SupportedOSPlatform("windows")]
public static class DxgiAdapterEnumerator
{
	/// <summary>One row per hardware DXGI adapter.</summary>
	public sealed record DxgiAdapterInfo(
		string Description,
		long DedicatedVideoMemoryBytes,
		long SharedSystemMemoryBytes,
		long DedicatedSystemMemoryBytes,
		uint VendorId,
		uint DeviceId,
		uint SubSysId,
		uint Revision);

	/// <summary>
	/// Enumerates DXGI adapters, skipping the WARP software adapter.
	/// Returns an empty list when the factory cannot be created.
	/// </summary>
	public static IReadOnlyList<DxgiAdapterInfo> Enumerate()
	{
		// Created outside the try so the catch still returns whatever adapters were added before
		// the exception.
		List<DxgiAdapterInfo> hardware = [];
		try
		{
			Result r = DXGI.CreateDXGIFactory1(out IDXGIFactory1? factory);
			// Throws on a failed result, which the catch turns into an empty list.
			r.CheckError();
			if (factory is null) { return hardware; }

			using (factory)
			{
				uint i = 0;
				for (; ; i++)
				{
					Result er = factory.EnumAdapters1(i, out IDXGIAdapter1? adapter);
					// Any failure ends the loop, including the not-found result past the last
					// index; a failure mid-list silently truncates the result.
					if (er.Failure || adapter is null) { break; }

					using (adapter)
					{
						AdapterDescription1 desc = adapter.Description1;
						// Adapters flagged Software are filtered by flag rather than by name, so
						// any software rasterizer is dropped, not only the one named in the
						// summary.
						bool isWarp = (desc.Flags & AdapterFlags.Software) != 0;
						if (isWarp) { continue; }

						// The unchecked casts turn memory sizes above long.MaxValue into negative
						// numbers instead of throwing.
						hardware.Add(new DxgiAdapterInfo(
							Description: desc.Description ?? string.Empty,
							DedicatedVideoMemoryBytes: unchecked((long)desc.DedicatedVideoMemory),
							SharedSystemMemoryBytes: unchecked((long)desc.SharedSystemMemory),
							DedicatedSystemMemoryBytes: unchecked((long)desc.DedicatedSystemMemory),
							VendorId: desc.VendorId,
							DeviceId: desc.DeviceId,
							SubSysId: desc.SubsystemId,
							Revision: desc.Revision));
					}
				}
			}
		}
		catch
		{
			// Return what was collected so callers can fall back.
		}
		return hardware;
	}

	/// <summary>
	/// Maps a PCI vendor ID to a friendly vendor name; anything not recognised
	/// falls back to its hex ID.
	/// </summary>
	public static string VendorName(uint vendorId) => vendorId switch
	{
		0x10DE => "NVIDIA",
		0x1002 or 0x1022 => "AMD",
		0x8086 => "Intel",
		0x1414 => "Microsoft",
		0x5143 => "Qualcomm",
		_ => $"0x{vendorId:X4}",
	};
}
