// Stand-in for LibreHardwareMonitorLib.dll, the sensor library src/MoboFans.cs loads by reflection from Store.Dir/LHM;
// the motherboard chip it drives can't be had here. Only the types and members MoboFans reads: one motherboard whose
// SuperIO chip has four fan headers, each an RPM sensor plus a duty control. The BIOS runs each header at its own duty
// until software sets one; SetDefault hands it back. The RPM follows the duty over a few seconds. With IsCpuEnabled, one
// CPU with a "CPU Package" temperature and a "Package" power read from this machine (see Package).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Motherboard, SuperIO, Cpu }

    public enum SensorType { Fan, Control, Temperature, Power }

    public enum ControlMode { Undefined, Software, Default }

    public class Computer
    {
        public bool IsMotherboardEnabled { get; set; }
        public bool IsCpuEnabled { get; set; }
        public IList<Hardware> Hardware { get; private set; }

        public Computer() { Hardware = new List<Hardware>(); }

        public void Open()
        {
            Close();
            if (IsCpuEnabled)
                Hardware.Add(new Hardware("Stand-in CPU", HardwareType.Cpu, new Sensor[] { new Sensor("CPU Package", SensorType.Temperature, null, null),
                    new Sensor("Package", SensorType.Power, null, null) }, new Hardware[0]));
            if (!IsMotherboardEnabled) return;
            var sensors = new List<Sensor>();
            foreach (Header h in Header.All) sensors.Add(new Sensor(h.Name, SensorType.Fan, h, null));
            foreach (Header h in Header.All) sensors.Add(new Sensor(h.Name, SensorType.Control, h, new Control(h)));
            var chip = new Hardware("Stand-in SuperIO chip", HardwareType.SuperIO, sensors.ToArray(), new Hardware[0]);
            Hardware.Add(new Hardware("Stand-in motherboard", HardwareType.Motherboard, new Sensor[0], new Hardware[] { chip }));
        }

        // Like the real library, closing hands every header back to the BIOS.
        public void Close()
        {
            foreach (Hardware hw in Hardware)
                foreach (Hardware sub in hw.SubHardware)
                    foreach (Sensor s in sub.Sensors)
                        if (s.Control != null) s.Control.SetDefault();
            Hardware.Clear();
        }
    }

    public class Hardware
    {
        public string Name { get; private set; }
        public HardwareType HardwareType { get; private set; }
        public Sensor[] Sensors { get; private set; }
        public Hardware[] SubHardware { get; private set; }

        internal Hardware(string name, HardwareType type, Sensor[] sensors, Hardware[] sub)
        {
            Name = name; HardwareType = type; Sensors = sensors; SubHardware = sub;
        }

        // Sensor values are read from the chip here only, so they stay null until the first poll.
        public void Update()
        {
            if (HardwareType == HardwareType.Cpu) Package.Read();
            foreach (Sensor s in Sensors)
                s.Value = s.SensorType == SensorType.Fan ? (float)s.Header.Rpm() : s.SensorType == SensorType.Control ? s.Header.Duty
                        : s.SensorType == SensorType.Temperature ? Package.TempC : Package.Watts;
        }
    }

    public class Sensor
    {
        public string Name { get; private set; }
        public SensorType SensorType { get; private set; }
        public float? Value { get; internal set; }
        public Control Control { get; private set; }
        internal readonly Header Header;

        internal Sensor(string name, SensorType type, Header header, Control control)
        {
            Name = name; SensorType = type; Header = header; Control = control;
        }
    }

    public class Control
    {
        readonly Header _header;

        internal Control(Header header) { _header = header; }

        public ControlMode ControlMode { get { return _header.Software.HasValue ? ControlMode.Software : ControlMode.Default; } }

        public void SetSoftware(float value)
        {
            if (value < 0f || value > 100f) throw new ArgumentOutOfRangeException("value");
            lock (Header.All) _header.Software = value;
        }

        public void SetDefault() { lock (Header.All) _header.Software = null; }
    }

    // One fan header on the board; the chip is one per machine, so its state outlives any Computer.
    class Header
    {
        public static readonly Header[] All = new Header[]
        {
            new Header("CPU Fan", 45f, 1800), new Header("Pump Fan", 100f, 2800),
            new Header("System Fan #1", 35f, 1400), new Header("System Fan #2", 35f, 1400)
        };

        public readonly string Name;
        readonly float _bios;
        readonly int _maxRpm;
        public float? Software;
        double _rpm = -1;
        DateTime _at;

        Header(string name, float bios, int maxRpm) { Name = name; _bios = bios; _maxRpm = maxRpm; }

        public float Duty { get { lock (All) return Software ?? _bios; } }

        // Spins towards the speed its duty asks for, about two thirds of the way every two seconds.
        public double Rpm()
        {
            lock (All)
            {
                double target = _maxRpm * Duty / 100.0;
                DateTime now = DateTime.UtcNow;
                _rpm = _rpm < 0 ? target : target + (_rpm - target) * Math.Exp(-(now - _at).TotalSeconds / 2.0);
                _at = now;
                return _rpm;
            }
        }
    }

    // This machine's CPU package. The power lies between an idle and a full figure by the load /proc/stat shows since the
    // last reading. The temperature is a CPU thermal zone's where /sys/class/thermal has one; otherwise it heads for room
    // temperature plus what the power heats it by, over a few seconds.
    static class Package
    {
        const double IdleW = 12, FullW = 95, Room = 28, DegPerW = 0.5;
        static readonly object Gate = new object();
        static long _busy, _total;
        static double _load, _temp = -1;
        static DateTime _at;
        public static float TempC, Watts;

        public static void Read()
        {
            lock (Gate)
            {
                // cpu user nice system idle iowait irq softirq steal: idle and iowait are the idle time
                long[] t = File.ReadLines("/proc/stat").First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(long.Parse).ToArray();
                long total = t.Sum(), busy = total - t[3] - t[4];
                if (total > _total) _load = (double)(busy - _busy) / (total - _total);
                _busy = busy; _total = total;
                Watts = (float)(IdleW + _load * (FullW - IdleW));
                // a zone of the CPU's own (x86_pkg_temp, cpu-thermal, ...); the zones are links, so they are listed as entries
                foreach (string z in Directory.Exists("/sys/class/thermal") ? Directory.GetFileSystemEntries("/sys/class/thermal", "thermal_zone*") : new string[0])
                {
                    string type = File.ReadAllText(Path.Combine(z, "type")).ToLowerInvariant();
                    if (type.Contains("pkg") || type.Contains("cpu")) { TempC = long.Parse(File.ReadAllText(Path.Combine(z, "temp")).Trim()) / 1000f; return; }
                }
                double target = Room + Watts * DegPerW;
                DateTime now = DateTime.UtcNow;
                _temp = _temp < 0 ? target : target + (_temp - target) * Math.Exp(-(now - _at).TotalSeconds / 4.0);
                _at = now;
                TempC = (float)_temp;
            }
        }
    }
}
