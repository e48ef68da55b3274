using Silk.NET.Vulkan;

namespace PRIDENEX;

/// <summary>Extension and layer lists, the device with the features the kernels use, and the memory budget.</summary>
internal sealed unsafe partial class VulkanContext
{
	/// <summary>Kernels are compiled for Vulkan 1.3 only on a 1.3 device, where maintenance4 lets
	/// the SPIR-V name its workgroup size by id.</summary>
	public bool Vulkan13 => DeviceApi >= api_13;

	private static HashSet<string> InstanceExtensions(Vk api)
	{
		uint count = 0;
		// A two-call enumeration: the count first, then the list. Take(count) keeps only what the
		// second call filled in.
		api.EnumerateInstanceExtensionProperties((byte*)null, &count, null);
		var properties = new ExtensionProperties[count];
		fixed (ExtensionProperties* pointer = properties) api.EnumerateInstanceExtensionProperties((byte*)null, &count, pointer);
		return [.. properties.Take((int)count).Select(p => Text(p.ExtensionName))];
	}

	private static HashSet<string> InstanceLayers(Vk api)
	{
		uint count = 0;
		api.EnumerateInstanceLayerProperties(&count, null);
		var properties = new LayerProperties[count];
		fixed (LayerProperties* pointer = properties) api.EnumerateInstanceLayerProperties(&count, pointer);
		return [.. properties.Take((int)count).Select(p => Text(p.LayerName))];
	}

	private static HashSet<string> DeviceExtensions(Vk api, PhysicalDevice device)
	{
		uint count = 0;
		api.EnumerateDeviceExtensionProperties(device, (byte*)null, &count, null);
		var properties = new ExtensionProperties[count];
		fixed (ExtensionProperties* pointer = properties) api.EnumerateDeviceExtensionProperties(device, (byte*)null, &count, pointer);
		return [.. properties.Take((int)count).Select(p => Text(p.ExtensionName))];
	}

