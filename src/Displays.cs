using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BeastTuner
{
    public static class Displays
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
            public short SpecVersion, DriverVersion, Size, DriverExtra;
            public int Fields;
            public int X, Y, DisplayOrientation, DisplayFixedOutput;
            public short Color, Duplex, YResolution, TTOption, Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
            public short LogPixels;
            public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
            public int ICMMethod, ICMIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string dev, int mode, ref DEVMODE dm);

        public static List<Tuple<string, int, int>> RefreshRates()
        {
            var outp = new List<Tuple<string, int, int>>();
            try
            {
                foreach (var scr in Screen.AllScreens)
                {
                    DEVMODE cur = new DEVMODE(); cur.Size = (short)Marshal.SizeOf(typeof(DEVMODE));
                    if (!EnumDisplaySettings(scr.DeviceName, -1, ref cur)) continue;
                    int max = cur.DisplayFrequency;
                    for (int i = 0; ; i++)
                    {
                        DEVMODE dm = new DEVMODE(); dm.Size = (short)Marshal.SizeOf(typeof(DEVMODE));
                        if (!EnumDisplaySettings(scr.DeviceName, i, ref dm)) break;
                        if (dm.PelsWidth == cur.PelsWidth && dm.PelsHeight == cur.PelsHeight && dm.DisplayFrequency > max) max = dm.DisplayFrequency;
                        if (i > 4000) break;
                    }
                    outp.Add(Tuple.Create(scr.DeviceName.Replace(@"\\.\", "") + " (" + cur.PelsWidth + "x" + cur.PelsHeight + ")", cur.DisplayFrequency, max));
                }
            }
            catch { }
            return outp;
        }
    }
}
