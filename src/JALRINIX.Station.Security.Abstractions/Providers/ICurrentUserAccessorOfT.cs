/*
 * Adds asynchronous loading of the current user as a TUser object.
 */
namespace JALRINIX.Station.Security
{
    using System.Security.Claims;
    using System.Threading.Tasks;

    public interface ICurrentUserAccessor<TUser> : ICurrentUserAccessor
    {
        Task<TUser> GetCurrentUserAsync();
    }
}
