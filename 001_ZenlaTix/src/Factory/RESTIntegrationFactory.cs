/*
 * Creates REST integrations for any type, all sharing the one version support given to the
 * factory.
 */
using ZenlaTix.Interfaces;
using ZenlaTix.REST;
using System.Collections.Generic;

namespace ZenlaTix.Factory
{
    internal class RESTIntegrationFactory : IRESTIntegrationFactory
    {
        private readonly IVersionSupport VerSupport;

        public RESTIntegrationFactory(IVersionSupport versionSupport) { VerSupport = versionSupport; }

        /// <summary>
        /// A null filter or IDO override is passed through unchanged.
        /// </summary>
        public IRESTIntegration<T> Create<T>(Dictionary<string, string> filterDict = null, string idoOverride = null) where T : new()
        {
            return new RESTIntegration<T>(filterDict, VerSupport, idoOverride);

        }
    }
}
