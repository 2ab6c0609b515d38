// A small replacement for the ZeroC Ice runtime (only the members this server calls), for
// development and tests: the application base that loads the properties and owns the communicator.
using System.Collections.Generic;
using System.IO;

namespace Ice
{
    public abstract class Application
    {
        private static Communicator communicator_;

        public static Communicator communicator() => communicator_;

        // Reads key=value lines (# comments and blank lines skipped), runs, and disposes the
        // communicator when run returns.
        public int main(string[] args, string configFile)
        {
            try
            {
                Dictionary<string, string> properties = new();
                foreach (string raw in File.ReadAllLines(configFile))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.Length == 0 || line[0] == '#' || eq < 0)
                    {
                        continue;
                    }
                    properties[line[..eq].Trim()] = line[(eq + 1)..].Trim();
                }
                communicator_ = new Communicator(properties);
                return run(args);
            }
            catch (System.Exception e)
            {
                System.Console.Error.WriteLine(e);
                return 1;
            }
            finally
            {
                communicator_?.Dispose();
            }
        }

        public abstract int run(string[] args);
    }
}
