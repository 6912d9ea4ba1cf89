using System;
using ExtensionMethods;
using Xunit;

namespace ZenlaTix.Tests
{
    /// <summary>
    /// The sync decides whether a field was edited by comparing dates without their milliseconds
    /// and decimals at two places (DatabaseIntegration.IsModified, ReflectionHelper.IsEqual).
    /// </summary>
    public class ChangeDetectionTests
    {
        [Fact]
        public void DatesThatDifferOnlyInMillisecondsCompareEqual()
        {
            var local = new DateTime(2024, 1, 31, 14, 5, 9, 123);
            var host = new DateTime(2024, 1, 31, 14, 5, 9, 0);

            Assert.Equal(host, local.TrimMilliseconds());
            Assert.NotEqual(host.AddSeconds(1).TrimMilliseconds(), local.TrimMilliseconds());
        }

        [Fact]
        public void DecimalsCompareAtTwoPlacesAndNullCountsAsZero()
        {
            Assert.Equal(1.234M.RoundPlaces(2), 1.231M.RoundPlaces(2));
            Assert.NotEqual(1.236M.RoundPlaces(2), 1.231M.RoundPlaces(2));
            Assert.Equal(0M, ((decimal?)null).RoundPlaces(2));
        }
    }
}
