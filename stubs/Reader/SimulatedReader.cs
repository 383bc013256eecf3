// Stand-in for the microplate reader (a device that can't be had here): answers the driver's JSON commands with
// response, data and status messages and keeps a little state. It reads commands and writes replies through the
// driver's own reader-side calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Instrument;
using Brimerel.MIP.Reader.AscentBase.Domain;
using Brimerel.MIP.Reader.AscentBase.Instrument;
using Brimerel.MIP.Reader.AscentBase.Instrument.AscentMessages;
using Brimerel.MIP.Reader.AscentBase.Instrument.Serialization;
using Newtonsoft.Json;

namespace Brimerel.MIP.Reader.Simulated
{
    public class SimulatedReader : IInstrumentCommunication
    {
        private const string FirmwareVersion = "3.12.7";
        private const string SerialNumber = "SIM-0001";
        private const double AmbientTemperature = 25.0;

        private readonly bool _switchedOn;
        private readonly ConcurrentQueue<string> _outbox = new ConcurrentQueue<string>();
        private readonly List<FilterPair> _filterPairs = new List<FilterPair>
        {
            NewPair(1, 355, 1, 460),
            NewPair(2, 485, 2, 535),
            NewPair(4, 544, 4, 590)
        };
        private readonly List<uint> _dispensers = new List<uint> { 1, 2 };
        private readonly HashSet<string> _methods = new HashSet<string>();
        private readonly Dictionary<string, int> _counters = new Dictionary<string, int>();
        private List<uint> _selectedDispensers = new List<uint>();
        private TimeSpan _clockOffset = TimeSpan.Zero;
        private double _setTemperature;
        private int _liquidVolume;

        /// <param name="switchedOn">A reader that is switched off answers nothing.</param>
        public SimulatedReader(bool switchedOn = true)
        {
            _switchedOn = switchedOn;
        }

        private DateTime Now => DateTime.Now + _clockOffset;

        private double CurrentTemperature => _setTemperature > 0 ? _setTemperature : AmbientTemperature;

        public string GetConnectionParameters()
        {
            return "simulated reader " + SerialNumber;
        }

        /// <summary>Takes the next message the reader sent, if any.</summary>
        public bool TryReceive(out string message)
        {
            return _outbox.TryDequeue(out message);
        }

        public void SendCommand(string command)
        {
            if (!_switchedOn)
            {
                return;
            }
            AscentMessageParser.ParseAscentCommandFromString(command, out var name, out var requestId, out var xml);
            _counters[name] = _counters.TryGetValue(name, out var count) ? count + 1 : 1;
            switch (name)
            {
                case "GetDeviceIdentification":
                    Reply(name, requestId, ReturnCodes.Done, InstrumentCmdParser.CreateDeviceDescriptionResponsePayload(FirmwareVersion, "Brimerel", "Simulated reader", SerialNumber));
                    break;
                case "SetConfiguration":
                    Reply(name, requestId, SetConfiguration(xml));
                    break;
                case "GetConfiguration":
                    Reply(name, requestId, ReturnCodes.Done, InstrumentCmdParser.CreateConfigurationPayload(_filterPairs, _dispensers));
                    break;
                case "SetParameters":
                    SetParameters(name, requestId, xml);
                    break;
                case "Prime":
                    RunProcedure(name, requestId, InstrumentCmdParser.ParsePrimePayloadToVolume(xml));
                    break;
                case "EmptyTubes":
                    RunProcedure(name, requestId, InstrumentCmdParser.ParseEmptyPayloadToVolume(xml));
                    break;
                case "PrepareForInput":
                case "PrepareForOutput":
                    RunProcedure(name, requestId, 0);
                    break;
                case "GetInstrumentReport":
                    Reply(name, requestId, ReturnCodes.Done, InstrumentCmdParser.CreateInstrumetReportPayload(Report()));
                    break;
                case "UploadMethod":
                    _methods.Add(XElement.Parse(xml).Element("Name").Value);
                    Reply(name, requestId, ReturnCodes.Done);
                    break;
                case "ExecuteMethod":
                    ExecuteMethod(name, requestId, xml.FromXml<ExecuteMethodPayload>().MethodName);
                    break;
                case "DoContinue":
                case "Abort":
                    Reply(name, requestId, ReturnCodes.Done);
                    break;
                default:
                    Reply(name, requestId, ReturnCodes.CommandNotAllowed);
                    break;
            }
        }

        private int SetConfiguration(string xml)
        {
            InstrumentCmdParser.ParseSetConfigurationRequestPayload(xml, out var addedOrValidated, out var scalingChanged, out var deleted, out _, out var time);
            var all = addedOrValidated.Concat(scalingChanged).Concat(deleted);
            if (all.Any(p => p.ExcitationPosition < 1 || p.ExcitationPosition > 8 || p.EmissionPosition < 1 || p.EmissionPosition > 8))
            {
                return ReturnCodes.ParameterRefused;
            }
            foreach (var pair in addedOrValidated)
            {
                _filterPairs.RemoveAll(p => SamePositions(p, pair));
                _filterPairs.Add(pair);
            }
            foreach (var pair in deleted)
            {
                _filterPairs.RemoveAll(p => SamePositions(p, pair));
            }
            foreach (var pair in scalingChanged)
            {
                foreach (var stored in _filterPairs.Where(p => SamePositions(p, pair)))
                {
                    stored.ScalingFactorNormal = pair.ScalingFactorNormal;
                    stored.ScalingFactorSmall = pair.ScalingFactorSmall;
                }
            }
            if (time.Item1)
            {
                _clockOffset = time.Item2 - DateTime.Now;
            }
            return ReturnCodes.Done;
        }

