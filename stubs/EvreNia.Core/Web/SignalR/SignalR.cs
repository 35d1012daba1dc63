// Stand-in for the maker's EvreNia.Core.Web library: real SignalR, users told apart by their "sub" claim.
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace EvreNia.Core.Web.SignalR;

public enum WebsocketMethodType
{
    HasLoggedOut,
}

public interface ISignalR
{
    Task SendToUserAsync(Guid userId, string method);
}

/// <summary>
/// The hub the clients connect to; a valid access token is needed.
/// </summary>
[Authorize]
public class NotificationHub : Hub
{
}

public class SubjectUserIdProvider : IUserIdProvider
{
    public string? GetUserId(HubConnectionContext connection) => connection.User.FindFirst("sub")?.Value;
}

public class SignalRSender : ISignalR
{
    private readonly IHubContext<NotificationHub> _hubContext;

    public SignalRSender(IHubContext<NotificationHub> hubContext)
    {
        _hubContext = hubContext;
    }

    public Task SendToUserAsync(Guid userId, string method) => _hubContext.Clients.User(userId.ToString()).SendAsync(method);
}
