/*
 * LockInfo holds a coroutine lock together with a lock instance id. Destroying the LockInfo
 * disposes that lock, so its lifetime bounds the hold, and it also clears the id.
 */
namespace ET.Server
{
	[ObjectSystem]
	public class LockInfoAwakeSystem: AwakeSystem<LockInfo, long, CoroutineLock>
	{
		protected override void Awake(LockInfo self, long lockInstanceId, CoroutineLock coroutineLock)
		{
			self.CoroutineLock = coroutineLock;
			self.LockInstanceId = lockInstanceId;
		}
	}
	
	[ObjectSystem]
	public class LockInfoDestroySystem: DestroySystem<LockInfo>
	{
		protected override void Destroy(LockInfo self)
		{
			self.CoroutineLock.Dispose();
			self.LockInstanceId = 0;
		}
	}
}
