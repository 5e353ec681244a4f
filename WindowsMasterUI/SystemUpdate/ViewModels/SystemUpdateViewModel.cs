/*
 * An empty view model; Program registers it as a singleton.
 */
namespace Microsoft.WIC.WindowsMaster.SystemUpdate.ViewModels
{
    public class SystemUpdateViewModel
    {
    }
}
