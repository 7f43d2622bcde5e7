using System.Linq;
using System.Threading.Tasks;
using JALRINIX.Data;

namespace HDStation2.Data
{
    /// <summary>
    /// Store of clips, keyed by ID_CLIP.
    /// </summary>
    public interface IInfortapeStore : IStore<Infortape, long>
    {
        /// <summary>The clips with what their censored info is read from.</summary>
        IQueryable<Infortape> QueryIncludeCensoredInfo();

        /// <summary>Runs a query of one string value about a clip (the parameter @id) and returns that value.</summary>
        Task<string> GetExtendedPropertiesAsSerialized(long id, string queryString);

        /// <summary>
        /// Adds all the given logs and saves them together.
        /// </summary>
        Task AddLogsAsync(params InfortapeLog[] logs);
    }
}
