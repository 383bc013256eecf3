// Stand-in for the host platform's domain model (Brimerel.MIP.Platform.Domain): plain types with the members the driver uses.
using System;
using System.Collections.Generic;

namespace Brimerel.MIP.Platform.Domain
{
    public class Instrument
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public InstrumentType InstrumentType { get; set; }
        public string SerialNumber { get; set; }
        public AutoPrimeVolume AutoPrimeSetting { get; set; }
        public string CommProtocol { get; set; }
        public short MajorVersion { get; set; }
        public short MinorVersion { get; set; }
        public short Build { get; set; }
        public int IncubatorSetTemperature { get; set; }
        public ICollection<InstrumentModule> InstrumentModules { get; } = new List<InstrumentModule>();
        public ExtraInstrumentSettings ExtraSettings { get; private set; }

        public void UpdateExtraSettings(ExtraInstrumentSettings settings)
        {
            ExtraSettings = settings;
        }
    }

    public class InstrumentType
    {
        public InstrumentType(int id)
        {
            Id = id;
        }

        public int Id { get; }
    }

    public static class InstrumentIdentification
    {
        public const int SiLA_ID = 1;
        public const int FLUOROSKAN_FL_ID = 2;
        public const int LUMINOSKAN_ID = 3;

        public static InstrumentType GetInstrumentType(int id)
        {
            return new InstrumentType(id);
        }
    }

    public class InstrumentModule
    {
        public Guid Id { get; set; }
        public InstrumentModuleType InstrumentModuleType { get; set; }
        public string Name { get; set; }
        public string SerialNumber { get; set; }
        public DateTime? CalibrationDate { get; set; }
        public int Dispenser { get; set; }
        public int Slope { get; set; }
        public int StartSpeed { get; set; }
        public int TopSpeed { get; set; }
        public int AspirateSpeed { get; set; }
        public int CutOffSpeed { get; set; }
        public int SyringeSize { get; set; }
        public int TipType { get; set; }
        public int PullBackVolume { get; set; }
        public InstrumentTipPosition TipPosition { get; set; }
        public DateTime WhenSet { get; set; }
        public MeasurementTechnologyTypes MeasurementTechnologyTypes { get; set; }
        public MeasurementMethods MeasurementMethods { get; set; }
        public ICollection<FilterPairContainer> FilterPairContainers { get; } = new List<FilterPairContainer>();
        public ICollection<FilterContainer> FilterContainers { get; } = new List<FilterContainer>();
    }

    public enum InstrumentModuleType { PlateTransportDevice, Incubator, Dispenser, FilterModule }

    [Flags]
    public enum MeasurementTechnologyTypes { Fluorescence = 1, FluorescenceExt = 2, LuminescenceCounts = 4 }

    [Flags]
    public enum MeasurementMethods { Basic = 1, Extended = 2, Luminometric = 4 }

    public class FilterPairContainer
    {
        public Guid Id { get; set; }
        public FilterContainerShape Shape { get; set; }
        public int NumSlots { get; set; }
        public ICollection<FilterPair> FilterPairs { get; } = new List<FilterPair>();
    }

    public class FilterContainer
    {
        public Guid Id { get; set; }
        public FilterContainerType Type { get; set; }
        public FilterContainerShape Shape { get; set; }
        public int NumSlots { get; set; }
        public ICollection<Filter> Filters { get; } = new List<Filter>();
    }

    public enum FilterContainerType { Excitation, Emission }

    public enum FilterContainerShape { Railshape }

    public class Filter
    {
        public Guid Id { get; set; }
        public int Position { get; set; }
        public int Wavelength { get; set; }
        public DateTime InstallationDate { get; set; }
    }

    public class FilterPair
    {
        public Guid Id { get; set; }
        public int ExcitationPosition { get; set; }
        public int ExcitationWavelength { get; set; }
        public int EmissionPosition { get; set; }
        public int EmissionWavelength { get; set; }
        public decimal ScalingFactorNormal { get; set; }
        public decimal ScalingFactorSmall { get; set; }
        public string Name { get; set; }
        public DateTime InstallationDate { get; set; }
    }

    public class ExtraInstrumentSettings
    {
        public float LuminoScalingFactory { get; set; }
        public DateTime LuminoAlignmentDate { get; set; }
    }

    public enum AutoPrimeVolume { Setting_1 }

    public enum BeamType { Beam_0, EXBeam, Unknown }

    public enum InstrumentTipPosition { Standard, NotDefined }

    public interface IDispenserParameters
    {
        uint Dispenser { get; }
        uint Slope { get; }
        uint StartSpeed { get; }
        uint TopSpeed { get; }
        uint AspirateSpeed { get; }
        uint CutOffSpeed { get; }
        uint SyringeSize { get; }
        uint TipType { get; }
        InstrumentTipPosition TipPosition { get; }
        uint PullBackVolume { get; }
        DateTime WhenSet { get; }
    }

    public class DispenserParameters : IDispenserParameters
    {
        public DispenserParameters(uint dispenser, uint slope, uint startSpeed, uint topSpeed, uint aspirateSpeed, uint cutOffSpeed, uint syringeSize, uint tipType, InstrumentTipPosition tipPosition, uint pullBackVolume, DateTime whenSet)
        {
            Dispenser = dispenser;
            Slope = slope;
            StartSpeed = startSpeed;
            TopSpeed = topSpeed;
            AspirateSpeed = aspirateSpeed;
            CutOffSpeed = cutOffSpeed;
            SyringeSize = syringeSize;
            TipType = tipType;
            TipPosition = tipPosition;
            PullBackVolume = pullBackVolume;
            WhenSet = whenSet;
        }

        public uint Dispenser { get; }
        public uint Slope { get; }
        public uint StartSpeed { get; }
        public uint TopSpeed { get; }
        public uint AspirateSpeed { get; }
        public uint CutOffSpeed { get; }
        public uint SyringeSize { get; }
        public uint TipType { get; }
        public InstrumentTipPosition TipPosition { get; }
        public uint PullBackVolume { get; }
        public DateTime WhenSet { get; }
    }

    public class StepEvent
    {
        public enum StepEventType { Start, End, EarlyExitByUser }

        public Guid StepId { get; set; }
        public DateTime TimeStamp { get; set; }
        public string EventValue { get; set; }
        public StepEventType Type { get; set; }
    }

    public interface IRunLogData
    {
        MessageType Type { get; }
        DateTime Time { get; }
    }

    public class RunLogData : IRunLogData
    {
        public MessageType Type { get; set; }
        public Severity Severity { get; set; }
        public string Message { get; set; }
        public DateTime Time { get; set; }
        public Guid StepId { get; set; }
    }

    public enum MessageType { System, Temperature, InstrumentComponent }

    public enum Severity { None, Warning, Error }

    public class MeasurementData
    {
        public Guid StepID { get; set; }
        public Guid PlateId { get; set; }
        public int EmissionWavelength { get; set; }
        public int ExcitationWavelength { get; set; }
        public int Iteration { get; set; }
        public int WellPointX { get; set; }
        public int WellPointY { get; set; }
        public int WellX { get; set; }
        public int WellY { get; set; }
        public int RelativeMeasurementTime { get; set; }
        public double MeasurementValue { get; set; }
        public bool Saturation { get; set; }
    }

    public class ReportData
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class LayoutData
    {
    }

    public interface IProtocolStep
    {
    }
}
