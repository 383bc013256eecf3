/*
 * Converts between instrument messages and the JSON text exchanged as objects whose "type" string
 * is command, responseEvent, dataEvent or statusEvent. The DTO classes fix the JSON field names,
 * and AscentMessageParser's static methods build outgoing commands, responses and status events or
 * read incoming ones. Incoming text is deserialized twice: ParseAscentMessageType reads only the
 * "type" field, then ParseAscentResponse deserializes again into the matching event class to get
 * the command name, request id, return code and XML payload. No state is kept between calls.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brimerel.MIP.Reader.AscentBase.Instrument.AscentMessages
{
    /// <summary>
    /// Each value maps to exactly one wire string through GetMessageTypeString and
    /// GetMessageTypeFromString.
    /// </summary>
    public enum MessageTypes
    {
        Command,
        ResponseEvent,
        DataEvent,
        StatusEvent
    }

    /// <summary>
    /// Deserializing text into this base class reads just the "type" field, which is what
    /// ParseAscentMessageType relies on.
    /// </summary>
    public class AscentMessage
    {
        [JsonProperty("type")]
        public string Type {get; set;}
    }

    /// <summary>
    /// Outgoing request with a command name, a numeric request id and an XML body held as a JSON
    /// string.
    /// </summary>
    public class AscentCommand : AscentMessage
    {
        [JsonProperty("commandName")]
        public string CommandName {get; set;}

        [JsonProperty("requestId")]
        public int RequestId {get; set;}

        [JsonProperty("commandXml")]
        public string CommandXml {get; set;}


    }

    public class AscentEvent : AscentMessage
    {
        [JsonProperty("eventXml")]
        public string EventXml {get; set;}
    }

    /// <summary>
    /// Carries a command name, request id and numeric return code, with any XML result in the
    /// inherited eventXml field.
    /// </summary>
    public class AscentResponseEvent : AscentEvent
    {
        [JsonProperty("commandName")]
        public string CommandName {get; set;}

        [JsonProperty("requestId")]
        public int RequestId {get; set;}

        [JsonProperty("returnCode")]
        public int ReturnCode {get; set;}
    }

    /// <summary>
    /// Data and status events add no fields, so only the type string tells them apart.
    /// </summary>
    public class AscentDataEvent : AscentEvent
    {
    }

    public class AscentStatusEvent : AscentEvent
    {
    }


    public class AscentMessageParser
    {
        /// <summary>
        /// Parsing compares these strings case-sensitively, so "DataEvent" with a capital D is
        /// rejected.
        /// </summary>
        private const string TYPE_CMD = "command";
        private const string TYPE_RESPONSE_EVENT = "responseEvent";
        private const string TYPE_DATA_EVENT = "dataEvent";
        private const string TYPE_STATUS_EVENT = "statusEvent";

        public static string GetMessageTypeString(MessageTypes type)
        {
            switch(type)
            {
                case MessageTypes.Command:
                    return TYPE_CMD;
                case MessageTypes.DataEvent:
                    return TYPE_DATA_EVENT;
                case MessageTypes.ResponseEvent:
                    return TYPE_RESPONSE_EVENT;
                case MessageTypes.StatusEvent:
                    return TYPE_STATUS_EVENT;
                default:
                    // Reached only for a value outside the four named members, such as a cast
                    // integer like (MessageTypes)7.
                    throw new ArgumentOutOfRangeException("type");
            }
        }

        public static MessageTypes GetMessageTypeFromString(string typeString)
        {
            switch(typeString)
            {
                case TYPE_CMD:
                    return MessageTypes.Command;
                case TYPE_DATA_EVENT:
                    return MessageTypes.DataEvent;
                case TYPE_RESPONSE_EVENT:
                    return MessageTypes.ResponseEvent;
                case TYPE_STATUS_EVENT:
                    return MessageTypes.StatusEvent;
                default:
                    // Also reached when the JSON has no "type" field, since the property then
                    // stays null and no case matches.
                    throw new ArgumentOutOfRangeException("typeString");
            }

        }

        public static string ParseAscentCommandToString(string command, int requestId, string commandXml)
        {
            AscentCommand cmd = new AscentCommand()
            {
                Type = GetMessageTypeString(MessageTypes.Command),
                CommandName = command,
                RequestId = requestId,
                CommandXml = commandXml
            };
            // Json.NET defaults write null strings as JSON null, so ("Reset", 7, null) yields type
            // "command", commandName "Reset", requestId 7 and commandXml null.
            return JsonConvert.SerializeObject(cmd);
        }

        public static string ParseAscentCommandResponseToString(string command, int requestId, string responseXml, int returnCode)
        {
            AscentResponseEvent responseEvent = new AscentResponseEvent()
            {
                Type = GetMessageTypeString(MessageTypes.ResponseEvent),
                CommandName = command,
                RequestId = requestId,
                EventXml = responseXml,
                ReturnCode = returnCode
            };

            return JsonConvert.SerializeObject(responseEvent);
        }


        public static bool ParseAscentCommandFromString(string message, out string command, out int requestId, out string commandXml)
        {
            // Only the three command fields are read and the "type" value is not consulted; a
            // missing requestId comes back as 0 and missing strings as null, while malformed JSON
            // propagates as a Json.NET exception instead of a false result.
            AscentCommand ascentCmd = JsonConvert.DeserializeObject<AscentCommand>(message);

            command = ascentCmd.CommandName;
            requestId = ascentCmd.RequestId;
            commandXml = ascentCmd.CommandXml;

            return true;

        }

        public static string ParseAscentStatusEvent(string xmlString)
        {
            // Uses the constant directly, giving the same "statusEvent" string
            // GetMessageTypeString would return.
            return JsonConvert.SerializeObject(new AscentStatusEvent()
                {
                    EventXml = xmlString,
                    Type = TYPE_STATUS_EVENT
                }
            );
        }

        /// <summary>
        /// Returns true with outputs filled for response, data and status events; returns false
        /// with empty strings and -1 numbers for a "command" message, and, during a handshake, also
        /// for data or status events and for text whose type cannot be read.
        /// </summary>
        public static bool ParseAscentResponse(string response, out MessageTypes messageType, out string command, out int requestId, out int returnCode, out string responseXml, bool handshakeInProgress = false)
        {
            // The catch branch can return before ParseAscentMessageType assigns, so a failed
            // handshake parse reports Command to the caller.
            messageType = MessageTypes.Command;   // NOTE Fake message type to satisfy compiler.

            //We can get DataEvents, ResponseEvents and StatusEvents
            try
            {
                messageType = ParseAscentMessageType(response);
            }
            catch
            {
                // During a handshake, invalid JSON or an unknown type string counts as a plain
                // failure; otherwise that exception reaches the caller.
                if(handshakeInProgress)
                {
                    command = string.Empty;
                    requestId = -1;
                    returnCode = -1;
                    responseXml = string.Empty;
                    return false;   // Failed.
                }
                else
                {
                    throw;
                }
            }

            // not a message from the instrument, ignore it
            if(messageType != MessageTypes.ResponseEvent  &&  messageType != MessageTypes.DataEvent  &&  messageType != MessageTypes.StatusEvent)
            {
                // Of the four types only Command can land here, since GetMessageTypeFromString
                // yields no other value.
                command = string.Empty;
                requestId = -1;
                returnCode = -1;
                responseXml = string.Empty;
                return false;   // Failed.
            }

            if(handshakeInProgress)
            {
                // While handshaking only a ResponseEvent is accepted, so data and status events
                // are turned away without further parsing.
                if(messageType == MessageTypes.DataEvent  ||  messageType == MessageTypes.StatusEvent)
                {
                    command = string.Empty;
                    requestId = -1;
                    returnCode = -1;
                    responseXml = string.Empty;
                    return false;   // Failed.
                }
            }

            // It's either a StatusEvent or a ResponseEvent Note either could have an XmlPayload in the responseXml.
            if(messageType == MessageTypes.ResponseEvent)
            {
                // Second deserialization of the same text, now into the full response shape; a
                // missing returnCode or requestId reads as 0, not -1.
                var responseEvent = JsonConvert.DeserializeObject<AscentResponseEvent>(response);

                command         = responseEvent.CommandName;
                requestId       = responseEvent.RequestId;
                returnCode      = responseEvent.ReturnCode;
                responseXml     = responseEvent.EventXml; // May be null if normal not DataEvent or StatusEvent

                return true;
            }
            else
            {
                //If it's not a response event, we need to clear these
                command         = String.Empty;
                // Here -1 marks request id and return code as not applicable, unlike the 0 that a
                // response with missing fields yields.
                requestId       = -1;
                returnCode      = -1;

                //We need to send OnDataEvent or OnStatusEvent to instrument driver
                if(messageType == MessageTypes.DataEvent)
                {
                    // Data and status events use separate but field-identical classes, so either
                    // way only eventXml is taken.
                    var dataEvent = JsonConvert.DeserializeObject<AscentDataEvent>(response);

                    responseXml     = dataEvent.EventXml;

                    return true;
                }

                if(messageType == MessageTypes.StatusEvent)
                {
                    var statusEvent = JsonConvert.DeserializeObject<AscentStatusEvent>(response);

                    responseXml     = statusEvent.EventXml;

                    return true;
                }
            }
            responseXml = string.Empty;
            return false;
        }

        public static MessageTypes ParseAscentMessageType(string messageString)
        {
            // Extra fields are ignored under Json.NET defaults, so
            // {"type":"dataEvent","eventXml":"<x/>"} gives DataEvent.
            var ascentJson = JsonConvert.DeserializeObject<AscentMessage>(messageString);

            return GetMessageTypeFromString(ascentJson.Type);
        }
    }
}
