// Stand-in for the native file panel (SFB.StandaloneFileBrowser of Standalone File Browser): the panel
// asks on the console and takes the next input line as the one chosen path; an empty line cancels.
using System;

namespace SFB
{
    public static class StandaloneFileBrowser
    {
        static Action<string[]> waiting;

        public static void OpenFilePanelAsync(string title, string directory, string extension, bool multiselect, Action<string[]> cb)
        {
            Console.WriteLine($"{title} ({extension}): type a path, or an empty line to cancel");
            waiting = cb;
        }

        /// <summary>Stand-in's own: hands an input line to the open panel; false when none is open.</summary>
        public static bool Answer(string line)
        {
            var cb = waiting;
            if (cb == null) return false;
            waiting = null;
            line = line.Trim();
            cb(line.Length == 0 ? new string[0] : new[] { line });
            return true;
        }
    }
}
