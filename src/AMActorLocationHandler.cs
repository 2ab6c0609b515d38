/*
 * Base for handlers of one-way location messages: Handle casts the entity and message to the
 * subclass's types and awaits Run. It never calls the reply callback, and the type getters report
 * ActorResponse as the response.
 */
using System;

namespace ET.Server
{
	[EnableClass]
	public abstract class AMActorLocationHandler<E, Message>: IMActorHandler where E: Entity where Message: class, IActorLocationMessage
	{
		protected abstract ETTask Run(E entity, Message message);
		
		public async ETTask Handle(Entity entity, object actorMessage, Action<IActorResponse> reply)
		{
			Message message = (Message)actorMessage;
			E e = (E)entity;
			await this.Run(e, message);
		}
		
		public Type GetRequestType()
		{
			return typeof (Message);
		}
		public Type GetResponseType()
		{
			return typeof (ActorResponse);
		}
	}
}
