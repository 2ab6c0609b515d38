/*
 * Dispatches a message from another server process to its target actor in this process. To find
 * the actor, the incoming actor id has its process field replaced with the local process. The
 * original process is kept so responses go back to the sender, directly if it is local or over the
 * inner session otherwise. Responses complete pending calls, requests go to the actor's dispatcher
 * with a reply callback, and one-way messages are dispatched or sent on to a gate client.
 * Exceptions are caught and logged.
 */
using System;

namespace ET.Server
{
    [Event(SceneType.Process)]
    public class NetInnerComponentOnReadEvent: AEvent<NetInnerComponentOnRead>
    {
        [EnableAccessEntiyChild]
        protected override async ETTask Run(Scene scene, NetInnerComponentOnRead args)
        {
            try
            {
                long actorId = args.ActorId;
                object message = args.Message;

                // For example, an id whose process field is 3 arriving at process 1 becomes the
                // same id with process 1, while fromProcess stays 3 for replies.
                InstanceIdStruct instanceIdStruct = new InstanceIdStruct(actorId);
                int fromProcess = instanceIdStruct.Process;
                instanceIdStruct.Process = Options.Instance.Process;
                long realActorId = instanceIdStruct.ToLong();

                // Reply routes by the sender's process. For the same process, the response goes
                // straight to the local sender component; otherwise it is sent with realActorId
                // over the session for fromProcess.
                void Reply(IActorResponse response)
                {
                    if (fromProcess == Options.Instance.Process)
                    {
                        ActorMessageSenderComponent.Instance.RunMessage(realActorId, response);
                    }
                    else
                    {
                        Session replySession = NetInnerComponent.Instance.Get(fromProcess);
                        replySession.Send(realActorId, response);
                    }
                }

                switch (message)
                {
                    case IActorResponse iActorResponse:
                    {
                        // A response completes the waiting call registered under the rewritten
                        // actor id.
                        ActorMessageSenderComponent.Instance.RunMessage(realActorId, iActorResponse);
                        break;
                    }
                    case IActorRequest iActorRequest:
                    {
                        Entity actor = Root.Instance.Get(realActorId);
                        if (actor == null)
                        {
                            // A missing actor still gets an error response created from the
                            // request, so the caller receives an answer.
                            IActorResponse response = iActorRequest.CreateResponse(110313);
                            Reply(response);
                            break;
                        }
                        MailBoxComponent mailBoxComponent = actor.GetComponent<MailBoxComponent>();
                        if (mailBoxComponent == null)
                        {
                            Log.Warning($"actor not found mailbox: {actor.GetType().Name} {realActorId} {iActorRequest}");
                            IActorResponse response = iActorRequest.CreateResponse(110313);
                            Reply(response);
                            return;
                        }
                        switch (mailBoxComponent.MailboxType)
                        {
                            case MailboxType.OrderedMessage:
                            {
                                // Ordered mailboxes take coroutine lock 3 on the actor id, so
                                // requests and messages for one actor are handled one at a time.
                                using (await CoroutineLockComponent.Instance.Wait(3, realActorId))
                                {
                                    // 检查一下process是否存在，这里加锁排队过程中，这个actor有可能会reload,也有可能会移动
                                    if (actor.InstanceId != realActorId)
                                    {
                                        IActorResponse response = iActorRequest.CreateResponse(110313);
                                        Reply(response);
                                        return;
                                    }
                                    await ActorMessageDispatcherComponent.Instance.Handle(actor, iActorRequest, Reply);
                                }

                                break;
                            }
                            case MailboxType.UnOrderedMessage:
                                // Unordered mailboxes dispatch without the lock, so handlers for
                                // one actor may interleave across awaits.
                                await ActorMessageDispatcherComponent.Instance.Handle(actor, iActorRequest, Reply);
                                break;
                            // Any other mailbox type leaves the request without a response.
                            default:
                                break;
                        }

                        break;
                    }
                    case IActorMessage iActorMessage:
                    {
                        Entity actor = Root.Instance.Get(realActorId);
                        // A one-way message to a missing actor is dropped without logging, since
                        // there is no caller to answer.
                        if (actor == null)
                        {
                            break;
                        }
                        MailBoxComponent mailBoxComponent = actor.GetComponent<MailBoxComponent>();
                        if (mailBoxComponent == null)
                        {
                            Log.Error($"actor not found mailbox: {actor.GetType().Name} {realActorId} {iActorMessage}");
                            return;
                        }
                        switch (mailBoxComponent.MailboxType)
                        {
                            case MailboxType.OrderedMessage:
                            {
                                using (await CoroutineLockComponent.Instance.Wait(3, realActorId))
                                {
                                    // 检查一下process是否存在，这里加锁排队过程中，这个actor有可能会reload,也有可能会移动
                                    if (actor.InstanceId != realActorId)
                                    {
                                        // This break leaves the lock scope and skips dispatch when
                                        // the actor was replaced while waiting.
                                        break;
                                    }
                                    await ActorMessageDispatcherComponent.Instance.Handle(actor, iActorMessage);
                                }

                                break;
                            }
                            case MailboxType.UnOrderedMessage:
                                await ActorMessageDispatcherComponent.Instance.Handle(actor, iActorMessage);
                                break;
                            case MailboxType.GateSession:
                            {
                                // A gate session mailbox forwards the message to the connected
                                // client with actor id 0. If the actor is not a Session, nothing
                                // is sent.
                                if (actor is Session gateSession)
                                {
                                    gateSession.Send(0, iActorMessage);
                                }
                                break;
                            }
                            default:
                                break;
                        }

                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"InnerMessageDispatcher error: {args.Message.GetType().Name}\n{e}");
            }
        }
    }
}
