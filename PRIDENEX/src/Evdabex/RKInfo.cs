namespace PRIDENEX.Evdabex;

/// <summary>
/// Driver, firmware and link of the detected RK1828.
/// </summary>
public sealed record RKInfo(
    string Path,
    string Driver,
    string Firmware,
    int LinkGeneration,
    int LinkLanes,
    bool Ready)
{
    public override string ToString()
    {
        // Ready picks the firmware wording; when it is false, Firmware is empty and is not shown.
        return $"RK1828 (PCIe Gen{LinkGeneration} x{LinkLanes}, driver {Driver}, " +
            (Ready ? "firmware " + Firmware : "firmware not running") + ")";
    }
}
