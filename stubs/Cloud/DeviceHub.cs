// Stand-in for the cloud's SignalR hub DeviceHub: relays messages between POS clients and the
// controllers (known by their "UserName" header, the Id of their location's Configuration) and
// records the controllers' heartbeats.
namespace Cloud
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNet.SignalR;

    public class DeviceHub : Hub
    {
        private readonly CloudServer _server;

        public DeviceHub(CloudServer server)
        {
            _server = server;
        }

        public override Task OnConnected()
        {
            _server.Connections[Context.ConnectionId] = Context.Headers["UserName"] ?? string.Empty;
            CloudServer.Print("hub connected {0} UserName={1}", Context.ConnectionId, Context.Headers["UserName"]);
            return base.OnConnected();
        }

        public override Task OnReconnected()
        {
            _server.Connections[Context.ConnectionId] = Context.Headers["UserName"] ?? string.Empty;
            CloudServer.Print("hub reconnected {0} UserName={1}", Context.ConnectionId, Context.Headers["UserName"]);
            return base.OnReconnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            string userName;
            _server.Connections.TryRemove(Context.ConnectionId, out userName);
            CloudServer.Print("hub disconnected {0}", Context.ConnectionId);
            return base.OnDisconnected(stopCalled);
        }

        /// <summary>
        /// Relays to the connection "to", or else to the connections whose UserName is "to". A message
        /// a connection addresses to itself is dropped.
        /// </summary>
        public void Send(string to, string msg)
        {
            CloudServer.Print("hub Send from {0} to {1}: {2}", Context.ConnectionId, to, CloudServer.Short(msg));
            if (to == Context.ConnectionId)
            {
                CloudServer.Print("hub dropped a message addressed to its sender");
                return;
            }

            Relay(to, msg);
        }

        /// <summary>
        /// Relays to the controller of that name at that location, the sender included.
        /// </summary>
        public void Send(string controllerName, string locationId, string msg)
        {
            CloudServer.Print("hub Send from {0} to {1} at {2}: {3}", Context.ConnectionId, controllerName, locationId, CloudServer.Short(msg));
            var configuration = _server.FindLocation(locationId)?["Configuration"];
            if (configuration == null || !string.Equals((string)configuration["ControllerName"], controllerName, StringComparison.OrdinalIgnoreCase))
            {
                CloudServer.Print("hub knows no controller {0} at {1}", controllerName, locationId);
                return;
            }

            Relay((string)configuration["Id"], msg);
        }

        public void Heartbeat(string controllerName, string locationId, string machineName, string eventType, string version)
        {
            var heartbeat = string.Format("{0:o} {1} {2} {3} {4} {5}", DateTime.UtcNow, controllerName, locationId, machineName, eventType, version);
            lock (_server.Heartbeats)
            {
                _server.Heartbeats.Add(heartbeat);
            }

            CloudServer.Print("hub Heartbeat {0}", heartbeat);
        }

        private void Relay(string to, string msg)
        {
            var targets = _server.Connections.ContainsKey(to)
                ? new[] { to }
                : _server.Connections.Where(c => string.Equals(c.Value, to, StringComparison.OrdinalIgnoreCase)).Select(c => c.Key).ToArray();
            if (targets.Length == 0)
            {
                CloudServer.Print("hub has no connection {0}", to);
            }

            foreach (var target in targets)
            {
                Clients.Client(target).send(Context.ConnectionId, msg);
            }
        }
    }
}
