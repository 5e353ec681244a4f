namespace Microsoft.WIC.WindowsMaster.Common.Interfaces
{
    /// <summary>
    /// A singleton that CommonStartup checks before the app starts; false stops the start-up.
    /// </summary>
    public interface IPrecheckable
    {
        bool Precheck();
    }
}
