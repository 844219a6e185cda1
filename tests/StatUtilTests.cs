/*
 * Checks StatUtil's two status-word tests on fixed inputs, what they do with a null argument, and
 * the neighbor percent read from configuration.
 */
using System;
using ListRunEndHandler.Utilities;
using Xunit;

namespace ListRunEndHandler.Utilities.Tests
{
    public class StatUtilTests
    {
        [Theory]
        [InlineData("Pending sale", true)]
        [InlineData("SHOWING", true)]
        [InlineData("Current listing", true)]
        [InlineData("Active", true)]
        [InlineData("Inactive", false)]
        [InlineData("Not Active", false)]
        [InlineData("Sold", false)]
        public void ListingStatusIsActive(string status, bool expected)
        {
            Assert.Equal(expected, StatUtil.ListingStatusIsActive(status));
        }

        /// <summary>
        /// Bare words are expected to match in any letter case, while the same words followed by
        /// more text are expected to be rejected.
        /// </summary>
        [Theory]
        [InlineData("http://x/realestateandhomes-search/inactive", true)]
        [InlineData("Live", true)]
        [InlineData("ACTIVE", true)]
        [InlineData("active online", false)]
        [InlineData("live not", false)]
        [InlineData("active run", false)]
        [InlineData("sold", false)]
        public void ListIsOfActiveStatus(string name, bool expected)
        {
            Assert.Equal(expected, StatUtil.ListIsOfActiveStatus(name));
        }

        [Fact]
        public void NullStatusOrNameThrows()
        {
            // A null argument is expected to throw NullReferenceException rather than return
            // false.
            Assert.Throws<NullReferenceException>(() => StatUtil.ListingStatusIsActive(null));
            Assert.Throws<NullReferenceException>(() => StatUtil.ListIsOfActiveStatus(null));
        }

        [Fact]
        public void MinNeighborEqualityPercentIsReadFromAppConfig()
        {
            // The expected 50 must agree with the value in the test project's app config.
            Assert.Equal(50, StatUtil.MinNeighborEqualityPercent);
        }
    }
}
