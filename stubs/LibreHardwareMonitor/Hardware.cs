/*
 * Stand-in for the LibreHardwareMonitor sensor library, which the package registry does not serve.
 * It reports the hardware listed in a text file named by the environment variable LHM_SENSOR_FILE,
 * re-read on every Update, so readings can be fed to the app; with no file it reports no hardware.
 * One line a sensor:      HardwareType,SensorType,Name,Value   e.g. Cpu,Power,Package,12.5
 * One line for the board: Motherboard,Manufacturer,Product     e.g. Motherboard,SU,ARB33P
 */
using System.Globalization;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Motherboard, Cpu, GpuNvidia, GpuAmd, GpuIntel, Battery }

    public enum SensorType { Voltage, Current, Power, Temperature, Load }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);

        void VisitHardware(IHardware hardware);
    }

    public interface IComputer
    {
        IList<IHardware> Hardware { get; }

        void Accept(IVisitor visitor);

        void Traverse(IVisitor visitor);
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }

        ISensor[] Sensors { get; }

        IHardware[] SubHardware { get; }

        void Update();

        void Accept(IVisitor visitor);
    }

    public interface ISensor
    {
        string Name { get; }

        SensorType SensorType { get; }

        float? Value { get; }
    }

    public class Computer : IComputer
    {
        public bool IsCpuEnabled { get; set; }

        public bool IsGpuEnabled { get; set; }

        public bool IsBatteryEnabled { get; set; }

        public bool IsMotherboardEnabled { get; set; }

        public IList<IHardware> Hardware { get; } = new List<IHardware>();

        /// <summary>Lists one hardware entry for each enabled type that the file names.</summary>
        public void Open()
        {
            Hardware.Clear();
            foreach (var fields in SensorFile.Lines())
            {
                if (!Enum.TryParse(fields[0], out HardwareType type) || !IsEnabled(type) ||
                    Hardware.Any(hardware => hardware.HardwareType == type))
                    continue;
                Hardware.Add(type == HardwareType.Motherboard
                    ? new Motherboard.Motherboard(fields.ElementAtOrDefault(1) ?? "", fields.ElementAtOrDefault(2) ?? "")
                    : new FileHardware(type));
            }
        }

        public void Close() => Hardware.Clear();

        public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

        public void Traverse(IVisitor visitor)
        {
            foreach (var hardware in Hardware)
                hardware.Accept(visitor);
        }

        private bool IsEnabled(HardwareType type) => type switch
        {
            HardwareType.Cpu => IsCpuEnabled,
            HardwareType.Battery => IsBatteryEnabled,
            HardwareType.Motherboard => IsMotherboardEnabled,
            _ => IsGpuEnabled,
        };
    }

    /// <summary>A hardware entry whose sensors are the file's lines of its type.</summary>
    internal class FileHardware : IHardware
    {
        public FileHardware(HardwareType type)
        {
            HardwareType = type;
            Update();
        }

        public HardwareType HardwareType { get; }

        public ISensor[] Sensors { get; private set; } = [];

        public IHardware[] SubHardware { get; } = [];

        public void Update()
        {
            Sensors = SensorFile.Lines()
                .Where(fields => fields.Length == 4 && fields[0] == HardwareType.ToString() &&
                                 Enum.TryParse(fields[1], out SensorType _))
                .Select(fields => (ISensor)new FileSensor(fields[2], Enum.Parse<SensorType>(fields[1]),
                    float.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null))
                .ToArray();
        }

        public void Accept(IVisitor visitor) => visitor.VisitHardware(this);
    }

    internal record FileSensor(string Name, SensorType SensorType, float? Value) : ISensor;

    internal static class SensorFile
    {
        public static IEnumerable<string[]> Lines()
        {
            var path = Environment.GetEnvironmentVariable("LHM_SENSOR_FILE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return [];
            return File.ReadAllLines(path)
                .Where(line => line.Trim().Length > 0)
                .Select(line => line.Split(',').Select(field => field.Trim()).ToArray())
                .ToList();
        }
    }
}

namespace LibreHardwareMonitor.Hardware.Motherboard
{
    public class Motherboard : IHardware
    {
        internal Motherboard(string manufacturerName, string productName) =>
            SMBios = new SMBios(new BaseBoardInformation(manufacturerName, productName));

        public SMBios SMBios { get; }

        public HardwareType HardwareType => HardwareType.Motherboard;

        public ISensor[] Sensors { get; } = [];

        public IHardware[] SubHardware { get; } = [];

        public void Update() { }

        public void Accept(IVisitor visitor) => visitor.VisitHardware(this);
    }

    public record SMBios(BaseBoardInformation Board);

    public record BaseBoardInformation(string ManufacturerName, string ProductName);
}
