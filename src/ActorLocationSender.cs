/*
 * Lifecycle hooks for ActorLocationSender: Awake stamps the current server time as the last
 * send/receive time and zeroes ActorId and Error, and Destroy logs the id and resets all three
 * fields to zero.
 */
namespace ET.Server
{
	[ObjectSystem]
	public class ActorLocationSenderAwakeSystem : AwakeSystem<ActorLocationSender>
	{
		protected override void Awake(ActorLocationSender self)
		{
			self.LastSendOrRecvTime = TimeHelper.ServerNow();
			self.ActorId = 0;
			self.Error = 0;
		}
	}
	
	[ObjectSystem]
	public class ActorLocationSenderDestroySystem : DestroySystem<ActorLocationSender>
	{
		protected override void Destroy(ActorLocationSender self)
		{
			Log.Debug($"actor location remove: {self.Id}");
			self.LastSendOrRecvTime = 0;
			self.ActorId = default;
			self.Error = 0;
		}
	}
}
