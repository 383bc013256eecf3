namespace Brimerel.MIP.Reader.AscentBase.Domain
{
    /// <summary>
    /// Payload of the EmptyTubes command.
    /// </summary>
    public class EmptyTubesPayload
    {
        public int Volume { get; set; }
    }

    /// <summary>
    /// Payload of the Prime command.
    /// </summary>
    public class PrimePayload
    {
        public int Volume { get; set; }

        public int Liquid { get; set; }
    }

    /// <summary>
    /// Payload of the ExecuteMethod command: the name of an uploaded method.
    /// </summary>
    public class ExecuteMethodPayload
    {
        public string MethodName { get; set; }
    }

    /// <summary>
    /// A measurement method to upload; ExecuteMethod later runs it by this name.
    /// </summary>
    public class Session
    {
        public string Name { get; set; }
    }
}
