using System.Threading.Tasks;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services.Analytics
{
    /// <summary>
    /// Tells whether the signed-in user opted out of analytics.
    /// </summary>
    public interface IOptOutStatusProvider
    {
        Task<Result<bool>> GetOptOutStatus();
    }
}
