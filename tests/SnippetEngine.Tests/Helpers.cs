using System.Collections.Generic;
using SnippetEngine;
using Xunit;

// Ausdrücke teilen sich $$-Variablen und externe Funktionen prozessweit.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SnippetEngine.Tests
{
    static class Helpers
    {
        public static ExecutableByteCode Compile(byte[] sheet, List<CompilationErrorPosition> log = null)
        {
            return SnippetCompilerEngine.CompileSnippSheet(sheet, (message, position) =>
            {
                if (log != null) log.Add(position);
                return new CompilationDelegateResult();
            });
        }

        public static List<string> Run(ExecutableByteCode code, ExecutableByteCode.RequireDataDelegate requireData = null)
        {
            var output = new List<string>();
            code.Execute(o => { output.Add(o.ToString()); return true; }, requireData ?? (name => null));
            return output;
        }
    }
}
