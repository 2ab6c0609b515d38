/*
 * Test harness that launches the MongoDB and battle server helper processes, waits for their ports
 * to accept connections, then starts the game server on a background thread. It then blocks until
 * the game scene's battle agent is ready. Tests reach entity state by posting work to the server's
 * main thread and waiting for the result. The battle process's output is collected into a shared
 * log that tests search, and its input is used to inject events. A TCP client speaks the outer
 * frame, and a player helper chains realm login, game login, character creation and binding.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ET;
using ET.Server;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the MongoDB and battle server stand-ins, then the server in-process from Config/,
    /// as the README's start command does; once for all tests.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const int RouterPort = 10300, RealmPort = 10302, GamePort = 10303, HttpPort = 10304;

        private readonly Process mongo, battle;
        /// <summary>
        /// Written by the process output event thread and read by test threads, so every access
        /// takes a lock on the list.
        /// </summary>
        private readonly List<string> battleLog = new();

        public ServerFixture()
        {
            string bin = Path.Combine(FindRoot(), "Bin");
            this.mongo = StartStandIn(bin, "MongoServer.dll");
            this.battle = StartStandIn(bin, "BattleServer.dll");
            this.battle.OutputDataReceived += (_, e) =>
            {
                lock (this.battleLog)
                {
                    // Null arrives when the stream ends; storing an empty string keeps later
                    // StartsWith calls from throwing.
                    this.battleLog.Add(e.Data ?? "");
                }
            };
            // The handler is attached before reading begins, so no output line is raised without a
            // subscriber.
            this.battle.BeginOutputReadLine();
            WaitUntil(() => CanConnect(27017) && CanConnect(12001), 20000);

            // Process-wide change, so the server resolves its relative config paths from Bin.
            Directory.SetCurrentDirectory(bin);
            // A background thread lets the test host exit even though Main does not return while
            // the server runs.
            new Thread(() => Program.Main(new[] { "--Process=1" })) { IsBackground = true }.Start();
            // Readiness check read on the main thread rather than the test thread; gives the
            // server up to 20 seconds.
            WaitUntil(() => OnMain(() => BattleIceAgentComponent.Instance?.IceXmdsManager != null), 20000);
        }

        /// <summary>
        /// Walks up from the test binaries until a directory holding Server.sln is found; at the
        /// filesystem root GetDirectoryName returns null and Path.Combine then throws.
        /// </summary>
        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Server.sln")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }

        private static Process StartStandIn(string bin, string dll)
        {
            // Standard input is redirected so SendBattleEvent can write to the process; standard
            // output is redirected so the battle log can be captured.
            ProcessStartInfo info = new("dotnet", dll) { WorkingDirectory = bin, RedirectStandardInput = true, RedirectStandardOutput = true };
            return Process.Start(info);
        }

        /// <summary>
        /// A completed TCP connect means the port is listening; the socket is closed at once by the
        /// using declaration.
        /// </summary>
        private static bool CanConnect(int port)
        {
            try
            {
                using TcpClient client = new("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Polls every 50 ms and fails the test through Assert once the limit has passed, so the
        /// worst case is about the limit plus one sleep.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "timed out waiting");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Runs on the server's main thread, where all entity code runs.
        /// </summary>
        public static T OnMain<T>(Func<T> func)
        {
            // Wraps the synchronous function in an ETTask, so exceptions take the same path to the
            // caller as in OnMainAsync.
            return OnMainAsync(async () =>
            {
                await ETTask.CompletedTask;
                return func();
            });
        }

        public static T OnMainAsync<T>(Func<ETTask<T>> func)
        {
            TaskCompletionSource<T> result = new();
            // Coroutine starts the ETTask without awaiting it; the outcome reaches the blocked
            // caller only through the TaskCompletionSource.
            ThreadSynchronizationContext.Instance.Post(() => Run(func, result).Coroutine());
            Assert.True(result.Task.Wait(30000), "main thread did not answer");
            // If the function threw, Result rethrows it wrapped in an AggregateException.
            return result.Task.Result;
        }

        private static async ETTask Run<T>(Func<ETTask<T>> func, TaskCompletionSource<T> result)
        {
            try
            {
                result.SetResult(await func());
            }
            catch (Exception e)
            {
                result.SetException(e);
            }
        }

        public static Scene GetScene(SceneType type)
        {
            // First throws InvalidOperationException when no child scene has the type.
            return Root.Instance.Scene.Children.Values.OfType<Scene>().First(s => s.SceneType == type);
        }

        /// <summary>
        /// Waits for a line of the battle server stand-in's log that starts with the text.
        /// </summary>
        public string WaitBattleLog(string start, int milliseconds = 10000)
        {
            string found = null;
            WaitUntil(() =>
            {
                lock (this.battleLog)
                {
                    // The log is never cleared, so a matching line from an earlier test also
                    // satisfies the wait; CountBattleLog before and after an action tells new
                    // lines from old.
                    found = this.battleLog.FirstOrDefault(l => l.StartsWith(start));
                    return found != null;
                }
            }, milliseconds);
            return found;
        }

        public int CountBattleLog(string start)
        {
            lock (this.battleLog)
            {
                return this.battleLog.Count(l => l.StartsWith(start));
            }
        }

        public void SendBattleEvent(string eventType, string json)
        {
            // One event per line: type, a space, then the JSON.
            this.battle.StandardInput.WriteLine($"{eventType} {json}");
            // Flushing pushes the line to the process now instead of leaving it in the writer's
            // buffer.
            this.battle.StandardInput.Flush();
        }

        public void Dispose()
        {
            // Only the helper processes are killed; the server thread is a background thread and
            // ends with the test host.
            this.battle.Kill();
            this.mongo.Kill();
        }
    }

    /// <summary>
    /// Tests marked with this collection share one fixture instance, so the processes start once,
    /// and xUnit does not run tests of the same collection in parallel.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// A client on the outer frame: 4-byte little-endian length, 2-byte opcode, JSON.
    /// </summary>
    public class Client : IDisposable
    {
        private readonly TcpClient tcp;
        private readonly NetworkStream stream;
        /// <summary>
        /// Pending calls keyed by RpcId; the reader thread removes and completes them.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<IResponse>> calls = new();
        private int rpcId;

        public BlockingCollection<object> Messages { get; } = new();
        public bool Closed { get; private set; }

        /// <summary>
        /// With a target, the connection goes through the router, which is first told the target.
        /// </summary>
        public Client(int port, string routerTarget = null)
        {
            this.tcp = new TcpClient("127.0.0.1", port);
            this.stream = this.tcp.GetStream();
            if (routerTarget != null)
            {
                byte[] text = Encoding.UTF8.GetBytes(routerTarget);
                // Before any frame, the router is sent a 4-byte length followed by the UTF-8
                // target text.
                this.stream.Write(BitConverter.GetBytes(text.Length));
                this.stream.Write(text);
            }
            new Thread(this.Read) { IsBackground = true }.Start();
        }

        private void Read()
        {
            try
            {
                byte[] length = new byte[4];
                while (true)
                {
                    // ReadExactly throws once the peer closes, which ends the loop through the
                    // catch and marks the client closed.
                    this.stream.ReadExactly(length);
                    byte[] body = new byte[BitConverter.ToInt32(length)];
                    this.stream.ReadExactly(body);
                    (_, object message) = MessageSerializer.Decode(body, false);
                    // Only responses matching a pending call complete it; any other message,
                    // including a response with an unknown RpcId, is queued in Messages.
                    if (message is IResponse response && this.calls.TryRemove(response.RpcId, out var call))
                    {
                        call.SetResult(response);
                        continue;
                    }
                    this.Messages.Add(message);
                }
            }
            catch (Exception)
            {
                this.Closed = true;
            }
        }

        public void Send(IMessage message)
        {
            this.stream.Write(MessageSerializer.Encode(0, message, false));
        }

        public T Call<T>(IRequest request) where T : IResponse
        {
            // The counter starts at zero, so the first call gets RpcId 1.
            request.RpcId = Interlocked.Increment(ref this.rpcId);
            TaskCompletionSource<IResponse> call = new();
            // Registered before sending, so a fast reply cannot reach the reader before its entry
            // exists.
            this.calls[request.RpcId] = call;
            this.Send(request);
            Assert.True(call.Task.Wait(15000), $"no answer to {request.GetType().Name}");
            // Throws InvalidCastException if the reply is a different response type.
            return (T)call.Task.Result;
        }

        public T Receive<T>(int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Each take waits only for the remaining time: with 10000 ms allowed and 4000 spent,
            // the next take waits at most 6000 ms. Messages of other types are dropped.
            while (this.Messages.TryTake(out object message, Math.Max(0, milliseconds - (int)watch.ElapsedMilliseconds)))
            {
                if (message is T t)
                {
                    return t;
                }
            }
            throw new TimeoutException($"no {typeof(T).Name}");
        }

        public void Dispose()
        {
            this.tcp.Close();
        }
    }

    /// <summary>
    /// The client's way in: realm login, game login, a character created and bound.
    /// </summary>
    public class PlayerClient
    {
        public R2C_Login Login;
        public Client Game;
        public G2C_LoginGame GameLogin;
        public G2C_CreatePlayer Created;
        public G2C_BindPlayer Bound;

        /// <summary>
        /// Throws if the created player's id text is not a valid long.
        /// </summary>
        public long PlayerId => long.Parse(this.Created.Player.id);
        public long InstanceId => this.Bound.Player.instanceId;

        /// <summary>
        /// "a" plus 12 hex digits of a new GUID gives a 13-character account name unique per test.
        /// </summary>
        public static string NewAccount() => "a" + Guid.NewGuid().ToString("N")[..12];

        public static R2C_Login RealmLogin(string account, string password = "secret")
        {
            using Client realm = new(ServerFixture.RealmPort);
            return realm.Call<R2C_Login>(new C2R_Login { Account = account, Password = password });
        }

        public static PlayerClient LoginGame(string account)
        {
            PlayerClient player = new() { Login = RealmLogin(account), Game = new Client(ServerFixture.GamePort) };
            player.GameLogin = player.Game.Call<G2C_LoginGame>(new C2G_LoginGame { Token = player.Login.Token, UserId = player.Login.UserId });
            Assert.Equal(0, player.GameLogin.Error);
            return player;
        }

        public static PlayerClient Bind(string account)
        {
            PlayerClient player = LoginGame(account);
            // The character is named after the account; Sex 0 and Pro 1 are fixed values.
            player.Created = player.Game.Call<G2C_CreatePlayer>(new C2G_CreatePlayer { Name = account, Sex = 0, Pro = 1 });
            player.Bound = player.Game.Call<G2C_BindPlayer>(new C2G_BindPlayer { UserId = player.Login.UserId, PlayerId = player.PlayerId });
            Assert.Equal(0, player.Bound.Error);
            return player;
        }

        /// <summary>
        /// Looks up the bound player's map by instance id on the main thread, so Bind must have run
        /// first.
        /// </summary>
        public Map Map => ServerFixture.OnMain(() => ServerFixture.GetScene(SceneType.Game).GetComponent<GameMapComponent>().Get(this.InstanceId));
    }
}
