using FTM.Sync.Shared;
using Xunit;

namespace FTM.Sync.Manager.Tests
{
    public class ManagerTests
    {
        [Fact]
        public void OpensNewTreeFileAndReadsStateBack()
        {
            using (var env = new TestEnv())
            {
                var manager = env.Open();
                Assert.True(manager.IsSyncDataBaseExists());

                manager.UpdateSyncState(env.ProjectId, "Smith family", 2, 1033);

                FtmSyncState state = manager.GetCurrentState();
                Assert.NotNull(state);
                Assert.Equal(env.ProjectId, state.FtmId);
                Assert.Equal("Smith family", state.TreeName);
                Assert.Equal(2, state.TreeRights);
                Assert.Equal(0, state.TreeId);
            }
        }
    }
}
