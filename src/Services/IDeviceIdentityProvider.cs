/*
 * Abstraction that returns a device identifier string asynchronously.
 */
using System.Threading.Tasks;

namespace QuabeLio.Services
{
    public interface IDeviceIdentityProvider
    {
        Task<string> GetDeviceIdAsync();
    }
}
