/*
 * Message contracts and their wire format. Each class marked [Message] gets a ushort opcode, and
 * once Init has run after EventSystem.Instance exists, MessageSerializer maps opcodes to types
 * both ways and wraps each message's JSON in an opcode and an optional actor id. The read-event
 * structs carry decoded messages to Publish handlers. The helpers build an error reply to an actor
 * request and close a session after a delay.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;

namespace ET
{
    public interface IMessage
    {
    }

    public interface IRequest : IMessage
    {
        int RpcId { get; set; }
    }

    public interface IResponse : IMessage
    {
        int RpcId { get; set; }
        int Error { get; set; }
        string Message { get; set; }
    }

    public interface IActorMessage : IMessage
    {
    }

    public interface IActorRequest : IActorMessage
    {
        int RpcId { get; set; }
    }

    public interface IActorResponse : IResponse
    {
    }

    public interface IActorLocationMessage : IActorRequest
    {
    }

    public interface IActorLocationRequest : IActorRequest
    {
    }

    public interface IActorLocationResponse : IActorResponse
    {
    }

    public class MessageAttribute : BaseAttribute
    {
        public ushort Opcode { get; }

        public MessageAttribute(ushort opcode) => this.Opcode = opcode;
    }

    [Message(1)]
    public class ActorResponse : IActorLocationResponse
    {
        public int RpcId { get; set; }
        public int Error { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Frame bodies: outer ones are a 2-byte opcode and the message's JSON; inner ones put an
    /// 8-byte actor id before that. All little-endian; the 4-byte length in front is the session's.
    /// </summary>
    public static class MessageSerializer
    {
        private static readonly Dictionary<ushort, Type> types = new();
        private static readonly Dictionary<Type, ushort> opcodes = new();

        public static void Init()
        {
            // If two types share an opcode, the later replaces the earlier in types while both
            // stay in opcodes.
            foreach (Type type in EventSystem.Instance.GetTypes(typeof(MessageAttribute)))
            {
                ushort opcode = type.GetCustomAttribute<MessageAttribute>().Opcode;
                types[opcode] = type;
                opcodes[type] = opcode;
            }
        }

        public static byte[] Encode(long actorId, object message, bool inner)
        {
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            // Sizes with 10 bytes of JSON: an outer frame is 4 + 2 + 10 = 16 bytes and an inner
            // one 12 + 2 + 10 = 24.
            int opcodeAt = inner ? 12 : 4;
            byte[] frame = new byte[opcodeAt + 2 + json.Length];
            // The length counts everything after itself, 12 or 20 in those examples, which is
            // exactly the body Decode later receives.
            BitConverter.TryWriteBytes(frame.AsSpan(0), frame.Length - 4);
            if (inner)
            {
                BitConverter.TryWriteBytes(frame.AsSpan(4), actorId);
            }
            // A type that Init never registered throws KeyNotFoundException here.
            BitConverter.TryWriteBytes(frame.AsSpan(opcodeAt), opcodes[message.GetType()]);
            json.CopyTo(frame, opcodeAt + 2);
            return frame;
        }

        public static (long, object) Decode(byte[] body, bool inner)
        {
            int offset = inner ? 8 : 0;
            // For a 20-byte inner body: the actor id is bytes 0–7, the opcode bytes 8–9, and the
            // JSON starts at byte 10 and runs 20 - 8 - 2 = 10 bytes.
            long actorId = inner ? BitConverter.ToInt64(body, 0) : 0;
            // An unknown opcode throws KeyNotFoundException, which ends Session.Read like a
            // dropped connection.
            Type type = types[BitConverter.ToUInt16(body, offset)];
            string json = Encoding.UTF8.GetString(body, offset + 2, body.Length - offset - 2);
            return (actorId, JsonConvert.DeserializeObject(json, type));
        }
    }

    public struct NetServerComponentOnRead
    {
        public Session Session;
        public object Message;
    }

    public struct NetInnerComponentOnRead
    {
        public long ActorId;
        public object Message;
    }

    public static class ActorResponseHelper
    {
        public static IActorResponse CreateResponse(this IActorRequest request, int error)
        {
            // RpcId is copied so the caller can match the reply; Message stays null.
            return new ActorResponse { Error = error, RpcId = request.RpcId };
        }
    }

    public static class DisconnectHelper
    {
        /// <summary>
        /// Gives the last reply a second to leave before the session goes.
        /// </summary>
        public static async ETTask Disconnect(this Session session)
        {
            if (session == null || session.IsDisposed)
            {
                return;
            }
            long instanceId = session.InstanceId;
            await TimerComponent.Instance.WaitAsync(1000);
            // Compared after the wait so that only the same instance seen before it is disposed.
            if (session.InstanceId == instanceId)
            {
                session.Dispose();
            }
        }
    }
}