        private void SetParameters(string name, int requestId, string xml)
        {
            var parameters = xml.FromXml<SiLAParameterSet>()?.Parameter ?? new SiLAParameter[0];
            var temperature = parameters.FirstOrDefault(p => p.Name == "IncubatorSetTemperature");
            if (temperature != null)
            {
                _setTemperature = (double)temperature.Item;
                Reply(name, requestId, ReturnCodes.Done);
                SendTemperature();
                return;
            }
            var selection = InstrumentCmdParser.ParseDispenserSelection(xml).ToList();
            if (selection.Count == 0 || selection.Any(d => !_dispensers.Contains(d)))
            {
                Reply(name, requestId, ReturnCodes.ParameterRefused);
                return;
            }
            _selectedDispensers = selection;
            Reply(name, requestId, ReturnCodes.Done);
        }

        private void RunProcedure(string name, int requestId, int volume)
        {
            _liquidVolume += volume * _selectedDispensers.Count;
            Reply(name, requestId, ReturnCodes.Executing);
            Reply(name, requestId, ReturnCodes.Finished);
        }

        private void ExecuteMethod(string name, int requestId, string methodName)
        {
            if (methodName == null || !_methods.Contains(methodName))
            {
                Reply(name, requestId, ReturnCodes.CommandNotAllowed);
                return;
            }
            Reply(name, requestId, ReturnCodes.Executing);
            var stepId = Guid.NewGuid();
            var plateId = Guid.NewGuid();
            var start = Now;
            var channel = new XElement("Channel", StepEventXml(stepId, "Started", start));
            // Four wells of row 1, written last measured first: the driver orders them by measuring time.
            for (int well = 4; well >= 1; well--)
            {
                channel.Add(new XElement("DataRow",
                    new XAttribute("StepId", stepId), new XAttribute("PlateId", plateId),
                    new XAttribute("WellX", well), new XAttribute("WellY", 1),
                    new XAttribute("ExWl", 485), new XAttribute("EmWl", 535),
                    new XAttribute("Value", (1000 + 250 * well + CurrentTemperature).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                    new XAttribute("MeasTime", 100 * well), new XAttribute("Reading", 1), new XAttribute("IsSaturated", false)));
            }
            channel.Add(StepEventXml(stepId, "Finished", start.AddMilliseconds(500)));
            Send(JsonConvert.SerializeObject(new AscentDataEvent
            {
                Type = AscentMessageParser.GetMessageTypeString(MessageTypes.DataEvent),
                EventXml = new XElement("DataEvent", channel).ToString(SaveOptions.DisableFormatting)
            }));
            SendTemperature();
            Reply(name, requestId, ReturnCodes.Finished);
        }

        private static XElement StepEventXml(Guid stepId, string type, DateTime time)
        {
            return new XElement("StepEvent", new XAttribute("StepId", stepId), new XAttribute("Type", type),
                new XAttribute("Timestamp", InstrumentCmdParser.TimeStamp2String(time)), new XAttribute("Value", type));
        }

        private void SendTemperature()
        {
            var temperature = new TemperatureEvent { Temperature = CurrentTemperature, TimeStamp = Now };
            var status = new XElement("StatusMessage", XElement.Parse(temperature.SerializeObject()));
            Send(AscentMessageParser.ParseAscentStatusEvent(status.ToString(SaveOptions.DisableFormatting)));
        }

        private string Report()
        {
            var report = new XElement("InstrumentReport",
                new XElement("SerialNumber", SerialNumber),
                new XElement("FirmwareVersion", FirmwareVersion),
                new XElement("FilterPairs", _filterPairs.Count),
                new XElement("SelectedDispensers", string.Join(" ", _selectedDispensers)),
                new XElement("UploadedMethods", _methods.Count),
                new XElement("LiquidVolume", _liquidVolume));
            foreach (var counter in _counters.OrderBy(c => c.Key))
            {
                report.Add(new XElement(counter.Key + "Count", counter.Value));
            }
            return report.ToString(SaveOptions.DisableFormatting);
        }

        private void Reply(string name, int requestId, int returnCode, string xml = "")
        {
            Send(AscentMessageParser.ParseAscentCommandResponseToString(name, requestId, xml, returnCode));
        }

        private void Send(string message)
        {
            _outbox.Enqueue(message);
        }

        private static bool SamePositions(FilterPair a, FilterPair b)
        {
            return a.ExcitationPosition == b.ExcitationPosition && a.EmissionPosition == b.EmissionPosition;
        }

        private static FilterPair NewPair(int exPosition, int exWavelength, int emPosition, int emWavelength)
        {
            return new FilterPair
            {
                ExcitationPosition = exPosition,
                ExcitationWavelength = exWavelength,
                EmissionPosition = emPosition,
                EmissionWavelength = emWavelength,
                ScalingFactorNormal = 1000000,
                ScalingFactorSmall = 1000000,
                InstallationDate = new DateTime(2026, 1, 5, 9, 0, 0)
            };
        }
    }
}
