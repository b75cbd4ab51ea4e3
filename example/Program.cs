// The example host: does SharePoint's and the workflow engine's part for each job of the
// actions, and the caller's part for the library classes. One command from the arguments, or
// one command a line from standard input, all in this process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Example
{
    public static partial class Program
    {
        public static int Main(string[] args)
        {
            // With arguments, one command runs and its code becomes the exit code. Without them,
            // every input line is run and the exit code is always 0.
            if (args.Length > 0)
                return Run(args);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // A quoted span becomes one word without its quotes, and anything else splits at
                // whitespace: meeting create --subject "Team sync" gives four words, the last
                // being Team sync.
                string[] words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                    .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
                if (words.Length > 0)
                    Run(words);
            }
            return 0;
        }

        public static int Run(params string[] args)
        {
            var words = new List<string>();
            var options = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i++)
            {
                // A "--name value" pair becomes an option wherever it appears, and a repeated name
                // keeps its last value. A final "--name" with nothing after it is kept as a word.
                if (args[i].StartsWith("--") && i + 1 < args.Length)
                    options[args[i].Substring(2)] = args[++i];
                else
                    words.Add(args[i]);
            }
            try
            {
                switch (args[0])
                {
                    // Too few words throw ArgumentOutOfRangeException, which the catch below turns
                    // into exit code 1.
                    case "license": License(words[0], words[1]); break;
                    case "print": Print(words, options); break;
                    case "activate": Activate(words[0], words.Count > 1 ? words[1] : "web"); break;
                    case "ocr-tiff": OcrTiff(words[0]); break;
                    case "ocr": Ocr(words[0], words.Count > 1 ? int.Parse(words[1]) : 0); break;
                    case "meeting": Meeting(words, options); break;
                    case "profile": Profile(words[0], words[1], words[2], words.Count > 3 ? words[3] : null); break;
                    // Code 2 tells an unknown command apart from a failed one, which returns 1.
                    default: Console.WriteLine("Unknown command: " + args[0]); return 2;
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: {0}: {1}", ex.GetType().Name, ex.Message);
                return 1;
            }
        }

        /// <summary>A second application domain over the example's folder.</summary>
        private static AppDomain CreateDomain(string name)
        {
            // The second domain probes the example's own folder, so it can load the same
            // assemblies; CodeBase is a URI, hence LocalPath.
            return AppDomain.CreateDomain(name, null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(new Uri(typeof(Program).Assembly.CodeBase).LocalPath) });
        }

        private static string Option(Dictionary<string, string> options, string name, string fallback)
        {
            string value;
            // The fallback is used only for a missing key; an option given as "" stays "".
            return options.TryGetValue(name, out value) ? value : fallback;
        }
    }
}
