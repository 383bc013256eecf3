// Example host: plays the lab platform's part. It creates the driver with the simulated reader, reads typed commands
// from standard input and drives the command queues the driver returns.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Instrument;
using Brimerel.MIP.Reader.AscentBase.Domain;
using Brimerel.MIP.Reader.AscentBase.Instrument;
using Brimerel.MIP.Reader.Simulated;

namespace Brimerel.MIP.Reader.AscentBase.Example
{
    public static class Program
    {
        /// <summary>
        /// Printed whenever a line matches no command pattern, has the wrong number of words, or
        /// holds a number that fails to parse or overflows. Words are separated by spaces, and
        /// every &lt;...&gt; is a number.
        /// </summary>
        private const string Usage = "commands: connect | model | temperature <tenths> | filters add <exPos> <exWl> <emPos> <emWl> <normal> <small> | "
            + "filters delete <exPos> <emPos> | filters scale <exPos> <emPos> <normal> <small> | filters validate | filters read | "
            + "prime <volume> <dispenser>... | empty <volume> <dispenser>... | plate in | plate out | report | abort | calibrate | "
            + "postincubation | none | run <method> | continue | error <code> | disconnect";

        /// <summary>
        /// Starts unset. The handshake handler sets it, and connect resets it before each handshake
        /// and then blocks on it, so a second connect waits for its own handshake instead of
        /// passing on the earlier signal.
        /// </summary>
        private static readonly ManualResetEventSlim HandshakeEnded = new ManualResetEventSlim();
        private static SimulatedReader _reader;
        private static Instrument.Instrument _instrument;
        private static CommandMapper _mapper;
        /// <summary>
        /// Written by the handshake handler before it sets HandshakeEnded, and read by connect only
        /// after the wait, so the value read belongs to the current handshake.
        /// </summary>
        private static bool _handshakeSucceeded;

        public static void Main(string[] args)
        {
            // SimulatedReader gets false when --reader-off is among the arguments and true
            // otherwise. The reader, driver and mapper are built once here and shared by every
            // command through the static fields.
            _reader = new SimulatedReader(!args.Contains("--reader-off"));
            _instrument = new Instrument.Instrument(_reader, new ConsoleLog());
            _mapper = new CommandMapper(_instrument);
            // All handlers are attached before the first line is read, so events raised during
            // connect are already printed.
            _instrument.HandshakeDoneEvent += (success, hasError, code, message) =>
            {
                _handshakeSucceeded = success;
                Console.WriteLine(success
                    ? $"handshake done: firmware {_instrument.MajorVersion}.{_instrument.MinorVersion}, taking commands: {_instrument.TakingCommands}"
                    : $"handshake failed: error {code}: {message}");
                HandshakeEnded.Set();
            };
            _instrument.ProcedureStarted += procedure => Console.WriteLine($"procedure {procedure} started");
            _instrument.ProcedureProgress += (procedure, isError, code) => Console.WriteLine($"procedure {procedure} in progress");
            _instrument.ProcedureDone += (procedure, isError, code, message, reports) =>
            {
                Console.WriteLine(isError ? $"procedure {procedure} done with error {code}: {message}" : $"procedure {procedure} done");
                // reports may be null; it is replaced by an empty list, so a procedure without
                // reports prints only its status line.
                foreach (var report in reports ?? new List<ReportData>())
                {
                    Console.WriteLine($"  report {report.Name} = {report.Value}");
                }
            };

            string line;
            // Reads until end of input, where ReadLine returns null and the program ends.
            while ((line = Console.ReadLine()) != null)
            {
                // RemoveEmptyEntries lets repeated spaces separate words, and a blank or all-space
                // line gives no words and is skipped without an echo.
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                Console.WriteLine("> " + line.Trim());
                // FormatException and OverflowException come from the number parsing and the uint
                // casts in the helpers: "prime 100 x" gives FormatException and "filters add -1 1
                // 1 1 1 1" gives OverflowException, and both print the usage. Any other exception
                // leaves the loop.
                try
                {
                    if (!Execute(words))
                    {
                        Console.WriteLine(Usage);
                    }
                }
                catch (FormatException)
                {
                    Console.WriteLine(Usage);
                }
                catch (OverflowException)
                {
                    Console.WriteLine(Usage);
                }
            }
        }

