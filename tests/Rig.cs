/*
 * Test harness whose Rig records every sent command string, log line and instrument event as text,
 * and builds replies, status messages and data messages in the reader's wire formats. Answer sends
 * a command and feeds the reply built from its own request id; Feed runs each text ReceiveMessage
 * returns through ParseResponses and HandleReplyData before passing it to the command. Connect
 * replays the three-step handshake, and Connected also clears its events so each test sees only
 * its own. TestInstrument adds write-only switches for the measurement flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Instrument;
using Brimerel.MIP.Reader.AscentBase.Instrument;
using Brimerel.MIP.Reader.AscentBase.Instrument.AscentMessages;

namespace Brimerel.MIP.Reader.AscentBase.Instrument.Tests
{
    /// <summary>
    /// Joins Instrument and CommandMapper as a host does: it sends the mapper's commands, feeds replies through
    /// HandleResponse, ParseResponses and HandleReplyData, and raises completions on the matching command.
    /// </summary>
    internal sealed class Rig : IInstrumentCommunication, ILog
    {
        /// <summary>
        /// Raw command strings in the order they were sent.
        /// </summary>
        public readonly List<string> Sent = new List<string>();
        /// <summary>
        /// One "direction message" entry per log call; the serial number is dropped.
        /// </summary>
        public readonly List<string> Log = new List<string>();
        /// <summary>
        /// Events formatted as "kind name ..."; an empty message leaves a trailing space, which the
        /// tests' expected strings include.
        /// </summary>
        public readonly List<string> Events = new List<string>();
        /// <summary>
        /// The reports of the latest done event, overwritten each time, even with null.
        /// </summary>
        public IList<ReportData> Reports;

        public Rig()
        {
            // The rig is both the communication channel and the log, so everything the instrument
            // sends or logs lands in Sent and Log.
            Instrument = new TestInstrument(this, this);
            Mapper = new CommandMapper(Instrument);
            Instrument.HandshakeDoneEvent += (success, hasError, code, message) => Events.Add($"handshake {success} {code} {message}");
            Instrument.ProcedureStarted += p => Events.Add($"start {p}");
            Instrument.ProcedureProgress += (p, isError, code) => Events.Add($"progress {p} {code}");
            Instrument.ProcedureDone += (p, isError, code, message, reports) =>
            {
                Events.Add($"done {p} {isError} {code} {message}");
                Reports = reports;
            };
        }

        public TestInstrument Instrument { get; }

        public CommandMapper Mapper { get; }

        /// <summary>
        /// The small scaling factor is half the normal one: the default 1000000 gives 500000.
        /// </summary>
        public static FilterPair Pair(int ex, int exWl, int em, int emWl, decimal normal = 1000000) =>
            new FilterPair { ExcitationPosition = ex, ExcitationWavelength = exWl, EmissionPosition = em, EmissionWavelength = emWl, ScalingFactorNormal = normal, ScalingFactorSmall = normal / 2, InstallationDate = new DateTime(2026, 3, 4, 5, 6, 7) };

        /// <summary>The XML payload carried by a command.</summary>
        public static string Payload(InstrumentCommand command) => Payload(command.CommandInformation);

        /// <summary>
        /// Keeps only the XML part of the command string; the name and request id are discarded.
        /// </summary>
        public static string Payload(ICommandInformation info)
        {
            AscentMessageParser.ParseAscentCommandFromString(info.CommandString, out _, out _, out var xml);
            return xml;
        }

        /// <summary>
        /// The casts throw if the command is not an InstrumentCommand carrying a
        /// CommandInformation.
        /// </summary>
        public static string Name(IInstrumentCommand command) => ((CommandInformation)((InstrumentCommand)command).CommandInformation).MatchCommandTypeString;

        /// <summary>Sends the command and feeds the reader's reply to it.</summary>
        public List<IResponse> Answer(IInstrumentCommand command, int returnCode, string xml = "")
        {
            var cmd = (InstrumentCommand)command;
            // Sent first, so the reply built below carries the request id and command type of a
            // command that is already out.
            cmd.Send();
            var info = (CommandInformation)cmd.CommandInformation;
            return Feed(AscentMessageParser.ParseAscentCommandResponseToString(info.MatchCommandTypeString, info.RequestId, xml, returnCode), cmd);
        }

        public List<IResponse> Feed(string message, InstrumentCommand command = null)
        {
            var responses = new List<IResponse>();
            // ReceiveMessage may yield zero or more texts per message, and each is parsed on its
            // own.
            foreach (var text in Instrument.ReceiveMessage(message))
            {
                foreach (var response in Mapper.ParseResponses(text))
                {
                    // Reply data is handled before the command is answered, and the return value
                    // is ignored here.
                    Mapper.HandleReplyData(response);
                    // Status and data messages come without a command, so nothing is answered for
                    // them.
                    command?.Answer(response);
                    responses.Add(response);
                }
            }
            return responses;
        }

        /// <summary>
        /// Wraps the events in a StatusMessage element before framing them as a status event.
        /// </summary>
        public List<IResponse> Status(string xml) => Feed(AscentMessageParser.ParseAscentStatusEvent("<StatusMessage>" + xml + "</StatusMessage>"));

        /// <summary>
        /// Data arrives as a JSON dataEvent whose XML wraps the rows in DataEvent and Channel
        /// elements.
        /// </summary>
        public List<IResponse> Data(string xml) => Feed(Newtonsoft.Json.JsonConvert.SerializeObject(new AscentDataEvent { Type = "dataEvent", EventXml = "<DataEvent><Channel>" + xml + "</Channel></DataEvent>" }));

        /// <summary>A successful handshake with the given configuration.</summary>
        public void Connect(IEnumerable<FilterPair> pairs = null, string firmware = "3.12.7", params uint[] dispensers)
        {
            // Identification reply carrying the firmware string; the other description values are
            // fixed.
            Answer(Mapper.Handshake().Single(), 1, InstrumentCmdParser.CreateDeviceDescriptionResponsePayload(firmware, "maker", "reader", "SN1"));
            // After each successful reply NextCommands holds the next step: first
            // SetConfiguration, answered with an empty payload.
            Answer(Mapper.NextCommands.Dequeue().Single(), 1);
            // Then GetConfiguration, whose reply holds the filter pairs (empty if none were given)
            // and the dispensers.
            Answer(Mapper.NextCommands.Dequeue().Single(), 1, InstrumentCmdParser.CreateConfigurationPayload(pairs ?? new FilterPair[0], dispensers));
        }

        /// <summary>A rig after a successful handshake with two filter pairs and dispensers 1 and 2.</summary>
        public static Rig Connected()
        {
            var rig = new Rig();
            rig.Connect(new[] { Pair(1, 355, 1, 460), Pair(2, 485, 2, 535) }, "3.12.7", 1, 2);
            // The handshake event is cleared so tests see only their own events.
            rig.Events.Clear();
            return rig;
        }

        void IInstrumentCommunication.SendCommand(string command) => Sent.Add(command);

        string IInstrumentCommunication.GetConnectionParameters() => "test connection";

        void ILog.Log(string direction, string message, string serialNumber) => Log.Add(direction + " " + message);
    }

    internal sealed class TestInstrument : Instrument
    {
        public TestInstrument(IInstrumentCommunication communication, ILog log) : base(communication, log)
        {
        }

        /// <summary>
        /// Write-only, so tests can switch measurement availability without any other access to the
        /// instrument's flags.
        /// </summary>
        public bool Fluorometric { set => IsFluorometricMeasurementAvailable = value; }

        public bool Luminometric { set => IsLuminometricMeasurementAvailable = value; }
    }
}
