using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32;

namespace BrateNex;

/// <summary>
/// Finds a locally installed Microsoft Office application over COM.
/// </summary>
public static class OfficeApps
{
    private const string trim_reason = "The running object table interfaces are kept by DynamicDependency on Opened.";

    [DllImport("ole32.dll")]
    [UnconditionalSuppressMessage("Trimming", "IL2050", Justification = trim_reason)]
    private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable table);

    [DllImport("ole32.dll")]
    [UnconditionalSuppressMessage("Trimming", "IL2050", Justification = trim_reason)]
    private static extern int CreateBindCtx(int reserved, out IBindCtx context);

    [DllImport("oleaut32.dll")]
    private static extern int GetActiveObject(ref Guid clsid, nint reserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object instance);

    /// <summary>
    /// Each flag is read once when the class is first used, so an Office install or removal while
    /// the app runs is seen only after a restart.
    /// </summary>
    public static bool Outlook { get; } = installed("Outlook.Application");
    public static bool Excel { get; } = installed("Excel.Application");
    public static bool Word { get; } = installed("Word.Application");

    /// <summary>
    /// Returns the running instance registered for the ProgID, or null when the ProgID has no
    /// CLSID, nothing is registered as active or the call throws.
    /// </summary>
    public static object? Running(string program)
    {
#if OFFICE_STANDIN
        // Without COM the Office stand-in plays the applications: its visible instance is the one the user has open.
        return program switch
        {
            "Excel.Application" => Microsoft.Office.Interop.Excel.Application.Running,
            "Word.Application" => Microsoft.Office.Interop.Word.Application.Running,
            _ => null
        };
#else
        Guid id;
        if (clsid(program) is { } guid) id = guid;
        else
        {
            return null;
        }

        try
        {
            // A nonzero HRESULT, such as no active object, gives null rather than an exception.
            return GetActiveObject(ref id, 0, out var instance) == 0 ? instance : null;
        }
        catch
        {
            return null;
        }
#endif
    }

    // A trimmed build would remove the running object table interfaces, nothing reads
    // their members directly.
    [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(IRunningObjectTable))]
    [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(IEnumMoniker))]
    [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(IMoniker))]
    [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(IBindCtx))]
    [UnconditionalSuppressMessage("Trimming", "IL2050", Justification = trim_reason)]
    public static object? Opened(string path)
    {
#if OFFICE_STANDIN
        // The stand-in's running object table: the workbooks and documents its visible instances hold.
        if (Microsoft.Office.Interop.Excel.Application.Running is { } excel)
            for (var index = 1; index <= excel.Workbooks.Count; index++)
                if (SamePath(excel.Workbooks[index].FullName, path)) return excel.Workbooks[index];
        if (Microsoft.Office.Interop.Word.Application.Running is { } word)
            for (var index = 1; index <= word.Documents.Count; index++)
                if (SamePath(word.Documents[index].FullName, path)) return word.Documents[index];
        return null;
#else
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // Either call failing leaves the table or the bind context unusable, so null is
            // returned before enumerating.
            if (GetRunningObjectTable(0, out var table) != 0
                || CreateBindCtx(0, out var context) != 0) return null;
            table.EnumRunning(out var monikers);
            // Next fills a one element array, so each loop pass looks at exactly one moniker.
            var moniker = new IMoniker[1];
            // Next returns S_OK (0) only while it filled the requested element, and any other
            // value ends the walk.
            while (monikers.Next(1, moniker, 0) == 0)
            {
                // A moniker that fails to give its name or object is skipped, so one bad entry
                // does not stop the search.
                try
                {
                    moniker[0].GetDisplayName(context, null, out var display);
                    if (SamePath(display, path) && table.GetObject(moniker[0], out var instance) == 0)
                        return instance;
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return null;
#endif
    }

    /// <summary>
    /// True when the file cannot be opened exclusively, as when Excel or Word holds it open.
    /// </summary>
    public static bool Locked(string path)
    {
        try
        {
            // FileShare.None fails when any other handle is open, which is how an editor holding
            // the file shows up.
            new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            return false;
        }
        catch (IOException error) when (error is not FileNotFoundException and not DirectoryNotFoundException)
        {
            // Only an IOException counts as locked, since a sharing violation is reported that
            // way; a missing file or folder, though also an IOException, is not locked.
            return true;
        }
        catch
        {
            // Other failures, such as a missing file or no access, are reported as not locked.
            return false;
        }
    }

    /// <summary>
    /// Runs a COM call on its own STA thread, off the UI thread, and turns COM failures
    /// into a reply that names the editor.
    /// </summary>
    public static async Task<object> Run(string program, Func<string> work)
    {
        // The result is always a string reply, even on failure, so the caller never sees an
        // exception from the COM work.
        var done = new TaskCompletionSource<object>();
        var thread = new Thread(() =>
        {
            try
            {
                done.SetResult(work());
            }
            catch (COMException error) when ((uint)error.HResult is 0x80040154 or 0x800401F3)
            {
                done.SetResult($"Microsoft {program} is not installed on this computer.");
            }
            catch (COMException error) when ((uint)error.HResult is 0x80010001 or 0x8001010A or 0x800AC472)
            {
                done.SetResult($"{program} is busy, probably a cell is being edited or a dialog is open there. Ask the user to finish it and try again.");
            }
            catch (Exception error)
            {
                done.SetResult($"{program} failed: {error.Message}");
            }
        });
        // The apartment state can be set only before Start, and only Windows supports it.
        if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
        // A background thread does not keep the process alive if a COM call never returns.
        thread.IsBackground = true;
        thread.Start();
        // A dialog open in the editor can keep the COM call waiting, so after 90 seconds
        // a reply is returned instead.
        return await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(90))) == done.Task
            ? await done.Task
            : $"{program} did not respond in time, probably a dialog is waiting in it. Ask the user to check {program} and try again.";
    }

    // The comparison ignores case, as Windows paths do.
    public static bool SamePath(string? opened, string path)
    {
        if (string.IsNullOrEmpty(opened)) return false;
        try
        {
            // Only the opened name is made absolute, so the path argument must already be a full
            // path for a match.
            return string.Equals(Path.GetFullPath(opened), path, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static Guid? clsid(string program)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = Registry.ClassesRoot.OpenSubKey(program + @"\CLSID");
            // The default value of the CLSID subkey holds the class GUID as a string, and anything
            // unparsable gives null.
            return key?.GetValue(null) is string text && Guid.TryParse(text, out var guid) ? guid : null;
        }
        catch
        {
            return null;
        }
    }

    // A 32 bit Office install registers its CLSID under WOW6432Node only.
    private static bool installed(string program)
    {
#if OFFICE_STANDIN
        // The Office stand-in is part of the build, so each application is there.
        return true;
#else
        // A ProgID without a CLSID cannot be installed, so the registry views are not searched.
        if (!OperatingSystem.IsWindows() || clsid(program) is not { } guid) return false;
        try
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, view);
                using var server = root.OpenSubKey(@"CLSID\" + guid.ToString("B") + @"\LocalServer32");
                // An empty LocalServer32 value does not count as a server.
                if (server?.GetValue(null) is string path && path.Length > 0) return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
#endif
    }
}
