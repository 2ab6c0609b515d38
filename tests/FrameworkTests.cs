/*
 * Exercises framework pieces whose behaviour depends on time or on entity lifetime: session idle
 * checks, token expiry, the location sender checker, repeated timers, entity disposal and
 * coroutine locks. Server state is created and read through OnMain or OnMainAsync so it is touched
 * on the main thread. Meanwhile the test thread sleeps or polls with WaitUntil, whose timeout is
 * in milliseconds. Several tests take many seconds because they wait for real timers.
 */
using System.Collections.Generic;
using ET;
using ET.Server;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class FrameworkTests
    {
        [Fact]
        public void SessionIsKeptWhilePingingAndClosedAfterItStops()
        {
            R2C_Login login = PlayerClient.RealmLogin(PlayerClient.NewAccount());
            // The main thread is held while the client connects and sends, so its login is
            // already waiting when the session is accepted.
            Client game = ServerFixture.OnMain(() =>
            {
                Client client = new(ServerFixture.GamePort);
                client.Send(new C2G_LoginGame { Token = login.Token, UserId = login.UserId });
                return client;
            });
            Assert.Equal(0, game.Receive<G2C_LoginGame>().Error);
            // Eight pings one second apart keep the session open for about eight seconds. After
            // the last one nothing more is sent, and the server must close the session within ten
            // seconds.
            for (int i = 0; i < 8; i++)
            {
                game.Call<G2C_Ping>(new C2G_Ping());
                System.Threading.Thread.Sleep(1000);
            }
            Assert.False(game.Closed);

            ServerFixture.WaitUntil(() => game.Closed, 10000);
        }

        [Fact]
        public void GameTokenIsGoneTwentySecondsAfterAdd()
        {
            Scene game = ServerFixture.OnMain(() => ServerFixture.GetScene(SceneType.Game));
            ServerFixture.OnMain(() =>
            {
                // The token maps to 7. After nineteen seconds it is still there, and within about
                // twenty-two seconds Get answers 0.
                game.GetComponent<GameTokenInfoComponent>().Add("token-a", 7);
                return 0;
            });
            System.Threading.Thread.Sleep(19000);
            Assert.Equal(7, ServerFixture.OnMain(() => game.GetComponent<GameTokenInfoComponent>().Get("token-a")));

            ServerFixture.WaitUntil(() => ServerFixture.OnMain(() => game.GetComponent<GameTokenInfoComponent>().Get("token-a")) == 0, 3000);
        }

        [Fact]
        public void CheckerTimerDropsIdleActorLocationSenders()
        {
            // A sender last active 61 seconds ago must be disposed by the checker within eleven
            // seconds, while one just active must stay.
            ActorLocationSender idle = ServerFixture.OnMain(() => AddSender(ActorLocationSenderComponent.Instance, 42, 61 * 1000));
            ActorLocationSender recent = ServerFixture.OnMain(() => AddSender(ActorLocationSenderComponent.Instance, 43, 0));

            ServerFixture.WaitUntil(() => ServerFixture.OnMain(() => idle.IsDisposed), 11000);
            Assert.False(ServerFixture.OnMain(() => recent.IsDisposed));
        }

        private static ActorLocationSender AddSender(Entity parent, long id, long idleFor)
        {
            ActorLocationSender sender = parent.AddChildWithId<ActorLocationSender>(id);
            // Backdating LastSendOrRecvTime makes the sender look idle for idleFor milliseconds
            // without any waiting.
            sender.LastSendOrRecvTime = TimeHelper.ServerNow() - idleFor;
            return sender;
        }

        [Fact]
        public void RepeatedTimerRepeatsUntilRemoved()
        {
            // A checker timer of its own, on a component that no one else uses.
            ActorLocationSenderComponent component = new();
            // The timer fires every 100 ms on this private component. Each loop adds an idle
            // sender and waits for a tick to dispose it, which shows the timer fires more than
            // once.
            long timer = ServerFixture.OnMain(() => TimerComponent.Instance.NewRepeatedTimer(100, TimerInvokeType.ActorLocationSenderChecker, component));
            for (int i = 0; i < 2; ++i)
            {
                ActorLocationSender sender = ServerFixture.OnMain(() => AddSender(component, i, 61 * 1000));
                ServerFixture.WaitUntil(() => ServerFixture.OnMain(() => sender.IsDisposed), 2000);
            }

            // Remove answers true for a live timer. Afterwards an idle sender survives 400 ms,
            // about four periods, so no tick runs any more.
            Assert.True(ServerFixture.OnMain(() => TimerComponent.Instance.Remove(ref timer)));
            ActorLocationSender kept = ServerFixture.OnMain(() => AddSender(component, 9, 61 * 1000));
            System.Threading.Thread.Sleep(400);
            Assert.False(ServerFixture.OnMain(() => kept.IsDisposed));
        }

        [Fact]
        public void DisposeRunsDestroySystemsAndFreesChildrenAndComponents()
        {
            var (parent, child, component, entity, granted) = ServerFixture.OnMainAsync(async () =>
            {
                Scene root = Root.Instance.Scene;
                // Lock type 100, key 1 is taken here and handed to a LockInfo child, so the second
                // Wait on the same key stays pending until the holder is disposed.
                CoroutineLock held = await CoroutineLockComponent.Instance.Wait(100, 1);
                Entity holder = root.AddChild(new Entity { Id = 777 });
                LockInfo lockInfo = holder.AddChild<LockInfo, long, CoroutineLock>(holder.InstanceId, held);
                MailBoxComponent mailBox = holder.AddComponent<MailBoxComponent, MailboxType>(MailboxType.OrderedMessage);
                long instanceId = holder.InstanceId;
                ETTask<CoroutineLock> next = CoroutineLockComponent.Instance.Wait(100, 1);

                holder.Dispose();

                // LockInfo's destroy system released the lock it held, so the next waiter got it.
                bool nextGranted = next.IsCompleted;
                // The second lock is released at once so that type 100, key 1 is free for later
                // use.
                next.GetResult().Dispose();
                // After Dispose, the holder is gone from the root's children and from the
                // instance-id lookup, and its child and component are disposed too.
                return (root.GetChild<Entity>(777), lockInfo.IsDisposed, mailBox.IsDisposed, Root.Instance.Get(instanceId), nextGranted);
            });

            Assert.Null(parent);
            Assert.True(child);
            Assert.True(component);
            Assert.Null(entity);
            Assert.True(granted);
        }

        [Fact]
        public void CoroutineLockLetsWaitersOfOneKeyInOneAtATimeInOrder()
        {
            List<string> trace = ServerFixture.OnMainAsync(async () =>
            {
                List<string> steps = new();
                async ETTask Hold(string name, long key)
                {
                    using (await CoroutineLockComponent.Instance.Wait(101, key))
                    {
                        steps.Add(name + " in");
                        await TimerComponent.Instance.WaitAsync(50);
                        steps.Add(name + " out");
                    }
                }
                // a, b and c share key 1 and start in that order, while other uses key 2. Each
                // holds its lock across a 50 ms wait.
                ETTask a = Hold("a", 1), b = Hold("b", 1), other = Hold("other", 2), c = Hold("c", 1);
                await ETTaskHelper.WaitAll(new[] { a, b, other, c });
                return steps;
            });

            // Another key is not held up by the first.
            Assert.True(trace.IndexOf("other in") < trace.IndexOf("a out"));
            trace.RemoveAll(step => step.StartsWith("other"));
            // With the key 2 steps removed, the key 1 waiters must enter and leave strictly one
            // after another, in the order they started.
            Assert.Equal(new[] { "a in", "a out", "b in", "b out", "c in", "c out" }, trace);
        }
    }
}
