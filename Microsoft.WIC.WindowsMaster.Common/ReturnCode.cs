/*
 * Result codes for operations: OK is zero, and the three errors take 1, 2 and 3 in order.
 */
namespace Microsoft.WIC.WindowsMaster.Common
{
    public enum ReturnCode
    {
        OK = 0,
        ERROR_AntiVirus_UnexpectedScanState,
        ERROR_AntiVirus_DefenderNotEnabled,
        ERROR_AntiVirus_OpenHandleFailed
    }
}
