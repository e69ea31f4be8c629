/*
 * Runs SnippetCmdRuntime as a child process on generated .exs files and checks its console output.
 * Answers to the runtime's prompts are written to standard input ahead of time. Standard input is
 * then closed, and the whole output is read and searched for markers, prompts and messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using WriteExample;
using Xunit;

namespace SnippetEngine.Tests
{
    /// <summary>
    /// Startet SnippetCmdRuntime als eigenen Prozess, die Antworten kommen über die Standardeingabe.
    /// </summary>
    public class RuntimeTests
    {
        /// <summary>
        /// Closing standard input after writing marks the end of the answers. Reading all output
        /// before WaitForExit avoids blocking on a full output pipe; the process then has 60
        /// seconds to exit.
        /// </summary>
        static string Run(string input, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SnippetCmdRuntime.dll"));
            foreach (string a in args)
                psi.ArgumentList.Add(a);
            using (var p = Process.Start(psi))
            {
                p.StandardInput.Write(input);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                return output;
            }
        }

        static string ExampleProgram()
        {
            // A fresh GUID in the name keeps each test's file apart in the shared temp directory.
            string path = Path.Combine(Path.GetTempPath(), "snippet-beispiel-" + Guid.NewGuid() + ".exs");
            Program.WriteProgram(path);
            return path;
        }

        /// <summary>
        /// Escaping the text makes characters such as "." match literally.
        /// </summary>
        static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        [Fact]
        public void RunsTheExampleAndPrintsItsMessagesAndSummary()
        {
            // The answer 42 is above 10, so the "größer" branch runs, then the sub-sheet.
            string output = Run("42\n\n", ExampleProgram());

            int run = output.IndexOf("====Ausführen====");
            int end = output.IndexOf("====Ende====");
            int summary = output.IndexOf("====Ergebnis:===");
            // The run start, end and result markers must appear in this order.
            Assert.True(run >= 0 && run < end && end < summary);
            Assert.Equal(1, Count(output, "Es wird ein Wert für n erwartet:"));
            // je einmal während des Laufs und einmal in der Zusammenfassung
            Assert.Equal(2, Count(output, "n ist größer als 10."));
            Assert.Equal(2, Count(output, "Hallo aus dem Unterblatt."));
            Assert.DoesNotContain("höchstens", output);
            Assert.True(output.IndexOf("Hallo aus dem Unterblatt.") > output.IndexOf("n ist größer als 10."));
        }

        [Fact]
        public void AnswersBecomeLongDoubleBoolOrTextAndAreAskedOncePerName()
        {
            var sw = new SheetWriter();
            sw.Start(1);
            // The second arg(l) is not asked again: it reuses 42, so $$l becomes 42 + 42 = 84.
            sw.Calc(new long[] { 2 }, 3, "$$l = arg(l)", "$$d = arg(d)", "$$b = arg(b)", "$$t = arg(t)", "$$l = $$l + arg(l)");
            // 84 / 16 gibt als long 5, als double 5.25; 1000 / 16 als double 62.5
            sw.If("($$l / 16) == 5", new long[] { 4 }, 5);
            // "1e3" is read as the double 1000, so 1000 / 16 = 62.5 passes > 62.
            sw.If("($$d / 16) > 62", new long[] { 6 }, 7);
            sw.If("$$b", new long[] { 8 }, 9);
            sw.If("$$t == abc", new long[] { 10 }, 11);
            sw.Message(new long[] { 12 }, 13, "", "alles richtig");
            sw.Exit(14);
            for (long w = 1; w < 14; w += 2)
                sw.Wire(w, w + 1);
            var linker = new SnippetLinker();
            linker.BindExecutableByteCode(Helpers.Compile(sw.ToBytes("Typen", true)));
            string path = Path.Combine(Path.GetTempPath(), "snippet-typen-" + Guid.NewGuid() + ".exs");
            linker.LinkProject(path);

            // The answers cover l, d, b and t in order of their first use.
            string output = Run("42\n1e3\ntrue\nabc\n\n", path);

            Assert.Equal(1, Count(output, "Es wird ein Wert für l erwartet:"));
            // "alles richtig" appears only if all four If blocks pass; it counts twice, once
            // during the run and once in the summary.
            Assert.Equal(2, Count(output, "alles richtig"));
        }

        [Fact]
        public void AnswersGivenBeforeThePathAreNotAskedFor()
        {
            // "n=42" before the path answers n in advance, so no prompt appears.
            string output = Run("\n", "n=42", ExampleProgram());

            Assert.DoesNotContain("erwartet", output);
            Assert.Contains("n ist größer als 10.", output);
        }

        [Fact]
        public void NoArgumentOrAMissingFileEndsWithTheErrorMessages()
        {
            // Without arguments the runtime prints both error lines.
            string none = Run("");
            Assert.Contains("Fehler: Es wurde keine Datei übergeben!", none);
            Assert.Contains("Der letzte Parameter muss immer der Pfad auf eine gültige *.exs-Datei sein.", none);

            string missing = Run("", Path.Combine(Path.GetTempPath(), "gibt-es-nicht.exs"));
            Assert.Contains("Fehler: Die auszuführende Datei existiert nicht!", missing);
            // A missing file stops the runtime before the run section starts.
            Assert.DoesNotContain("====Ausführen====", missing);
        }
    }
}
