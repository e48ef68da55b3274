using PRIDENEX;

namespace BrateNex;

public sealed record HardwareInfo(string Gpu, DeviceType GpuType, double GpuMemoryGb, double RamGb, string Cpu, int Threads, double FreeDiskGb, string Drive, bool Accelerator)
{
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

	public static HardwareInfo Detect(string models, bool accelerator)
	{
		var Name = "";
		var Type = default(DeviceType);
		var Memory = 0.0;

		try
		{
			// Prefers a discrete GPU, then an integrated one, then a virtual one, then the largest
			// memory within a type. Every device the core lists is a Vulkan device the engine runs
			// on, a CPU one (such as lavapipe) included, so that one comes last rather than never.
			var Device = PRIDENEX.NeuralContext.Devices()
				.OrderBy(Value => Value.Type switch
				{
					DeviceType.DiscreteGPU => 0,
					DeviceType.IntegratedGPU => 1,
					DeviceType.VirtualGPU => 2,
					_ => 3
				})
				.ThenByDescending(Value => Value.MemoryBytes)
				.FirstOrDefault();

			if (Device is not null)
			{
				Name = Device.Name;
				Type = Device.Type;
				Memory = Device.MemoryBytes / 1_073_741_824.0;
			}
		}
		catch (Exception)
		{
		}

		var Info = GC.GetGCMemoryInfo();
		var Ram = Info.TotalAvailableMemoryBytes / 1_073_741_824.0;
		var Disk = 0.0;
		var Drive = "";

		try
		{
			// The free space measured belongs to the drive holding the models path, resolved to
			// its root.
			var Value = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(models)) ?? models);
			Disk = Value.AvailableFreeSpace / 1_073_741_824.0;
			Drive = Value.Name.TrimEnd('\\', '/');
		}
		catch (Exception Value) when (Value is IOException || Value is ArgumentException || Value is UnauthorizedAccessException)
		{
		}

		return new(Name, Type, Memory, Ram, processor(), Environment.ProcessorCount, Disk, Drive, accelerator);
	}

	public static bool Fits(CatalogModel model, HardwareInfo hardware)
	{
		// Needs a GPU, and the model must fit in 75% of both model memory and system RAM; a 6 GB
		// model needs at least 8 GB of each.
		return hardware.HasGpu && model.RamGb <= Math.Max(hardware.ModelMemoryGb * headroom, 0) && model.RamGb <= hardware.RamGb * headroom;
	}

	public static bool Room(CatalogModel model, HardwareInfo hardware, IEnumerable<string> installed)
	{
		// Already installed files need no space; otherwise the download plus 2 GB reserve must
		// fit, so a 4 GB file needs 6 GB free.
		return installed.Contains(model.File, StringComparer.OrdinalIgnoreCase) || model.Size / 1_073_741_824.0 + disk_reserve <= hardware.FreeDiskGb;
	}

	public static CatalogModel? Recommend(IEnumerable<CatalogModel> catalog, HardwareInfo hardware, IEnumerable<string> installed)
	{
		var present = installed.ToList();
		// Highest Order wins, with RamGb breaking ties, so Order outranks model size.
		var Model = catalog
			.Where(Value => !Value.Accelerator && Fits(Value, hardware) && Room(Value, hardware, present))
			.OrderByDescending(Value => Value.Order)
			.ThenByDescending(Value => Value.RamGb)
			.FirstOrDefault();

		// Fallback ignores hardware and disk entirely, returning the smallest non-accelerator
		// model, or null for an empty catalog.
		return Model ?? catalog.Where(Value => !Value.Accelerator).OrderBy(Value => Value.RamGb).FirstOrDefault();
	}

	public static CatalogModel? Companion(IEnumerable<CatalogModel> catalog, CatalogModel model)
	{
		return catalog
			.Where(Value => Value.Accelerator && string.Equals(Value.Source, model.Id, StringComparison.OrdinalIgnoreCase))
			.OrderByDescending(Value => Value.Order)
			.FirstOrDefault();
	}

	static string processor()
	{
		try
		{
			if (OperatingSystem.IsWindows())
			{
				using var Base = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
				using var Key = Base.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
				var Value = Key?.GetValue("ProcessorNameString") as string;

				if (Value is not null && Value.Trim().Length > 0)
					return string.Join(' ', Value.Split(' ', StringSplitOptions.RemoveEmptyEntries));
			}
		}
		catch (Exception Value) when (Value is IOException || Value is UnauthorizedAccessException || Value is System.Security.SecurityException)
		{
		}

		return "";
	}
}

public sealed record ReleaseInfo(string Version, string Date, string File, long Size, string Sha256, bool Mandatory, string Notes, string Url);

public sealed record CatalogModel(string File, string Id, bool Accelerator, string Name, string Quantization, string Description, string Version, double RamGb, int Order, string Source, long Size, string Url);
