using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Runs one command of the example host and returns what it printed.</summary>
    public static class Host
    {
        /// <summary>The folder of the built tests, which holds the example and its data.</summary>
        public static readonly string Folder = Path.GetDirectoryName(new Uri(typeof(Host).Assembly.CodeBase).LocalPath);

        public static string Run(params string[] args)
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                Example.Program.Run(args);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        public static string TempFile(string name, string content)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllText(path, content);
            return path;
        }
    }
}
