/*
 * Checks DummyId parsing of "~FTMID_" placeholder markers. A valid marker yields its numeric id,
 * string id, full id and session, and session matching ignores case. Each malformed marker is
 * invalid and matches no session: a non-numeric id, a bad or missing session guid, a missing "~"
 * prefix, or an empty string.
 */
using System;
using FTM.Sync.Manager.Tasks;
using Xunit;

namespace FTM.Sync.Manager.Tests
{
    public class DummyIdTests
    {
        [Fact]
        public void MarkerGivesIdAndSession()
        {
            var session = Guid.NewGuid().ToString();
            var id = new DummyId("~FTMID_42_7_" + session);

            Assert.True(id.IsValid);
            Assert.Equal(42, id.Id);
            Assert.Equal("42", id.IdStr);
            Assert.Equal("42_7", id.FullId);
            // The upper-cased session still matches, so the session comparison ignores case.
            Assert.True(id.IsEqualSession(session.ToUpperInvariant()));
            Assert.False(id.IsEqualSession(Guid.NewGuid().ToString()));
        }

        [Theory]
        [InlineData("~FTMID_abc_0f8fad5b-d9cb-469f-a165-70867728950e")]
        [InlineData("~FTMID_42_not-a-guid")]
        [InlineData("~FTMID_0f8fad5b-d9cb-469f-a165-70867728950e")]
        [InlineData("FTMID_42_0f8fad5b-d9cb-469f-a165-70867728950e")]
        [InlineData("")]
        public void MalformedMarkerIsInvalid(string value)
        {
            var id = new DummyId(value);

            Assert.False(id.IsValid);
            Assert.False(id.IsEqualSession("0f8fad5b-d9cb-469f-a165-70867728950e"));
        }
    }
}
