using System.Runtime.InteropServices;

namespace PRIDENEX;

/// <summary>
/// Makes the MoltenVK driver that ships with the application known to the Vulkan loader on macOS,
/// where no driver is installed system-wide. Unless the driver files are already set, the path of
/// the driver's manifest is added to VK_ADD_DRIVER_FILES, which the loader treats as extra driver files.
/// </summary>
internal static partial class PortabilityDriver
{
	private const string manifest_name = "MoltenVK_icd.json";
	[LibraryImport("libc", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
	internal static partial int setenv(string name, string value, int overwrite);

	private static bool registered;

	public static void Register()
	{
		if (registered) return;
		registered = true;
		// A driver list the user already set is left alone.
		if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VK_DRIVER_FILES"))
			|| !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VK_ICD_FILENAMES"))) return;
		var folders = (AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") as string ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
		// The manifest is looked for in the native search folders, the app folder, and the
		// Resources/vulkan/icd.d folder of a macOS app bundle.
		string? manifest = folders.Append(AppContext.BaseDirectory).Append(Path.Combine(AppContext.BaseDirectory, "..", "Resources", "vulkan", "icd.d"))
			.Select(folder => Path.GetFullPath(Path.Combine(folder, manifest_name)))
			.FirstOrDefault(File.Exists);
		if (manifest == null) return;
		try
		{
			var existing = Environment.GetEnvironmentVariable("VK_ADD_DRIVER_FILES");
			// Environment.SetEnvironmentVariable only changes the .NET copy of the environment,
			// while the native loader reads the process environment, so libc setenv is called; an
			// existing value is kept after the new path.
			setenv("VK_ADD_DRIVER_FILES", string.IsNullOrEmpty(existing) ? manifest : manifest + Path.PathSeparator + existing, 1);
		}
		catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
	}
}

/// <summary>
/// Quiets the loader's warnings about drivers it cannot use on this machine by pointing the
/// file descriptor for standard error at a temporary file while it is in use. The captured
/// output is written out only when no device was found, because then the loader's list of tried
/// drivers is what explains it. Nothing is captured when PRIDENEX_VULKAN_VERBOSE is 1.
/// </summary>
internal sealed partial class DriverOutput : IDisposable
{
	/// <summary>
	/// Windows is skipped before any of these calls.
	/// </summary>
	[LibraryImport("libc")] private static partial int dup(int fd);
	[LibraryImport("libc")] private static partial int dup2(int fd, int fd2);
	[LibraryImport("libc")] private static partial int close(int fd);
	[LibraryImport("libc")] private static partial int fflush(nint stream);
	[LibraryImport("libc", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
	internal static partial int open(string path, int flags);

	private readonly string? path;
	private readonly int saved = -1;
	private bool show = Environment.GetEnvironmentVariable("PRIDENEX_VULKAN_VERBOSE") == "1";

	public DriverOutput(bool enabled)
	{
		if (!enabled || show || OperatingSystem.IsWindows()) return;
		try
		{
			path = Path.GetTempFileName();
			// Flag 1 is O_WRONLY; the file exists already since GetTempFileName created it.
			int file = open(path, 0x0001);
			if (file < 0) return;
			// Flushing all C streams before the swap keeps earlier output from landing in the
			// temporary file.
			fflush(0);
			saved = dup(2);
			// Standard error now points at the file; the original is kept in saved to be put back.
			if (saved >= 0) dup2(file, 2);
			close(file);
		}
		catch (Exception e) when (e is IOException or DllNotFoundException or EntryPointNotFoundException)
		{
			saved = -1;
		}
	}

	/// <summary>Lets the captured output through, used when no device was found.</summary>
	public void Show() => show = true;

	public void Dispose()
	{
		// Nothing was redirected, but a temporary file may still have been made.
		if (saved < 0)
		{
			if (path != null) File.Delete(path);
			return;
		}
		// Flushing again sends pending loader output into the file before standard error is
		// restored.
		fflush(0);
		dup2(saved, 2);
		close(saved);
		var output = File.ReadAllText(path!);
		File.Delete(path!);
		if (show && output.Length > 0) Console.Error.Write(output);
	}
}
