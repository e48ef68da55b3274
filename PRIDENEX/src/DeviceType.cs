namespace PRIDENEX {
    /// <summary>The kind of device a runtime runs on.</summary>
    public enum DeviceType { Other = 0, IntegratedGPU = 1, DiscreteGPU = 2, VirtualGPU = 3, CPU = 4 }
}
