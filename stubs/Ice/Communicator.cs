// A small replacement for the ZeroC Ice runtime (only the members this server calls), for
// development and tests: the communicator, which keeps the properties and the connections, and
// object adapters, which hold servants and may listen on an endpoint.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Ice
{
    public class Communicator : IDisposable
    {
        private readonly Dictionary<string, string> properties;
        private readonly List<Connection> connections = new();
        private readonly List<ObjectAdapter> adapters = new();
        private readonly ManualResetEventSlim shutdown = new();

        internal Communicator(Dictionary<string, string> properties)
        {
            this.properties = properties;
        }

        public string getProperty(string name) => properties.GetValueOrDefault(name, "");

        // The property holds "identity:tcp -h HOST -p PORT".
        public ObjectPrx propertyToProxy(string name)
        {
            string s = getProperty(name);
            if (s == "")
            {
                return null;
            }
            // Only the text before the first colon becomes the identity, and only the words after
            // -h and -p are read. Ice also accepts several colon-separated endpoints, which make
            // int.Parse throw here, and options such as -t, which this parse ignores.
            int colon = s.IndexOf(':');
            (string host, int port) = ParseEndpoint(s[(colon + 1)..]);
            return new ObjectPrx { communicator = this, identity = stringToIdentity(s[..colon].Trim()), host = host, port = port };
        }

        /// <summary>
        /// The whole string becomes the name. Ice splits a category off at the slash.
        /// </summary>
        public Identity stringToIdentity(string s) => new() { name = s };

        /// <summary>
        /// Unlike Ice, this ignores the name and reads no Endpoints property, so the adapter never
        /// listens.
        /// </summary>
        public ObjectAdapter createObjectAdapter(string name) => createObjectAdapterWithEndpoints(name, null);

        public ObjectAdapter createObjectAdapterWithEndpoints(string name, string endpoints)
        {
            ObjectAdapter adapter = new(this);
            if (endpoints != null)
            {
                (adapter.host, adapter.port) = ParseEndpoint(endpoints);
            }
            lock (adapters)
            {
                adapters.Add(adapter);
            }
            return adapter;
        }

        /// <summary>
        /// Only Dispose releases this wait, since the stub has no shutdown method.
        /// </summary>
        public void waitForShutdown() => shutdown.Wait();

        public void Dispose()
        {
            lock (connections)
            {
                shutdown.Set();
                connections.ForEach(c => c.Close());
            }
            lock (adapters)
            {
                adapters.ForEach(a => a.listener?.Stop());
            }
        }

        internal Connection Connect(string host, int port)
        {
            string endpoint = $"{host}:{port}";
            lock (connections)
            {
                Connection connection = connections.Find(c => c.endpoint == endpoint && !c.closed);
                if (connection != null)
                {
                    return connection;
                }
                if (shutdown.IsSet || host == null)
                {
                    throw new Exception($"can't connect to {endpoint}");
                }
                Socket socket = new(SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    socket.Connect(host, port);
                }
                catch (SocketException e)
                {
                    socket.Dispose();
                    throw new Exception($"can't connect to {endpoint}: {e.Message}");
                }
                return Add(new Connection(socket, endpoint, null));
            }
        }

        internal Connection Add(Connection connection)
        {
            lock (connections)
            {
                connections.Add(connection);
            }
            return connection;
        }

        private static (string, int) ParseEndpoint(string endpoint)
        {
            string[] words = endpoint.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int h = Array.IndexOf(words, "-h");
            int p = Array.IndexOf(words, "-p");
            return (words[h + 1], int.Parse(words[p + 1]));
        }
    }

    public class ObjectAdapter
    {
        internal string host;
        internal int port;
        internal TcpListener listener;
        private readonly Communicator communicator;
        private readonly ConcurrentDictionary<string, Object> servants = new();
        private readonly ManualResetEventSlim active = new();

        internal ObjectAdapter(Communicator communicator)
        {
            this.communicator = communicator;
        }

        public ObjectPrx add(Object servant, Identity id)
        {
            servants[id.name] = servant;
            return new ObjectPrx { communicator = communicator, identity = id, host = host, port = port };
        }

        // Starts dispatching calls, and accepting connections when the adapter has an endpoint.
        public void activate()
        {
            active.Set();
            if (host == null)
            {
                return;
            }
            listener = new TcpListener(IPAddress.Parse(host), port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        communicator.Add(new Connection(listener.AcceptSocket(), null, this));
                    }
                }
                catch (System.Exception)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
        }

        // Until activate, the adapter holds each call here.
        internal Object Find(string name)
        {
            active.Wait();
            return servants.GetValueOrDefault(name);
        }
    }
}
