/*
 * Builds a Vulkan compute context: it loads the loader, creates an instance while driver messages
 * on standard error are captured, lists the physical devices that have a compute queue family,
 * picks one, and creates a logical device, its queue, one pipeline layout with a compute
 * push-constant range, and a pipeline cache. The order matters: the instance must exist before
 * devices are listed, and the device before the layout and cache. On a failure during
 * construction, and later in Dispose, the created objects are released children first. ListDevices
 * reuses Load, CreateInstance and EnumerateDevices without making a device.
 */
using System.Runtime.InteropServices;
using Silk.NET.Core.Native;
using Silk.NET.Vulkan;
using static Silk.NET.Vulkan.Vk;

namespace PRIDENEX;

/// <summary>PRIDENEX is written against Vulkan 1.2 features and drivers deliver 1.3 in practice, so 1.3 is enabled when present.</summary>
internal sealed unsafe partial class VulkanContext : IDisposable
{
	public readonly Vk Api;
	public PipelineCache PipelineCache => pipeline_cache;
	public readonly Instance Instance;
	public readonly PhysicalDevice Physical;
	public readonly Device Device;
	public readonly Queue Queue;
	public readonly uint QueueFamily;
	public readonly DeviceInfo Info;
	public readonly DeviceCapabilities Capabilities;
	public readonly PipelineLayout PipelineLayout;
	/// <summary>Bytes of push constants per dispatch call in the shared layout.</summary>
	public readonly uint PushBytes;
	/// <summary>The api version the device advertises, at least <see cref="api_12"/>.</summary>
	public readonly uint DeviceApi;
	/// <summary>Nanoseconds per timestamp tick.</summary>
	public readonly float TimestampPeriod;
	public readonly bool TimestampsSupported;
	public readonly bool MemoryBudgetExtension;
	public PhysicalDeviceMemoryProperties MemoryProperties;

	/// <summary>
	/// Versions use Vulkan's packing major &lt;&lt; 22 | minor &lt;&lt; 12 | patch, so 1.2 is
	/// 4202496 and 1.3 is 4206592; instance_api has the same value as api_13. Comparing packed
	/// values orders versions, because the major and minor numbers sit in the high bits.
	/// </summary>
	private const uint instance_api = 1u << 22 | 3u << 12, api_12 = 1u << 22 | 2u << 12, api_13 = 1u << 22 | 3u << 12;
	/// <summary>
	/// The subgroup size the kernels are tuned for; CreateDevice locks a device to it where it can.
	/// </summary>
	private const uint preferred_subgroup = 32;
	/// <summary>
	/// Stays null unless KernelCache is set, which makes both loading and saving skip the file.
	/// </summary>
	private readonly string? pipeline_cache_path;
	private PipelineCache pipeline_cache;
	private bool disposed;

