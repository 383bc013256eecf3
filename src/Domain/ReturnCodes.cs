/*
 * Maps the reader's numeric return codes to display texts through one fixed dictionary.
 * GetReplyString never throws: a code missing from the table gives a text that holds the number.
 */
using System.Collections.Generic;

namespace Brimerel.MIP.Reader.AscentBase.Domain
{
    /// <summary>
    /// The reader's return codes and their texts. Codes below 1100 other than 1, 2 and 3 are errors; from 1100 on
    /// they are warnings.
    /// </summary>
    public static class ReturnCodes
    {
        public const int Done = 1;
        public const int Executing = 2;
        public const int Finished = 3;
        public const int CommandNotAllowed = 11;
        public const int ParameterRefused = 12;
        public const int NoResponse = 14;

        /// <summary>
        /// Only these six codes have texts; every other code, warnings included, gets the
        /// unknown-code text.
        /// </summary>
        private static readonly Dictionary<int, string> Texts = new Dictionary<int, string>
        {
            { Done, "Command done" },
            { Executing, "Command is executing" },
            { Finished, "Command finished" },
            { CommandNotAllowed, "Command not allowed in the reader's current state" },
            { ParameterRefused, "A parameter of the command was refused" },
            { NoResponse, "No response from the instrument" }
        };

        public static string GetReplyString(int code)
        {
            // GetReplyString(12) gives the refused-parameter text, and GetReplyString(99) gives
            // "Unknown return code 99".
            return Texts.TryGetValue(code, out var text) ? text : $"Unknown return code {code}";
        }
    }
}
