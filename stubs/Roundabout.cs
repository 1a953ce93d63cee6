// Stand-in for Roundabout, the host server program that loads the extensions and carries their
// packets between machines. Here one ExtensionInterface class serves both sides: the host makes a
// server-side one, and each client-side one joins it in this process; bytes are handed over at once.
using System;
using System.Collections.Generic;

namespace Roundabout
{
    public interface IClient
    {
        int UniqueId { get; }
    }

    public static class ClientEvents
    {
        public delegate void DataReceivedCallback(IClient client, byte[] data);
        public delegate void ClientLeftCallback(IClient client);
    }

    public class ExtensionInterface : IClient
    {
        // Server side: the joined clients by id. Client side: the server joined, null once released.
        readonly Dictionary<int, ExtensionInterface> _clients = new Dictionary<int, ExtensionInterface>();
        int _lastId;
        ExtensionInterface _server;

        public event ClientEvents.DataReceivedCallback DataReceived;
        public event ClientEvents.ClientLeftCallback ClientLeft;

        public int UniqueId { get; private set; }

        /// <summary>A server-side interface.</summary>
        public ExtensionInterface()
        {
        }

        /// <summary>A client-side interface joined to the server's.</summary>
        public ExtensionInterface(ExtensionInterface server)
        {
            _server = server;
            UniqueId = ++server._lastId;
            server._clients.Add(UniqueId, this);
        }

        /// <summary>Server to one client.</summary>
        public void SendData(int uniqueId, byte[] data, int length)
        {
            ExtensionInterface client;
            if (_clients.TryGetValue(uniqueId, out client))
                Deliver(client.DataReceived, this, data, length);
        }

        /// <summary>Client to the server.</summary>
        public void SendDataToServer(byte[] data, int length)
        {
            if (_server != null)
                Deliver(_server.DataReceived, this, data, length);
        }

        /// <summary>
        /// On a client's interface the host drops that client: the server hears ClientLeft.
        /// On the server's, every client is let go and nothing is carried any more.
        /// </summary>
        public void Release()
        {
            ExtensionInterface server = _server;
            _server = null;
            if (server != null && server._clients.Remove(UniqueId) && server.ClientLeft != null)
                server.ClientLeft(this);
            foreach (ExtensionInterface client in _clients.Values)
                client._server = null;
            _clients.Clear();
        }

        static void Deliver(ClientEvents.DataReceivedCallback receiver, IClient from, byte[] data, int length)
        {
            if (receiver == null)
                return;
            byte[] bytes = new byte[length];
            Array.Copy(data, bytes, length);
            receiver(from, bytes);
        }
    }
}