        private static bool Execute(string[] words)
        {
            var count = words.Length;
            // A case is taken only when its when-guard on the word count holds. Names are
            // case-sensitive, and a known name with the wrong count falls to default, which
            // returns false so Main prints the usage.
            switch (words[0])
            {
                case "connect" when count == 1:
                    HandshakeEnded.Reset();
                    // The handshake queue runs first, then the wait holds until the handshake
                    // result has been reported. Post-handshake commands run only when that result
                    // was a success.
                    Run(_mapper.Handshake());
                    HandshakeEnded.Wait();
                    if (_handshakeSucceeded)
                    {
                        Run(_mapper.PostHandshakeCommands());
                    }
                    return true;
                case "model" when count == 1:
                    ShowModel();
                    return true;
                case "temperature" when count == 2:
                    // int.Parse with the invariant culture accepts an optional sign but no decimal
                    // point, so "temperature 37.5" prints the usage.
                    return Procedure(new ExtraDataUpdateProcedure(int.Parse(words[1], CultureInfo.InvariantCulture)));
                case "filters" when count > 1:
                    return Filters(words);
                case "prime" when count > 2:
                    return Procedure(new PrimeProcedure(Volumes(words)));
                case "empty" when count > 2:
                    return Procedure(new EmptyProcedure(Volumes(words)));
                // The second word picks the plate direction; any other second word reaches
                // default.
                case "plate" when count == 2 && words[1] == "in":
                    return Procedure(new InstrumentProcedure(InstrumentAsyncProcedures.PlateMove_MoveIn));
                case "plate" when count == 2 && words[1] == "out":
                    return Procedure(new InstrumentProcedure(InstrumentAsyncProcedures.PlateMove_MoveOut));
                case "report" when count == 1:
                    return Procedure(new InstrumentProcedure(InstrumentAsyncProcedures.GetInstrumentReport));
                case "abort" when count == 1:
                    return Procedure(new InstrumentProcedure(InstrumentAsyncProcedures.Abort));
                case "calibrate" when count == 1:
                    return Procedure(new InstrumentProcedure(InstrumentAsyncProcedures.Calibrate));
                case "postincubation" when count == 1:
                    return Procedure(new InstrumentProcedure(InstrumentAsyncProcedures.SetPostIncubation));
                case "none" when count == 1:
                    return Procedure(new InstrumentProcedure(InstrumentAsyncProcedures.None));
                case "run" when count == 2:
                    // The session carries only the typed name. Array elements are evaluated left
                    // to right, so the upload takes request id n and the execute n+1. Both share
                    // one queue, so Run never sends the execute when the upload fails or gets no
                    // completion.
                    var session = new Session { Name = words[1] };
                    Run(new Queue<IInstrumentCommand>(new[]
                    {
                        _mapper.Map(InstrumentCmdParser.UploadSession(_mapper.GetNextRequestId(), session, false)),
                        _mapper.Map(InstrumentCmdParser.Execute(_mapper.GetNextRequestId(), session.Name))
                    }));
                    return true;
                case "continue" when count == 1:
                    Run(new Queue<IInstrumentCommand>(new[] { _mapper.Map(InstrumentCmdParser.DoContinue(_mapper.GetNextRequestId())) }));
                    return true;
                case "error" when count == 2:
                    var code = int.Parse(words[1], CultureInfo.InvariantCulture);
                    // The driver is asked for the text with isError true and isWarning false,
                    // whatever the code.
                    Console.WriteLine($"error {code}: {_instrument.GetErrorMessage(code, true, false)}");
                    return true;
                case "disconnect" when count == 1:
                    Run(_mapper.Byebye());
                    // Prints TakingCommands as the byebye commands left it.
                    Console.WriteLine($"disconnected, taking commands: {_instrument.TakingCommands}");
                    return true;
                default:
                    return false;
            }
        }

