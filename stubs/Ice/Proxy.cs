// A small replacement for the ZeroC Ice runtime (only the members this server calls), for
// development and tests: proxies, servants and the small value types they use.
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Ice
{
    public class Identity
    {
        public string name;
    }

    public class Current
    {
        public Connection con;
        public string operation;
    }

    public class Exception : System.Exception
    {
        public Exception(string message) : base(message) { }
    }

    public class ObjectNotExistException : Exception
    {
        public ObjectNotExistException(string message) : base(message) { }
    }

    // Base of servants: an incoming request calls the public method named by the operation, with
    // the JSON arguments converted to its parameter types and the Current as the last argument.
    public abstract class Object
    {
        internal object Dispatch(string op, JArray args, Current current)
        {
            if (op == "ice_ping")
            {
                return null;
            }
            MethodInfo method = GetType().GetMethod(op) ?? throw new Exception("no operation " + op);
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length - 1; i++)
            {
                values[i] = args[i].ToObject(parameters[i].ParameterType);
            }
            values[^1] = current;
            try
            {
                return method.Invoke(this, values);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }

    // Either bound to an endpoint (connected on first use through the communicator) or to a fixed
    // connection (a proxy for an object on the peer of that connection).
    public class ObjectPrx
    {
        internal Communicator communicator;
        internal string host;
        internal int port;
        internal Connection connection;
        internal Identity identity;
        // No call limit unless ice_invocationTimeout gives one.
        internal int timeout = System.Threading.Timeout.Infinite;

        public Identity ice_getIdentity() => identity;

        public ObjectPrx ice_invocationTimeout(int ms)
        {
            ObjectPrx copy = (ObjectPrx)MemberwiseClone();
            copy.timeout = ms;
            return copy;
        }

        public Connection ice_getCachedConnection() => connection ?? communicator.Connect(host, port);

        public void ice_ping() => Invoke<object>("ice_ping");

        protected T Invoke<T>(string op, params object[] args)
        {
            JToken result = ice_getCachedConnection().Invoke(identity.name, op, JArray.FromObject(args), timeout);
            return result == null ? default : result.ToObject<T>();
        }

        public static T UncheckedCast<T>(ObjectPrx proxy) where T : ObjectPrx, new()
        {
            if (proxy == null)
            {
                return null;
            }
            return new T
            {
                communicator = proxy.communicator, host = proxy.host, port = proxy.port,
                connection = proxy.connection, identity = proxy.identity, timeout = proxy.timeout,
            };
        }

        // Null when the peer has no object with this identity; throws when it can't be reached.
        public static T CheckedCast<T>(ObjectPrx proxy) where T : ObjectPrx, new()
        {
            try
            {
                proxy?.ice_ping();
            }
            catch (ObjectNotExistException)
            {
                return null;
            }
            return UncheckedCast<T>(proxy);
        }

        public override string ToString() => host == null ? identity.name : $"{identity.name}:tcp -h {host} -p {port}";
    }
}