	public VulkanContext(PRIDENEXSetup setup)
	{
		Api = Load();
		List<Candidate> candidates;
		// Capture is off when validation is on, so validation messages still reach standard error.
		// It ends with the using block, before any error below is thrown, and Show is called only
		// when the device list is empty.
		using (var driver_output = new DriverOutput(!setup.Validation))
		{
			Instance = CreateInstance(Api, setup.Validation);
			candidates = EnumerateDevices(Api, Instance);
			if (candidates.Count == 0) driver_output.Show();
		}
		try
		{
			// Thrown inside the try so that the instance created above is destroyed by the catch.
			if (candidates.Count == 0) throw new PRIDENEXException("No Vulkan device with compute support was found");
			var candidate = SelectDevice(candidates, setup);
			// A device reporting 1.1.x packs to 4198400 plus its patch number, which is below
			// api_12, so it is rejected.
			if (candidate.Api < api_12) throw new PRIDENEXException($"{candidate.Info.Name}: PRIDENEX requires Vulkan 1.2+ (device has {candidate.Info.ApiVersion})");
			Physical = candidate.Device;
			Info = candidate.Info;
			DeviceApi = candidate.Api;
			Api.GetPhysicalDeviceMemoryProperties(Physical, out MemoryProperties);
			Api.GetPhysicalDeviceProperties(Physical, out var properties);
			TimestampPeriod = properties.Limits.TimestampPeriod;
			// A family with zero valid timestamp bits cannot write timestamps, and a zero period
			// would make every tick conversion zero, so both must be nonzero.
			TimestampsSupported = candidate.TimestampBits > 0 && TimestampPeriod > 0;
			// The same capped size becomes the single push range of the shared layout below.
			PushBytes = Math.Min(properties.Limits.MaxPushConstantsSize, 256u);
			var extensions = DeviceExtensions(Api, Physical);
			MemoryBudgetExtension = extensions.Contains("VK_EXT_memory_budget");
			Device = CreateDevice(candidate.QueueFamily, extensions, properties, out Capabilities);
			QueueFamily = candidate.QueueFamily;
			// Only queue 0 of the selected family is used.
			Api.GetDeviceQueue(Device, candidate.QueueFamily, 0, out Queue);
			var push_range = new PushConstantRange { StageFlags = ShaderStageFlags.ComputeBit, Offset = 0, Size = PushBytes };
			var layout_info = new PipelineLayoutCreateInfo { SType = StructureType.PipelineLayoutCreateInfo, PushConstantRangeCount = 1, PPushConstantRanges = &push_range };
			Check(Api.CreatePipelineLayout(Device, &layout_info, null, out PipelineLayout), "vkCreatePipelineLayout");
			if (setup.KernelCache)
			{
				// The 16 UUID bytes become 32 hex digits in the file name, so a cache written for
				// a different device or driver UUID lands in a different file.
				var uuid = new ReadOnlySpan<byte>(properties.PipelineCacheUuid, 16);
				pipeline_cache_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
					"PRIDENEX", $"pipelines_{Convert.ToHexString(uuid)}.bin");
			}
			CreatePipelineCache();
		}
		catch
		{
			// Every earlier step must be given back, the device's children before the device
			if (PipelineLayout.Handle != 0) Api.DestroyPipelineLayout(Device, PipelineLayout, null);
			// A handle is still 0 when the failure came before its creation, which is how this
			// block knows what exists.
			if (Device.Handle != 0) Api.DestroyDevice(Device, null);
			Api.DestroyInstance(Instance, null);
			throw;
		}
	}

	private static Vk Load()
	{
		// The copy in the system directory is tried first; bundled copies in the native search
		// folders and the base directory are tried only if it fails, and the default search comes
		// last.
		if (OperatingSystem.IsWindows() && !NativeLibrary.TryLoad(Path.Combine(Environment.SystemDirectory, "vulkan-1.dll"), out _))
		{
			// Look for a vulkan-1.dll that ships with the application before the default search.
			var folders = (AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") as string ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
			bool loaded = false;
			foreach (var path in folders.Append(AppContext.BaseDirectory).Select(folder => Path.Combine(folder, "vulkan-1.dll")))
				if (File.Exists(path) && NativeLibrary.TryLoad(path, out _)) { loaded = true; break; }
			if (!loaded) NativeLibrary.TryLoad("vulkan-1.dll", typeof(VulkanContext).Assembly, null, out _);
		}
		// Runs before any instance is created, so the manifest path is already in the environment
		// when the loader looks for drivers.
		if (OperatingSystem.IsMacOS()) PortabilityDriver.Register();
		// Any failure other than a PRIDENEXException is rewrapped with a readable message.
		try { return GetApi(); }
		catch (Exception e) when (e is not PRIDENEXException) { throw new PRIDENEXException($"Vulkan is not available on this computer, the graphics driver does not provide vulkan-1.dll ({e.Message})"); }
	}

	public static List<DeviceInfo> ListDevices()
	{
		var api = Load();
		// Show is never called here, so outside Windows loader messages appear only when
		// PRIDENEX_VULKAN_VERBOSE is 1.
		using var driver_output = new DriverOutput(true);
		var instance = CreateInstance(api, false);
		// The instance is destroyed in finally whether enumeration succeeds or throws, which
		// leaves the physical device handles unusable, so only the DeviceInfo values are returned.
		try { return [.. EnumerateDevices(api, instance).Select(c => c.Info)]; }
		finally { api.DestroyInstance(instance, null); }
	}

	private static Instance CreateInstance(Vk api, bool validation)
	{
		var extensions = new List<string>();
		var layers = new List<string>();
		// The portability extension and its flag are requested only when the loader offers them;
		// with them, portability drivers such as MoltenVK are listed.
		bool portability_flag = InstanceExtensions(api).Contains("VK_KHR_portability_enumeration");
		if (portability_flag) extensions.Add("VK_KHR_portability_enumeration");
		// A missing validation layer is skipped rather than making instance creation fail.
		if (validation && InstanceLayers(api).Contains("VK_LAYER_KHRONOS_validation")) layers.Add("VK_LAYER_KHRONOS_validation");
		var name = SilkMarshal.StringToPtr("PRIDENEX", NativeStringEncoding.UTF8);
		var extension_ptr = SilkMarshal.StringArrayToPtr(extensions, NativeStringEncoding.UTF8);
		var layer_ptr = SilkMarshal.StringArrayToPtr(layers, NativeStringEncoding.UTF8);
		// The marshalled strings only need to live during the vkCreateInstance call, so finally
		// frees them whether it succeeds or throws.
		try
		{
			var app = new ApplicationInfo { SType = StructureType.ApplicationInfo, PApplicationName = (byte*)name, PEngineName = (byte*)name, ApplicationVersion = 1, EngineVersion = 1, ApiVersion = instance_api };
			var info = new InstanceCreateInfo {
				SType = StructureType.InstanceCreateInfo,
				PApplicationInfo = &app,
				EnabledExtensionCount = (uint)extensions.Count,
				PpEnabledExtensionNames = (byte**)extension_ptr,
				EnabledLayerCount = (uint)layers.Count,
				PpEnabledLayerNames = (byte**)layer_ptr,
				Flags = portability_flag ? InstanceCreateFlags.EnumeratePortabilityBitKhr : 0,
			};
			Check(api.CreateInstance(&info, null, out var instance), "vkCreateInstance");
			return instance;
		}
		finally
		{
			SilkMarshal.Free(name);
			SilkMarshal.Free(extension_ptr);
			SilkMarshal.Free(layer_ptr);
		}
	}

	/// <summary>Queue family with compute, preferring one that also does graphics.</summary>
	private static List<Candidate> EnumerateDevices(Vk api, Instance instance)
	{
		uint count = 0;
		// Two-call pattern: the first call returns the count, the second fills the array.
		api.EnumeratePhysicalDevices(instance, &count, null);
		var devices = new PhysicalDevice[count];
		fixed (PhysicalDevice* pointer = devices) api.EnumeratePhysicalDevices(instance, &count, pointer);
		var candidates = new List<Candidate>();
		for (int d = 0; d < devices.Length; d++)
		{
			var device = devices[d];
			api.GetPhysicalDeviceProperties(device, out var properties);
			api.GetPhysicalDeviceMemoryProperties(device, out var memory);
			uint family_count = 0;
			api.GetPhysicalDeviceQueueFamilyProperties(device, &family_count, null);
			var families = new QueueFamilyProperties[family_count];
			fixed (QueueFamilyProperties* pointer = families) api.GetPhysicalDeviceQueueFamilyProperties(device, &family_count, pointer);
			// The first compute family is kept unless a later one adds graphics while the kept one
			// lacks it. For families [compute only, graphics and compute], index 0 is replaced by
			// 1; for [graphics and compute, compute only], 0 stays.
			int selected = -1;
			for (int f = 0; f < families.Length; f++)
			{
				var flags = families[f].QueueFlags;
				if (!flags.HasFlag(QueueFlags.ComputeBit)) continue;
				if (selected < 0 || (flags.HasFlag(QueueFlags.GraphicsBit) && !families[selected].QueueFlags.HasFlag(QueueFlags.GraphicsBit))) selected = f;
			}
			// Devices with no compute family are dropped, but Info.Index keeps the enumeration
			// position d, so indices can have gaps.
			if (selected < 0) continue;
			ulong memory_bytes = 0;
			// Only device-local heaps are summed; the total ranks devices in SelectDevice.
			for (int h = 0; h < memory.MemoryHeapCount; h++)
				if (memory.MemoryHeaps[h].Flags.HasFlag(MemoryHeapFlags.DeviceLocalBit)) memory_bytes += memory.MemoryHeaps[h].Size;
			var device_type = properties.DeviceType switch {
				PhysicalDeviceType.DiscreteGpu => DeviceType.DiscreteGPU,
				PhysicalDeviceType.IntegratedGpu => DeviceType.IntegratedGPU,
				PhysicalDeviceType.VirtualGpu => DeviceType.VirtualGPU,
				PhysicalDeviceType.Cpu => DeviceType.CPU,
				_ => DeviceType.Other,
			};
			uint api_version = properties.ApiVersion;
			// A packed version of 4206847 reads as "1.3.255": 10 bits for the minor number and 12
			// for the patch.
			var info = new DeviceInfo(d, Text(properties.DeviceName), device_type, memory_bytes,
				$"{api_version >> 22}.{api_version >> 12 & 1023}.{api_version & 4095}");
			candidates.Add(new(device, info, (uint)selected, families[selected].TimestampValidBits, api_version));
		}
		return candidates;
	}

	private static Candidate SelectDevice(List<Candidate> candidates, PRIDENEXSetup setup)
	{
		if (setup.DeviceIndex >= 0)
		{
			// Candidate is a record struct, so a failed search yields a default value whose Info
			// is null, which the next line tests.
			var candidate = candidates.FirstOrDefault(c => c.Info.Index == setup.DeviceIndex);
			if (candidate.Info == null) throw new PRIDENEXException($"Device {setup.DeviceIndex} does not exist or does not support compute");
			return candidate;
		}
		if (setup.PreferredType is { } preferred)
		{
			// Among devices of the requested type, the one with the most device-local memory wins.
			var candidate = candidates.Where(c => c.Info.Type == preferred).OrderByDescending(c => c.Info.MemoryBytes).FirstOrDefault();
			if (candidate.Info == null) throw new PRIDENEXException($"No Vulkan device of type {preferred}");
			return candidate;
		}
		// Order is discrete, integrated, virtual, other, then CPU, ties broken by larger memory.
		// The constructor throws on an empty list before calling this, so First finds an element.
		return candidates.OrderBy(c => c.Info.Type switch {
			DeviceType.DiscreteGPU => 0,
			DeviceType.IntegratedGPU => 1,
			DeviceType.VirtualGPU => 2,
			DeviceType.Other => 3,
			_ => 4,
		}).ThenByDescending(c => c.Info.MemoryBytes).First();
	}

	/// <summary>
	/// Returns the lowest type index that type_bits allows and that has every requested flag. With
	/// type_bits 0b0110 and types 1 and 2 both matching, it returns 1; uint.MaxValue means none
	/// matched.
	/// </summary>
	public uint MemoryType(uint type_bits, MemoryPropertyFlags flags)
	{
		for (int i = 0; i < MemoryProperties.MemoryTypeCount; i++)
			if ((type_bits & 1u << i) != 0 && (MemoryProperties.MemoryTypes[i].PropertyFlags & flags) == flags) return (uint)i;
		return uint.MaxValue;
	}

	private void CreatePipelineCache()
	{
		var data = Array.Empty<byte>();
		// A missing or unreadable file leaves the data empty and the cache starts empty.
		if (pipeline_cache_path != null && File.Exists(pipeline_cache_path))
		{
			try { data = File.ReadAllBytes(pipeline_cache_path); }
			catch (IOException) { }
		}
		fixed (void* pointer = data)
		{
			var info = new PipelineCacheCreateInfo { SType = StructureType.PipelineCacheCreateInfo, InitialDataSize = (nuint)data.Length, PInitialData = pointer };
			// If the driver rejects the saved bytes, creation is retried with no initial data, so
			// a bad file does not stop startup.
			if (Api.CreatePipelineCache(Device, &info, null, out pipeline_cache) != Result.Success)
			{
				info.InitialDataSize = 0;
				Check(Api.CreatePipelineCache(Device, &info, null, out pipeline_cache), "vkCreatePipelineCache");
			}
		}
	}

	private void SavePipelineCache()
	{
		if (pipeline_cache_path == null) return;
		nuint size = 0;
		// Failure or a zero size skips the save.
		if (Api.GetPipelineCacheData(Device, pipeline_cache, &size, null) != Result.Success || size == 0) return;
		var data = new byte[size];
		fixed (void* pointer = data)
			if (Api.GetPipelineCacheData(Device, pipeline_cache, &size, pointer) != Result.Success) return;
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(pipeline_cache_path)!);
			File.WriteAllBytes(pipeline_cache_path, data);
		}
		catch (IOException) { }
		catch (UnauthorizedAccessException) { }
	}

	public void Dispose()
	{
		if (disposed) return;
		disposed = true;
		// Waits for queued work first; the cache is read from the device, so saving has to come
		// before DestroyDevice.
		Api.DeviceWaitIdle(Device);
		SavePipelineCache();
		Api.DestroyPipelineCache(Device, pipeline_cache, null);
		Api.DestroyPipelineLayout(Device, PipelineLayout, null);
		Api.DestroyDevice(Device, null);
		Api.DestroyInstance(Instance, null);
	}

	/// <summary>
	/// A null pointer yields an empty string.
	/// </summary>
	public static string Text(byte* text) => SilkMarshal.PtrToString((nint)text, NativeStringEncoding.UTF8) ?? "";

	public static void Check(Result result, string operation)
	{
		if (result != Result.Success) throw new PRIDENEXException($"{operation} failed: {result}");
	}

	/// <summary>
	/// Api holds the raw packed version that the constructor compares against api_12.
	/// </summary>
	private readonly record struct Candidate(PhysicalDevice Device, DeviceInfo Info, uint QueueFamily, uint TimestampBits, uint Api);
}
