/*
 * Declares payment steps for a CCITrans authorization: starting CenPOS, BridgePay or external
 * processing, then handling the returned URI or response.
 */
using System;
using System.Threading.Tasks;

namespace ZenlaTix.Interfaces
{
    public interface ICreditCard
    {
        void ProcessCenPOS(CCITrans auth);
        void ProcessBridgePay(CCITrans auth);
        Task<bool> PostProcessCenPOS(Uri url);
        Task<bool> PostProcessCenPOS(string response, string error);
        void ProcessExternal(CCITrans auth);
        void PostProcessExternal(Uri url);
    }
}
