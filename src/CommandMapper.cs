/*
 * Turns instrument procedures and session phases into queues of instrument commands for an Ascent
 * reader, and turns raw reply text into ordered response objects. Handshake, procedure and
 * shutdown methods build their commands through Map, which wraps each command string in a deferred
 * send. Executed handlers on those commands either chain the next step or report the outcome back
 * to the instrument. ParseResponses works only while _processMessages is set: Handshake turns it
 * on and the shutdown temperature command turns it off. ParseResponses also inserts temperature
 * entries around method executions. HandleReplyData then routes replies to handlers that update
 * the instrument's version, filter pairs, dispensers and stored reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Instrument;
using Brimerel.MIP.Reader.AscentBase.Domain;

namespace Brimerel.MIP.Reader.AscentBase.Instrument
{
    public class CommandMapper : BaseCommandMapper
    {
        #region members

        /// <summary>
        /// Status code used when the handshake timer runs out. HandleTimeout passes it to
        /// GetErrorMessage and HandshakeDone, and because it is above zero HandshakeDone marks the
        /// device as unreachable.
        /// </summary>
        private const int NoResponseFromInstrumentErrorCode = 14;

        private ErrorProvider _errorProvider;

        /// <summary>
        /// Gate for ParseResponses. It is set by Handshake and cleared once the Byebye temperature
        /// command has executed, and ParseResponses returns an empty queue while it is false.
        /// </summary>
        private bool _processMessages;
        /// <summary>
        /// Holds reports from the last successful GetInstrumentReport parse. It is cleared when
        /// that procedure starts and copied out when its command completes.
        /// </summary>
        private readonly List<ReportData> _reportsList = new List<ReportData>();

        #endregion

        public CommandMapper(IInstrument instrument) : base(instrument)
        {
            _errorProvider = new ErrorProvider();
            // Marking the incubator as installed is what lets PostHandshakeCommands queue its
            // set-temperature command.
            AscentInstrument.IsIncubatorInstalled = true;
        }

        #region properties

        /// <summary>
        /// Typed view of the base Instrument. The as cast yields null when the instrument is not
        /// this reader's Instrument type.
        /// </summary>
        protected Instrument AscentInstrument => Instrument as Instrument;

        #endregion

        #region ICommandMapper Member

        public override Queue<IInstrumentCommand> Map(IExecutableStep executableStep)
        {
            throw new NotImplementedException("Not implemented with Ascent instruments");
        }

        public override IInstrumentCommand Map(ICommandInformation cmdInfo)
        {
            // Every command in this class is built here. The lambda defers SendCommand until the
            // command is run, and IsBlocking is copied from the command information.
            return new InstrumentCommand(cmdInfo, () => Instrument.SendCommand(cmdInfo.CommandString), 20000)
            {IsBlocking = cmdInfo.IsBlocking};
        }

        /// <summary>
        /// No EAK commands exist for this reader, so callers always receive an empty queue.
        /// </summary>
        public override Queue<IInstrumentCommand> GetEak()
        {
            return new Queue<IInstrumentCommand>();
        }

        public override void Dispose()
        {
        }

        public override Queue<IInstrumentCommand> Handshake()
        {
            var cmds = new Queue<IInstrumentCommand>();
            // The three handshake commands are built up front, each taking its own request id in
            // the order identification, set time, get configuration.
            ICommandInformation deviceIdentificationCmdInfo = InstrumentCmdParser.CreateGetDeviceIdentificationRequest(GetNextRequestId());
            var deviceIdentificationCmd = Map(deviceIdentificationCmdInfo);
            cmds.Enqueue(deviceIdentificationCmd);

            // The clock value is the UTC time when the handshake queue is built, not when the
            // set-time command is actually sent.
            ICommandInformation currTimeCmdInfo = InstrumentCmdParser.SetCurrentTime(GetNextRequestId(), DateTime.UtcNow);
            var setCurrentTimeCommand = Map(currTimeCmdInfo);

            ICommandInformation getConfigurationCmdInfo =
                InstrumentCmdParser.CreateGetConfigurationRequest(GetNextRequestId());
            var getConfigurationCommand = Map(getConfigurationCmdInfo);

            // Handshake steps are chained through the Executed handlers: each command queues the
            // next one only on success, and any error ends the handshake with that status code.
            // The queue returned below holds only the first command, so the chain decides what
            // runs next.
            deviceIdentificationCmd.Executed += (s, e) =>
            {
                var args = e as InstrumentCmdEventArgs;
                // An error ends the handshake at this step, so the later commands are never
                // queued. The completion status code selects the message, and any positive code
                // also marks the device unreachable in HandshakeDone.
                if (args != null && args.IsError)
                {
                    var error = Instrument.GetErrorMessage(args.CompletionStatusCode, args.IsError, args.IsWarning, true);
                    HandshakeDone(false, args.CompletionStatusCode, error);
                }
                else
                {
                    var commands = new Queue<IInstrumentCommand>();
                    commands.Enqueue(setCurrentTimeCommand);
                    NextCommands.Enqueue(commands);
                }
            };
            setCurrentTimeCommand.Executed += (s, e) =>
            {
                var args = e as InstrumentCmdEventArgs;
                if (args != null && args.IsError)
                {
                    var error = Instrument.GetErrorMessage(args.CompletionStatusCode, args.IsError, args.IsWarning, true);
                    HandshakeDone(false, args.CompletionStatusCode, error);
                }
                else
                {
                    var commands = new Queue<IInstrumentCommand>();
                    commands.Enqueue(getConfigurationCommand);
                    NextCommands.Enqueue(commands);
                }
            };
            getConfigurationCommand.Executed += (s, e) =>
            {
                var args = e as InstrumentCmdEventArgs;
                if (args != null && args.IsError)
                {
                    var error = Instrument.GetErrorMessage(args.CompletionStatusCode, args.IsError, args.IsWarning, true);
                    HandshakeDone(false, args.CompletionStatusCode, error);
                }
                else
                {
                    // Only the last step reports success, by calling HandshakeDone with its
                    // defaults of success and error code 0.
                    HandshakeDone();
                }
            };

            // The flags are set after the handlers are attached and before the queue is returned.
            // This means replies to the first command are already parsed with HandshakeInProgress
            // true, and HandleReplyData passes them on even when they are errors. In this class
            // only HandshakeDone stops the timer, so the 10 seconds cover all three steps. On
            // expiry, HandleTimeout ends the handshake with code 14.
            HandshakeInProgress = true;
            _processMessages = true;
            StartTimer(TimeSpan.FromMilliseconds(10000));
            return cmds;
        }

        public override Queue<IInstrumentCommand> PostHandshakeCommands()
        {
            var cmds = new Queue<IInstrumentCommand>();
            if (AscentInstrument.IsIncubatorInstalled)
            {
                double value = 0.0;
                // The stored set temperature is in tenths of a degree, so a stored 370 sends 37.0.
                // When the value read through GetInstrument() is not positive, 0.0 is sent
                // instead.
                if (AscentInstrument.GetInstrument().IncubatorSetTemperature > 0)
                    value = AscentInstrument.IncubatorSetTemperature / 10.0;
                var cmd = Map(InstrumentCmdParser.SetTemperature(GetNextRequestId(), value));
                cmds.Enqueue(cmd);
            }

            return cmds;
        }
        
        public override Queue<IInstrumentCommand> Byebye(bool isAppShutdown = false)
        {
            var cmds = new Queue<IInstrumentCommand>();
            
            // switch off heating
            const double value = 0.0;
            var setTemperatureCmd = Map(InstrumentCmdParser.SetTemperature(GetNextRequestId(), value));
            
            // stop processing messages after heating is switched off
            setTemperatureCmd.Executed += (object s, EventArgs e) =>
            {
                // These flags are cleared only once the heating-off command has executed. After
                // that, ParseResponses returns an empty queue for any input and the instrument
                // stops taking commands.
                _processMessages = false;
                Instrument.TakingCommands = false;
            };
            cmds.Enqueue(setTemperatureCmd);

            return cmds;
        }

        public override Queue<IResponse> ParseResponses(string response)
        {
            // Any incoming text marks a disconnected instrument as connected, even text that the
            // _processMessages check below then drops.
            if (!AscentInstrument.Connected)
                AscentInstrument.SetConnected(true, false);

            if (!_processMessages)
                return new Queue<IResponse>();
       
            // The parser can split one chunk of text into several responses. They are handled in
            // order, and the output keeps that order apart from the inserted temperature entries.
            var responses = InstrumentCmdParser.ParseResponses(response, HandshakeInProgress);
            var parsedResponses = new Queue<IResponse>();
            while (responses.Count > 0)
            {
                IResponse res = responses.Dequeue();
                // Logging runs before any filtering. LogResponse itself skips beam events, and
                // also skips temperature events when temperature logging is on.
                LogResponse(res);
                if (res.IsBeamValidationEvent)
                {
                    // make the beam property available in the instrument class
                    AscentInstrument.Beam = res.Beam;
                    // Beam validation events only update the instrument and are not passed on to
                    // callers.
                    continue;
                }
               
                // Caches the latest incubator temperature so that CreateTemperatureResponse can
                // report it later. The temperature event itself is still enqueued below.
                if (Instrument.IsTemperatureLoggingRequired && res.RunLogData != null &&
                    res.RunLogData.Type == MessageType.Temperature)
                    AscentInstrument.IncubatorTemperature = res.IncubatorTemperature;

                if (Instrument.IsTemperatureLoggingRequired && !string.IsNullOrWhiteSpace(res.CommandString) && res.RequestId != -1 &&
                    (res.CommandString == "ExecuteMethod" ||
                     res.CommandString == "Abort") && res.IsCompleted)
                {
                    // add an additional temperature response before the "Execute Method" response
                    // this data must be available in the log 
                    var temperatureTimeStamp = new DateTime(res.TimeStamp.Ticks-1);
                    // The entry's time is one tick earlier than the reply's, so ordering by time
                    // puts it just ahead of a completed ExecuteMethod or Abort reply. It carries
                    // the last cached temperature, not a fresh reading.
                    IResponse temperatureRes = CreateTemperatureResponse(temperatureTimeStamp);
                    parsedResponses.Enqueue(temperatureRes);
                }

                parsedResponses.Enqueue(res);
                
                if (Instrument.IsTemperatureLoggingRequired && !string.IsNullOrWhiteSpace(res.CommandString) && res.RequestId != -1 &&
                    (res.CommandString == "ExecuteMethod") && res.IsExecuting)
                {
                    // add an additional temperature response after the "Execute Method" response
                    // this data must be available in the log 
                    var temperatureTimeStamp = new DateTime(res.TimeStamp.Ticks+1);
                    // This entry's time is one tick later than the reply's, so it follows the
                    // ExecuteMethod reply that reports execution has started.
                    IResponse temperatureRes = CreateTemperatureResponse(temperatureTimeStamp);
                    parsedResponses.Enqueue(temperatureRes);
                }
            }

            return parsedResponses;
        }

        public override IResponse ParseResponse(string response)
        {
            throw new NotImplementedException("Not implemented with Ascent instruments");
        }

        #endregion
        #region ICommandMapper Member

        public override Queue<IInstrumentCommand> ExecuteInstrumentProcedure(IInstrumentProcedure procedure)
        {
            switch (procedure.Procedure)
            {
                case InstrumentAsyncProcedures.SetTemperature:
                    return SetTemperatureProcedure(procedure);
                case InstrumentAsyncProcedures.Empty:
                    // The casts assume the procedure object matches its Procedure value; a
                    // mismatch throws InvalidCastException.
                    return Empty((EmptyProcedure)procedure);
                case InstrumentAsyncProcedures.Prime:
                    return Prime((PrimeProcedure)procedure);
                case InstrumentAsyncProcedures.DefineFilterPairs:
                    return DefineFilterPairs((DefineFilterPairsProcedure)procedure);
                case InstrumentAsyncProcedures.None:
                case InstrumentAsyncProcedures.SetPostIncubation:
                case InstrumentAsyncProcedures.Calibrate:
                    // These procedures need no command on this reader. Start and a successful done
                    // with code 0 are reported at once, and an empty queue is returned.
                    Instrument.InstrumentAsyncProcedureStart(procedure.Procedure);
                    Instrument.InstrumentAsyncProcedureDone(procedure.Procedure, false, 0, string.Empty);
                    return new Queue<IInstrumentCommand>();
                default:
                    return base.ExecuteInstrumentProcedure(procedure);
            }
        }
        #endregion
        #region BaseCommandMapper Members

        protected override void HandleTimeout()
        {
            // Timer expiry is treated as an error with code 14. HandshakeDone ignores it when no
            // handshake is in progress.
            var error = Instrument.GetErrorMessage(NoResponseFromInstrumentErrorCode, true, false, true);
            HandshakeDone(false, NoResponseFromInstrumentErrorCode, error);
        }

        #endregion

        #region Methods

        private Queue<IInstrumentCommand> DefineFilterPairs(DefineFilterPairsProcedure procedure)
        {
            var cmds = new Queue<IInstrumentCommand>();

            // The configuration change is sent only when requested. GetConfiguration is queued in
            // both cases, so that HandleGetConfigurationResponse reloads the filter pairs and
            // dispensers from the instrument's reply.
            if (procedure.UpdateToInstrument)
            {
                ICommandInformation cmdInfo = GetSetConfigurationCmd(procedure);
                var mappedCommand = Map(cmdInfo);
                cmds.Enqueue(mappedCommand);
            }

            ICommandInformation getConfigurationCmdInfo =
                InstrumentCmdParser.CreateGetConfigurationRequest(GetNextRequestId());
            var getConfigurationCommand = Map(getConfigurationCmdInfo);
            cmds.Enqueue(getConfigurationCommand);

            // The one or two commands are handed over as a single procedure, under this
            // procedure's identifier.
            return StartMultipleCommandProcedureExecution(cmds, procedure.Procedure);
        }
        
        /// <summary>
        /// Produces exactly one command per call, chosen in this order: scaling factor changes,
        /// then additions, then deletions, otherwise validation of the current filter pairs. For
        /// example, a procedure with both changed scaling factors and added filters sends only the
        /// scaling factors.
        /// </summary>
        private ICommandInformation GetSetConfigurationCmd(DefineFilterPairsProcedure procedure)
        {
            // A single request id is taken up front and used by whichever command is chosen.
            int nextRequestId = GetNextRequestId();

            if (procedure.ScalingFactorChanged.Any())
            {
                // Changed pairs send only positions, scaling factors and installation date. Their
                // wavelengths stay at FilterPair defaults.
                var changedFilters = procedure.ScalingFactorChanged
                    .Select(x => new FilterPair
                    {
                        EmissionPosition = (int)x.EmPosition, 
                        ExcitationPosition = (int)x.ExPosition,  
                        ScalingFactorNormal = x.ScalingFactorNormal, 
                        ScalingFactorSmall = x.ScalingFactorSmall, 
                        InstallationDate = x.TimeStamp
                    }).ToList();
                return InstrumentCmdParser.SetScalingFactors(nextRequestId, changedFilters);
            }
           
            var filtersToAdd = new List<FilterPair>();
            if (procedure.Added.Any())
            {
                foreach (var newFilter in procedure.Added)
                {
                    var pair = new FilterPair
                    {
                        ExcitationPosition = (int) newFilter.ExPosition,
                        ExcitationWavelength = (int) newFilter.ExWavelength,
                        EmissionPosition = (int) newFilter.EmPosition,
                        EmissionWavelength = (int) newFilter.EmWavelength,
                        ScalingFactorNormal = newFilter.ScalingFactorNormal,
                        ScalingFactorSmall = newFilter.ScalingFactorSmall,
                        InstallationDate = newFilter.TimeStamp

                    };
                    filtersToAdd.Add(pair);
                }
                return InstrumentCmdParser.AddFilters(nextRequestId, filtersToAdd,
                                                            procedure.SkipFilterValidation);
            }
            if (procedure.Deleted.Any())
            {
                // A snapshot of the instrument's pairs is taken once, so every deleted entry is
                // matched against the same list.
                IEnumerable<FilterPair> instrumentFilters = AscentInstrument.FilterPairs.ToList();
                var filtersToRemove = new List<FilterPair>();
                foreach (var filter in procedure.Deleted)
                {
                    IEnumerable<FilterPair> pairs =
                        instrumentFilters.Where(
                            x => x.EmissionPosition == filter.EmPosition && x.ExcitationPosition == filter.ExPosition);
                    // Matching uses only emission and excitation position, and every matching pair
                    // is removed. A deleted entry with no match is ignored, and if none match,
                    // control falls through to the validation command.
                    if (pairs.Any())
                        filtersToRemove.AddRange(pairs);

                }
                if (filtersToRemove.Any())
                    return InstrumentCmdParser.DeleteFilters(nextRequestId, filtersToRemove,
                                                                   procedure.SkipFilterValidation);
            }

            // Reached when nothing was changed, added or deleted by a match. The instrument's
            // current filter pairs are then sent for validation.
            return InstrumentCmdParser.ValidateFilters(nextRequestId, AscentInstrument.FilterPairs.ToList());
        }

        /// <summary>
        /// Selects the dispensers named by the dictionary keys, then primes using the first entry's
        /// value converted to int. Both commands run as one procedure. An empty DispenserParameters
        /// makes First() throw InvalidOperationException.
        /// </summary>
        private Queue<IInstrumentCommand> Prime(PrimeProcedure procedure)
        {
            var cmds = new Queue<IInstrumentCommand>();

            ICommandInformation selectDispensersCmdInfo =
                InstrumentCmdParser.SelectDispensers(GetNextRequestId(), procedure.DispenserParameters.Keys);
            var selectDispensersCmd = Map(selectDispensersCmdInfo);
            cmds.Enqueue(selectDispensersCmd);

            ICommandInformation primeCmdInfo = InstrumentCmdParser.CreatePrimeRequest(GetNextRequestId(),
                                                                                      Convert.ToInt32(
                                                                                      procedure.DispenserParameters.
                                                                                          First().Value),
                                                                                      0);
            var primeCmd = Map(primeCmdInfo);
            cmds.Enqueue(primeCmd);

            return StartMultipleCommandProcedureExecution(cmds, procedure.Procedure);
        }

        /// <summary>
        /// Follows the same two-step pattern as Prime: all keyed dispensers are selected and the
        /// first entry's value builds the empty request. An empty dictionary throws in the same
        /// way.
        /// </summary>
        private Queue<IInstrumentCommand> Empty(EmptyProcedure procedure)
        {
            var cmds = new Queue<IInstrumentCommand>();
            ICommandInformation selectDispensersCmdInfo =
                InstrumentCmdParser.SelectDispensers(GetNextRequestId(), procedure.DispenserParameters.Keys);
            var selectDispensersCmd = Map(selectDispensersCmdInfo);
            cmds.Enqueue(selectDispensersCmd);

            ICommandInformation emptyCmdInfo = InstrumentCmdParser.CreateEmptyRequest(GetNextRequestId(),
                                                                                      Convert.ToInt32(
                                                                                      procedure.DispenserParameters.
                                                                                          First().Value));
            var emptyCmd = Map(emptyCmdInfo);
            cmds.Enqueue(emptyCmd);

            return StartMultipleCommandProcedureExecution(cmds, procedure.Procedure);
        }

        public override bool HandleReplyData(IResponse response)
        {
            // Error replies are rejected with false only outside the handshake. During the
            // handshake they reach the handlers, so the chain's Executed handlers can end it.
            // Replies without a command name or with request id -1, and commands not listed below,
            // are accepted with true.
            if (response.IsError && !HandshakeInProgress) return false;
            if (!string.IsNullOrWhiteSpace(response.CommandString) && response.RequestId != -1)
            {
                switch (response.CommandString)
                {
                    case "GetDeviceIdentification":
                        return HandleGetDeviceIdentificationResponse(response);
                        
                    case "GetConfiguration":
                        return HandleGetConfigurationResponse(response);

                    case "GetInstrumentReport":
                        return HandleInstrumentReportResponse(response);
                    default:
                        return true;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds an info-only event response from the cached IncubatorTemperature. The message
        /// text uses the invariant culture, so it does not depend on the current culture's number
        /// format.
        /// </summary>
        private IResponse CreateTemperatureResponse(DateTime timeStamp)
        {
            var temperatureRunLogData = new RunLogData
            {
                Type = MessageType.Temperature,
                Message = AscentInstrument.IncubatorTemperature.ToString(CultureInfo.InvariantCulture),
                Time = timeStamp
            };

            return new BaseResponse
            {
                CommandType = CommandType.EventData,
                HasData = true,
                IsCompleted = true,
                IsOnlyInfo = true,
                RunLogData = temperatureRunLogData,
                IncubatorTemperature = AscentInstrument.IncubatorTemperature,
                TimeStamp = timeStamp
            };
        }

        private bool HandleGetDeviceIdentificationResponse(IResponse response)
        {
            // Interim replies are accepted. A completed reply returns true when the payload parses
            // into a description, even one without a firmware version, and false when the parse
            // returns null.
            if (response.IsCompleted)
            {
                Serialization.DeviceDescription deviceDescription = InstrumentCmdParser.ParseDeviceDescriptionPayload(response.ResponseString);
                if (deviceDescription != null)
                {
                    String firmwareVersion = deviceDescription.DeviceFirmwareVersion;
                    if (!String.IsNullOrWhiteSpace(firmwareVersion))
                    {
                        // The major version is the text before the first dot, and the minor
                        // version runs up to the next dot or to the end. For example, "3.12.7"
                        // gives major 3 and minor 12. A version with no dot is all major version
                        // with minor 0, and non-numeric parts make Convert throw.
                        if (firmwareVersion.IndexOf(".") < 0)
                            firmwareVersion += ".0";
                        String strMajorVersion = firmwareVersion.Substring(0, firmwareVersion.IndexOf("."));
                        int minorStart = strMajorVersion.Length + 1;
                        int minorEnd = firmwareVersion.IndexOf(".", minorStart);
                        String strMinorVersion = minorEnd < 0
                            ? firmwareVersion.Substring(minorStart)
                            : firmwareVersion.Substring(minorStart, minorEnd - minorStart);
                        Instrument.MajorVersion = Convert.ToUInt32(strMajorVersion);
                        Instrument.MinorVersion = Convert.ToUInt32(strMinorVersion);
                        // The build number is not taken from the version text and is reset to 0.
                        Instrument.Build = 0;
                    }
                    return true;
                }
            }
            else
            {
                return true;
            }

            return false;
        }

        private bool HandleInstrumentReportResponse(IResponse response)
        {
            // Interim replies return true, and a completed reply returns false when parsing fails.
            if (response.IsCompleted)
            {
                // The stored reports are replaced only on a successful parse.
                if (InstrumentCmdParser.ParseGetInstrumentReportResponse(response.ResponseString, out List<ReportData> reportsList))
                {
                    _reportsList.Clear();
                    _reportsList.AddRange(reportsList);
                    return true;
                }
            }
            else
            {
                return true;
            }

            return false;
        }

        private bool HandleGetConfigurationResponse(IResponse response)
        {
            if (response.IsCompleted)
            {
                // A completed, parsed reply replaces the instrument's filter pairs and dispensers
                // wholesale. Interim replies return true, and a failed parse returns false without
                // touching the current configuration.
                if (InstrumentCmdParser.ParseGetConfigurationResponsePayload(response.ResponseString, out List<FilterPair> filterPairs, out List<DispenserParameters> dispensers))
                {
                    // The clear and re-add of both lists is bracketed by SetConfigLock(true) and
                    // SetConfigLock(false).
                    AscentInstrument.SetConfigLock(true);
                    AscentInstrument.ClearFilterPairs();
                    foreach (FilterPair pair in filterPairs)
                    {
                        AscentInstrument.AddFilterPair(pair.ExcitationPosition, pair.ExcitationWavelength,
                                               pair.EmissionPosition, pair.EmissionWavelength, pair.ScalingFactorNormal,
                                               pair.ScalingFactorSmall, pair.InstallationDate);
                    }
                    AscentInstrument.ClearDispensers();
                    foreach (DispenserParameters dispenser in dispensers)
                        AscentInstrument.AddDispenser(dispenser.Dispenser);

                    AscentInstrument.SetConfigLock(false);
                    return true;
                }
            }
            else
            {
                return true;
            }

            return false;
        }

        protected override void ParseCmdErrorAcknowledge(out CommandType cmdTypeEAK, out String cmdStringEAK)
        {
            // This mapper does not use EAK parsing, and calling it throws.
            throw new Exception("Not used in Ascent instruments");
        }

        /// <summary>
        /// Left empty, so nothing EAK-related is ever queued for sending.
        /// </summary>
        protected override void AddEAKToSendNextQueue() { }

        /// <summary>
        /// Method to mark the handshake as done. 
        /// </summary>
        /// <param name="success"></param>
        /// <param name="errorCode"></param>
        /// <param name="errorMessage"></param>
        protected override void HandshakeDone(bool success = true, int errorCode = 0, string errorMessage = null)
        {
            // The timer is stopped first, even when no handshake is running, so any call also
            // cancels a pending timeout.
            StopTimer();
            // only trigger the callback if the handshake was in progress.
            if (!HandshakeInProgress) return;

            // check if handle returned error-code which indicate 
            // that a device unreachable error occurred
            bool deviceUnreachable = ErrorDuringHandshake || (errorCode > 0);
            // The device is flagged unreachable by any positive code or by ErrorDuringHandshake.
            // For example, a timeout with code 14 reports success false and unreachable true.
            // HandshakeDone() with its defaults reports success with unreachable false, unless
            // that flag was set.
            Instrument.SetHandshakeDone(success, deviceUnreachable, errorCode, errorMessage);

            // Clearing the flag makes repeated calls, such as a timeout after a failed step,
            // return early without a second callback.
            HandshakeInProgress = false;
            ErrorDuringHandshake = false;
        }

        /// <summary>
        /// Runs procedures that need a single command built by GetCmdInformation. Start is reported
        /// before the command is queued, and done is reported from the Executed handler using the
        /// error state in the event arguments. Without InstrumentCmdEventArgs the procedure is
        /// reported as successful with code 0.
        /// </summary>
        protected override Queue<IInstrumentCommand> ExecuteSingleCommandProcedure(
            InstrumentAsyncProcedures procedure)
        {
            var commands = new Queue<IInstrumentCommand>();
            ICommandInformation cmdInfo = GetCmdInformation(procedure);
            var cmd = Map(cmdInfo);
            // Clearing before the run keeps reports from an earlier GetInstrumentReport from being
            // handed out again.
            if (procedure == InstrumentAsyncProcedures.GetInstrumentReport)
                _reportsList.Clear();
            Instrument.InstrumentAsyncProcedureStart(procedure);
            cmd.Executed += (s, e) =>
            {
                var error = false;
                int errorCode = 0;
                String errorMessage = String.Empty;
                var args = e as InstrumentCmdEventArgs;
                if (args != null)
                {
                    error = args.IsError;
                    errorCode = args.CompletionStatusCode;
                    if (error)
                    {
                        errorMessage = Instrument.GetErrorMessage(args.CompletionStatusCode, args.IsError, args.IsWarning, true);
                    }
                }
                IList<ReportData> reports = null;
                if (procedure == InstrumentAsyncProcedures.GetInstrumentReport)
                {
                    // A copy is passed, so later clearing of _reportsList does not change what was
                    // reported. Other procedures pass null.
                    reports = new List<ReportData>(_reportsList);
                }
                Instrument.InstrumentAsyncProcedureDone(procedure, error, errorCode, errorMessage, reports);
            };
            commands.Enqueue(cmd);
            return commands;
        }
        
        protected virtual ICommandInformation GetCmdInformation(InstrumentAsyncProcedures procedure)
        {
            // A request id is used up before the switch, even when an unsupported procedure then
            // throws ArgumentOutOfRangeException. Because the method is virtual, a derived mapper
            // can add cases.
            int nextRequestId = GetNextRequestId();
            switch (procedure)
            {
                case InstrumentAsyncProcedures.PlateMove_MoveIn:
                    return InstrumentCmdParser.PlateIn(nextRequestId);
                
                case InstrumentAsyncProcedures.PlateMove_MoveOut:
                    return InstrumentCmdParser.PlateOut(nextRequestId);

                case InstrumentAsyncProcedures.GetInstrumentReport:
                    return InstrumentCmdParser.CreateGetInstrumentReportRequest(nextRequestId);

                case InstrumentAsyncProcedures.Abort:
                    return InstrumentCmdParser.CreateAbortRequest(nextRequestId);

                default:
                    throw new ArgumentOutOfRangeException(nameof(procedure));
            }
        }

        private Queue<IInstrumentCommand> SetTemperatureProcedure(IInstrumentProcedure procedure)
        {
            Instrument.InstrumentAsyncProcedureStart(procedure.Procedure);
            // The procedure carries tenths of a degree. For example, 375 becomes 37.5 for the
            // command and is stored back as (int)(37.5 * 10) = 375, both on the instrument and on
            // the object from GetInstrument(), which PostHandshakeCommands reads.
            double value = ((ExtraDataUpdateProcedure)procedure).IncubatorSetTemperature / 10.0;
            AscentInstrument.IncubatorSetTemperature = (int)(value * 10);
            AscentInstrument.GetInstrument().IncubatorSetTemperature  = AscentInstrument.IncubatorSetTemperature;

            ICommandInformation setTemperatureCmdInfo =
                InstrumentCmdParser.SetTemperature(GetNextRequestId(), value);
            var cmd = Map(setTemperatureCmdInfo);
            // Progress is reported once, with false and 0, when the command starts executing.
            // Completion uses the same error handling as ExecuteSingleCommandProcedure.
            cmd.Executing += (s, e) => { Instrument.InstrumentAsyncProcedureeProgress(procedure.Procedure, false, 0); };
            cmd.Executed += (s, e) =>
            {
                var isError = false;
                int errorCode = 0;
                String errorMessage = String.Empty;
                var args = e as InstrumentCmdEventArgs;
                if (args != null)
                {
                    isError = args.IsError;
                    errorCode = args.CompletionStatusCode;
                    if (isError)
                    {
                        errorMessage = Instrument.GetErrorMessage(args.CompletionStatusCode, args.IsError, args.IsWarning, true);
                    }
                }
                Instrument.InstrumentAsyncProcedureDone(procedure.Procedure, isError, errorCode, errorMessage);
            };
            Queue<IInstrumentCommand> cmds = new Queue<IInstrumentCommand>();
            cmds.Enqueue(cmd);
            return cmds;
        }
        private void LogResponse(IResponse r)
        {
            // Beam events, and temperature events when temperature logging is on, are never
            // written by this method.
            if (r.IsBeamValidationEvent)
                return;
            
            if (Instrument.IsTemperatureLoggingRequired && r.RunLogData != null &&
                r.RunLogData.Type == MessageType.Temperature)
                return;

            // translate the response back to the value that would have shown on the instrument
            // or in the xml
            if (string.IsNullOrWhiteSpace(r.ResponseString))
            {
                // Replies without text are logged only when they are completed command replies, as
                // name, request id and return code. Partial updates and event data without text
                // produce no log line.
                if (IsCommandResponse(r))
                {
                    // for empty commands binary responses can come in multiple upDates.
                    // so either we change our orginal logging process, or we just log the final ones
                    if (r.IsCompleted)
                        AscentInstrument.WriteToLog("<-",
                            $"commandName:\"{r.CommandString}\", requestId:\"{r.RequestId}\", returnCode: {r.CompletionStatusCode}",
                                                         "");
                }
                else
                    // don't log updates for incoming binary data
                    return;
            }
            else
            {
                // Command replies with text log the same header plus the text. Any other reply
                // logs its raw text with the "<-" direction marker.
                if (IsCommandResponse(r))
                {
                    AscentInstrument.WriteToLog("<-",
                                                    $"commandName:\"{r.CommandString}\", requestId:\"{r.RequestId}\", returnCode: {r.CompletionStatusCode}: ResponseString: {r.ResponseString}",
                                                    "");
                }
                else
                    AscentInstrument.WriteToLog("<-", r.ResponseString, "");
            }
        }

        private bool IsCommandResponse(IResponse response)
        {
            // A reply counts as a command reply when it has a command name and a request id other
            // than -1. Throughout this class, -1 is treated as having no request.
            return !string.IsNullOrWhiteSpace(response.CommandString) && (response.RequestId != -1);
        }
        #endregion
    }
}
