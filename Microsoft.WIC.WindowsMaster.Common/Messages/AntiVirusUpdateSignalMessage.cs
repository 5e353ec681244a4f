/*
 * Declares a class with no members, so it carries no data beyond its type.
 */
namespace Microsoft.WIC.WindowsMaster.Common.Messages
{
    public class AntiVirusUpdateSignalMessage
    {
    }
}
