namespace Microsoft.WIC.WindowsMaster.Common.Interfaces
{
    /// <summary>
    /// A singleton that the app initializes once at launch; false stops the launch.
    /// </summary>
    public interface IInitializable
    {
        bool Initialize();
    }
}
