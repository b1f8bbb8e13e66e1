/*
 * Checks that custom environment keys are built in lower case and that environment lookups ignore
 * case.
 */
using System;
using Xunit;

namespace MySolidWorksAddIn.Tests
{
    [Collection("AddIn")]
    public class EnvironmentConstantsTests
    {
        public EnvironmentConstantsTests(TestEnvironment environment) { }

        [Fact]
        public void CustomKeys_AreLowerCased_AndLookupsIgnoreCase()
        {
            string key = EnvironmentConstants.BuildCustomEnvironmentKey("DorBenor");

            Assert.Equal("Custom:dorbenor", key);
            Assert.True(EnvironmentConstants.Environments.ContainsKey(key));
            // Both spellings return the same object, so the dictionary compares keys without
            // regard to case.
            Assert.Same(EnvironmentConstants.Environments["PDM"], EnvironmentConstants.Environments["pdm"]);
            // ThrowsAny also accepts subclasses such as ArgumentNullException.
            Assert.ThrowsAny<ArgumentException>(() => EnvironmentConstants.BuildCustomEnvironmentKey(""));
        }
    }
}
