using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests that use the units' fixed ports on 127.0.0.1 run one at a time.
    /// </summary>
    [CollectionDefinition(NAME, DisableParallelization = true)]
    public class FixedPortsCollection
    {
        /// <summary>
        /// Test classes join this collection by this name.
        /// </summary>
        public const string NAME = "Fixed ports";
    }
}
