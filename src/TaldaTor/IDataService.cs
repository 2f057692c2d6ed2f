namespace TaldaTor.Shared.Interfaces
{
    /// <summary>
    /// The host's access to the local tree data.
    /// </summary>
    public interface IDataService : MyFamily.Shared.Interfaces.IDataService
    {
    }

    public enum Sex
    {
        Unknown = 0,
        Male,
        Female
    }
}
