/*
 * Builds DatabaseIntegration instances for any type with a parameterless constructor, behind the
 * IDatabaseIntegrationFactory interface.
 */
using ZenlaTix.Interfaces;
using ZenlaTix.REST;
using System.Collections.Generic;

namespace ZenlaTix.Factory
{
    public class DatabaseIntegrationFactory : IDatabaseIntegrationFactory
    {
        public IDatabaseIntegration<T> Create<T>(bool doLog = true, string configOverride = null, string alternateIDO = null) where T : new()
        {
            return new DatabaseIntegration<T>(doLog, configOverride, alternateIDO);
        }

        /// <summary>
        /// The filter goes straight to the integration's constructor, and this overload takes no
        /// alternate IDO.
        /// </summary>
        public IDatabaseIntegration<T> Create<T>(Dictionary<string, string> filter, bool doLog = true, string configOverride = null) where T : new()
        {
            return new DatabaseIntegration<T>(filter, doLog, configOverride);
        }
    }
}
