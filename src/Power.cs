using System.Windows.Forms;

namespace BeastTuner
{
    public static class Power
    {
        public static bool? Simulate;

        public static bool HasBattery
        {
            get
            {
                if (Simulate != null) return true;
                try
                {
                    return (SystemInformation.PowerStatus.BatteryChargeStatus & BatteryChargeStatus.NoSystemBattery) == 0
                        && SystemInformation.PowerStatus.BatteryChargeStatus != BatteryChargeStatus.Unknown;
                }
                catch { return false; }
            }
        }

        public static bool OnBattery
        {
            get
            {
                if (Simulate != null) return Simulate.Value;
                try { return HasBattery && SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline; }
                catch { return false; }
            }
        }
    }
}
