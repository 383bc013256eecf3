// Stand-in for the host platform's resource strings (Brimerel.MIP.Platform.Domain.Resources).
namespace Brimerel.MIP.Platform.Domain.Resources
{
    public static class Platform_Domain
    {
        public static string InstrumentModule_FluorometricFilterModule => "Fluorometric filter module";

        public static string InstrumentModule_LumiSens => "Luminometric module";
    }
}
