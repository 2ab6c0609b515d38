/*
 * Server-to-server messages with ids from 20001, plus plain response shapes for HTTP endpoints
 * that carry no message id.
 */
using System.Collections.Generic;

namespace ET.Server
{
    [Message(20001)]
    public class R2G_AddUnitsToMap : IActorMessage
    {
        public string OpenId { get; set; }
        public long RoomId { get; set; }
    }

    [Message(20002)]
    public class R2G_AddLevel : IActorMessage
    {
        public string OpenId { get; set; }
        public long RoomId { get; set; }
        public int Likes { get; set; }
    }

    [Message(20003)]
    public class R2G_LoginVerifySuccess : IActorLocationMessage
    {
        public int RpcId { get; set; }
        public string Token { get; set; }
        public long UserId { get; set; }
    }

    public class HttpGetRouterResponse
    {
        /// <summary>
        /// Realms and Routers share their names with the StartSceneConfigCategory lists of
        /// LoginCenter and Process scenes.
        /// </summary>
        public List<string> Realms { get; set; }
        public List<string> Routers { get; set; }
    }

    public class HttpGetVersionResponse
    {
        public long Version { get; set; }
        public string Url { get; set; }
    }

    public class HttpDouyinApiCallbackResponse
    {
        /// <summary>
        /// Error and Message mirror the same-named fields of AResponse.
        /// </summary>
        public int Error { get; set; }
        public string Message { get; set; }
    }
}
