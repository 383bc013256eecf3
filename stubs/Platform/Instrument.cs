// Stand-in for the host platform's instrument framework (Brimerel.MIP.Platform.Instrument): the members the driver
// calls or overrides, plus the glue a host uses to drive a driver (events, message hand-in, command send and completion).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Instrument
{
    public interface ILog
    {
        void Log(string direction, string message, string serialNumber);
    }

    public interface IInstrumentCommunication
    {
        void SendCommand(string command);

        string GetConnectionParameters();
    }

    public interface IInstrument
    {
        bool TakingCommands { get; set; }
        bool IsTemperatureLoggingRequired { get; }
        uint MajorVersion { get; set; }
        uint MinorVersion { get; set; }
        uint Build { get; set; }

        void SendCommand(string command);
        string GetErrorMessage(int errorCode, bool isError, bool isWarning, bool prefix);
        void SetHandshakeDone(bool success, bool hasError, int errorCode, string errorMessage);
        void InstrumentAsyncProcedureStart(InstrumentAsyncProcedures procedure);
        void InstrumentAsyncProcedureeProgress(InstrumentAsyncProcedures procedure, bool isError, int completionStatusCode);
        void InstrumentAsyncProcedureDone(InstrumentAsyncProcedures procedure, bool isError, int code, string errorMessage, IList<ReportData> reportDatas = null);
    }

    public abstract class BaseInstrument : IInstrument
    {
        private readonly ILog _log;
        private readonly ManualResetEventSlim _configFree = new ManualResetEventSlim(true);

        protected BaseInstrument(IInstrumentCommunication communication, ILog log)
        {
            Communication = communication;
            _log = log;
        }

        public event Action<bool, bool, int, string> HandshakeDoneEvent;
        public event Action<string> SentCommandEvent;
        public event Action<InstrumentAsyncProcedures> ProcedureStarted;
        public event Action<InstrumentAsyncProcedures, bool, int> ProcedureProgress;
        public event Action<InstrumentAsyncProcedures, bool, int, string, IList<ReportData>> ProcedureDone;

        public IInstrumentCommunication Communication { get; }
        public InstrumentType Type { get; set; }
        public string Name { get; set; }
        public string SerialNumber { get; set; }
        public uint MajorVersion { get; set; }
        public uint MinorVersion { get; set; }
        public uint Build { get; set; }
        public bool TakingCommands { get; set; }
        public bool IsTemperatureLoggingRequired { get; set; }
        public BeamType Beam { get; set; }
        public double IncubatorTemperature { get; set; }
        public Domain.Instrument InstrumentFromDb { get; set; }

        public abstract bool Connected { get; }

        public abstract Domain.Instrument GetInstrument();
        public abstract bool PostHandshakeModelUpdate(Domain.Instrument instrumentFromDb);
        public abstract string GetErrorMessage(int errorCode, bool isError, bool isWarning, bool prefix = true);
        public abstract void SetHandshakeDone(bool success = true, bool hasError = false, int errorCode = 0, string errorMessage = null);
        public abstract bool Abort();
        public abstract IEnumerable<IDispenserParameters> GetDispenserParameters();
        public abstract bool IsDispenserInstalled(uint dispenser);
        public abstract IEnumerable<uint> GetPrimedDispensers();
        public abstract void SendCommand(string command);
        protected abstract List<string> HandleResponse(string response);

        /// <summary>Host glue: hands one message received from the reader to the driver.</summary>
        public List<string> ReceiveMessage(string message)
        {
            return HandleResponse(message);
        }

        public void InstrumentAsyncProcedureStart(InstrumentAsyncProcedures procedure)
        {
            ProcedureStarted?.Invoke(procedure);
        }

        public virtual void InstrumentAsyncProcedureeProgress(InstrumentAsyncProcedures procedure, bool isError, int completionStatusCode)
        {
            ProcedureProgress?.Invoke(procedure, isError, completionStatusCode);
        }

        public virtual void InstrumentAsyncProcedureDone(InstrumentAsyncProcedures procedure, bool isError, int code, string errorMessage, IList<ReportData> reportDatas = null)
        {
            ProcedureDone?.Invoke(procedure, isError, code, errorMessage, reportDatas);
        }

        /// <summary>Waits up to ms for the configuration lock to be released; true when it is free.</summary>
        protected bool WaitConfigLock(int ms)
        {
            return _configFree.Wait(ms);
        }

        public void SetConfigLock(bool locked)
        {
            if (locked)
            {
                _configFree.Reset();
            }
            else
            {
                _configFree.Set();
            }
        }

        public void WriteToLog(string direction, string message, string serialNumber = null)
        {
            _log?.Log(direction, message, serialNumber ?? SerialNumber);
        }

        protected void FireHandshakeDoneEvent(bool success, bool hasError, int errorCode, string errorMessage)
        {
            HandshakeDoneEvent?.Invoke(success, hasError, errorCode, errorMessage);
        }

        protected void FireSentCommandEvent(string command)
        {
            SentCommandEvent?.Invoke(command);
        }
    }

    public enum InstrumentAsyncProcedures
    {
        None, SetTemperature, Empty, Prime, DefineFilterPairs, SetPostIncubation, Calibrate,
        PlateMove_MoveIn, PlateMove_MoveOut, GetInstrumentReport, Abort
    }

    public enum CommandType
    {
        EventData, Continue, Measure, Initialize, GetTemperature, UploadMethod, PauseContinue, CancelExecution, Plate_Out,
        Plate_In, SetOperationConfiguration, GetOperationConfiguration, GetDeviceIdentification, SetProcedureParameters,
        Empty, Prime, GetInstrumentReport
    }

    public interface ICommandInformation
    {
        string CommandString { get; }
        bool IsBlocking { get; }
    }

    public class CommandInformation : ICommandInformation
    {
        public CommandType CommandType { get; set; }
        public string CommandString { get; set; }
        public string MatchCommandTypeString { get; set; }
        public int RequestId { get; set; }
        public bool IsBlocking { get; set; }
    }

    public interface IInstrumentCommand
    {
        event EventHandler Executed;
        event EventHandler Executing;
    }

    public class InstrumentCommand : IInstrumentCommand
    {
        private readonly Action _send;

        public InstrumentCommand(ICommandInformation commandInformation, Action send, int timeoutMs)
        {
            CommandInformation = commandInformation;
            _send = send;
            TimeoutMs = timeoutMs;
        }

        public event EventHandler Executed;
        public event EventHandler Executing;

        public ICommandInformation CommandInformation { get; }
        public int TimeoutMs { get; }
        public bool IsBlocking { get; set; }

        /// <summary>Host glue: sends the command.</summary>
        public void Send()
        {
            _send();
        }

        /// <summary>
        /// Host glue: a response whose command name and request id are this command's raises Executing (still
        /// executing) or Executed (completed). Returns true when it completed the command.
        /// </summary>
        public bool Answer(IResponse response)
        {
            var info = CommandInformation as CommandInformation;
            if (info == null || response.CommandString != info.MatchCommandTypeString || response.RequestId != info.RequestId)
            {
                return false;
            }
            var args = new InstrumentCmdEventArgs
            {
                IsCompleted = response.IsCompleted,
                IsError = response.IsError,
                IsWarning = response.IsWarning,
                CompletionStatusCode = response.CompletionStatusCode
            };
            if (response.IsExecuting)
            {
                Executing?.Invoke(this, args);
            }
            if (response.IsCompleted)
            {
                Executed?.Invoke(this, args);
            }
            return response.IsCompleted;
        }
    }

    public class InstrumentCmdEventArgs : EventArgs
    {
        public bool IsCompleted { get; set; }
        public bool IsError { get; set; }
        public bool IsWarning { get; set; }
        public int CompletionStatusCode { get; set; }
    }

    public interface IResponse
    {
        string ResponseString { get; set; }
        CommandType CommandType { get; set; }
        string CommandString { get; set; }
        int RequestId { get; set; }
        int CompletionStatusCode { get; set; }
        DateTime TimeStamp { get; set; }
        bool IsExecuting { get; set; }
        bool IsCompleted { get; set; }
        bool IsError { get; set; }
        bool IsWarning { get; set; }
        bool HasData { get; set; }
        bool IsOnlyInfo { get; set; }
        IRunLogData RunLogData { get; set; }
        MeasurementData MeasurementData { get; set; }
        StepEvent StepEv { get; set; }
        double IncubatorTemperature { get; set; }
        bool IsUserActionEvent { get; set; }
        Guid PauseStepId { get; set; }
        bool IsPlateChangeEvent { get; set; }
        Guid PlateId { get; set; }
        bool IsBeamValidationEvent { get; set; }
        BeamType Beam { get; set; }
    }

    public class BaseResponse : IResponse
    {
        public string ResponseString { get; set; }
        public CommandType CommandType { get; set; }
        public string CommandString { get; set; }
        public int RequestId { get; set; }
        public int CompletionStatusCode { get; set; }
        public DateTime TimeStamp { get; set; }
        public bool IsExecuting { get; set; }
        public bool IsCompleted { get; set; }
        public bool IsError { get; set; }
        public bool IsWarning { get; set; }
        public bool HasData { get; set; }
        public bool IsOnlyInfo { get; set; }
        public IRunLogData RunLogData { get; set; }
        public MeasurementData MeasurementData { get; set; }
        public StepEvent StepEv { get; set; }
        public double IncubatorTemperature { get; set; }
        public bool IsUserActionEvent { get; set; }
        public Guid PauseStepId { get; set; }
        public bool IsPlateChangeEvent { get; set; }
        public Guid PlateId { get; set; }
        public bool IsBeamValidationEvent { get; set; }
        public BeamType Beam { get; set; }
    }

    public interface IInstrumentProcedure
    {
        InstrumentAsyncProcedures Procedure { get; }
    }

    /// <summary>Host glue: a procedure with no data of its own (plate moves, report, abort, calibrate, ...).</summary>
    public class InstrumentProcedure : IInstrumentProcedure
    {
        public InstrumentProcedure(InstrumentAsyncProcedures procedure)
        {
            Procedure = procedure;
        }

        public InstrumentAsyncProcedures Procedure { get; }
    }

    public class ExtraDataUpdateProcedure : InstrumentProcedure
    {
        public ExtraDataUpdateProcedure(int incubatorSetTemperature) : base(InstrumentAsyncProcedures.SetTemperature)
        {
            IncubatorSetTemperature = incubatorSetTemperature;
        }

        /// <summary>Tenths of a degree.</summary>
        public int IncubatorSetTemperature { get; }
    }

    public class PrimeProcedure : InstrumentProcedure
    {
        public PrimeProcedure(IDictionary<uint, uint> dispenserParameters) : base(InstrumentAsyncProcedures.Prime)
        {
            DispenserParameters = dispenserParameters;
        }

        /// <summary>Dispenser number to volume.</summary>
        public IDictionary<uint, uint> DispenserParameters { get; }
    }

    public class EmptyProcedure : InstrumentProcedure
    {
        public EmptyProcedure(IDictionary<uint, uint> dispenserParameters) : base(InstrumentAsyncProcedures.Empty)
        {
            DispenserParameters = dispenserParameters;
        }

        /// <summary>Dispenser number to volume.</summary>
        public IDictionary<uint, uint> DispenserParameters { get; }
    }

    public class DefineFilterPairsProcedure : InstrumentProcedure
    {
        public DefineFilterPairsProcedure() : base(InstrumentAsyncProcedures.DefineFilterPairs)
        {
        }

        public bool UpdateToInstrument { get; set; } = true;
        public bool SkipFilterValidation { get; set; }
        public IEnumerable<FilterPairDefinition> ScalingFactorChanged { get; set; } = new List<FilterPairDefinition>();
        public IEnumerable<FilterPairDefinition> Added { get; set; } = new List<FilterPairDefinition>();
        public IEnumerable<FilterPairDefinition> Deleted { get; set; } = new List<FilterPairDefinition>();
    }

    public class FilterPairDefinition
    {
        public uint ExPosition { get; set; }
        public uint ExWavelength { get; set; }
        public uint EmPosition { get; set; }
        public uint EmWavelength { get; set; }
        public decimal ScalingFactorNormal { get; set; }
        public decimal ScalingFactorSmall { get; set; }
        public DateTime TimeStamp { get; set; }
    }

    public class ErrorProvider
    {
    }

    public interface IExecutableStep
    {
    }

    public abstract class BaseCommandMapper
    {
        private int _requestId;
        private CancellationTokenSource _timer;

        protected BaseCommandMapper(IInstrument instrument)
        {
            Instrument = instrument;
        }

        public IInstrument Instrument { get; }
        public Queue<Queue<IInstrumentCommand>> NextCommands { get; } = new Queue<Queue<IInstrumentCommand>>();
        public bool HandshakeInProgress { get; set; }
        public bool ErrorDuringHandshake { get; set; }

        public int GetNextRequestId()
        {
            return Interlocked.Increment(ref _requestId);
        }

        /// <summary>Runs HandleTimeout once when the time is up, unless StopTimer comes first.</summary>
        public void StartTimer(TimeSpan time)
        {
            StopTimer();
            _timer = new CancellationTokenSource();
            Task.Delay(time, _timer.Token).ContinueWith(_ => HandleTimeout(), TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        public void StopTimer()
        {
            _timer?.Cancel();
            _timer = null;
        }

        /// <summary>
        /// Reports the procedure started, then done with the first command error, or done without error after the
        /// last command completed.
        /// </summary>
        public Queue<IInstrumentCommand> StartMultipleCommandProcedureExecution(Queue<IInstrumentCommand> commands, InstrumentAsyncProcedures procedure)
        {
            Instrument.InstrumentAsyncProcedureStart(procedure);
            var last = commands.Last();
            foreach (var command in commands)
            {
                command.Executed += (s, e) =>
                {
                    var args = e as InstrumentCmdEventArgs;
                    if (args != null && args.IsError)
                    {
                        var error = Instrument.GetErrorMessage(args.CompletionStatusCode, args.IsError, args.IsWarning, true);
                        Instrument.InstrumentAsyncProcedureDone(procedure, true, args.CompletionStatusCode, error);
                    }
                    else if (s == last)
                    {
                        Instrument.InstrumentAsyncProcedureDone(procedure, false, 0, string.Empty);
                    }
                };
            }
            return commands;
        }

        public virtual Queue<IInstrumentCommand> ExecuteInstrumentProcedure(IInstrumentProcedure procedure)
        {
            return ExecuteSingleCommandProcedure(procedure.Procedure);
        }

        public abstract Queue<IInstrumentCommand> Map(IExecutableStep executableStep);
        public abstract IInstrumentCommand Map(ICommandInformation commandInformation);
        public abstract Queue<IInstrumentCommand> GetEak();
        public abstract void Dispose();
        public abstract Queue<IInstrumentCommand> Handshake();
        public abstract Queue<IInstrumentCommand> PostHandshakeCommands();
        public abstract Queue<IInstrumentCommand> Byebye(bool isAppShutdown = false);
        public abstract Queue<IResponse> ParseResponses(string response);
        public abstract IResponse ParseResponse(string response);
        public abstract bool HandleReplyData(IResponse response);

        protected abstract void HandleTimeout();
        protected abstract void ParseCmdErrorAcknowledge(out CommandType commandType, out string commandString);
        protected abstract void AddEAKToSendNextQueue();
        protected abstract void HandshakeDone(bool success, int errorCode, string errorMessage);
        protected abstract Queue<IInstrumentCommand> ExecuteSingleCommandProcedure(InstrumentAsyncProcedures procedure);
    }

    public abstract class ExecutableStepCreatorBase
    {
        public abstract void SetLayout(LayoutData layoutData);
        public abstract IEnumerable<IExecutableStep> CreateInitStep(uint defaultTimer, bool useOpticalResponseCorrection = false, bool isIncubatorInstalled = true, bool isGasInstalled = false);
        public abstract IExecutableStep CreateProtocolFinalizationStep(uint defaultTimer, bool isIncubatorInstalled = true, bool isGasInstalled = false);
        public abstract IExecutableStep CreatePlateInStep(uint defaultTimer, bool checkPlateInserted = false);
        public abstract IExecutableStep CreatePlateOutStep(uint defaultTimer);
        public abstract IExecutableStep CreateExecutableStep(IProtocolStep domainStep, uint defaultTimer, uint currentIteration = 0);
        public abstract IExecutableStep CreateExecutableLoopStep(IProtocolStep measurementStep, uint defaultTimer, IProtocolStep kineticLoopStep = null, IProtocolStep wellLoopStep = null, IEnumerable<IProtocolStep> dispenseSteps = null);
    }
}
