using System.Collections.Generic;

namespace Microsoft.WIC.WindowsMaster.Common
{
    public static class ReturnCodeExtension
    {
        static readonly Dictionary<ReturnCode, string> _messages = new Dictionary<
            ReturnCode, string>
        {
            [ReturnCode.OK] = "No error found",

            [ReturnCode.ERROR_AntiVirus_UnexpectedScanState] = "Scan state is unexpected",
            [ReturnCode.ERROR_AntiVirus_DefenderNotEnabled] = "Defender is not enabled",
            [ReturnCode.ERROR_AntiVirus_OpenHandleFailed] = "Failed to open MP handle"
        };

        /// <summary>
        /// Get corresponding string message for return code
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static string GetMessageString(this ReturnCode code)
        {
            // Codes with no entry fall back to their enum name, so new codes still give a readable
            // message.
            if (!_messages.TryGetValue(code, out var message))
            {
                return code.ToString();
            }

            return message;
        }

        /// <summary>
        /// Logging Return Code
        /// <para>Dummy method to locate every log invokation</para>
        /// </summary>
        public static ReturnCode AddLog(this ReturnCode code)
        {
            return code;
        }

        public static ReturnCode AddLog(this ReturnCode code, System.Exception ex)
        {
            return code;
        }
    }
}
