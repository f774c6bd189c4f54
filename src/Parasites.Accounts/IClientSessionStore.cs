/*
 * Defines asynchronous load, save and clear of a ClientSession, where loading may yield null.
 */
namespace Parasites.Accounts;

using System.Threading;
using System.Threading.Tasks;

public interface IClientSessionStore
{
    Task<ClientSession?> LoadAsync(CancellationToken ct);
    Task SaveAsync(ClientSession session, CancellationToken ct);
    Task ClearAsync(CancellationToken ct);
}
