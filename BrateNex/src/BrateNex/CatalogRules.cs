/*
 * Detects the machine's GPU, RAM, CPU name and free disk space near a models folder, then uses
 * those figures to choose catalog models. Detect builds one HardwareInfo. Fits checks a model's
 * memory need against 0.75 of the available memory, and Room checks its download size plus a 2 GiB
 * reserve against free disk. Recommend combines both checks to pick a non-accelerator model, and
 * Companion finds an accelerator model whose Source matches a chosen model's Id.
 */
using PRIDENEX;

namespace BrateNex;

public sealed record HardwareInfo(string Gpu, DeviceType GpuType, double GpuMemoryGb, double RamGb, string Cpu, int Threads, double FreeDiskGb, string Drive, bool Accelerator)
{
	/// <summary>
	/// A non-empty name means Detect found a device; it stays empty when no device is listed or the
	/// listing throws.
	/// </summary>
	public bool HasGpu => Gpu.Length > 0;

	/// <summary>
	/// Discrete GPUs count their own memory; other GPU types are capped by system RAM, and no GPU
	/// gives 0.
	/// </summary>
	public double ModelMemoryGb => !HasGpu ? 0 : GpuType == DeviceType.DiscreteGPU ? GpuMemoryGb : Math.Min(GpuMemoryGb, RamGb);
}

public static class Hardware
{
	const double headroom = 0.75;
	const double disk_reserve = 2;

	/// <summary>
	/// Any exception from device listing, and IO, argument or access errors from the drive lookup,
	/// are swallowed and leave zeros and empty strings, so a record is still returned. Byte counts
	/// become GiB by dividing by 1,073,741,824.
	/// </summary>
	public static HardwareInfo Detect(string models, bool accelerator)
	{
		var name = "";
		var type = default(DeviceType);
		var memory = 0.0;

		try
		{
			// Prefers a discrete GPU, then an integrated one, then a virtual one, then the largest
			// memory within a type. Every device the core lists is a Vulkan device the engine runs
			// on, a CPU one (such as lavapipe) included, so that one comes last rather than never.
			var device = PRIDENEX.NeuralContext.Devices()
				.OrderBy(candidate => candidate.Type switch
				{
					DeviceType.DiscreteGPU => 0,
					DeviceType.IntegratedGPU => 1,
					DeviceType.VirtualGPU => 2,
					_ => 3
				})
				.ThenByDescending(candidate => candidate.MemoryBytes)
				.FirstOrDefault();

			if (device is not null)
			{
				name = device.Name;
				type = device.Type;
				memory = device.MemoryBytes / 1_073_741_824.0;
			}
		}
		catch (Exception)
		{
		}

		var info = GC.GetGCMemoryInfo();
		var ram = info.TotalAvailableMemoryBytes / 1_073_741_824.0;
		var disk = 0.0;
		var drive_name = "";

		try
		{
			// The models path is made absolute and reduced to its root; if GetPathRoot returns
			// null, the raw path is used instead.
			var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(models)) ?? models);
			disk = drive.AvailableFreeSpace / 1_073_741_824.0;
			// Trailing separators are trimmed, so a root such as "C:\" is stored as "C:".
			drive_name = drive.Name.TrimEnd('\\', '/');
		}
		catch (Exception error) when (error is IOException || error is ArgumentException || error is UnauthorizedAccessException)
		{
		}

		return new(name, type, memory, ram, processor(), Environment.ProcessorCount, disk, drive_name, accelerator);
	}

	public static bool Fits(CatalogModel model, HardwareInfo hardware)
	{
		// Example: with 8 GB of model memory and 16 GB of RAM, the limit is min(6, 12) = 6 GB.
		// Without a GPU, no model fits.
		return hardware.HasGpu && model.RamGb <= Math.Max(hardware.ModelMemoryGb * headroom, 0) && model.RamGb <= hardware.RamGb * headroom;
	}

	public static bool Room(CatalogModel model, HardwareInfo hardware, IEnumerable<string> installed)
	{
		// Installed files pass whatever the space. Otherwise a 4 GiB file needs at least 6 GiB
		// free.
		return installed.Contains(model.File, StringComparer.OrdinalIgnoreCase) || model.Size / 1_073_741_824.0 + disk_reserve <= hardware.FreeDiskGb;
	}

	public static CatalogModel? Recommend(IEnumerable<CatalogModel> catalog, HardwareInfo hardware, IEnumerable<string> installed)
	{
		// Materialized once because Room enumerates the installed list again for each candidate.
		var present = installed.ToList();
		var model = catalog
			.Where(candidate => !candidate.Accelerator && Fits(candidate, hardware) && Room(candidate, hardware, present))
			.OrderByDescending(candidate => candidate.Order)
			.ThenByDescending(candidate => candidate.RamGb)
			.FirstOrDefault();

		// When nothing fits, this falls back to the non-accelerator model with the smallest memory
		// need, so null comes only from a catalog without such models.
		return model ?? catalog.Where(candidate => !candidate.Accelerator).OrderBy(candidate => candidate.RamGb).FirstOrDefault();
	}

	public static CatalogModel? Companion(IEnumerable<CatalogModel> catalog, CatalogModel model)
	{
		return catalog
			.Where(candidate => candidate.Accelerator && string.Equals(candidate.Source, model.Id, StringComparison.OrdinalIgnoreCase))
			.OrderByDescending(candidate => candidate.Order)
			.FirstOrDefault();
	}

	static string processor()
	{
		try
		{
			if (OperatingSystem.IsWindows())
			{
				using var hive = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
				using var key = hive.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
				var value = key?.GetValue("ProcessorNameString") as string;

				// Runs of spaces in the registry string collapse to single spaces. On other
				// systems, or when the value is missing or blank, the method returns "".
				if (value is not null && value.Trim().Length > 0)
					return string.Join(' ', value.Split(' ', StringSplitOptions.RemoveEmptyEntries));
			}
		}
		catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is System.Security.SecurityException)
		{
		}

		return "";
	}
}

public sealed record ReleaseInfo(string Version, string Date, string File, long Size, string Sha256, bool Mandatory, string Notes, string Url);

public sealed record CatalogModel(string File, string Id, bool Accelerator, string Name, string Quantization, string Description, string Version, double RamGb, int Order, string Source, long Size, string Url);
