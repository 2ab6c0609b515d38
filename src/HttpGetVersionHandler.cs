/*
 * Answers a version request with the version number and URL of the first zone 1 record whose
 * Version is above zero. When no such record exists, it creates, saves and returns a default
 * record with version 100. Later requests then read that stored record instead of creating
 * another.
 */
using System;
using System.Net;

namespace ET.Server
{
    [HttpHandler(SceneType.ApiManager, "/get_version")]
    public class HttpGetVersionHandler : IHttpHandler
    {
        public async ETTask Handle(Entity domain, HttpListenerContext context)
        {
            var list = await DBManagerComponent.Instance.GetZoneDB(1).Query<VersionInfo>(d => d.Version > 0L);
            VersionInfo info;

            if (list != null && list.Count > 0)
            {
                info = list[0];
            }
            else
            {
                info = new VersionInfo();
                info.Id = IdGenerater.Instance.GenerateId();
                info.Version = 100;
                info.Url = "https://d.apkpure.com/b/APK/com.tencent.tmgp.sgame?version=latest";

                await DBManagerComponent.Instance.GetZoneDB(1).Save(info);
            }

            HttpGetVersionResponse res = new HttpGetVersionResponse();
            res.Version = info.Version;
            res.Url = info.Url;
            HttpHelper.Response(context, res);

            await ETTask.CompletedTask;
        }
    }
}
