namespace PRIDENEX;

/// <summary>A buffer which a kernel reads from and/or writes to.</summary>
internal readonly record struct Access(long Id, bool Write);
