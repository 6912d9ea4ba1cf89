/*
 * Creates IDatabaseIntegration<T> stores, optionally pre-filtered by key pairs or given an
 * alternate IDO; logging is on by default.
 */
using System.Collections.Generic;

namespace ZenlaTix.Interfaces
{
    public interface IDatabaseIntegrationFactory
    {
        IDatabaseIntegration<T> Create<T>(bool doLog = true, string configOverride = null, string alternateIDO = null) where T : new();
        IDatabaseIntegration<T> Create<T>(Dictionary<string, string> filter, bool doLog = true, string configOverride = null) where T : new();
    }
}
