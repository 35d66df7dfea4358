/*
 * Checks that IsEmpty and IsNotEmpty treat a null list as empty instead of throwing.
 */
using System.Collections.Generic;
using Common.Util;
using Xunit;

namespace Visualization.Tests.CommunicationCommon
{
    public class CollectionExtensionsTests
    {
        [Fact]
        public void ANullCollectionCountsAsEmpty()
        {
            List<int> none = null;

            Assert.True(none.IsEmpty());
            Assert.False(none.IsNotEmpty());
        }
    }
}
