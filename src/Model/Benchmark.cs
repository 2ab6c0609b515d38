/*
 * Data-free components for benchmark server and client scenes.
 */
namespace ET.Benchmark
{
    public class BenchmarkServerComponent : Entity
    {
    }

    public class BenchmarkClientComponent : Entity
    {
    }
}
