using System;
using System.Threading.Tasks;

namespace ZenlaTix.Interfaces
{
    /// <summary>
    /// Interface for external merchant operations
    /// </summary>
    public interface IExternalCCI
    {
        /// <summary>
        /// Hands the transaction to an external payment app.
        /// </summary>
        void ProcessExternal(CCITrans auth);
        /// <summary>
        /// Handles the callback URL the external app returns with.
        /// </summary>
        Task<bool> PostProcessExternalAsync(Uri url);
    }
}
