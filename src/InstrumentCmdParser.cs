namespace Brimerel.MIP.Reader.AscentBase.Instrument
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;

    using Brimerel.MIP.Platform.Common;
    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.Instrument;
    using Brimerel.MIP.Reader.AscentBase.Domain;
    using Brimerel.MIP.Reader.AscentBase.Instrument.AscentMessages;
    using Brimerel.MIP.Reader.AscentBase.Instrument.Serialization;

    /// <summary>
    /// This class creates the XML based instrument commands and parses the
    /// data, response and status messages received from the instrument.
    /// </summary>
    public class InstrumentCmdParser
    {
        #region Constants

        /// <summary>
        /// The attribute step identifier
        /// </summary>
        private const string ATTRIBUTE_STEP_ID = "StepId";

        /// <summary>
        /// The attribute plate identifier
        /// </summary>
        private const string ATTRIBUTE_PLATE_ID = "PlateId";

        /// <summary>
        /// The attribute well x
        /// </summary>
        private const string ATTRIBUTE_WELL_X = "WellX";

        /// <summary>
        /// The attribute well y
        /// </summary>
        private const string ATTRIBUTE_WELL_Y = "WellY";

        /// <summary>
        /// The attribute excitation wavelength
        /// </summary>
        private const string ATTRIBUTE_EXCITATION_WAVELENGTH = "ExWl";

        /// <summary>
        /// Attribute emission wavelength
        /// </summary>
        private const string ATTRIBUTE_EMISSION_WAVELENGTH = "EmWl";

        /// <summary>
        /// Attribute measured value
        /// </summary>
        private const string ATTRIBUTE_VALUE = "Value";

        /// <summary>
        /// Attribute measurement time in ms
        /// </summary>
        private const string ATTRIBUTE_MEASUREMENT_TIME = "MeasTime";

        /// <summary>
        /// The attribute multipoint x
        /// </summary>
        private const string ATTRIBUTE_MULTIPOINT_X = "MultipointX";

        /// <summary>
        /// The attribute multipoint y
        /// </summary>
        private const string ATTRIBUTE_MULTIPOINT_Y = "MultipointY";

        /// <summary>
        /// The attribute reading
        /// </summary>
        private const string ATTRIBUTE_READING = "Reading";

        /// <summary>
        /// The attribute is saturated
        /// </summary>
        private const string ATTRIBUTE_ISSATURATED = "IsSaturated";

        /// <summary>
        /// The attribute code
        /// </summary>
        private const string ATTRIBUTE_CODE = "Code";

        /// <summary>
        /// The attribute timestamp
        /// </summary>
        private const string ATTRIBUTE_TIMESTAMP = "Timestamp";

        /// <summary>
        /// The event type attribute
        /// </summary>
        private const string ATTRIBUTE_EVENT_TYPE = "Type";

        /// <summary>
        /// The separator for strings of parameters.
        /// </summary>
        private const char SEPARATOR_PARMS = ' ';

        #endregion

        #region Parsing

        /// <summary>Parses the set response.</summary>
        /// <param name="response">The response.</param>
        /// <param name="handshakeInProgress">If true then the instrument reader has sent a GetDeviceInformation or GetDeviceState command and is waiting 
        /// for the response therefore only return codes greater or equal to 1 are sent; other events will be ignored. Otherwise all async messages
        /// will be handled.</param>
        /// <returns>The parsed responses.</returns>
        public static Queue<IResponse> ParseResponses(string response, bool handshakeInProgress = false)
        {
            // An empty queue is returned when ParseAscentResponse rejects the message. During a
            // handshake this is how filtered events come back, so callers must treat empty as
            // "nothing to act on" and not as an error.
            Queue<IResponse> parsedResponses = new Queue<IResponse>();
            var unorderedResponses = new List<IResponse>();

            AscentMessages.MessageTypes messageType;
            string cmd;
            int reqId;
            int retCode;
            string responseXml;

            // Extract data from response and map to List<IResponse>
            if (AscentMessageParser.ParseAscentResponse(response, out messageType, out cmd, out reqId, out retCode, out responseXml, handshakeInProgress))
            {
                // Each message yields responses of one kind only: data, command response or
                // status. Any other message type throws rather than being dropped.
                switch (messageType)
                {
                    case AscentMessages.MessageTypes.DataEvent:
                        ParseDataEventResponse(responseXml, unorderedResponses, cmd, reqId);
                        break;
                    case AscentMessages.MessageTypes.ResponseEvent:
                        ParseCommandResponse(responseXml, unorderedResponses, cmd, reqId, retCode);
                        break;
                    case AscentMessages.MessageTypes.StatusEvent:
                        ParseStatusEventMessage(responseXml, unorderedResponses, cmd, reqId);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("messageType");
                }

                // Order responses by relative measurementtime
                foreach (IResponse r in unorderedResponses.Where(r => r.RunLogData == null && r.MeasurementData != null)
                    .OrderBy(o => o.MeasurementData.RelativeMeasurementTime))
                {
                    parsedResponses.Enqueue(r);
                }

                // Add all remaining info messages and error messages, without runlogdata and measurement data
                foreach (IResponse r in unorderedResponses.Where(r => r.RunLogData == null && r.MeasurementData == null))
                {
                    parsedResponses.Enqueue(r);
                }

                // Add runlogdata sorted by time before enqueueing
                foreach (IResponse r in unorderedResponses.Where(r => r.RunLogData != null).OrderBy(o => o.RunLogData.Time))
                {
                    parsedResponses.Enqueue(r);
                }
            }

            return parsedResponses;
        }

        /// <summary>
        /// Parses the command response.
        /// </summary>
        /// <param name="responseXml">The response XML.</param>
        /// <param name="parsedResponses">The parsed responses.</param>
        /// <param name="cmd">The command.</param>
        /// <param name="reqId">The synchronize identifier.</param>
        /// <param name="retCode">The ret code.</param>
        public static void ParseCommandResponse(string responseXml, List<IResponse> parsedResponses, string cmd, int reqId, int retCode)
        {
            // Evaluate return code
            int completionStatus;
            bool isExecuting;
            bool isCompleted;
            bool isError;
            bool isWarning;
            ParseReturnCode(retCode, out completionStatus, out isExecuting, out isCompleted, out isError, out isWarning);

            // Now create the response:
            IResponse response = new BaseResponse
            {
                ResponseString = responseXml,
                CommandType = GetCommandType(cmd),
                CommandString = cmd,
                RequestId = reqId,
                CompletionStatusCode = completionStatus,
                TimeStamp = DateTime.UtcNow,
                IsExecuting = isExecuting,
                IsCompleted = isCompleted,
                IsError = isError,
                IsWarning = isWarning
            };

            // Translate the return code into an actual message type that should be displayed to the user
            Severity severity = Severity.None;
            if (response.IsWarning)
            {
                severity = Severity.Warning;
            }

            // Error is checked after warning so it wins. ParseReturnCode never sets both, but the
            // order keeps Error as the result if that ever changes.
            if (response.IsError)
            {
                severity = Severity.Error;
            }

            // Only warnings and errors get a run log entry. Codes 1, 2 and 3 produce a plain
            // response whose RunLogData stays null.
            if (severity != Severity.None)
            {
                IRunLogData runLogData = new RunLogData
                {
                    Type = MessageType.System,
                    Severity = severity,
                    Message = completionStatus.ToString(CultureInfo.InvariantCulture),
                    Time = response.TimeStamp.AddMilliseconds(-1) // Fixes time issue with add samples - make it appear before these events
                };
                response.RunLogData = runLogData;
            }

            parsedResponses.Add(response);
        }

        /// <summary>
        /// Parses the severity.
        /// </summary>
        /// <param name="retCode">The ret code.</param>
        /// <returns>Severity based on return code.</returns>
        public static Severity ParseSeverity(int retCode)
        {
            ParseReturnCode(retCode, out _, out _, out _, out bool isError, out bool isWarning);
            if (isError)
            {
                return Severity.Error;
            }

            if (isWarning)
            {
                return Severity.Warning;
            }

            return Severity.None;
        }

        /// <summary>
        /// Parses the return code.
        /// </summary>
        /// <param name="retCode">The ret code.</param>
        /// <param name="code">The code.</param>
        /// <param name="isExecuting">if set to <c>true</c> [is executing].</param>
        /// <param name="isCompleted">if set to <c>true</c> [is completed].</param>
        /// <param name="isError">if set to <c>true</c> [is error].</param>
        /// <param name="isWarning">if set to <c>true</c> [is warning].</param>
        /// <returns>
        /// Boolean indicating whether analysis was possible
        /// </returns>
        public static bool ParseReturnCode(int retCode, out int code, out bool isExecuting, out bool isCompleted, out bool isError, out bool isWarning)
        {
            code = 0;
            isExecuting = false;
            isCompleted = false;
            isWarning = false;
            isError = false;
            // The return code mapping works like this: 2 means executing; 1 and 3 mean completed
            // without a code; every other value means completed with code = retCode. Values below
            // 1100 (including 0 and negatives) are errors, and 1100 and above are warnings. For
            // example, 1099 is an error and 1100 is a warning.
            switch (retCode)
            {
                case ReturnCodes.Executing:
                    {
                        isExecuting = true;
                        return true;
                    }

                case ReturnCodes.Finished:
                case ReturnCodes.Done:
                    {
                        isCompleted = true;
                        return true;
                    }
            }

            // This test is always true once the switch has not returned, so the final return below
            // is never reached. The method therefore returns true for every input.
            if (retCode != ReturnCodes.Executing && retCode != ReturnCodes.Finished && retCode != ReturnCodes.Done)
            {
                if (retCode < 1100)
                {
                    isError = true;
                }
                else
                {
                    isWarning = true;
                }

                code = retCode;
                isCompleted = true;
                return true;
            }

            return true;
        }

        /// <summary>Parses the data event response.</summary>
        /// <param name="responseXml">The response XML.</param>
        /// <param name="parsedResponses">The parsed responses.</param>
        /// <param name="cmd">The command.</param>
        /// <param name="reqId">The synchronize identifier.</param>
        /// <exception cref="System.ArgumentOutOfRangeException">responseXml</exception>
        public static void ParseDataEventResponse(string responseXml, List<IResponse> parsedResponses, string cmd, int reqId)
        {
            var xmlDocument = new XmlDocument();
            try
            {
                xmlDocument.LoadXml(responseXml);

                // The expected shape is root, then channel elements, then item elements; only the
                // grandchildren of the root are turned into responses. Items placed directly under
                // the root are ignored.
                foreach (XmlNode channel in xmlDocument.DocumentElement.ChildNodes)
                {
                    // Process DataChannels
                    foreach (XmlNode node in channel.ChildNodes)
                    {
                        // Create new instance to initialise all values with nulls
                        // Set request Id used for this command
                        IResponse response = new BaseResponse
                        {
                            ResponseString = node.OuterXml,
                            CommandString = cmd,
                            RequestId = reqId
                        };
                        switch (node.Name)
                        {
                            case "DataRow":
                                {
                                    Guid stepId;
                                    Guid plateId;
                                    int wellX;
                                    int wellY;
                                    int exWl;
                                    int emWl;
                                    string value;
                                    int measTime;
                                    int multipointX;
                                    int multipointY;
                                    int reading;
                                    bool isSaturated;

                                    response.HasData = true;
                                    response.RunLogData = null;
                                    response.CommandType = CommandType.Continue;

                                    ParseCmdDataRow(node, out stepId, out plateId, out wellX, out wellY, out exWl, out emWl, out value, out measTime, out multipointX, out multipointY, out reading, out isSaturated);

                                    var measurementData = new MeasurementData
                                    {
                                        StepID = stepId,
                                        PlateId = plateId,
                                        EmissionWavelength = emWl,
                                        ExcitationWavelength = exWl,
                                        Iteration = reading - 1,
                                        MeasurementValue = Convert.ToDouble(value, CultureInfo.InvariantCulture),
                                        Saturation = isSaturated,
                                        WellPointX = multipointX,
                                        WellPointY = -multipointY, // Negate Y axis - - inverts the value which should be correct according to the siLa manual
                                        WellX = wellX,
                                        WellY = wellY,
                                        RelativeMeasurementTime = measTime,
                                    };

                                    // Any value at or above 3.4e+38, close to the float maximum,
                                    // is marked saturated, whatever the IsSaturated attribute
                                    // says. Saturation is only ever set here, never cleared.
                                    if (measurementData.MeasurementValue >= 3.4e+38)
                                    {
                                        // Ascent can't handle big numbers
                                        measurementData.Saturation = true;
                                    }

                                    response.MeasurementData = measurementData;

                                    break;
                                }
                            case "Warning":
                                {
                                    int code;
                                    DateTime timestamp;

                                    ParseCmdWarning(node, out code, out timestamp);

                                    Severity severity = ParseSeverity(code);

                                    var commandWarnRunLogData = new RunLogData
                                    {
                                        Type = MessageType.System,
                                        Severity = severity,
                                        Message = Convert.ToUInt32(code).ToString(CultureInfo.InvariantCulture),
                                        Time = timestamp
                                    };

                                    response.CommandType = CommandType.Measure;
                                    response.IsError = severity == Severity.Error;
                                    response.IsWarning = severity == Severity.Warning;
                                    response.RunLogData = commandWarnRunLogData;
                                    response.IsOnlyInfo = true;

                                    break;
                                }

                            case "StepEvent":
                                {
                                    Guid stepId = Guid.Empty;
                                    Brimerel.MIP.Reader.AscentBase.Domain.StepEvent stepEvent;
                                    DateTime timestamp;
                                    string eventValue;

                                    ParseCmdStepEvent(node, out stepId, out stepEvent, out timestamp, out eventValue);

                                    response.StepEv = new Platform.Domain.StepEvent
                                    {
                                        StepId = stepId,
                                        TimeStamp = new DateTime(timestamp.Ticks),
                                        EventValue = eventValue
                                    };

                                    // Step event kinds other than Started, Finished and Canceled
                                    // leave StepEv.Type at its default.
                                    switch (stepEvent)
                                    {
                                        case Brimerel.MIP.Reader.AscentBase.Domain.StepEvent.Started:
                                            {
                                                response.StepEv.Type = Platform.Domain.StepEvent.StepEventType.Start;
                                                break;
                                            }

                                        case Brimerel.MIP.Reader.AscentBase.Domain.StepEvent.Finished:
                                            {
                                                response.StepEv.Type = Platform.Domain.StepEvent.StepEventType.End;
                                                break;
                                            }

                                        case Brimerel.MIP.Reader.AscentBase.Domain.StepEvent.Canceled:
                                            {
                                                response.StepEv.Type = Platform.Domain.StepEvent.StepEventType.EarlyExitByUser;
                                                break;
                                            }
                                    }

                                    break;
                                }

                            case "CalibrationEvent":
                                {
                                    DateTime timestamp;
                                    string eventValue;
                                    ParseCmdCalibration(node, out timestamp, out eventValue);

                                    var cmdCalibrationRunLogData = new RunLogData
                                    {
                                        Severity = Severity.None, // Calibration is requested: messages can be error or progress, show all
                                        Type = MessageType.InstrumentComponent,
                                        Time = timestamp,
                                        StepId = Guid.Empty,
                                        Message = eventValue
                                    };

                                    response.CommandType = CommandType.Initialize;
                                    response.RunLogData = cmdCalibrationRunLogData;
                                    response.IsOnlyInfo = true;
                                    break;
                                }

                            default:
                                {
                                    break;
                                }
                        }

                        parsedResponses.Add(response);
                    }
                }
            }
            catch
            {
                throw new ArgumentOutOfRangeException("responseXml");
            }
        }

        /// <summary>
        /// Parses the status event message.
        /// </summary>
        /// <param name="responseXml">The response XML.</param>
        /// <param name="parsedResponses">The parsed responses.</param>
        /// <param name="cmd">The command.</param>
        /// <param name="reqId">The synchronize identifier.</param>
        public static void ParseStatusEventMessage(string responseXml, List<IResponse> parsedResponses, string cmd, int reqId)
        {
            // Unlike data events, parse errors here are not wrapped: XElement.Parse, Guid.Parse
            // and the numeric conversions throw their own exceptions straight to the caller.
            XElement xml = XElement.Parse(responseXml);
            // A root with any other name yields no responses at all.
            if (xml.Name.LocalName == "StatusMessage")
            {
                // Process status events
                foreach (XElement eventElement in xml.Elements())
                {
                    IResponse response = new BaseResponse
                    {
                        ResponseString = eventElement.ToString(),
                        CommandString = cmd,
                        RequestId = reqId,
                        TimeStamp = DateTime.UtcNow
                    };

                    switch (eventElement.Name.LocalName)
                    {
                        case "UserActionEvent":
                            response.IsUserActionEvent = true;
                            // The stepId attribute is required. If it is missing, Attribute
                            // returns null and .Value throws NullReferenceException.
                            response.PauseStepId = Guid.Parse(eventElement.Attribute("stepId").Value);
                            break;

                        case "PlateChangeEvent":
                            response.IsPlateChangeEvent = true;
                            response.PlateId = Guid.Parse(eventElement.Attribute("plateId").Value);
                            break;

                        case "TemperatureEvent":
                            response.CommandType = CommandType.GetTemperature;
                            response.IsOnlyInfo = true;

                            // Without a value attribute the response still counts as a temperature
                            // info message, but it has no IncubatorTemperature and no run log
                            // entry.
                            if (eventElement.Attribute("value") != null)
                            {
                                string value = eventElement.Attribute("value").Value;
                                response.IncubatorTemperature = double.Parse(value, CultureInfo.InvariantCulture);

                                // Save the temperature in a runlogdata record - which is later saved in the DDA - in case there are no open runs. 
                                DateTime timestamp = response.TimeStamp;
                                if (eventElement.Attribute(ATTRIBUTE_TIMESTAMP) != null)
                                {
                                    string timestampString = eventElement.Attribute(ATTRIBUTE_TIMESTAMP).Value;

                                    if (!string.IsNullOrWhiteSpace(timestampString))
                                    {
                                        // If the conversion result is not a DateTime, the time
                                        // falls back to default(DateTime), not to the receive
                                        // time. A blank attribute keeps the receive time.
                                        timestamp = TypeDescriptor.GetConverter(typeof(DateTime))
                                            .ConvertFromInvariantString(timestampString) as DateTime? ?? default(DateTime);
                                    }
                                }

                                var temperatureRunLogData = new RunLogData
                                {
                                    Type = MessageType.Temperature,
                                    Message = response.IncubatorTemperature.ToString(CultureInfo.InvariantCulture),
                                    Time = timestamp,
                                };
                                response.RunLogData = temperatureRunLogData;
                            }
                            break;

                        case "WarningEvent":
                            // The code attribute is required. Convert.ToInt32 uses the current
                            // culture, and the ToUInt32 below throws on negative codes.
                            int warningCode = Convert.ToInt32(eventElement.Attribute("code").Value);

                            Severity severity = ParseSeverity(warningCode);
                            var warnRunLogData = new RunLogData
                            {
                                Type = MessageType.System,
                                Severity = severity,
                                Message = Convert.ToUInt32(warningCode).ToString(CultureInfo.InvariantCulture),
                                Time = response.TimeStamp
                            };
                            response.CommandType = CommandType.Measure;
                            response.IsError = severity == Severity.Error;
                            response.IsWarning = severity == Severity.Warning;
                            response.RunLogData = warnRunLogData;
                            break;

                        case "BeamValidationEvent":
                            response.IsBeamValidationEvent = true;
                            // Only a true value maps to EXBeam, and false maps to Unknown.
                            // Convert.ToBoolean accepts only "True"/"False" (any case), so "1"
                            // throws.
                            response.Beam = Convert.ToBoolean(eventElement.Attribute("value").Value) ? BeamType.EXBeam : BeamType.Unknown;
                            break;
                    }

                    parsedResponses.Add(response);
                }
            }
        }

        /// <summary>
        /// Parses the command data row.
        /// </summary>
        /// <param name="xml">The XML.</param>
        /// <param name="stepId">The step identifier.</param>
        /// <param name="plateId">The plate identifier.</param>
        /// <param name="wellX">The well x.</param>
        /// <param name="wellY">The well y.</param>
        /// <param name="exWl">The ex wl.</param>
        /// <param name="emWl">The em wl.</param>
        /// <param name="value">The value.</param>
        /// <param name="measTime">The measuring time.</param>
        /// <param name="multipointX">The horizontal multipoint measurement number.</param>
        /// <param name="multipointY">The vertical multipoint measurement number.</param>
        /// <param name="reading">The reading is the repeat measurement count.</param>
        /// <param name="isSaturated">if set to <c>true</c> [is saturated].</param>
        public static void ParseCmdDataRow(XmlNode xml, out Guid stepId, out Guid plateId, out int wellX, out int wellY, out int exWl, out int emWl, out string value, out int measTime, out int multipointX, out int multipointY, out int reading, out bool isSaturated)
        {
            stepId = GetAttribute<Guid>(xml, ATTRIBUTE_STEP_ID);
            plateId = GetAttribute<Guid>(xml, ATTRIBUTE_PLATE_ID);
            wellX = GetAttribute<int>(xml, ATTRIBUTE_WELL_X);
            wellY = GetAttribute<int>(xml, ATTRIBUTE_WELL_Y);
            exWl = GetAttribute<int>(xml, ATTRIBUTE_EXCITATION_WAVELENGTH);
            emWl = GetAttribute<int>(xml, ATTRIBUTE_EMISSION_WAVELENGTH);
            value = GetAttribute<string>(xml, ATTRIBUTE_VALUE);
            measTime = GetAttribute<int>(xml, ATTRIBUTE_MEASUREMENT_TIME);
            multipointX = GetAttribute<int>(xml, ATTRIBUTE_MULTIPOINT_X);
            multipointY = GetAttribute<int>(xml, ATTRIBUTE_MULTIPOINT_Y);
            reading = GetAttribute<int>(xml, ATTRIBUTE_READING);
            isSaturated = GetAttribute<bool>(xml, ATTRIBUTE_ISSATURATED);
        }

        /// <summary>
        /// Parses the command warning.
        /// </summary>
        /// <param name="xml">The XML.</param>
        /// <param name="code">The code.</param>
        /// <param name="timestamp">The timestamp.</param>
        public static void ParseCmdWarning(XmlNode xml, out int code, out DateTime timestamp)
        {
            code = GetAttribute<int>(xml, ATTRIBUTE_CODE);
            // A missing Timestamp becomes the local current time, to the second, and not UTC.
            timestamp = GetAttribute<DateTime>(xml, ATTRIBUTE_TIMESTAMP);
        }

        /// <summary>
        /// Parses the command step event.
        /// </summary>
        /// <param name="xml">The XML.</param>
        /// <param name="stepId">The step identifier.</param>
        /// <param name="eventType">Type of the event.</param>
        /// <param name="timestamp">The timestamp.</param>
        /// <param name="eventValue">Event value.</param>
        public static void ParseCmdStepEvent(XmlNode xml, out Guid stepId, out Brimerel.MIP.Reader.AscentBase.Domain.StepEvent eventType, out DateTime timestamp, out string eventValue)
        {
            stepId = GetAttribute<Guid>(xml, ATTRIBUTE_STEP_ID);
            // The Type attribute goes through the enum's TypeConverter, so it must match a
            // StepEvent member name or number. A missing Type falls to the string-default branch,
            // and converting an empty string to an enum throws.
            eventType = GetAttribute<Brimerel.MIP.Reader.AscentBase.Domain.StepEvent>(xml, ATTRIBUTE_EVENT_TYPE);
            timestamp = GetAttribute<DateTime>(xml, ATTRIBUTE_TIMESTAMP);
            eventValue = GetAttribute<string>(xml, ATTRIBUTE_VALUE);
        }

        /// <summary>
        /// Parses the command calibration.
        /// </summary>
        /// <param name="xml">The XML.</param>
        /// <param name="timestamp">The timestamp.</param>
        /// <param name="value">The value.</param>
        public static void ParseCmdCalibration(XmlNode xml, out DateTime timestamp, out string value)
        {
            timestamp = GetAttribute<DateTime>(xml, ATTRIBUTE_TIMESTAMP);
            value = GetAttribute<string>(xml, ATTRIBUTE_VALUE);
        }

        #endregion

        #region Commands

        /// <summary>
        /// Creates the get device identification request.
        /// </summary>
        /// <param name="reqId">The req identifier.</param>
        /// <returns>Instrument command information.</returns>
        public static ICommandInformation CreateGetDeviceIdentificationRequest(int reqId)
        {
            string commandAsString = "GetDeviceIdentification";
            string commandXml = AscentMessageParser.ParseAscentCommandToString(commandAsString, reqId, string.Empty);

            return CommandInformation(commandAsString, reqId, commandXml);
        }

        #region DeviceIdentification Command Payload

        /// <summary>
        /// Parses the device description payload.
        /// </summary>
        /// <param name="payloadString">The payload string.</param>
        /// <returns>Xml based device description</returns>
        public static DeviceDescription ParseDeviceDescriptionPayload(string payloadString)
        {
            return payloadString.FromXml<DeviceDescription>();
        }

        /// <summary>
        /// Creates the device description response payload.
        /// </summary>
        /// <param name="deviceFirmwareVersion">The device firmware version.</param>
        /// <param name="deviceManufacturer">The device manufacturer.</param>
        /// <param name="deviceName">Name of the device.</param>
        /// <param name="deviceSerialNumber">The device serial number.</param>
        /// <returns>Xml based device description</returns>
        public static string CreateDeviceDescriptionResponsePayload(string deviceFirmwareVersion, string deviceManufacturer, string deviceName, string deviceSerialNumber)
        {
            var deviceDescription = new DeviceDescription
            {
                DeviceFirmwareVersion = deviceFirmwareVersion,
                DeviceManufacturer = deviceManufacturer,
                DeviceName = deviceName,
                DeviceSerialNumber = deviceSerialNumber
            };

            return deviceDescription.SerializeObject<DeviceDescription>();
        }

        #endregion DeviceIdentification Command Payload

        #region GetConfiguration / SetConfiguration commands

        /// <summary>
        /// Sets the time of the instrument.
        /// </summary>
        /// <param name="reqId">The req identifier.</param>
        /// <param name="dateTime">The date time.</param>
        /// <returns>Instrument command information.</returns>
        public static ICommandInformation SetCurrentTime(int reqId, DateTime dateTime)
        {
            var configXml = Helpers.DateTimeSettingsToXml(dateTime);
            return CreateSetConfigurationRequest(reqId, configXml);
        }

        /// <summary>
        /// Parses the dateTime from the dispenser_configration_response
        /// </summary>
        /// <param name="xml">The XML.</param>
        /// <returns>
        /// A tuple containing: [success], [DateTime]
        /// </returns>
        public static Tuple<bool, DateTime> GetTime(XElement xml)
        {
            // Only direct children of xml are searched, so the DateTimeSettings element must sit
            // right under the element passed in.
            var dateTimeSettings = xml.Elements().FirstOrDefault(x => x.Name.LocalName == "DateTimeSettings");

            if (dateTimeSettings != null)
            {
                var currentDateTime = dateTimeSettings.Elements().FirstOrDefault(x => x.Name.LocalName == "CurrentDateTime");

                DateTime returnValue;
                // The format must match exactly, with no fractional seconds and no offset. For
                // example, "2020-01-02T03:04:05" parses, but "2020-01-02T03:04:05.000" fails and
                // returns (false, MinValue).
                const string timeFormat = "yyyy-MM-ddTHH:mm:ss";

                if (currentDateTime != null && DateTime.TryParseExact(currentDateTime.Value, timeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out returnValue))
                {
                    return new Tuple<bool, DateTime>(true, returnValue);
                }
            }

            return new Tuple<bool, DateTime>(false, DateTime.MinValue);
        }

        /// <summary>
        /// Converts a system time into a "siLa" formated string.
        /// </summary>
        /// <param name="timeStamp">The time stamp.</param>
        /// <returns>SiLa-Formatted date time string</returns>
        public static string TimeStamp2String(DateTime timeStamp)
        {
            // Unlike GetTime, this writes milliseconds. Kind is dropped and no offset is written.
            return timeStamp.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses the silas datestring.
        /// </summary>
        /// <param name="timeStamp">The time stamp.</param>
        /// <returns>Date Time</returns>
        public static DateTime TimeStampFromString(string timeStamp)
        {
            if (!string.IsNullOrWhiteSpace(timeStamp))
            {
                // A null or non-DateTime conversion result gives default(DateTime), which equals
                // DateTime.MinValue. So blank input and unconvertible-but-non-throwing input both
                // come back as MinValue, while text that cannot be parsed throws from the
                // converter.
                return TypeDescriptor.GetConverter(typeof(DateTime)).ConvertFromInvariantString(timeStamp) as DateTime? ?? default(DateTime);
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Creates the get configuration request.
        /// </summary>
        /// <param name="reqId">The req identifier.</param>
        /// <returns>Instrument command information.</returns>
        public static ICommandInformation CreateGetConfigurationRequest(int reqId)
        {
            string commandAsString = "GetConfiguration";
            string commandXml = AscentMessageParser.ParseAscentCommandToString(commandAsString, reqId, string.Empty);

            return CommandInformation(commandAsString, reqId, commandXml);
        }

        /// <summary>
        /// Parses the get configuration response payload.
        /// </summary>
        /// <param name="responseXml">The response XML.</param>
        /// <param name="filterPairs">The filter pairs.</param>
        /// <param name="dispensers">The dispensers.</param>
        /// <returns>True if successful, otherwise false</returns>
        public static bool ParseGetConfigurationResponsePayload(string responseXml, out List<FilterPair> filterPairs, out List<DispenserParameters> dispensers)
        {
            SiLAResponseData siLAResponseData = responseXml.FromXml<SiLAResponseData>();
            // Only the first NonVolatileSettings parameter found is used, and the method returns
            // right after it.
            if (siLAResponseData != null && siLAResponseData.Items != null && siLAResponseData.Items.Any())
            {
                foreach (var item in siLAResponseData.Items)
                {
                    var siLaParameterSet = item as SiLAParameterSet;
                    if (siLaParameterSet != null && siLaParameterSet.Parameter != null && siLaParameterSet.Parameter.Any())
                    {
                        foreach (var parameter in siLaParameterSet.Parameter)
                        {
                            // SetConfigurationMessage
                            if (parameter.Name.Equals("NonVolatileSettings", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // This assumes the parameter item was deserialized as an
                                // XmlDocument. Any other item type makes the cast throw
                                // InvalidCastException.
                                Helpers.ConvertFromXml(XElement.Parse(((XmlDocument)parameter.Item).InnerXml), out filterPairs, out dispensers);
                                return true;
                            }
                        }
                    }
                }
            }

            // By default empty list
            filterPairs = new List<FilterPair>();
            dispensers = new List<DispenserParameters>();
            return false;
        }

        /// <summary>
        /// Creates the set configuration request.
        /// </summary>
        /// <param name="reqId">The req identifier.</param>
        /// <param name="configXml">The configuration XML.</param>
        /// <returns>Instrument command information.</returns>
        public static ICommandInformation CreateSetConfigurationRequest(int reqId, string configXml)
        {
            string commandAsString = "SetConfiguration";
            // The configuration is sent as one xmlDocument parameter named NonVolatileSettings.
            // configXml must be well-formed XML, or LoadXml throws.
            string cmdString = ParseToParameterSetPayload(CreateSiLaParameterXmlPayload("NonVolatileSettings", configXml));
            string commandXml = AscentMessageParser.ParseAscentCommandToString(commandAsString, reqId, cmdString);

            return CommandInformation(commandAsString, reqId, commandXml);
        }

        /// <summary>
        /// Sets the scaling factors.
        /// </summary>
        /// <param name="reqId">The req identifier.</param>
        /// <param name="changed">The changed.</param>
        /// <returns>Instrument command information.</returns>
        public static ICommandInformation SetScalingFactors(int reqId, IEnumerable<FilterPair> changed)
        {
            // The flags passed to ConvertToXml decide what kind of change is encoded. Each caller
            // here uses a different combination, and this one sets only the last flag.
            var configXml = Helpers.ConvertToXml(changed, false, false, false, true);
            return CreateSetConfigurationRequest(reqId, configXml);
        }

        /// <summary>
        /// Adds the filters.
        /// </summary>
        /// <param name="reqId">The req identifier.</param>
        /// <param name="addedFilterPairs">The added filter filterPairs.</param>
        /// <param name="skipFilterPairValidation">Whether we skip validation of filter pairs.</param>
        /// <returns>Instrument command information.</returns>
        public static ICommandInformation AddFilters(int reqId, IEnumerable<FilterPair> addedFilterPairs, bool skipFilterPairValidation)
        {
            var configXml = Helpers.ConvertToXml(addedFilterPairs, skipFilterPairValidation, false, false, false);
            return CreateSetConfigurationRequest(reqId, configXml);
        }

        /// <summary>
        /// Deletes the filters.
        /// </summary>
        /// <param name="reqId">The req identifier.</param>
        /// <param name="deletedFilterPairs">The deleted filter filterPairs.</param>
        /// <param name="skipFilterPairValidation">Whether we skip validation of filter pairs.</param>
        /// <returns>Instrument command information.</returns>
        public static ICommandInformation DeleteFilters(int reqId, IEnumerable<FilterPair> deletedFilterPairs, bool skipFilterPairValidation)
        {
            // Deletion uses the third flag. GetFilters recognizes the result on the receiving side
            // as pairs with both wavelengths at 0.
            var configXml = Helpers.ConvertToXml(deletedFilterPairs, skipFilterPairValidation, true, false, false);
            return CreateSetConfigurationRequest(reqId, configXml);
        }

        /// <summary>
        /// Validates the filters.
        /// </summary>
        /// <param name="reqId">The req identifier.</param>
        /// <param name="currentFilterPairs">The current filter filterPairs.</param>
        /// <returns>Instrument command information.</returns>
        public static ICommandInformation ValidateFilters(int reqId, IEnumerable<FilterPair> currentFilterPairs)
        {
            var configXml = Helpers.ConvertToXml(currentFilterPairs, false, false, false, false);
            return CreateSetConfigurationRequest(reqId, configXml);
        }

        /// <summary>
        /// Gets the dispensers.
        /// </summary>
        /// <param name="xml">The XML.</param>
        /// <returns>List of dispenser parameters</returns>
        public static IEnumerable<DispenserParameters> GetDispensersFromXml(XElement xml)
        {
            var dispensers = new List<DispenserParameters>();

            // A response with no Dispensers element gives an empty list, not null.
            if (xml.Elements().Any(x => x.Name.LocalName == "Dispensers"))
            {
                // Read Dispenser Id nodes
                var dispenserNodes = xml.Elements().First(x => x.Name.LocalName == "Dispensers").Nodes();
                // Each child of Dispensers must be an element with a dispenser child holding an
                // unsigned number. A text or comment node makes the XElement cast throw.
                foreach (var childNode in dispenserNodes)
                {
                    // The rest of the parameters are not relevant currently
                    var dispenser = new DispenserParameters(
                        Convert.ToUInt32(((XElement)childNode).Elements().First(x => x.Name.LocalName == "dispenser").Value),
                        0,
                        0,
                        0,
                        0,
                        0,
                        1000,
                        40,
                        InstrumentTipPosition.NotDefined,
                        0,
                        DateTime.UtcNow);
                    dispensers.Add(dispenser);
                }
            }

            return dispensers;
        }

        /// <summary>
        /// Creates the configuration payload.
        /// </summary>
        /// <param name="filterPairs">The filter pairs.</param>
        /// <param name="dispensers">The dispensers.</param>
        /// <returns>SiLA-Xml based message for configuration</returns>
        public static string CreateConfigurationPayload(IEnumerable<FilterPair> filterPairs, IEnumerable<uint> dispensers)
        {
            var nonVolatileXmlData = Helpers.ConvertToXmlNonVolatileSettings(filterPairs, dispensers);
            return ParseToResponseDataPayload(CreateSiLaParameterXmlPayload("NonVolatileSettings", nonVolatileXmlData));
        }

        /// <summary>
        /// Parses the set configuration request payload.
        /// </summary>
        /// <param name="cmdXml">The command XML.</param>
        /// <param name="addedOrValidatedfilterPairs">The added or validated filter filterPairs.</param>
        /// <param name="scalingFactorChangedfilterPairs">The filter filterPairs with changed scaling factors.</param>
        /// <param name="deletedfilterPairs">The deleted filter filterPairs.</param>
        /// <param name="dispensers">The dispensers.</param>
        /// <param name="timeSettings">The time settings.</param>
        public static void ParseSetConfigurationRequestPayload(string cmdXml, out IEnumerable<FilterPair> addedOrValidatedfilterPairs, out IEnumerable<FilterPair> scalingFactorChangedfilterPairs, out IEnumerable<FilterPair> deletedfilterPairs, out IEnumerable<DispenserParameters> dispensers, out Tuple<bool, DateTime> timeSettings)
        {
            timeSettings = new Tuple<bool, DateTime>(false, DateTime.MinValue);
            var dispenserList = new List<DispenserParameters>();
            var filterPairsList = new List<FilterPair>();
            var deletedList = new List<FilterPair>();
            var scalingFactorChangedList = new List<FilterPair>();

            var siLaParameterSet = cmdXml.FromXml<SiLAParameterSet>();
            if (siLaParameterSet != null && siLaParameterSet.Parameter != null && siLaParameterSet.Parameter.Any())
            {
                // If several NonVolatileSettings parameters are present, their dispensers and
                // filters accumulate across all of them. For the time, the last valid one wins.
                foreach (var parameter in siLaParameterSet.Parameter)
                {
                    // SetConfigurationMessage
                    if (parameter.Name.Equals("NonVolatileSettings", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var innerXml = XElement.Parse(((XmlDocument)parameter.Item).InnerXml);

                        // Read Dispenser ids here
                        var dispenserParams = GetDispensersFromXml(innerXml);
                        // The Any() check is redundant with AddRange, but harmless: empty results
                        // leave the lists unchanged.
                        if (dispenserParams.Any())
                        {
                            dispenserList.AddRange(dispenserParams);
                        }

                        // Read filters here
                        GetFilters(innerXml, out var filterList, out var scalingFactorList, out var delFilterList);
                        if (filterList.Any())
                        {
                            filterPairsList.AddRange(filterList);
                        }

                        if (delFilterList.Any())
                        {
                            deletedList.AddRange(delFilterList);
                        }

                        if (scalingFactorList.Any())
                        {
                            scalingFactorChangedList.AddRange(scalingFactorList);
                        }

                        // Read time here
                        var timeDetails = GetTime(innerXml);
                        if (timeDetails.Item1)
                        {
                            timeSettings = timeDetails;
                        }
                    }
                }
            }

            addedOrValidatedfilterPairs = filterPairsList;
            deletedfilterPairs = deletedList;
            scalingFactorChangedfilterPairs = scalingFactorChangedList;
            dispensers = dispenserList;
        }

        /// <summary>
        /// Gets the filters.
        /// </summary>
        /// <param name="xml">The XML.</param>
        /// <param name="addedOrValidatedfilterPairs">The added or validated filter filterPairs.</param>
        /// <param name="scalingFactorChangedfilterPairs">The filter filterPairs with changed scaling factors.</param>
        /// <param name="deletedfilterPairs">The deleted filter filterPairs.</param>
        public static void GetFilters(XElement xml, out List<FilterPair> addedOrValidatedfilterPairs, out List<FilterPair> scalingFactorChangedfilterPairs, out List<FilterPair> deletedfilterPairs)
        {
            List<FilterPair> filterPairsList = new List<FilterPair>();
            List<FilterPair> scalingFactorChangedList = new List<FilterPair>();
            List<FilterPair> deletedList = new List<FilterPair>();

            // New filter filterPairs - only for the case when it is a SetConfiguration Request and not a response
            if (xml.Elements().Any(x => x.Name.LocalName == "FilterPairs"))
            {
                foreach (XElement node in xml.Elements().First(x => x.Name.LocalName == "FilterPairs").Nodes())
                {
                    var filterPair = new FilterPair();

                    filterPair.ExcitationPosition = Convert.ToInt32(node.Elements().First(x => x.Name.LocalName == "exPosition").Value);
                    filterPair.EmissionPosition = Convert.ToInt32(node.Elements().First(x => x.Name.LocalName == "emPosition").Value);

                    if (node.Elements().Any(x => x.Name.LocalName == "exWavelength"))
                    {
                        if (node.Elements().Any(x => x.Name.LocalName == "emWavelength"))
                        {
                            filterPair.ExcitationWavelength = Convert.ToInt32(node.Elements().First(x => x.Name.LocalName == "exWavelength").Value);
                            filterPair.EmissionWavelength = Convert.ToInt32(node.Elements().First(x => x.Name.LocalName == "emWavelength").Value);

                            // Check empty pair
                            if (filterPair.ExcitationWavelength == 0 && filterPair.EmissionWavelength == 0)
                            {
                                // Add filter filterPairs if they are set to 0
                                deletedList.Add(filterPair);
                                continue;
                            }

                            // Scaling factors are stored multiplied by 1,000,000. For example,
                            // "0.001234" becomes 1234.000000.
                            const decimal Correction = 1000000;

                            filterPair.ScalingFactorNormal = decimal.Parse(node.Elements().First(x => x.Name.LocalName == "scalingFactorNormal").Value, NumberStyles.Float, CultureInfo.InvariantCulture) * Correction;
                            filterPair.ScalingFactorSmall = decimal.Parse(node.Elements().First(x => x.Name.LocalName == "scalingFactorSmall").Value, NumberStyles.Float, CultureInfo.InvariantCulture) * Correction;
                            DateTime datetimeValue;
                            const string timeFormat = "yyyy-MM-ddTHH:mm:ss";
                            // The scalingFactor and installationDate elements are required,
                            // because First throws if they are missing. An installation date in
                            // the wrong format is skipped silently, and InstallationDate keeps its
                            // default.
                            if (DateTime.TryParseExact(node.Elements().First(x => x.Name.LocalName == "installationDate").Value, timeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out datetimeValue))
                            {
                                filterPair.InstallationDate = datetimeValue;
                            }

                            filterPairsList.Add(filterPair);
                            continue;
                        }
                    }

                    // non-VariBeam
                    {
                        const decimal Correction = 1000000;

                        filterPair.ScalingFactorNormal = decimal.Parse(node.Elements().First(x => x.Name.LocalName == "scalingFactorNormal").Value, NumberStyles.Float, CultureInfo.InvariantCulture) * Correction;
                        filterPair.ScalingFactorSmall = decimal.Parse(node.Elements().First(x => x.Name.LocalName == "scalingFactorSmall").Value, NumberStyles.Float, CultureInfo.InvariantCulture) * Correction;
                        DateTime datetimeValue;
                        const string timeFormat = "yyyy-MM-ddTHH:mm:ss";
                        if (DateTime.TryParseExact(node.Elements().First(x => x.Name.LocalName == "installationDate").Value, timeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out datetimeValue))
                        {
                            filterPair.InstallationDate = datetimeValue;
                        }

                        scalingFactorChangedList.Add(filterPair);
                        continue;
                    }
                }
            }

            // Read filters (only for the case when it is a response and not a request)
            if (xml.Elements().Any(x => x.Name.LocalName == "Filters"))
            {
                foreach (XElement node in xml.Elements().First(x => x.Name.LocalName == "Filters").Nodes())
                {
                    FilterPair filterPair = new FilterPair();
                    filterPair.EmissionPosition = Convert.ToInt32(node.Elements().First(x => x.Name.LocalName == "position").Value);
                    if (node.Elements().Any(x => x.Name.LocalName == "wavelength"))
                    {
                        filterPair.EmissionWavelength = Convert.ToInt32(node.Elements().First(x => x.Name.LocalName == "wavelength").Value);

                        // Store deleted filter filterPairs to correct the response message
                        if (filterPair.EmissionWavelength == 0 && filterPair.EmissionPosition != 7)
                        {
                            deletedList.Add(filterPair);
                            continue;
                        }
                        else
                        {
                            const decimal Correction = 1000000;

                            filterPair.ScalingFactorNormal = decimal.Parse(node.Elements().First(x => x.Name.LocalName == "scalingFactor").Value, NumberStyles.Float, CultureInfo.InvariantCulture) * Correction;
                            DateTime datetimeValue;
                            const string timeFormat = "yyyy-MM-ddTHH:mm:ss";
                            if (DateTime.TryParseExact(node.Elements().First(x => x.Name.LocalName == "installationDate").Value, timeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out datetimeValue))
                            {
                                filterPair.InstallationDate = datetimeValue;
                            }

                            filterPairsList.Add(filterPair);
                            continue;
                        }
                    }
                    else
                    {
                        const decimal Correction = 1000000;

                        filterPair.ScalingFactorNormal = decimal.Parse(node.Elements().First(x => x.Name.LocalName == "scalingFactor").Value, NumberStyles.Float, CultureInfo.InvariantCulture) * Correction;
                        DateTime datetimeValue;
                        const string timeFormat = "yyyy-MM-ddTHH:mm:ss";
                        if (DateTime.TryParseExact(node.Elements().First(x => x.Name.LocalName == "installationDate").Value, timeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out datetimeValue))
                        {
                            filterPair.InstallationDate = datetimeValue;
                        }

                        scalingFactorChangedList.Add(filterPair);
                    }
                }
            }

            addedOrValidatedfilterPairs = filterPairsList;
            scalingFactorChangedfilterPairs = scalingFactorChangedList;
            deletedfilterPairs = deletedList;
        }

        #endregion GetConfiguration / SetConfiguration commands

        #region SetTemperature command

        /// <summary>
        /// Sets the temperature.
        /// </summary>
        /// <param name="reqId">The req identifier.</param>
        /// <param name="temperature">The temperature.</param>
        /// <returns>Instrument command information.</returns>
        public static ICommandInformation SetTemperature(int reqId, double temperature)
        {
            // The temperature is sent as a Float64 parameter through SetParameters. Its response
            // therefore maps to CommandType.SetProcedureParameters, not to a temperature command
            // type.
            var parameter = new SiLAParameter { Item = temperature, Name = "IncubatorSetTemperature", ParameterType = AllowedType.Float64, ParameterTypeSpecified = true, ItemElementName = ItemChoiceType.Float64 };
            var cmdString = ParseToParameterSetPayload(parameter);

            string commandAsString = "SetParameters";
            string commandXml = AscentMessageParser.ParseAscentCommandToString(commandAsString, reqId, cmdString);

            return CommandInformation(commandAsString, reqId, commandXml);
        }

        #endregion SetTemperature command

        #region GetInstrumentReport command

        /// <summary>
        /// Creates the get instrument report request.
        /// </summary>
        /// <param name="reqId">The req identifier.</param>
        /// <returns>Instrument command information.</returns>
        public static ICommandInformation CreateGetInstrumentReportRequest(int reqId)
        {
            string commandAsString = "GetInstrumentReport";
            string commandXml = AscentMessageParser.ParseAscentCommandToString(commandAsString, reqId, string.Empty);

            return CommandInformation(commandAsString, reqId, commandXml);
        }

        /// <summary>
        /// Creates the instrumet report payload.
        /// </summary>
        /// <param name="instrumentReportXmlString">The instrument report XML string.</param>
        /// <returns>
        /// SiLA-Xml based instrument report
        /// </returns>
        public static string CreateInstrumetReportPayload(string instrumentReportXmlString)
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(instrumentReportXmlString);
            return ParseToResponseDataPayload(CreateSiLaParameter("InstrumentReport", xmlDocument));
        }

        /// <summary>
        /// Parses the get instrument report response.
        /// </summary>
        /// <param name="responseXml">The response XML.</param>
        /// <param name="reportDatas">The report datas.</param>
        /// <returns>True if successful, otherwise false</returns>
        public static bool ParseGetInstrumentReportResponse(string responseXml, out List<ReportData> reportDatas)
        {
            SiLAResponseData siLAResponseData = responseXml.FromXml<SiLAResponseData>();
            if (siLAResponseData != null && siLAResponseData.Items != null && siLAResponseData.Items.Any())
            {
                foreach (var item in siLAResponseData.Items)
                {
                    var siLaParameterSet = item as SiLAParameterSet;
                    if (siLaParameterSet != null && siLaParameterSet.Parameter != null && siLaParameterSet.Parameter.Any())
                    {
                        foreach (var parameter in siLaParameterSet.Parameter)
                        {
                            if (parameter.Name.Equals("InstrumentReport", StringComparison.InvariantCultureIgnoreCase))
                            {
                                Helpers.ConvertFromXml(XElement.Parse(((XmlDocument)parameter.Item).InnerXml), out reportDatas);
                                return true;
                            }
                        }
                    }
                }
            }

            // By default empty list
            reportDatas = new List<ReportData>();
            return false;
        }

        #endregion GetInstrumentReport command

        #region SelectDispensers command

        /// <summary>
        /// Selects the dispensers.
        /// </summary>
        /// <param name="reqId">The req identifier.</param>
        /// <param name="dispensers">The dispensers.</param>
        /// <returns>Instrument command information.</returns>
        public static ICommandInformation SelectDispensers(int reqId, IEnumerable<uint> dispensers)
        {
            string commandAsString = "SetParameters";

            // Dispenser selection uses the same SetParameters command as the temperature, inside a
            // Dispensers xmlDocument parameter.
            var dispensersXml = Helpers.ConvertToXmlSelectDispensers(dispensers);
            var cmdString = ParseToParameterSetPayload(CreateSiLaParameterXmlPayload("Dispensers", dispensersXml));
            string commandXml = AscentMessageParser.ParseAscentCommandToString(commandAsString, reqId, cmdString);

            return CommandInformation(commandAsString, reqId, commandXml);
        }

        /// <summary>
        /// Parses the dispenser selection.
        /// </summary>
        /// <param name="strCmd">The string command.</param>
        /// <returns>
        /// The selected dispensers
        /// </returns>
        public static IEnumerable<uint> ParseDispenserSelection(string strCmd)
        {
            IEnumerable<uint> dispensers = new List<uint>();

            var siLaParameterSet = strCmd.FromXml<SiLAParameterSet>();
            if (siLaParameterSet != null && siLaParameterSet.Parameter != null && siLaParameterSet.Parameter.Any())
            {
                foreach (var parameter in siLaParameterSet.Parameter)
                {
                    // If several Dispensers parameters are present, the last one replaces the
                    // earlier ones. The result is not merged.
                    if (parameter.Name.Equals("Dispensers", StringComparison.InvariantCultureIgnoreCase))
                    {
                        dispensers = ParseDispenserSelection(XElement.Parse(((XmlDocument)parameter.Item).InnerXml));
                    }
                }
            }

            return dispensers;
        }

        /// <summary>
        /// Parses the dispenser selection.
        /// </summary>
        /// <param name="selection">The selection.</param>
        /// <returns>
        /// The selected dispensers
        /// </returns>
        public static IEnumerable<uint> ParseDispenserSelection(XElement selection)
        {
            List<uint> dispenserList = new List<uint>();

            // Only direct Dispenser children are read, and each one must have a dispenser element
            // with an unsigned number, or First or ToUInt32 throws.
            foreach (var node in selection.Elements().Where(x => x.Name.LocalName == "Dispenser"))
            {
                uint dispenser = Convert.ToUInt32(node.Elements().First(x => x.Name.LocalName == "dispenser").Value);
                dispenserList.Add(dispenser);
            }

            return dispenserList;
        }

        #endregion SelectDispensers command

        #region Empty command

        /// <summary>
        /// Creates the empty request.
        /// </summary>
        /// <param name="reqId">The req identifier.</param>
        /// <param name="volume">The volume.</param>
        /// <returns>Instrument command information.</returns>
        public static ICommandInformation CreateEmptyRequest(int reqId, int volume)
        {
            string commandAsString = "EmptyTubes";

            var emptyParams = new EmptyTubesPayload
            {
                Volume = volume
            };
            var commandString = emptyParams.SerializeObject();

            string commandXml = AscentMessageParser.ParseAscentCommandToString(commandAsString, reqId, commandString);

            return CommandInformation(commandAsString, reqId, commandXml);
        }

        /// <summary>
        /// Parses the empty payload to volume.
        /// </summary>
        /// <param name="cmdString">The command string.</param>
        /// <returns>Empty volume</returns>
        public static int ParseEmptyPayloadToVolume(string cmdString)
        {
            // FromXml's result is dereferenced without a null check, so the payload is expected to
            // deserialize.
            return cmdString.FromXml<EmptyTubesPayload>().Volume;
        }
        #endregion

        #region Prime command

        /// <summary>
        /// Creates the prime request.
        /// </summary>
        /// <param name="reqId">The req identifier.</param>
        /// <param name="volume">The volume.</param>
        /// <param name="liquidId">The liquid identifier.</param>
        /// <returns>Instrument command information.</returns>
        public static ICommandInformation CreatePrimeRequest(int reqId, int volume, int liquidId = 0)
        {
            string commandAsString = "Prime";

            var primeParams = new PrimePayload
            {
                Volume = volume,
                Liquid = liquidId
            };

            var cmdString = primeParams.SerializeObject();

            string commandXml = AscentMessageParser.ParseAscentCommandToString(commandAsString, reqId, cmdString);

            return CommandInformation(commandAsString, reqId, commandXml);
        }

        /// <summary>
        /// Parses the prime payload.
        /// </summary>
        /// <param name="cmdString">The command string.</param>
        /// <returns>Prime volume.</returns>
        public static int ParsePrimePayloadToVolume(string cmdString)
        {
            return cmdString.FromXml<PrimePayload>().Volume;
        }

        #endregion

        #region Plate In and Plate Out commands

        /// <summary>
        /// Prepares for plate in.
        /// </summary>
        /// <param name="reqId">The req identifier.</param>
        /// <returns>Instrument command information.</returns>
        public static ICommandInformation PlateIn(int reqId)
        {
            string commandAsString = "PrepareForInput";
            string commandXml = AscentMessageParser.ParseAscentCommandToString(commandAsString, reqId, string.Empty);

            return CommandInformation(commandAsString, reqId, commandXml);
        }

        /// <summary>
        /// Prepares for plate out.
        /// </summary>
        /// <param name="reqId">The req identifier.</param>
        /// <returns>Instrument command information.</returns>
        public static ICommandInformation PlateOut(int reqId)
        {
            string commandAsString = "PrepareForOutput";
            string commandXml = AscentMessageParser.ParseAscentCommandToString(commandAsString, reqId, string.Empty);

            return CommandInformation(commandAsString, reqId, commandXml);
        }

        #endregion

        #region DoContinue Command

        /// <summary>
        /// Requests the instrument to continue.
        /// </summary>
        /// <param name="reqId">The req identifier.</param>
        /// <returns>Instrument command information.</returns>
        public static ICommandInformation DoContinue(int reqId)
        {
            string commandAsString = "DoContinue";
            string commandXml = AscentMessageParser.ParseAscentCommandToString(commandAsString, reqId, string.Empty);

            return CommandInformation(commandAsString, reqId, commandXml);
        }

        #endregion

        #region Abort Command

        /// <summary>
        /// Aborts the request.
        /// </summary>
        /// <param name="reqId">The req identifier.</param>
        /// <returns>Instrument command information.</returns>
        public static ICommandInformation CreateAbortRequest(int reqId)
        {
            string commandAsString = "Abort";
            string commandXml = AscentMessageParser.ParseAscentCommandToString(commandAsString, reqId, string.Empty);

            return CommandInformation(commandAsString, reqId, commandXml);
        }

        #endregion

        #region Execute and UploadSession Commands

        /// <summary>
        /// Upload the session.
        /// </summary>
        /// <param name="reqId">The req identifier.</param>
        /// <param name="session">The session.</param>
        /// <param name="leavePlateIn">if set to <c>true</c> plate is kept in reader after upload, otherwise it is ejected.</param>
        /// <returns>Instrument command information.</returns>
        public static ICommandInformation UploadSession(int reqId, Session session, bool leavePlateIn)
        {
            string sessionXml = Helpers.ConvertToXml(session, leavePlateIn);
            string commandAsString = "UploadMethod";
            string commandXml = AscentMessageParser.ParseAscentCommandToString(commandAsString, reqId, sessionXml);

            return CommandInformation(commandAsString, reqId, commandXml);
        }

        /// <summary>
        /// Executes the method using the Ascent method name.
        /// </summary>
        /// <param name="reqId">The req identifier.</param>
        /// <param name="methodName">Name of the method.</param>
        /// <returns>Instrument command information.</returns>
        public static ICommandInformation Execute(int reqId, string methodName)
        {
            string commandAsString = "ExecuteMethod";

            var executePayload = new ExecuteMethodPayload
            {
                MethodName = methodName
            };

            string commandXml = AscentMessageParser.ParseAscentCommandToString(commandAsString, reqId, executePayload.SerializeObject());

            return CommandInformation(commandAsString, reqId, commandXml);
        }

        #endregion

        #endregion Commands

        #region Commands - General Utilities

        /// <summary>
        /// Get the command type given a command string
        /// </summary>
        /// <param name="commandAsString">The command as string.</param>
        /// <returns>Command type</returns>
        public static CommandType GetCommandType(string commandAsString)
        {
            // Matching is exact and case-sensitive. Any command string not listed throws,
            // including for instrument responses passed in through ParseCommandResponse, so a new
            // command needs an entry here before it can be built or parsed.
            switch (commandAsString)
            {
                case "ExecuteMethod":
                    return CommandType.Measure;
                case "UploadMethod":
                    return CommandType.UploadMethod;
                case "DoContinue":
                    return CommandType.PauseContinue;
                case "Abort":
                    return CommandType.CancelExecution;
                case "PrepareForOutput":
                    return CommandType.Plate_Out;
                case "PrepareForInput":
                    return CommandType.Plate_In;
                case "SetConfiguration":
                    return CommandType.SetOperationConfiguration;
                case "GetConfiguration":
                    return CommandType.GetOperationConfiguration;
                case "GetDeviceIdentification":
                    return CommandType.GetDeviceIdentification;
                case "SetParameters":
                    return CommandType.SetProcedureParameters;
                case "EmptyTubes":
                    return CommandType.Empty;
                case "Prime":
                    return CommandType.Prime;
                case "GetInstrumentReport":
                    return CommandType.GetInstrumentReport;
                default:
                    throw new ArgumentOutOfRangeException("commandAsString");
            }
        }

        /// <summary>
        /// Creates the siLa parameter xml payload.
        /// </summary>
        /// <param name="name">Name of the property.</param>
        /// <param name="payloadXmlString">The payload XML string.</param>
        /// <returns>SiLA Parameter</returns>
        public static SiLAParameter CreateSiLaParameterXmlPayload(string name, string payloadXmlString)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(payloadXmlString);

            return CreateSiLaParameter(name, doc);
        }

        /// <summary>
        /// Creates the siLa parameter.
        /// </summary>
        /// <param name="name">Name of the parameter.</param>
        /// <param name="payload">The data payload.</param>
        /// <returns>SiLA Parameter</returns>
        public static SiLAParameter CreateSiLaParameter(string name, XmlDocument payload)
        {
            return new SiLAParameter
            {
                Item = payload,
                Name = name,
                ParameterType = AllowedType.xmlDocument,
                ParameterTypeSpecified = true,
                ItemElementName = ItemChoiceType.xmlDocument
            };
        }

        /// <summary>
        /// Converts a SilaParameter into a XML formatted data response package. (SilaParameterSet - ResponseData)
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        /// <returns>SiLA Parameter XML</returns>
        public static string ParseToResponseDataPayload(SiLAParameter parameter)
        {
            SiLAParameterSet paramSet = new SiLAParameterSet();
            paramSet.Parameter = new SiLAParameter[] { parameter };

            return ParseToResponseDataPayload(paramSet);
        }

        /// <summary>
        /// Converts a SilaParameter into a XML formatted parameter set package.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        /// <returns>SiLA Parameter XML</returns>
        public static string ParseToParameterSetPayload(SiLAParameter parameter)
        {
            SiLAParameterSet paramSet = new SiLAParameterSet();
            paramSet.Parameter = new SiLAParameter[] { parameter };

            return paramSet.SerializeObject();
        }

        /// <summary>
        /// Converts a SilaParameterSet into a XML formatted data response package. (SilaParameterSet - ResponseData)
        /// </summary>
        /// <param name="parameterSet">The parameter set.</param>
        /// <returns>SiLA Parameter XML</returns>
        public static string ParseToResponseDataPayload(SiLAParameterSet parameterSet)
        {
            SiLAResponseData responseData = new SiLAResponseData();
            responseData.Items = new object[] { parameterSet };

            return responseData.SerializeObject();
        }

        #endregion Commands - General Utilities

        #region Command-Utilities

        /// <summary>
        /// Every command built by this class is marked blocking, and is matched back by its command
        /// name and request id.
        /// </summary>
        private static ICommandInformation CommandInformation(string cmdTypeString, int reqId, string cmdString)
        {
            return new CommandInformation()
            {
                CommandType = GetCommandType(cmdTypeString),
                CommandString = cmdString,
                MatchCommandTypeString = cmdTypeString,
                RequestId = reqId,
                IsBlocking = true
            };
        }

        #endregion Command-Utilities

        #region XML-Processing

        /// <summary>
        /// Gets the attribute.
        /// </summary>
        /// <typeparam name="T">Type to be returned</typeparam>
        /// <param name="xml">The XML.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <returns>The attribute</returns>
        private static T GetAttribute<T>(XmlNode xml, string attributeName)
        {
            string value = string.Empty;
            XmlNode node = xml.Attributes.GetNamedItem(attributeName);
            if (node != null)
            {
                // A TimeSpan target is converted to milliseconds text before the generic
                // conversion below, which the TimeSpan converter then reads back as a time format.
                // The non-generic overload below reads durations directly.
                if (typeof(T) == typeof(TimeSpan))
                {
                    value = Statics.TranslateSOAPDurationToTimeSpan(node.Value).TotalMilliseconds.ToString();
                }
                else
                {
                    value = node.Value;
                }
            }

            // A missing attribute and an empty attribute are treated the same and get a type
            // default. An empty string is returned as-is for strings, but for other types, such as
            // enums, it is passed to the converter and may throw.
            if (string.IsNullOrEmpty(value))
            {
                // Set defaults
                if (typeof(T) == typeof(int))
                {
                    value = "0";
                }
                else if (typeof(T) == typeof(bool))
                {
                    value = "false";
                }
                else if (typeof(T) == typeof(Guid))
                {
                    value = Guid.Empty.ToString();
                }
                else if (typeof(T) == typeof(DateTime))
                {
                    // The DateTime default is the local current time truncated to seconds, so
                    // missing timestamps sort as "now" among run log entries.
                    value = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                }
                else if (typeof(T) == typeof(TimeSpan))
                {
                    // TimeSpan.MinValue in milliseconds, about -9.2e14, is not read back by the
                    // TimeSpan converter as MinValue.
                    value = TimeSpan.MinValue.TotalMilliseconds.ToString();
                }
                else
                {
                    value = string.Empty;
                }
            }

            // Conversion uses the invariant culture. Text that cannot be converted throws from the
            // TypeConverter, and callers in ParseDataEventResponse turn that into
            // ArgumentOutOfRangeException.
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
        }

        private static TimeSpan GetAttribute(XmlNode xml, string attributeName)
        {
            TimeSpan duration = new TimeSpan();
            XmlNode node = xml.Attributes.GetNamedItem(attributeName);
            // A missing attribute gives TimeSpan.Zero.
            if (node != null)
            {
                duration = Statics.TranslateSOAPDurationToTimeSpan(node.Value);
            }

            return duration;
        }

        #endregion
    }
}
