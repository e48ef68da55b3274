namespace PRIDENEX.Evdabex {
    using System.Buffers.Binary;

    // Message and value numbers of the protocol spoken with the Evdabex NPU driver.

    /// <summary>The message types, each numbered as the driver numbers it.</summary>
    enum RKType : uint {
        /// <summary>
        /// These numbers are fixed by the driver, so renumbering or reordering breaks the protocol.
        /// </summary>
        Hello = 0, Unload = 2, Load = 6, Setup = 8, Finish = 10,
        Query = 17, Version = 21, Failure = 23, Assign = 26, Allocate = 32, Free = 34, Sync = 36,
        Open = 4096, Close = 4098, Stop = 4100, Listen = 4102, Run = 4104, Result = 4110,
        Token = 4112, Policy = 4120, State = 4122, Input = 4126, Embed = 4134, Tie = 4150,
        // An answer is numbered one above what it answers: Store acknowledges Sync, Status acknowledges
        // Run, Choose answers State and Feed answers Input (as Supply numbers the Token and Embed answers).
        Store = 37, Status = 4105, Choose = 4123, Feed = 4127
    }

    /// <summary>The questions a query message can ask.</summary>
    enum RKQuery : uint { Model = 0, Cores = 4, Sizes = 8, Shapes = 9, Shape = 10, Memory = 12 }

    /// <summary>The shapes a graph input arrives in.</summary>
    enum RKForm : int { Ready = 0, Half = 1, Brain = 2, Single = 3, Scaled = 4 }

    /// <summary>The states a device can be in.</summary>
    public enum RKPresence { Absent, Dormant, Occupied, Ready, Stopped }

    /// <summary>The three ways the next step ends.</summary>
    public enum RKEnd { Complete, Stopped, Limit }

    /// <summary>The faults a device can report: the reason an open RK1828 session stopped working.</summary>
    /// <remarks>
    /// Values are ordered by severity; Trip only moves to a higher value, so a removal is never
    /// replaced by a lesser fault.
    /// </remarks>
    public enum RKFault { None, Silent, Vanished, Released, Removed }

    /// <summary>The ways an ejection can end: whether an RK1828 may leave without rebooting the machine.</summary>
    public enum RKEjection { Done, Held, Refused }
}
