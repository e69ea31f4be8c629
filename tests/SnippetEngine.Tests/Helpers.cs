/*
 * Shared helpers that compile sheet bytes, build a minimal Start→message→Exit sheet and run
 * bytecode while collecting its output. Tests run sequentially because $$ variables and external
 * functions are shared process-wide.
 */
using System.Collections.Generic;
using SnippetEngine;
using Xunit;

// Ausdrücke teilen sich $$-Variablen und externe Funktionen prozessweit.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SnippetEngine.Tests
{
    static class Helpers
    {
        /// <summary>
        /// Returns null when the sheet does not compile. Each reported position goes into log when
        /// one is given.
        /// </summary>
        public static ExecutableByteCode Compile(byte[] sheet, List<CompilationErrorPosition> log = null)
        {
            return SnippetCompilerEngine.CompileSnippSheet(sheet, (message, position) =>
            {
                if (log != null) log.Add(position);
                return new CompilationDelegateResult();
            });
        }

        /// <summary>
        /// Start -> Meldung -> Exit.
        /// </summary>
        public static byte[] MessageSheet(string title, bool mainSheet, string message)
        {
            var sw = new WriteExample.SheetWriter();
            sw.Start(1);
            sw.Message(new long[] { 2 }, 3, "", message);
            sw.Exit(4);
            // Output 1 goes to the message input 2, and the message output 3 goes to Exit input 4.
            sw.Wire(1, 2); sw.Wire(3, 4);
            return sw.ToBytes(title, mainSheet);
        }

        public static List<string> Run(ExecutableByteCode code, ExecutableByteCode.RequireDataDelegate requireData = null)
        {
            var output = new List<string>();
            // Without a resolver every requested name gives null, so jumps find no sheet.
            code.Execute(o => { output.Add(o.ToString()); return true; }, requireData ?? (name => null));
            return output;
        }
    }
}
