/*
 * An empty class; Program registers it as a singleton.
 */
namespace Microsoft.WIC.WindowsMaster.Boost.Services
{
    public class BoostService
    {
    }
}
