/*
 * Tests that feed raw messages through Rig's Feed, Data and Status helpers and check the IResponse
 * objects the CommandMapper builds from them. The messages cover measurement data rows, step
 * events, error and warning return codes, status events, temperature entries around ExecuteMethod,
 * and the log lines for replies. Every test except the first starts from a connected rig, because
 * messages are only parsed after the handshake.
 */
using System;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Instrument;
using Brimerel.MIP.Reader.AscentBase.Domain;
using Xunit;

namespace Brimerel.MIP.Reader.AscentBase.Instrument.Tests
{
    public class ParseResponsesTests
    {
        /// <summary>
        /// Static, so every test in a run shares the same step id in its XML and in its assertions.
        /// </summary>
        private static readonly Guid Step = Guid.NewGuid();

        /// <summary>
        /// Builds a reply with an empty payload; request id 9 is used unless a test passes another.
        /// </summary>
        private static string Reply(string command, int returnCode, int requestId = 9) =>
            AscentMessages.AscentMessageParser.ParseAscentCommandResponseToString(command, requestId, "", returnCode);

        [Fact]
        public void NothingIsParsedBeforeTheHandshake()
        {
            var rig = new Rig();
            // Before the handshake a reply yields no responses, even though the instrument already
            // counts as connected.
            Assert.Empty(rig.Feed(Reply("Prime", 3)));
            Assert.True(rig.Instrument.Connected);
        }

        [Fact]
        public void MeasurementDataIsOrderedByMeasuringTime()
        {
            var rig = Rig.Connected();
            // The rows are deliberately out of order, and only the second one carries wavelengths.
            var responses = rig.Data(
                $"<DataRow StepId=\"{Step}\" WellX=\"2\" WellY=\"1\" Value=\"3.5e+38\" MeasTime=\"200\" MultipointY=\"2\" Reading=\"1\"/>" +
                $"<DataRow StepId=\"{Step}\" WellX=\"1\" WellY=\"1\" Value=\"10.5\" MeasTime=\"100\" ExWl=\"485\" EmWl=\"535\" Reading=\"3\"/>");

            var data = responses.Select(r => r.MeasurementData).ToList();
            // Responses come out sorted by MeasTime (100 before 200), not in document order.
            Assert.Equal(new[] { 1, 2 }, data.Select(d => d.WellX));
            // Reading "3" is expected as Iteration 2, and an ordinary value is not saturated.
            Assert.Equal((10.5, 485, 535, 2, false), (data[0].MeasurementValue, data[0].ExcitationWavelength, data[0].EmissionWavelength, data[0].Iteration, data[0].Saturation));
            // The 3.5e+38 value is flagged as saturated, MultipointY 2 becomes WellPointY -2, and
            // StepId becomes StepID.
            Assert.Equal((-2, true, Step), (data[1].WellPointY, data[1].Saturation, data[1].StepID));
            Assert.All(responses, r => Assert.True(r.HasData));
        }

        [Fact]
        public void StepEventsMapToPlatformTypes()
        {
            var rig = Rig.Connected();
            // One StepEvent per type is put into a single channel, so one data message yields
            // three responses.
            var responses = rig.Data(string.Concat(new[] { "Started", "Finished", "Canceled" }.Select(t =>
                $"<StepEvent StepId=\"{Step}\" Type=\"{t}\" Timestamp=\"2026-12-14T10:00:00.250\" Value=\"{t}\"/>")));

            // Started maps to Start, Finished to End, and Canceled to EarlyExitByUser.
            Assert.Equal(new[] { Platform.Domain.StepEvent.StepEventType.Start, Platform.Domain.StepEvent.StepEventType.End, Platform.Domain.StepEvent.StepEventType.EarlyExitByUser }, responses.Select(r => r.StepEv.Type));
            // The Timestamp is parsed with its milliseconds, and the Value attribute becomes
            // EventValue.
            Assert.Equal((Step, new DateTime(2026, 12, 14, 10, 0, 0, 250), "Canceled"), (responses[2].StepEv.StepId, responses[2].StepEv.TimeStamp, responses[2].StepEv.EventValue));
        }

