/*
 * Platform alert with an optional Cancel button, returning a bool task.
 */
using System.Threading.Tasks;

namespace ZenlaTix
{
    public interface ICustomAlert
    {
        Task<bool> ShowAlert(bool AllowCancel, string Title, string Message, string OK, string Cancel = null);
    }
}
