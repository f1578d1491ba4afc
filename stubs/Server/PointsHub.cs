// Replacement for the app's backend (not the program): the points hub the app's SignalRClient connects to.
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace FenveTro.Server
{
    // Connections that carry a user's token join the group "user-{Id}"; points are sent there as "PointsEarned"(points, message).
    public class PointsHub : Hub
    {
        readonly Store store;
        public PointsHub(Store store) { this.store = store; }

        public override async Task OnConnectedAsync()
        {
            var http = Context.GetHttpContext();
            string token = http?.Request.Query["access_token"];
            var auth = http?.Request.Headers.Authorization.ToString();
            if (string.IsNullOrEmpty(token) && auth != null && auth.StartsWith("Bearer ")) token = auth.Substring(7);
            var user = store.UserByToken(token);
            if (user != null) await Groups.AddToGroupAsync(Context.ConnectionId, "user-" + user.Id);
            await base.OnConnectedAsync();
        }
    }
}