        private static bool Filters(string[] words)
        {
            var procedure = new DefineFilterPairsProcedure();
            // All words after the subcommand are parsed as decimals before the subcommand is
            // checked, so a non-number anywhere gives the usage, even after "validate". The number
            // count then picks the case: add takes 6, delete 2, scale 4, and validate and read
            // none.
            var numbers = words.Skip(2).Select(w => decimal.Parse(w, CultureInfo.InvariantCulture)).ToArray();
            switch (words[1])
            {
                case "add" when numbers.Length == 6:
                    procedure.Added = new[] { Definition(numbers[0], numbers[1], numbers[2], numbers[3], numbers[4], numbers[5]) };
                    break;
                case "delete" when numbers.Length == 2:
                    // Only the two positions are passed; the wavelengths and both factors are 0.
                    procedure.Deleted = new[] { Definition(numbers[0], 0, numbers[1], 0, 0, 0) };
                    break;
                case "scale" when numbers.Length == 4:
                    // Example: "filters scale 1 2 0.95 1.1" gives positions 1 and 2, wavelengths
                    // 0, and factors 950000 and 1100000 after Definition scales them.
                    procedure.ScalingFactorChanged = new[] { Definition(numbers[0], 0, numbers[1], 0, numbers[2], numbers[3]) };
                    break;
                case "validate" when numbers.Length == 0:
                    // validate sends the procedure with no pairs added, deleted or changed.
                    break;
                case "read" when numbers.Length == 0:
                    procedure.UpdateToInstrument = false;
                    break;
                default:
                    return false;
            }
            // The pairs for read are printed after the procedure's queue has run, whether or not
            // it succeeded.
            Procedure(procedure);
            if (words[1] == "read")
            {
                ShowFilterPairs();
            }
            return true;
        }

        // Scaling factors are typed as the reader shows them (0.95) and stored times 1,000,000.
        private static FilterPairDefinition Definition(decimal exPosition, decimal exWavelength, decimal emPosition, decimal emWavelength, decimal normal, decimal small)
        {
            // The uint casts drop any fraction (2.9 becomes 2) and throw OverflowException for
            // negative values, which Main turns into the usage. TimeStamp is the local clock time
            // of the call.
            return new FilterPairDefinition
            {
                ExPosition = (uint)exPosition,
                ExWavelength = (uint)exWavelength,
                EmPosition = (uint)emPosition,
                EmWavelength = (uint)emWavelength,
                ScalingFactorNormal = normal * 1000000,
                ScalingFactorSmall = small * 1000000,
                TimeStamp = DateTime.Now
            };
        }

        private static Dictionary<uint, uint> Volumes(string[] words)
        {
            // The first number is the volume and every later one a dispenser number. Distinct
            // keeps ToDictionary from throwing on repeats: "prime 100 1 2 2" gives {1: 100, 2:
            // 100}.
            var volume = uint.Parse(words[1], CultureInfo.InvariantCulture);
            return words.Skip(2).Select(w => uint.Parse(w, CultureInfo.InvariantCulture)).Distinct().ToDictionary(d => d, d => volume);
        }

        /// <summary>
        /// Always returns true, so a failed procedure shows up through the printed responses and
        /// events, never through the usage text.
        /// </summary>
        private static bool Procedure(IInstrumentProcedure procedure)
        {
            Run(_mapper.ExecuteInstrumentProcedure(procedure));
            return true;
        }

