/*
 * Shared error codes; ERR_Success is 0, which is also the default of AResponse.Error.
 */
namespace ET
{
    public static class ErrorCode
    {
        public const int ERR_Success = 0;
        public const int ERR_RpcFail = 100001;
        public const int ERR_NotFoundActor = 100002;
        public const int ERR_ActorTimeout = 100003;
    }
}
