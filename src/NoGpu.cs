namespace BeastTuner
{
    // The no-tuning "driver": returned by Gpu.Detect() when neither a
    // supported NVIDIA card nor a supported AMD card is present - Intel Arc,
    // workstation cards, passthrough setups. In that situation the app must
    // still open, show the card's name and apply the OS-level tweaks: every
    // tuning control simply has nothing to act on.
    public class NoGpu : Gpu
    {
        public NoGpu() { }

        /// <summary>
        /// Always returns false and leaves Ok false, so the app opens with tuning disabled yet
        /// still has a card name to show.
        /// </summary>
        public override bool Init()
        {
            Name = WindowsGpuName();
            // Falls back to a fixed label when Windows lists no usable adapter.
            if (Name.Length == 0) { Name = "Unknown graphics"; }
            Ok = false;     // deliberately: callers disable tuning when !Ok
            return false;
        }

        public override void Shutdown() { }
        public override GpuSample Sample() { return new GpuSample(); }

        public override int GetOffset(bool memory) { return 0; }
        /// <summary>
        /// Setters report success so reset and restore paths run through without errors, but
        /// nothing is changed.
        /// </summary>
        public override bool SetOffset(bool memory, int mhz) { return true; }
        public override bool SetPowerLimitW(double w) { return true; }
        public override bool LockClocks(int maxMHz) { return true; }
        public override bool UnlockClocks() { return true; }
        /// <summary>
        /// Fan percent alone reports failure, so the app never believes it set a fan speed.
        /// </summary>
        public override bool SetFanPct(int pct) { return false; }
        public override bool FanAuto() { return true; }   // nothing to restore
    }
}
