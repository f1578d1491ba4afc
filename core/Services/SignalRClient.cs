using System;
using System.Threading.Tasks;
using FenveTro.MVVM.Models;
using Microsoft.AspNetCore.SignalR.Client;

namespace FenveTro.MVVM.Services
{
    /// <summary>
    /// Connection to the server's points hub. The server sends "PointsEarned"(points, message) to
    /// the user's connections; each one is raised as OnMessageReceived. Connect throws when the
    /// hub cannot be reached.
    /// </summary>
    public class SignalRClient
    {
        HubConnection connection;
        string connectedToken;

        public event EventHandler<PointsEarnedMessage> OnMessageReceived;

        public async Task Connect()
        {
            if (connection == null)
            {
                connection = new HubConnectionBuilder()
                    .WithUrl(ApiClient.ServerAddress + "hubs/points", o => o.AccessTokenProvider = () => Task.FromResult(SecurityContext.Token))
                    .WithAutomaticReconnect()
                    .Build();
                connection.On<string, string>("PointsEarned", (points, message) =>
                    OnMessageReceived?.Invoke(this, new PointsEarnedMessage { PointsValue = points, PopupMessage = message }));
                connection.Reconnected += id =>
                {
                    SessionContext.SignalRConnectionId = id;
                    return Task.CompletedTask;
                };
            }
            // The hub knows the user by the token of the connection, so a login or logout reconnects.
            if (connection.State != HubConnectionState.Disconnected && connectedToken != SecurityContext.Token)
            {
                await connection.StopAsync();
            }
            if (connection.State == HubConnectionState.Disconnected)
            {
                connectedToken = SecurityContext.Token;
                await connection.StartAsync();
            }
            SessionContext.SignalRConnectionId = connection.ConnectionId;
            SessionContext.IsRegisteredSignalRService = true;
        }
    }
}