        /// <summary>
        /// Sends the commands in order, and after each runs the queues the mapper put in NextCommands. Stops at an
        /// error or when a command gets no completion.
        /// </summary>
        private static bool Run(Queue<IInstrumentCommand> commands)
        {
            // foreach walks the queue without dequeuing, so the caller's queue keeps its commands.
            // After each command, every queue the mapper added to NextCommands runs depth-first,
            // by recursion, before the next command is sent.
            foreach (var command in commands)
            {
                if (!Send((InstrumentCommand)command))
                {
                    return false;
                }
                while (_mapper.NextCommands.Count > 0)
                {
                    // Each queue is dequeued before it runs, so queues a nested Run adds are still
                    // drained by this loop. A failure returns at once and leaves any later queues
                    // in NextCommands.
                    if (!Run(_mapper.NextCommands.Dequeue()))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private static bool Send(InstrumentCommand command)
        {
            // completed and failed track only responses that Answer accepts for this command;
            // other responses are still handled and printed.
            var completed = false;
            var failed = false;
            command.Send();
            // Drains every message the reader has ready after the send. One message can give
            // several texts, and each text several responses.
            while (_reader.TryReceive(out var message))
            {
                foreach (var text in _instrument.ReceiveMessage(message))
                {
                    foreach (var response in _mapper.ParseResponses(text))
                    {
                        // HandleReplyData runs on every response before Answer sees it.
                        _mapper.HandleReplyData(response);
                        Show(response);
                        if (command.Answer(response))
                        {
                            completed = true;
                            // A later completing response overwrites failed, so the last
                            // completion decides the result.
                            failed = response.IsError;
                        }
                    }
                }
            }
            if (!completed)
            {
                var info = (CommandInformation)command.CommandInformation;
                Console.WriteLine($"{info.MatchCommandTypeString} got no completion");
            }
            // True only when some response completed the command and the last completing response
            // was not an error.
            return completed && !failed;
        }

        private static void Show(IResponse response)
        {
            // The three parts are printed independently, so one response can print up to three
            // lines.
            var data = response.MeasurementData;
            if (data != null)
            {
                // The value is formatted with the invariant culture, so the decimal separator is
                // always a dot.
                Console.WriteLine($"data: well ({data.WellX},{data.WellY}) ex {data.ExcitationWavelength} em {data.EmissionWavelength} "
                    + $"value {data.MeasurementValue.ToString(CultureInfo.InvariantCulture)} at {data.RelativeMeasurementTime} ms{(data.Saturation ? " saturated" : "")}");
            }
            if (response.StepEv != null)
            {
                Console.WriteLine($"step event: {response.StepEv.Type} {response.StepEv.EventValue}");
            }
            // Only a RunLogData instance is printed, because the line reads Severity and Message
            // from it.
            if (response.RunLogData is RunLogData log)
            {
                Console.WriteLine($"run log: {log.Type} {log.Severity} {log.Message}");
            }
        }

        private static void ShowModel()
        {
            var model = _instrument.GetInstrument();
            // A null model prints only the locked message: no modules, filter pairs or dispensers.
            if (model == null)
            {
                Console.WriteLine("model: configuration locked");
                return;
            }
            Console.WriteLine($"model: {model.CommProtocol}, firmware {model.MajorVersion}.{model.MinorVersion}, set temperature {model.IncubatorSetTemperature}");
            foreach (var module in model.InstrumentModules)
            {
                // Dispenser modules are shown by their number, all others by name.
                Console.WriteLine(module.InstrumentModuleType == InstrumentModuleType.Dispenser
                    ? $"  module {module.InstrumentModuleType} {module.Dispenser}"
                    : $"  module {module.InstrumentModuleType} {module.Name}");
            }
            ShowFilterPairs();
            // The dispenser numbers are sorted ascending and joined with spaces, so 2 and 1 print
            // as "1 2".
            Console.WriteLine("  dispensers: " + string.Join(" ", _instrument.GetDispenserParameters().Select(d => d.Dispenser).OrderBy(d => d)));
        }

        private static void ShowFilterPairs()
        {
            foreach (var pair in _instrument.FilterPairs)
            {
                // The stored factors are divided by 1,000,000 for display, so 950000 prints as
                // 0.95, the form the filters commands take.
                Console.WriteLine($"  filter pair ex {pair.ExcitationPosition}/{pair.ExcitationWavelength} em {pair.EmissionPosition}/{pair.EmissionWavelength} "
                    + $"scaling {(pair.ScalingFactorNormal / 1000000).ToString(CultureInfo.InvariantCulture)} {(pair.ScalingFactorSmall / 1000000).ToString(CultureInfo.InvariantCulture)}");
            }
        }

        private class ConsoleLog : ILog
        {
            public void Log(string direction, string message, string serialNumber)
            {
                // The serial number is dropped from the printed line.
                Console.WriteLine($"log {direction} {message}");
            }
        }
    }
}
