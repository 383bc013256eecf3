/*
 * Builds commands and payloads with the driver-side calls of InstrumentCmdParser and
 * AscentMessageParser, then reads them back with the reader-side parse calls and compares the
 * fields. Each test only round-trips in memory: a build call produces a command or a payload
 * string, Rig.Payload pulls the XML out of a command, and the matching parse call must give back
 * the values that went in. The tests also pin down where a round trip deliberately loses or
 * reshapes data: sub-second time, wavelengths on scaling updates, and the derived small scaling
 * factor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.AscentBase.Instrument.AscentMessages;
using Brimerel.MIP.Reader.AscentBase.Instrument.Serialization;
using Xunit;

namespace Brimerel.MIP.Reader.AscentBase.Instrument.Tests
{
    /// <summary>The commands the driver builds, read back by the reader-side calls.</summary>
    public class CommandPayloadTests
    {
        /// <summary>
        /// Parses a SetConfiguration command's payload into its three filter-pair lists and the
        /// clock tuple, dropping the fifth output. ToList materializes the sequences so that the
        /// tests can call Single and Empty on them more than once.
        /// </summary>
        private static (List<FilterPair> added, List<FilterPair> scaling, List<FilterPair> deleted, Tuple<bool, DateTime> time) ReadConfiguration(Platform.Instrument.ICommandInformation info)
        {
            InstrumentCmdParser.ParseSetConfigurationRequestPayload(Rig.Payload(info), out var added, out var scaling, out var deleted, out _, out var time);
            return (added.ToList(), scaling.ToList(), deleted.ToList(), time);
        }

        [Fact]
        public void SetConfigurationCommandsRoundTrip()
        {
            var time = new DateTime(2026, 12, 14, 10, 20, 30);
            // The 400 ms passed in must not come back: the assertion below expects the read time
            // to equal the whole-second value.
            var read = ReadConfiguration(InstrumentCmdParser.SetCurrentTime(1, time.AddMilliseconds(400)));
            // A clock-setting command carries the time with the flag true and no filter pairs.
            Assert.Equal(Tuple.Create(true, time), read.time);
            Assert.Empty(read.added);

            var pair = Rig.Pair(3, 485, 3, 538, 950000);
            read = ReadConfiguration(InstrumentCmdParser.AddFilters(2, new[] { pair }, true));
            var added = Assert.Single(read.added);
            // The small scaling factor comes back as half the normal one, 950000 giving 475000,
            // while positions, wavelengths and installation date survive unchanged.
            Assert.Equal((3, 485, 3, 538, 950000m, 475000m, pair.InstallationDate),
                (added.ExcitationPosition, added.ExcitationWavelength, added.EmissionPosition, added.EmissionWavelength, added.ScalingFactorNormal, added.ScalingFactorSmall, added.InstallationDate));
            // An add-filters command carries no clock, so the flag reads false.
            Assert.False(read.time.Item1);

            read = ReadConfiguration(InstrumentCmdParser.DeleteFilters(3, new[] { pair }, false));
            Assert.Empty(read.added);
            // Only the positions are checked for a deleted pair.
            Assert.Equal((3, 3), (read.deleted.Single().ExcitationPosition, read.deleted.Single().EmissionPosition));

            read = ReadConfiguration(InstrumentCmdParser.SetScalingFactors(4, new[] { pair }));
            Assert.Empty(read.added);
            // A scaling update keeps the positions and the factor but not the wavelengths, so
            // EmissionWavelength reads 0, not 538.
            Assert.Equal((3, 0, 950000m), (read.scaling.Single().EmissionPosition, read.scaling.Single().EmissionWavelength, read.scaling.Single().ScalingFactorNormal));

            read = ReadConfiguration(InstrumentCmdParser.ValidateFilters(5, new[] { pair, Rig.Pair(1, 355, 1, 460) }));
            // Validated pairs arrive in the added list, in the order they were given (3, then 1),
            // and nothing lands in deleted.
            Assert.Equal(new[] { 3, 1 }, read.added.Select(p => p.ExcitationPosition));
            Assert.Empty(read.deleted);
        }

        [Fact]
        public void ConfigurationPayloadRoundTrips()
        {
            var payload = InstrumentCmdParser.CreateConfigurationPayload(new[] { Rig.Pair(2, 485, 2, 535, 1234) }, new uint[] { 1, 2 });

            Assert.True(InstrumentCmdParser.ParseGetConfigurationResponsePayload(payload, out var pairs, out var dispensers));
            Assert.Equal((485, 535, 1234m), (pairs.Single().ExcitationWavelength, pairs.Single().EmissionWavelength, pairs.Single().ScalingFactorNormal));
            Assert.Equal(new uint[] { 1, 2 }, dispensers.Select(d => d.Dispenser));
            // An empty payload makes the parse return false, and pairs comes out as an empty
            // collection rather than null.
            Assert.False(InstrumentCmdParser.ParseGetConfigurationResponsePayload("", out pairs, out _));
            Assert.Empty(pairs);
        }

        [Fact]
        public void ProcedurePayloadsRoundTrip()
        {
            Assert.Equal(new uint[] { 2, 5 }, InstrumentCmdParser.ParseDispenserSelection(Rig.Payload(InstrumentCmdParser.SelectDispensers(1, new uint[] { 2, 5 }))));
            Assert.Equal(120, InstrumentCmdParser.ParsePrimePayloadToVolume(Rig.Payload(InstrumentCmdParser.CreatePrimeRequest(2, 120))));
            Assert.Equal(80, InstrumentCmdParser.ParseEmptyPayloadToVolume(Rig.Payload(InstrumentCmdParser.CreateEmptyRequest(3, 80))));

            var report = InstrumentCmdParser.CreateInstrumetReportPayload("<Report><Hours>12</Hours><Lamp>ok</Lamp></Report>");
            Assert.True(InstrumentCmdParser.ParseGetInstrumentReportResponse(report, out var reports));
            // Each child element of the report becomes one Name/Value entry, kept in document
            // order.
            Assert.Equal(new[] { "Hours=12", "Lamp=ok" }, reports.Select(r => r.Name + "=" + r.Value));

            var description = InstrumentCmdParser.ParseDeviceDescriptionPayload(InstrumentCmdParser.CreateDeviceDescriptionResponsePayload("1.2.3", "maker", "reader", "SN9"));
            Assert.Equal(("1.2.3", "maker", "reader", "SN9"), (description.DeviceFirmwareVersion, description.DeviceManufacturer, description.DeviceName, description.DeviceSerialNumber));

            var temperature = Rig.Payload(InstrumentCmdParser.SetTemperature(4, 37.5));
            // The payload must match this exact XML text, element names, attributes and invariant
            // number format included.
            Assert.Equal("<ParameterSet><Parameter name=\"IncubatorSetTemperature\" parameterType=\"Float64\"><Float64>37.5</Float64></Parameter></ParameterSet>", temperature);
            var parameter = temperature.FromXml<SiLAParameterSet>().Parameter.Single();
            // The Float64 parameter deserializes with Item holding a double and ItemElementName
            // telling which choice was used.
            Assert.Equal((37.5, ItemChoiceType.Float64), ((double)parameter.Item, parameter.ItemElementName));
        }

        [Fact]
        public void MessageEnvelopesRoundTripAndFilterDuringHandshake()
        {
            var command = AscentMessageParser.ParseAscentCommandToString("Prime", 7, "<x/>");
            Assert.True(AscentMessageParser.ParseAscentCommandFromString(command, out var name, out var requestId, out var xml));
            Assert.Equal(("Prime", 7, "<x/>"), (name, requestId, xml));

            var response = AscentMessageParser.ParseAscentCommandResponseToString("Prime", 7, "<y/>", 3);
            // This response parses with the last argument true, so a response event is accepted in
            // that mode.
            Assert.True(AscentMessageParser.ParseAscentResponse(response, out var type, out name, out requestId, out var code, out xml, true));
            Assert.Equal((MessageTypes.ResponseEvent, "Prime", 7, 3, "<y/>"), (type, name, requestId, code, xml));

            var status = AscentMessageParser.ParseAscentStatusEvent("<StatusMessage/>");
            Assert.True(AscentMessageParser.ParseAscentResponse(status, out type, out _, out requestId, out _, out xml));
            // A status event carries no request, so its request id reads -1 and its XML is passed
            // through as given.
            Assert.Equal((MessageTypes.StatusEvent, -1, "<StatusMessage/>"), (type, requestId, xml));
            // With the last argument true, the same status message is rejected: only responses get
            // through in that mode.
            Assert.False(AscentMessageParser.ParseAscentResponse(status, out _, out _, out _, out _, out _, true));

            const string unknown = "{\"type\":\"gossip\"}";
            Assert.False(AscentMessageParser.ParseAscentResponse(unknown, out _, out _, out _, out _, out _, true));
            // An unknown message type gives false when the last argument is true, but throws
            // ArgumentOutOfRangeException without it.
            Assert.Throws<ArgumentOutOfRangeException>(() => AscentMessageParser.ParseAscentResponse(unknown, out _, out _, out _, out _, out _));
        }
    }
}
