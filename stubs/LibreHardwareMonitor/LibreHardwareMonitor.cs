// Stand-in for LibreHardwareMonitorLib.dll, the sensor library src/MoboFans.cs loads by reflection from Store.Dir/LHM;
// the motherboard chip it drives can't be had here. Only the types and members MoboFans reads: one motherboard whose
// SuperIO chip has four fan headers, each an RPM sensor plus a duty control. The BIOS runs each header at its own duty
// until software sets one; SetDefault hands it back. The RPM follows the duty over a few seconds.
using System;
using System.Collections.Generic;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Motherboard, SuperIO }

    public enum SensorType { Fan, Control }

    public enum ControlMode { Undefined, Software, Default }

    public class Computer
    {
        public bool IsMotherboardEnabled { get; set; }
        public IList<Hardware> Hardware { get; private set; }

        public Computer() { Hardware = new List<Hardware>(); }

        public void Open()
        {
            Close();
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
            foreach (Sensor s in Sensors) s.Value = s.SensorType == SensorType.Fan ? (float)s.Header.Rpm() : s.Header.Duty;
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
}
