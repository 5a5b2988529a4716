using System.Threading;
using System.Threading.Tasks;
using fenritor.Models;

namespace fenritor.Client;

/// <summary>
/// Runs a query string against a named collection, returning a typed page or a count.
/// </summary>
public interface IFenritorQueryExecutor
{
    /// <summary>
    /// Returns the page of items that the query selects.
    /// </summary>
    Task<CollectionResponse<TModel>> QueryPageAsync<TModel>(string collection, string query, CancellationToken cancellationToken)
        where TModel : class;

    /// <summary>
    /// Returns how many items the query matches.
    /// </summary>
    Task<long> QueryCountAsync(string collection, string query, CancellationToken cancellationToken);
}
