using Sync.ATM3.JSON;

namespace FTM.Sync.Shared.API3
{
    /// <summary>
    /// A two-stage create: Dummy creates placeholders under temporary gids, Actual carries the full
    /// data and is sent once the temporary gids are swapped for the ones the service returned.
    /// </summary>
    public class PairAPI3ContainerRequest
    {
        public bool IsValid { get; set; }
        public API3UpdateContainerRequest Dummy { get; set; }
        public API3UpdateContainerRequest Actual { get; set; }
    }
}
