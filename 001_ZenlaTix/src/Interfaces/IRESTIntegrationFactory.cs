/*
 * Creates IRESTIntegration<T> clients, with an optional filter and an optional IDO name override.
 */
using System.Collections.Generic;

namespace ZenlaTix.Interfaces
{
    public interface IRESTIntegrationFactory
    {
        IRESTIntegration<T> Create<T>(Dictionary<string, string> filterDict = null, string idoOverride = null) where T : new();
    }
}
