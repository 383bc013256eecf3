/*
 * Tests that start each kind of instrument procedure through ExecuteInstrumentProcedure, answer
 * the returned commands through Rig, and compare the recorded start, progress and done events. A
 * done event is recorded as the procedure name, isError, code and message, so a success reads
 * "done X False 0 ". Payloads are decoded with InstrumentCmdParser to check dispenser selection,
 * volumes, filter changes and the heater setting sent at byebye. Procedures that need no command,
 * the report path, error messages and the empty step creator are covered too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Instrument;
using Brimerel.MIP.Reader.AscentBase.Domain;
using Xunit;

namespace Brimerel.MIP.Reader.AscentBase.Instrument.Tests
{
    public class ProcedureTests
    {
        /// <summary>
        /// Every definition has the same scaling factors, 900000 normal and 800000 small;
        /// wavelengths default to 0.
        /// </summary>
        private static FilterPairDefinition Definition(uint ex, uint em, uint exWl = 0, uint emWl = 0) =>
            new FilterPairDefinition { ExPosition = ex, EmPosition = em, ExWavelength = exWl, EmWavelength = emWl, ScalingFactorNormal = 900000, ScalingFactorSmall = 800000, TimeStamp = DateTime.Today };

        [Fact]
        public void SetTemperatureReportsStartProgressAndDone()
        {
            var rig = Rig.Connected();
            // 375 is a set temperature in tenths; the procedure needs a single command.
            var command = rig.Mapper.ExecuteInstrumentProcedure(new ExtraDataUpdateProcedure(375)).Single();
            rig.Answer(command, ReturnCodes.Executing);
            rig.Answer(command, ReturnCodes.Finished);

            Assert.Equal(375, rig.Instrument.IncubatorSetTemperature);
            // Executing produces the start and a progress of 0, and Finished produces the done;
            // the set temperature is stored as 375 by then.
            Assert.Equal(new[] { "start SetTemperature", "progress SetTemperature 0", "done SetTemperature False 0 " }, rig.Events);

            rig.Events.Clear();
            // A refused command ends the procedure with isError True and code 12.
            rig.Answer(rig.Mapper.ExecuteInstrumentProcedure(new ExtraDataUpdateProcedure(900)).Single(), ReturnCodes.ParameterRefused);
            Assert.Equal($"done SetTemperature True 12 {ReturnCodes.GetReplyString(12)}", rig.Events.Last());
        }

        [Fact]
        public void FilterChangesGoOneKindAtATimeAndAreReadBack()
        {
            var rig = Rig.Connected();
            var procedure = new DefineFilterPairsProcedure
            {
                ScalingFactorChanged = new[] { Definition(2, 2) },
                Added = new[] { Definition(3, 3, 485, 538) },
                Deleted = new[] { Definition(1, 1) }
            };
            // With all three kinds given, only the scaling changes go into the first
            // SetConfiguration, with 900000 passed through as the normal factor.
            Assert.Equal(900000m, SetConfiguration(rig, procedure).scaling.Single().ScalingFactorNormal);

            procedure.ScalingFactorChanged = new FilterPairDefinition[0];
            // With no scaling changes left, the added pairs are sent next and deletions still
            // wait.
            var read = SetConfiguration(rig, procedure);
            Assert.Equal((3, 538), (read.added.Single().EmissionPosition, read.added.Single().EmissionWavelength));
            Assert.Empty(read.deleted);

            procedure.Added = new FilterPairDefinition[0];
            // Deletions are sent only when nothing else is pending.
            Assert.Equal(1, SetConfiguration(rig, procedure).deleted.Single().ExcitationPosition);

            procedure.Deleted = new[] { Definition(5, 5) };
            // Deleting position 5, which the rig does not have, is expected to send the two
            // existing pairs as added and nothing as deleted.
            read = SetConfiguration(rig, procedure);
            Assert.Equal(new[] { 1, 2 }, read.added.Select(p => p.ExcitationPosition));
            Assert.Empty(read.deleted);

            rig.Events.Clear();
            // With UpdateToInstrument false, nothing is written: only GetConfiguration is sent, to
            // read the pairs back.
            var command = rig.Mapper.ExecuteInstrumentProcedure(new DefineFilterPairsProcedure { UpdateToInstrument = false }).Single();
            Assert.Equal("GetConfiguration", Rig.Name(command));
            rig.Answer(command, 1, InstrumentCmdParser.CreateConfigurationPayload(new[] { Rig.Pair(4, 544, 4, 590) }, new uint[] { 1 }));
            // The read-back configuration replaces the instrument's filter pairs, leaving just the
            // one returned.
            Assert.Equal(4, rig.Instrument.FilterPairs.Single().ExcitationPosition);
            Assert.Equal(new[] { "start DefineFilterPairs", "done DefineFilterPairs False 0 " }, rig.Events);
        }

        /// <summary>
        /// Checks that a filter change is always SetConfiguration followed by GetConfiguration and
        /// decodes the first payload into its three lists; the commands are not answered.
        /// </summary>
        private static (List<FilterPair> added, List<FilterPair> scaling, List<FilterPair> deleted) SetConfiguration(Rig rig, DefineFilterPairsProcedure procedure)
        {
            var commands = rig.Mapper.ExecuteInstrumentProcedure(procedure).ToList();
            Assert.Equal(new[] { "SetConfiguration", "GetConfiguration" }, commands.Select(Rig.Name));
            InstrumentCmdParser.ParseSetConfigurationRequestPayload(Rig.Payload((InstrumentCommand)commands[0]), out var added, out var scaling, out var deleted, out _, out _);
            return (added.ToList(), scaling.ToList(), deleted.ToList());
        }

        [Fact]
        public void PrimeAndEmptySelectDispensersThenUseTheFirstVolume()
        {
            var rig = Rig.Connected();
            var prime = rig.Mapper.ExecuteInstrumentProcedure(new PrimeProcedure(new Dictionary<uint, uint> { { 1, 100 }, { 2, 50 } })).ToList();
            Assert.Equal(new[] { "SetParameters", "Prime" }, prime.Select(Rig.Name));
            // SetParameters selects every dispenser named in the dictionary.
            Assert.Equal(new uint[] { 1, 2 }, InstrumentCmdParser.ParseDispenserSelection(Rig.Payload((InstrumentCommand)prime[0])));
            // Prime carries only the first entry's volume, 100; the 50 for dispenser 2 is not
            // sent.
            Assert.Equal(100, InstrumentCmdParser.ParsePrimePayloadToVolume(Rig.Payload((InstrumentCommand)prime[1])));
            rig.Answer(prime[0], ReturnCodes.Done);
            rig.Answer(prime[1], ReturnCodes.Executing);
            // Answering SetParameters adds no event, and Prime's executing reply gives a start
            // with no progress event.
            Assert.Equal(new[] { "start Prime" }, rig.Events);
            rig.Answer(prime[1], ReturnCodes.Finished);
            Assert.Equal("done Prime False 0 ", rig.Events.Last());

            var empty = rig.Mapper.ExecuteInstrumentProcedure(new EmptyProcedure(new Dictionary<uint, uint> { { 2, 70 } })).ToList();
            Assert.Equal(new[] { "SetParameters", "EmptyTubes" }, empty.Select(Rig.Name));
            Assert.Equal(70, InstrumentCmdParser.ParseEmptyPayloadToVolume(Rig.Payload((InstrumentCommand)empty[1])));
            rig.Answer(empty[0], ReturnCodes.ParameterRefused);
            // A refused SetParameters ends the procedure at once, and the event uses the procedure
            // name Empty, not the command name EmptyTubes.
            Assert.Equal($"done Empty True 12 {ReturnCodes.GetReplyString(12)}", rig.Events.Last());
        }

        [Theory]
        [InlineData(InstrumentAsyncProcedures.PlateMove_MoveIn, "PrepareForInput")]
        [InlineData(InstrumentAsyncProcedures.PlateMove_MoveOut, "PrepareForOutput")]
        [InlineData(InstrumentAsyncProcedures.Abort, "Abort")]
        public void SingleCommandProceduresEndWithTheirCommand(InstrumentAsyncProcedures procedure, string command)
        {
            var rig = Rig.Connected();
            var sent = rig.Mapper.ExecuteInstrumentProcedure(new InstrumentProcedure(procedure)).Single();
            Assert.Equal(command, Rig.Name(sent));
            rig.Answer(sent, ReturnCodes.Finished);
            // One answer with Finished gives exactly a start and a done.
            Assert.Equal(new[] { $"start {procedure}", $"done {procedure} False 0 " }, rig.Events);
        }

        [Fact]
        public void ReportIsCarriedByTheDoneEvent()
        {
            var rig = Rig.Connected();
            var command = rig.Mapper.ExecuteInstrumentProcedure(new InstrumentProcedure(InstrumentAsyncProcedures.GetInstrumentReport)).Single();
            // The report XML rides in the Done reply's payload and is handed to the done event as
            // name and value pairs.
            var response = rig.Answer(command, ReturnCodes.Done, InstrumentCmdParser.CreateInstrumetReportPayload("<Report><Hours>12</Hours></Report>")).Single();

            // HandleReplyData returns true for this reply.
            Assert.True(rig.Mapper.HandleReplyData(response));
            Assert.Equal("done GetInstrumentReport False 0 ", rig.Events.Last());
            Assert.Equal("Hours=12", rig.Reports.Select(r => r.Name + "=" + r.Value).Single());
        }

        [Fact]
        public void CompletionCodesAboveThousandAreReportedLessThousand()
        {
            var rig = Rig.Connected();
            rig.Answer(rig.Mapper.ExecuteInstrumentProcedure(new InstrumentProcedure(InstrumentAsyncProcedures.PlateMove_MoveIn)).Single(), 1005);
            // 1005 is reported as code 5, while the message is looked up with the full 1005.
            Assert.Equal($"done PlateMove_MoveIn True 5 {ReturnCodes.GetReplyString(1005)}", rig.Events.Last());
            // Progress codes are passed through unchanged: 1000 stays 1000.
            rig.Instrument.InstrumentAsyncProcedureeProgress(InstrumentAsyncProcedures.Prime, true, 1000);
            Assert.Equal("progress Prime 1000", rig.Events.Last());
        }

        [Theory]
        [InlineData(InstrumentAsyncProcedures.Calibrate)]
        [InlineData(InstrumentAsyncProcedures.SetPostIncubation)]
        [InlineData(InstrumentAsyncProcedures.None)]
        public void ProceduresWithoutCommandAreDoneAtOnce(InstrumentAsyncProcedures procedure)
        {
            var rig = Rig.Connected();
            var sentBefore = rig.Sent.Count;
            // No command is produced, yet start and done are raised immediately and nothing new is
            // sent.
            Assert.Empty(rig.Mapper.ExecuteInstrumentProcedure(new InstrumentProcedure(procedure)));
            Assert.Equal(new[] { $"start {procedure}", $"done {procedure} False 0 " }, rig.Events);
            Assert.Equal(sentBefore, rig.Sent.Count);
        }

        [Fact]
        public void ByebyeSwitchesHeatingOffThenIgnoresMessages()
        {
            var rig = Rig.Connected();
            var command = rig.Mapper.Byebye().Single();
            // The byebye payload sets the value 0, switching heating off.
            Assert.Equal("<Float64>0</Float64>", System.Text.RegularExpressions.Regex.Match(Rig.Payload((InstrumentCommand)command), "<Float64>.*</Float64>").Value);
            rig.Answer(command, ReturnCodes.Done);

            // After the byebye reply the instrument stops taking commands and status messages
            // produce no responses.
            Assert.False(rig.Instrument.TakingCommands);
            Assert.Empty(rig.Status("<TemperatureEvent value=\"30\"/>"));
        }

        [Fact]
        public void ErrorMessagesComeFromTheReturnCodes()
        {
            var instrument = new Rig().Instrument;
            // Code 14 has a fixed text, and a code not known to ReturnCodes gets "Unknown return
            // code" with its number.
            Assert.Equal("No response from the instrument", instrument.GetErrorMessage(14, true, false));
            Assert.Equal("Unknown return code 777", instrument.GetErrorMessage(777, false, true, false));
        }

        [Fact]
        public void StepCreatorBuildsNoSteps()
        {
            // The step creator builds nothing: the init step list is empty and every other step is
            // null.
            var creator = new ExecutableStepCreator();
            creator.SetLayout(new LayoutData());
            Assert.Empty(creator.CreateInitStep(10));
            Assert.Null(creator.CreateExecutableStep(null, 10));
            Assert.Null(creator.CreateExecutableLoopStep(null, 10));
            Assert.Null(creator.CreatePlateInStep(10));
            Assert.Null(creator.CreatePlateOutStep(10));
            Assert.Null(creator.CreateProtocolFinalizationStep(10));
        }
    }
}
