using System;
using System.Threading;
using HarePoint.Activities.Actions;

namespace Example
{
    public static partial class Program
    {
        /// <summary>
        /// Runs OcrImage on the file's URL, then once more with Url empty, so that the context's
        /// current item is read.
        /// </summary>
        private static void OcrTiff(string file)
        {
            var context = Context();
            context.CurrentItemUrl = Upload(file);
            foreach (string url in new[] { context.CurrentItemUrl, null })
            {
                var action = new OcrImage { __Context = context, Url = url };
                RunWorkflow(action);
                Console.WriteLine("OutputVariable: " + action.OutputVariable);
            }
        }

        /// <summary>
        /// Runs OcrImageCuneiForm. Its checks run here; past them it waits for the proxy that it
        /// starts, which cannot signal it under Mono (named semaphores do not cross processes),
        /// so the example stops waiting after a while.
        /// </summary>
        private static void Ocr(string file, int language)
        {
            var action = new OcrImageCuneiForm { __Context = Context(), Url = Upload(file), Language = language };
            var run = new Thread(() => RunWorkflow(action)) { IsBackground = true };
            run.Start();
            if (!run.Join(TimeSpan.FromSeconds(10)))
                Console.WriteLine("The action is still waiting for its 32-bit proxy; the full run needs Windows.");
            else
                Console.WriteLine("OutputVariable: " + action.OutputVariable);
        }
    }
}
