/*
 * Holds one game's tuning settings as plain public fields; the numbers default to -1 and the text
 * to empty.
 */
namespace BeastTuner
{
    public class TuneCard
    {
        public string Game = "";
        public string Exe = "";
        public int FrameCap = -1;
        public string Stage = "";
        public string VrStage = "";
        public int PowerLimit = -1;
        public string FanCurve = "";
        /// <summary>
        /// CpuPreset has no initializer, so unlike the other text fields it starts null, not empty.
        /// </summary>
        public string CpuPreset;
        public string Note = "";
        public string Raw = "";
    }
}
