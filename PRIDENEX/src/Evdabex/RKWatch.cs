using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PRIDENEX.Evdabex;

/// Presence of the NPU: absent, bootable, or serving, what is blocking it, and why the engine has stepped away. This
/// is the value reported to interested parties.
public sealed record RKState(RKPresence Presence, RKInfo? Info = null, String Holder = "", String Fault = "",
RKFault Reason = RKFault.None);

/// Watches the NPU for arrival, departure, and servers, and returns presence through its State property and the
/// Changed event.
public sealed class RKWatch : IDisposable
{
public event Action<RKState>? Changed;

public RKState State => state;

private Int64 quiet;

private Int32 attempts;

private Boolean booting;

private Boolean disposed;

private const Int32 settle = 2_000;
private const Int32 arrival = 1500;
private const Int32 grace = 20_000;
private const Int32 tries = 2;

private const Int32 filter_size = 416;

private readonly Lock sync;
private readonly Timer timer;
private readonly String? loader;
private GCHandle self;
private IntPtr notification;
private String fault;
private RKState state;

private static readonly String[] loaders = new[] { "pcie_upgrade_tool" };
private static readonly String[] holders = new[] { "rknn3_transfer_proxy", "rkllm3-server", "rknn-smi" };

[DllImport("cfgmgr32", ExactSpelling = true)]
private static extern UInt32 CM_Unregister_Notification(IntPtr notification);

/// Starts watching at once. A loader, when given, is run to boot a dormant card.
public RKWatch(String? loader = null)
{
this.sync = new Lock();
this.loader = loader;
this.fault = "";
this.state = new(RKPresence.Absent);
// Held so Dispose can free it; the system notification that would hand it to Notify is not registered.
this.self = GCHandle.Alloc(this);
this.timer = new Timer(this.Tick, null, Timeout.Infinite, -1);
// The driver tells of cards arriving and leaving; the system notification (notification) needs the interface class
// of the card's Windows driver, which this repository does not hold, so it stays unset and the watch rescans every
// settle interval besides.
RKDriver.Changed += this.Signal;
RKSwitch.Changed += this.Wake;
this.timer.Change(0, -1);
}

public void Refresh()
{
using (this.sync.EnterScope())
{
if (this.disposed) { return; }

this.attempts = 0;
this.fault = "";
this.timer.Change(0, -1);
}
}

public void Dispose()
{
// Notifications are cancelled before the lock is taken, so a callback in flight can still take the
// lock.
RKSwitch.Changed -= this.Wake;
RKDriver.Changed -= this.Signal;
if (this.notification != IntPtr.Zero)
{
CM_Unregister_Notification(this.notification);
}

using (this.sync.EnterScope())
{
if (this.disposed) { return; }

this.disposed = true;
this.notification = IntPtr.Zero;
this.timer.Dispose();
this.self.Free();
}
}

// * NOTIFY

[UnmanagedCallersOnly]
private static uint Notify(IntPtr handle, IntPtr context, UInt32 action, IntPtr data, UInt32 size)
{
RKSwitch.Guard(() =>
{
// Only the first two notification actions are handled; action 1 is taken as removal.
if (action > 1) { return; }
if (GCHandle.FromIntPtr(context).Target is not RKWatch watch) { return; }

watch.Signal(action == 1);
});
return 0U;
}

// * SURVEY

private void Tick(Object? _)
{
this.Scan();
}

private void Scan()
{
try
{
this.Survey();
}
catch (Exception)
{
using (this.sync.EnterScope())
{
// A failed survey is retried after the settle interval rather than left stopped.
if (!this.disposed) { this.timer.Change(settle, -1); }
}
}
}

private void Survey()
{
RKState result;
Boolean changed;
Boolean boot = false;
using (this.sync.EnterScope())
{
if (this.disposed) { return; }

result = this.Read();
if (result.Presence is RKPresence.Absent or RKPresence.Ready)
{
this.attempts = 0;
this.fault = "";
}
else if (result.Presence == RKPresence.Dormant && result.Holder.Length == 0)
{
// After a boot succeeds, quiet holds the tick count until which a still-dormant device is treated
// as booting rather than failed, so it is not booted again at once.
Boolean held = Environment.TickCount64 < this.quiet;
// At most tries boot attempts are made; the count resets only when the device turns absent or
// ready, or on Refresh.
boot = this.loader != null && this.attempts < tries && !held;
// While a boot is pending or inside the grace window the dormant device is shown as held by the
// boot tool, so the last boot fault is shown only once boots are used up or no loader is set.
result = (held || boot) ? result with { Holder = "pcie_upgrade_tool" } : result with { Fault = this.fault };
}

if (boot)
{
this.attempts++;
this.booting = true;
}

// Absent, serving and stopped devices are left to the notification and the switch to wake the watch;
// everything else is rescanned once the settle elapses.
this.timer.Change(this.notification != IntPtr.Zero && result.Presence is RKPresence.Absent or RKPresence.Ready or RKPresence.Stopped ? -1 : settle, -1);
changed = result != this.state;
this.state = result;
}

if (boot)
{
// The boot tool runs outside the lock so scans and notifications are not blocked while it works.
Task.Run(this.Boot);
}

if (changed)
{
// Listeners are raised outside the lock and only when the record differs by value from the last
// state.
this.Changed?.Invoke(result);
}
}

private void Boot()
{
String? error = RKBoot.Start(this.loader);
using (this.sync.EnterScope())
{
this.booting = false;
this.fault = error ?? "";
if (error == null) { this.quiet = Environment.TickCount64 + grace; }
if (!this.disposed) { this.timer.Change(arrival, -1); }
}
}

private RKState Read()
{
if (RKDriver.Enumerate().Count == 0) { return new(RKPresence.Absent); }

if (!RKSwitch.Armed) { return new(RKPresence.Stopped, this.state.Info, Reason: RKSwitch.Fault); }

if (RKDriver.Held) { return new(RKPresence.Ready, this.state.Info); }

if (this.booting) { return new(RKPresence.Dormant, this.state.Info, "pcie_upgrade_tool"); }

String? booter = null;
String? holder = null;
foreach (Process process in Process.GetProcesses())
{
if (Array.IndexOf(loaders, process.ProcessName) >= 0) { booter = process.ProcessName; }
else if (Array.IndexOf(holders, process.ProcessName) >= 0) { holder = process.ProcessName; }
process.Dispose();
}

// A boot process beats every reading of the device.
if (booter != null) { return new(RKPresence.Dormant, this.state.Info, booter); }

if (holder != null) { return new(RKPresence.Occupied, null, holder); }

// A device that will not answer the probe is dormant.
RKInfo? info = RKLink.Probe();
return info is not { Ready: true } ? new(RKPresence.Dormant, info) : new(RKPresence.Ready, info);
}

private void Wake(RKFault reason)
{
using (this.sync.EnterScope())
{
// A switch fault rescans at once; a clear gives the device the arrival delay to settle.
if (!this.disposed) { this.timer.Change(reason == RKFault.None ? arrival : 0, -1); }
}
}

private void Signal(Boolean removed)
{
if (removed) { RKSwitch.Trip(RKFault.Removed); }
else { RKSwitch.Arrive(); }

using (this.sync.EnterScope())
{
if (!this.disposed) { this.timer.Change(removed ? 0 : arrival, -1); }
}
}
}
