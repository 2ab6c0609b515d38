/*
 * Kinds of scene a process can host; each StartSceneConfig row names one.
 */
namespace ET
{
    public enum SceneType
    {
        Process,
        LoginCenter,
        Game,
        ApiManager,
        Location,
        Robot,
        Benchmark,
        BenchmarkWebsocketClient,
    }
}
