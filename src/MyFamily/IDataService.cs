namespace MyFamily.Shared.Interfaces
{
    /// <summary>
    /// Access to the local tree data.
    /// </summary>
    public interface IDataService
    {
    }
}
