// A small replacement for the ZeroC Ice runtime (only the members this server calls), for
// development and tests: one TCP connection that carries calls both ways. Each message is a 4-byte
// little-endian length and UTF-8 JSON: a request {id, identity, op, args} or a reply {id, result}
// or {id, error, notExist}.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ice
{
    public class Connection
    {
        internal readonly string endpoint;
        internal volatile bool closed;
        private readonly Socket socket;
        private readonly NetworkStream stream;
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> pending = new();
        private volatile ObjectAdapter adapter;
        private int nextId;

        internal Connection(Socket socket, string endpoint, ObjectAdapter adapter)
        {
            this.socket = socket;
            this.endpoint = endpoint;
            this.adapter = adapter;
            socket.NoDelay = true;
            stream = new NetworkStream(socket);
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        // Lets the peer call the adapter's servants over this connection.
        public void setAdapter(ObjectAdapter adapter) => this.adapter = adapter;

        public ObjectPrx createProxy(Identity id) => new() { connection = this, identity = id };

        internal JToken Invoke(string identity, string op, JArray args, int timeout)
        {
            int id = Interlocked.Increment(ref nextId);
            TaskCompletionSource<JObject> reply = new(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[id] = reply;
            try
            {
                Send(new JObject { ["id"] = id, ["identity"] = identity, ["op"] = op, ["args"] = args });
            }
            catch (System.Exception)
            {
                Close();
                throw new Exception($"{op}: connection closed");
            }
            if (!reply.Task.Wait(timeout))
            {
                pending.TryRemove(id, out _);
                // Ice throws InvocationTimeoutException here, while the stub throws a plain
                // Ice.Exception. A reply that arrives later finds no pending entry and is dropped.
                throw new Exception($"{op}: no reply within {timeout} ms");
            }
            JObject message = reply.Task.Result;
            if (message["error"] != null)
            {
                string error = $"{op}: {message["error"]}";
                // Servant exceptions arrive as an Ice.Exception that carries only the message. Ice
                // passes declared user exceptions through and reports others as UnknownException.
                throw message.Value<bool>("notExist") ? new ObjectNotExistException(error) : new Exception(error);
            }
            return message["result"];
        }

        private void Send(JObject message)
        {
            byte[] body = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            byte[] frame = new byte[4 + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
            body.CopyTo(frame, 4);
            lock (stream)
            {
                stream.Write(frame);
            }
        }

        private void ReadLoop()
        {
            try
            {
                byte[] header = new byte[4];
                while (true)
                {
                    stream.ReadExactly(header);
                    byte[] body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
                    stream.ReadExactly(body);
                    JObject message = JObject.Parse(Encoding.UTF8.GetString(body));
                    // Each request gets its own pool thread, so requests on one connection may run
                    // at once and finish out of order. Ice, with its default one-thread server
                    // pool, dispatches them one at a time.
                    if (message["op"] != null)
                    {
                        // Off the reader thread, so a servant may itself call over this connection.
                        ThreadPool.QueueUserWorkItem(_ => Dispatch(message));
                    }
                    else if (pending.TryRemove((int)message["id"], out TaskCompletionSource<JObject> reply))
                    {
                        reply.TrySetResult(message);
                    }
                }
            }
            catch (System.Exception)
            {
                Close();
            }
        }

        private void Dispatch(JObject request)
        {
            JObject reply = new() { ["id"] = request["id"] };
            Identity id = new() { name = (string)request["identity"] };
            Object servant = adapter?.Find(id.name);
            try
            {
                if (servant == null)
                {
                    reply["error"] = "no object " + id.name;
                    reply["notExist"] = true;
                }
                else
                {
                    Current current = new() { con = this, operation = (string)request["op"] };
                    object result = servant.Dispatch(current.operation, (JArray)request["args"], current);
                    reply["result"] = result == null ? JValue.CreateNull() : JToken.FromObject(result);
                }
            }
            catch (System.Exception e)
            {
                reply["error"] = e.Message;
            }
            try
            {
                Send(reply);
            }
            catch (System.Exception)
            {
                Close();
            }
        }

        internal void Close()
        {
            closed = true;
            socket.Close();
            Fail();
        }

        private void Fail()
        {
            foreach (int id in pending.Keys)
            {
                if (pending.TryRemove(id, out TaskCompletionSource<JObject> reply))
                {
                    reply.TrySetResult(new JObject { ["error"] = "connection closed" });
                }
            }
        }
    }
}