	/// <summary>
	/// Enables buffer device addresses, which every kernel needs, and each narrow-type, dot-product and
	/// subgroup feature the device has; the capabilities say what was enabled.
	/// </summary>
	private Device CreateDevice(uint family, HashSet<string> extensions, PhysicalDeviceProperties properties, out DeviceCapabilities capabilities)
	{
		// The 1.3 feature and property structs are only chained on a 1.3 device, since older
		// devices do not know them.
		bool is_13 = DeviceApi >= api_13;
		var features13 = new PhysicalDeviceVulkan13Features { SType = StructureType.PhysicalDeviceVulkan13Features };
		// The queried chain is 2 → 1.1 → 1.2 → (1.3). One GetPhysicalDeviceFeatures2 fills all of
		// them.
		var features12 = new PhysicalDeviceVulkan12Features { SType = StructureType.PhysicalDeviceVulkan12Features, PNext = is_13 ? &features13 : null };
		var features11 = new PhysicalDeviceVulkan11Features { SType = StructureType.PhysicalDeviceVulkan11Features, PNext = &features12 };
		var features = new PhysicalDeviceFeatures2 { SType = StructureType.PhysicalDeviceFeatures2, PNext = &features11 };
		Api.GetPhysicalDeviceFeatures2(Physical, &features);

		var size_control = new PhysicalDeviceSubgroupSizeControlProperties { SType = StructureType.PhysicalDeviceSubgroupSizeControlProperties };
		var subgroup = new PhysicalDeviceSubgroupProperties { SType = StructureType.PhysicalDeviceSubgroupProperties, PNext = is_13 ? &size_control : null };
		var properties2 = new PhysicalDeviceProperties2 { SType = StructureType.PhysicalDeviceProperties2, PNext = &subgroup };
		Api.GetPhysicalDeviceProperties2(Physical, &properties2);

		if (!features12.BufferDeviceAddress) throw new PRIDENEXException($"{Info.Name}: bufferDeviceAddress is not supported");
		// A separate chain is built for enabling, so only the features chosen below are turned on,
		// not everything the device reports.
		var enable13 = new PhysicalDeviceVulkan13Features { SType = StructureType.PhysicalDeviceVulkan13Features };
		var enable12 = new PhysicalDeviceVulkan12Features { SType = StructureType.PhysicalDeviceVulkan12Features, PNext = is_13 ? &enable13 : null, BufferDeviceAddress = true };
		var enable11 = new PhysicalDeviceVulkan11Features { SType = StructureType.PhysicalDeviceVulkan11Features, PNext = &enable12 };
		var enable = new PhysicalDeviceFeatures2 { SType = StructureType.PhysicalDeviceFeatures2, PNext = &enable11 };

		// 16-bit storage and Int16 are enabled together or not at all. The same holds for 8-bit
		// storage and Int8.
		bool storage16 = features11.StorageBuffer16BitAccess && features.Features.ShaderInt16;
		enable11.StorageBuffer16BitAccess = storage16;
		enable.Features.ShaderInt16 = storage16;
		bool storage8 = features12.StorageBuffer8BitAccess && features12.ShaderInt8;
		enable12.StorageBuffer8BitAccess = storage8;
		enable12.ShaderInt8 = storage8;
		enable12.ShaderFloat16 = features12.ShaderFloat16;
		bool dot = is_13 && features13.ShaderIntegerDotProduct;
		bool locked = is_13 && features13.SubgroupSizeControl;
		// Full subgroups are only taken when the subgroup size can be controlled.
		bool full = locked && features13.ComputeFullSubgroups;
		enable13.ShaderIntegerDotProduct = dot;
		enable13.SubgroupSizeControl = locked;
		enable13.ComputeFullSubgroups = full;
		enable13.Maintenance4 = is_13 && features13.Maintenance4;

		var names = new List<string>();
		// The memory budget extension feeds DeviceMemoryUsage. Vulkan requires portability_subset
		// to be enabled whenever the device offers it.
		foreach (var name in (string[])["VK_EXT_memory_budget", "VK_KHR_portability_subset"])
			if (extensions.Contains(name)) names.Add(name);
		float priority = 1;
		var queue = new DeviceQueueCreateInfo { SType = StructureType.DeviceQueueCreateInfo, QueueFamilyIndex = family, QueueCount = 1, PQueuePriorities = &priority };
		var name_ptr = Silk.NET.Core.Native.SilkMarshal.StringArrayToPtr(names, Silk.NET.Core.Native.NativeStringEncoding.UTF8);
		try
		{
			var info = new DeviceCreateInfo {
				SType = StructureType.DeviceCreateInfo,
				PNext = &enable,
				QueueCreateInfoCount = 1,
				PQueueCreateInfos = &queue,
				EnabledExtensionCount = (uint)names.Count,
				PpEnabledExtensionNames = (byte**)name_ptr,
			};
			Check(Api.CreateDevice(Physical, &info, null, out var device), "vkCreateDevice");
			// Without size control the device has one fixed size, so the minimum and maximum both
			// equal it.
			uint min = locked ? size_control.MinSubgroupSize : subgroup.SubgroupSize, max = locked ? size_control.MaxSubgroupSize : subgroup.SubgroupSize;
			// Subgroup arithmetic counts only if the compute stage supports subgroups and both
			// arithmetic and shuffle operations are present.
			bool compute_subgroups = subgroup.SupportedStages.HasFlag(ShaderStageFlags.ComputeBit);
			capabilities = new DeviceCapabilities {
				Storage16Bit = storage16,
				Storage8Bit = storage8,
				Float16 = features12.ShaderFloat16,
				IntegerDotProduct = dot,
				SubgroupArithmetic = compute_subgroups && subgroup.SupportedOperations.HasFlag(SubgroupFeatureFlags.ArithmeticBit)
					&& subgroup.SupportedOperations.HasFlag(SubgroupFeatureFlags.ShuffleBit),
				// The kernels are tuned for a subgroup of 32; a device that can be locked to it runs
				// them so, any other keeps its own size.
				SubgroupSize = locked && preferred_subgroup >= min && preferred_subgroup <= max ? preferred_subgroup : subgroup.SubgroupSize,
				MinSubgroupSize = min,
				MaxSubgroupSize = max,
				SubgroupSizeLocked = locked,
				FullSubgroups = full,
				MaxSharedMemory = properties.Limits.MaxComputeSharedMemorySize,
			};
			return device;
		}
		finally { Silk.NET.Core.Native.SilkMarshal.Free(name_ptr); }
	}

	/// <summary>Usage and budget summed over the device-local heaps, or zeros without VK_EXT_memory_budget.</summary>
	public (ulong Usage, ulong Budget) DeviceMemoryUsage()
	{
		// Zeros here mean the budget is unknown, not that memory is full.
		if (!MemoryBudgetExtension) return (0, 0);
		var budget = new PhysicalDeviceMemoryBudgetPropertiesEXT { SType = StructureType.PhysicalDeviceMemoryBudgetPropertiesExt };
		var memory = new PhysicalDeviceMemoryProperties2 { SType = StructureType.PhysicalDeviceMemoryProperties2, PNext = &budget };
		Api.GetPhysicalDeviceMemoryProperties2(Physical, &memory);
		ulong usage = 0, total = 0;
		// Only device-local heaps are summed, so host memory heaps do not inflate usage or budget.
		for (int h = 0; h < memory.MemoryProperties.MemoryHeapCount; h++)
			if (memory.MemoryProperties.MemoryHeaps[h].Flags.HasFlag(MemoryHeapFlags.DeviceLocalBit))
			{
				usage += budget.HeapUsage[h];
				total += budget.HeapBudget[h];
			}
		return (usage, total);
	}
}
