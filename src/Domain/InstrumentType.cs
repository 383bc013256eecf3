namespace Brimerel.MIP.Reader.AscentBase.Domain
{
    /// <summary>
    /// The kinds of reader this driver speaks to.
    /// </summary>
    public enum InstrumentType
    {
        Unknown,
        Fluorometric,
        Luminometric
    }

    /// <summary>
    /// The Type attribute of a StepEvent in a data event.
    /// </summary>
    public enum StepEvent
    {
        Started,
        Finished,
        Canceled
    }
}
