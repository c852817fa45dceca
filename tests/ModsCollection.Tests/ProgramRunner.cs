/*
 * Starts the built ModsCollection program as a child process, as a user would run it, and returns
 * everything it printed. It points the program's API and BepInEx download addresses at the test
 * server and puts its temp and config folders under the test's root, so a run stays inside that
 * folder. The answers go to stdin in one write and stdin is then closed, so any prompt after them
 * reads end of input.
 */
using System.Diagnostics;
using System.Text;

namespace ModsCollection.Tests
{
    // Runs the ModsCollection apphost as a user would, with its answers on stdin and its settings on this machine.
    static class ProgramRunner
    {
        public static string Run(TestServer server, string root, string answers, string? pathFirst = null)
        {
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ModsCollection"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            start.Environment["MODSCOLLECTION_API_URL"] = server.Url + "api.json";
            start.Environment["MODSCOLLECTION_BEPINEX_URL"] = server.Url + "BepInExPack.zip";
            start.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(root, "tmp")).FullName;
            start.Environment["XDG_CONFIG_HOME"] = Directory.CreateDirectory(Path.Combine(root, "config")).FullName;
            if (pathFirst != null)
            {
                // The ':' separator is the Unix PATH form, so programs in pathFirst are found
                // before any others of the same name.
                start.Environment["PATH"] = pathFirst + ":" + start.Environment["PATH"];
            }

            using var process = Process.Start(start)!;
            // Reading starts before the answers are written, so the child cannot block on a full
            // stdout pipe while this side is still writing or waiting.
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardInput.Write(answers);
            process.StandardInput.Close();
            // 60000 ms is one minute; after that the whole process tree is killed, and the test
            // sees whatever had been printed by then.
            if (!process.WaitForExit(60000))
            {
                process.Kill(true);
            }
            return output.Result;
        }
    }
}
