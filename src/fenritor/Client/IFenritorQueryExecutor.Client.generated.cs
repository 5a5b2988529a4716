using System.Threading;
using System.Threading.Tasks;
using fenritor.Models;

namespace fenritor.Client;

/// <summary>
/// Runs a stored native query against a named collection, returning a typed page or a count.
/// </summary>
public interface IFenritorQueryExecutor
{
    /// <summary>
    /// TModel must be a reference type.
    /// </summary>
    Task<CollectionResponse<TModel>> QueryPageAsync<TModel>(string collection, string query, CancellationToken cancellationToken)
        where TModel : class;

    /// <summary>
    /// Count is a long.
    /// </summary>
    Task<long> QueryCountAsync(string collection, string query, CancellationToken cancellationToken);
}