        [Fact]
        public void ReturnCodesBelow1100AreErrorsAndFrom1100Warnings()
        {
            var rig = Rig.Connected();
            // 1099 is the last code treated as an error and 1100 the first treated as a warning;
            // code 1 completes the command.
            var error = Assert.Single(rig.Mapper.ParseResponses(Reply("Prime", 1099)));
            var warning = Assert.Single(rig.Mapper.ParseResponses(Reply("Prime", 1100)));
            var done = Assert.Single(rig.Mapper.ParseResponses(Reply("Prime", 1)));

            // The run-log message of an error is the return code written as text.
            Assert.Equal((true, false, Severity.Error, "1099"), (error.IsError, error.IsWarning, ((RunLogData)error.RunLogData).Severity, ((RunLogData)error.RunLogData).Message));
            Assert.Equal((false, true, Severity.Warning), (warning.IsError, warning.IsWarning, ((RunLogData)warning.RunLogData).Severity));
            // A completion reply reports status code 0 and carries no run-log entry.
            Assert.Equal((true, 0), (done.IsCompleted, done.CompletionStatusCode));
            Assert.Null(done.RunLogData);
            // HandleReplyData returns false for the error response.
            Assert.False(rig.Mapper.HandleReplyData(error));

            // A Warning element inside a data event also becomes a warning-level run-log entry.
            var dataWarning = rig.Data("<Warning Code=\"1200\" Timestamp=\"2026-12-14T10:00:00\"/>").Single();
            Assert.Equal((true, Severity.Warning), (dataWarning.IsWarning, ((RunLogData)dataWarning.RunLogData).Severity));
        }

        [Fact]
        public void StatusEventsAreRead()
        {
            var rig = Rig.Connected();
            var pause = Guid.NewGuid();
            var plate = Guid.NewGuid();
            var responses = rig.Status($"<UserActionEvent stepId=\"{pause}\"/><PlateChangeEvent plateId=\"{plate}\"/><WarningEvent code=\"1300\"/>" +
                "<TemperatureEvent value=\"36.6\" Timestamp=\"2026-12-14T10:00:00\"/><BeamValidationEvent value=\"true\"/>");

            // Five events give four responses: the beam validation changes instrument state but
            // produces no response.
            Assert.Equal(4, responses.Count);
            Assert.Equal((true, pause), (responses[0].IsUserActionEvent, responses[0].PauseStepId));
            Assert.Equal((true, plate), (responses[1].IsPlateChangeEvent, responses[1].PlateId));
            // Run-log entries come last, ordered by their time: the temperature's time is earlier than the warning's.
            Assert.Equal((MessageType.Temperature, new DateTime(2026, 12, 14, 10, 0, 0)), (responses[2].RunLogData.Type, responses[2].RunLogData.Time));
            // A WarningEvent becomes a warning of type System.
            Assert.Equal((true, MessageType.System), (responses[3].IsWarning, responses[3].RunLogData.Type));
            // The temperature event also updates the instrument's current incubator temperature.
            Assert.Equal(36.6, rig.Instrument.IncubatorTemperature);
            Assert.Equal(BeamType.EXBeam, rig.Instrument.Beam);
        }

        [Fact]
        public void TemperatureEntriesSurroundExecuteMethod()
        {
            var rig = Rig.Connected();
            // Stores 37 as the last known temperature, which the ExecuteMethod replies below
            // repeat.
            rig.Status("<TemperatureEvent value=\"37\"/>");

            // Code 2 on ExecuteMethod gives the executing response first and then a temperature
            // entry stamped after it.
            var executing = rig.Feed(Reply("ExecuteMethod", 2));
            Assert.Equal((true, MessageType.Temperature), (executing[0].IsExecuting, executing[1].RunLogData.Type));
            Assert.True(executing[1].TimeStamp > executing[0].TimeStamp);

            // Code 3 puts the temperature entry, still 37, first and the completion after it, so
            // the temperature comes before the end of the run.
            var completed = rig.Feed(Reply("ExecuteMethod", 3));
            Assert.Equal((37.0, true), (completed[0].IncubatorTemperature, completed[1].IsCompleted));
            Assert.True(completed[0].TimeStamp < completed[1].TimeStamp);

            // Other commands get no extra temperature entry: Prime's reply gives a single
            // response.
            Assert.Single(rig.Feed(Reply("Prime", 3)));
        }

        [Fact]
        public void ResponsesAreLoggedDecoded()
        {
            var rig = Rig.Connected();
            // Two replies to request 21: executing, then finished.
            rig.Feed(Reply("PrepareForInput", 2, 21));
            rig.Feed(Reply("PrepareForInput", 3, 21));
            rig.Status("<TemperatureEvent value=\"37\"/>");

            // Of the two replies, exactly one log line names PrepareForInput, and it is written
            // decoded with the "<-" direction and returnCode 0.
            Assert.Equal("<- commandName:\"PrepareForInput\", requestId:\"21\", returnCode: 0", Assert.Single(rig.Log, l => l.Contains("commandName:\"PrepareForInput\"")));
            // Temperature status events are not logged as raw XML.
            Assert.DoesNotContain(rig.Log, l => l.StartsWith("<- <TemperatureEvent"));
        }
    }
}
