/*
 * Base for request/response location handlers: Handle casts the request and entity, creates an
 * empty Response with its parameterless constructor, and hands Run a reply action that forwards
 * that response.
 */
using System;

namespace ET.Server
{
	[EnableClass]
	public abstract class AMActorLocationRpcHandler<E, Request, Response>: IMActorHandler where E: Entity where Request: class, IActorLocationRequest where Response: class, IActorLocationResponse
	{
		protected abstract ETTask Run(E unit, Request request, Response response, Action reply);
		
		public async ETTask Handle(Entity entity, object actorMessage, Action<IActorResponse> reply)
		{
			Request request = (Request)actorMessage;
			E e = (E)entity;
			var response = (Response)System.Activator.CreateInstance(typeof (Response));
			// The RpcId is captured before Run and stamped onto the response inside the reply
			// action, so the reply always carries the request's id; if Run never invokes reply,
			// nothing is sent.
			int rpcId = request.RpcId;
			
			await Run(e, request, response, () =>
			{
				response.RpcId = rpcId;
				reply(response);
			});
		}
		
		public Type GetRequestType()
		{
			return typeof (Request);
		}
		public Type GetResponseType()
		{
			return typeof (Response);
		}
	}
}
