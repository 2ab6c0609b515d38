/*
 * Routes a message read from a client connection. Responses complete the session's pending calls.
 * Location-addressed requests and messages are forwarded to the unit whose id is the session's
 * player id. Other plain messages go to the session message handlers. Actor requests and messages
 * that are not location-addressed are discarded on this path.
 */
using System;

namespace ET.Server
{
    [Event(SceneType.Process)]
    public class NetServerComponentOnReadEvent : AEvent<NetServerComponentOnRead>
    {
        protected override async ETTask Run(Scene scene, NetServerComponentOnRead args)
        {
            Session session = args.Session;
            object message = args.Message;
            
            switch (message)
            {
                case IResponse response:
                    session.OnResponse(response);
                    break;
                default:
                    switch (message)
                    {
                        case IActorLocationRequest actorLocationRequest: // gate session收到actor rpc请求消息，先向actor 发送rpc请求，再将请求结果返回客户端
                        {
                            // This requires a SessionPlayerComponent on the session, whose player
                            // id serves as the unit id for the location lookup.
                            long unitId = session.GetComponent<SessionPlayerComponent>().PlayerId;
                            int rpcId = actorLocationRequest.RpcId;
                            long instanceId = session.InstanceId;
                            IResponse iResponse= await ActorLocationSenderComponent.Instance.Call(unitId, actorLocationRequest);
                            // The rpcId is captured before the call and written back, so the
                            // response carries the id from the client's original request.
                            iResponse.RpcId = rpcId;
                            // session可能已经断开了，所以这里需要判断
                            if (session.InstanceId == instanceId)
                            {
                                session.Send(iResponse);
                            }

                            break;
                        }
                        case IActorLocationMessage actorLocationMessage:
                        {
                            long unitId = session.GetComponent<SessionPlayerComponent>().PlayerId;
                            // One-way location messages are sent without waiting for any result.
                            ActorLocationSenderComponent.Instance.Send(unitId, actorLocationMessage);
                            break;
                        }
                        case IActorRequest:
                            break;
                        case IActorMessage:
                            break;
                        default:
                        {
                            // 非ActorLocation消息
                            MessageDispatcherComponent.Instance.Handle(session, message);
                            break;
                        }
                    }
                    break;
            }
            await ETTask.CompletedTask;
        }
    }
}
