/*
 * Contract for pages that can release their resources and navigate back to home.
 */
using System.Threading.Tasks;

namespace ZenlaTix
{
    public interface ILifetimePage
    {
        void CleanupPage();
        Task<bool> GoToHome();
    }
}
