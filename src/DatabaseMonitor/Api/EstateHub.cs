/*
 * A SignalR hub with no methods of its own, which only authorized callers can connect to.
 */
namespace DatabaseMonitor.Api;

[Microsoft.AspNetCore.Authorization.Authorize]
public sealed class EstateHub : Microsoft.AspNetCore.SignalR.Hub;
