/*
 * Makes one ActorLocationSenderComponent reachable through the static Instance and drives a
 * repeated timer that runs ActorLocationSenderComponentSystem.Check on it. Awake registers the
 * timer with a 10 * 1000 interval, and Destroy clears Instance and removes the timer.
 */
using System;

namespace ET.Server
{
	[Invoke(TimerInvokeType.ActorLocationSenderChecker)]
	public class ActorLocationSenderChecker: ATimer<ActorLocationSenderComponent>
	{
		protected override void Run(ActorLocationSenderComponent self)
		{
			try
			{
				ActorLocationSenderComponentSystem.Check(self);
			}
			catch (Exception e)
			{
				// Exceptions from Check are logged with the component id instead of escaping the
				// timer callback.
				Log.Error($"move timer error: {self.Id}\n{e}");
			}
		}
	}
	
	[ObjectSystem]
	public class ActorLocationSenderComponentAwakeSystem: AwakeSystem<ActorLocationSenderComponent>
	{
		protected override void Awake(ActorLocationSenderComponent self)
		{
			ActorLocationSenderComponent.Instance = self;
			self.CheckTimer = TimerComponent.Instance.NewRepeatedTimer(10 * 1000, TimerInvokeType.ActorLocationSenderChecker, self);
		}
	}
	
	[ObjectSystem]
	public class ActorLocationSenderComponentDestroySystem: DestroySystem<ActorLocationSenderComponent>
	{
		protected override void Destroy(ActorLocationSenderComponent self)
		{
			ActorLocationSenderComponent.Instance = null;
			// The null-conditional skips removal when the TimerComponent is already gone, and
			// passing CheckTimer by ref lets Remove write back to the field.
			TimerComponent.Instance?.Remove(ref self.CheckTimer);
		}
	}
}
