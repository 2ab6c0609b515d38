/*
 * Serves HTTP for one scene. On awake, the component collects the [HttpHandler] classes whose
 * scene type matches its domain scene, keys them by path, starts an HttpListener on the given
 * prefix and loops accepting requests. Each request runs in its own coroutine and is dispatched by
 * exact URL path, with 404 for an unknown path and 500 when a handler throws. HttpHelper reads
 * request bodies as text and writes JSON replies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;

namespace ET
{
    public class HttpHandlerAttribute : BaseAttribute
    {
        public SceneType SceneType { get; }
        public string Path { get; }

        public HttpHandlerAttribute(SceneType sceneType, string path)
        {
            this.SceneType = sceneType;
            this.Path = path;
        }
    }

    public interface IHttpHandler
    {
        ETTask Handle(Entity domain, HttpListenerContext context);
    }

    public class HttpComponent : Entity
    {
        public HttpListener Listener;
        public Dictionary<string, IHttpHandler> Handlers = new();
    }

    [FriendOf(typeof(HttpComponent))]
    public static class HttpComponentSystem
    {
        public class HttpComponentAwakeSystem : AwakeSystem<HttpComponent, string>
        {
            protected override void Awake(HttpComponent self, string prefix)
            {
                SceneType sceneType = self.DomainScene().SceneType;
                foreach (Type type in EventSystem.Instance.GetTypes(typeof(HttpHandlerAttribute)))
                {
                    HttpHandlerAttribute attribute = type.GetCustomAttribute<HttpHandlerAttribute>();
                    if (attribute.SceneType == sceneType)
                    {
                        // If two handlers for this scene share a path, the later one in assembly
                        // order replaces the earlier.
                        self.Handlers[attribute.Path] = (IHttpHandler)Activator.CreateInstance(type);
                    }
                }
                self.Listener = new HttpListener();
                self.Listener.Prefixes.Add(prefix);
                self.Listener.Start();
                Log.Info($"http listening on {prefix}");
                self.Accept().Coroutine();
            }
        }

        public class HttpComponentDestroySystem : DestroySystem<HttpComponent>
        {
            protected override void Destroy(HttpComponent self)
            {
                self.Listener.Close();
            }
        }

        private static async ETTask Accept(this HttpComponent self)
        {
            while (!self.IsDisposed)
            {
                HttpListenerContext context = await self.Listener.GetContextAsync();
                // Not awaited, so a slow handler does not hold up accepting the next request.
                self.Handle(context).Coroutine();
            }
        }

        private static async ETTask Handle(this HttpComponent self, HttpListenerContext context)
        {
            // AbsolutePath leaves out the query string, so "/login?x=1" finds the "/login" key;
            // the match is case-sensitive.
            if (!self.Handlers.TryGetValue(context.Request.Url.AbsolutePath, out IHttpHandler handler))
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }
            try
            {
                // Nothing here closes the response on success; HttpHelper.Response does that for
                // handlers that use it.
                await handler.Handle(self.DomainScene(), context);
            }
            catch (Exception e)
            {
                Log.Error(e);
                context.Response.StatusCode = 500;
                context.Response.Close();
            }
        }
    }

    public static class HttpHelper
    {
        public static async ETTask<string> GetBodyParameter(HttpListenerContext context)
        {
            using StreamReader reader = new(context.Request.InputStream, Encoding.UTF8);
            // Decoded as UTF-8 whatever charset the request declares.
            return await reader.ReadToEndAsync();
        }

        public static void Response(HttpListenerContext context, object response)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response));
            // Set before writing, since the headers go out with the first body bytes.
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }
}
