// Stand-in for the maker's EvreNia.Core.Abstractions library.
namespace EvreNia.Core.Abstractions;

public interface ICurrentUserProvider
{
    /// <summary>
    /// The id of the user of the current request.
    /// </summary>
    Guid UserId { get; }
}
