/*
 * Builds a two-sheet example program in memory and writes it to an .exs file. SheetWriter produces
 * the raw bytes for each sheet. SnippetCompilerEngine turns each sheet into bytecode.
 * SnippetLinker collects the results and writes them out. The main sheet asks for n, prints one of
 * two messages depending on n, then jumps to the sub-sheet by its title.
 */
using System;
using SnippetEngine;

namespace WriteExample
{
    /// <summary>
    /// Beispiel: schreibt ein Hauptblatt und ein Unterblatt, kompiliert beide und linkt sie zu einer
    /// .exs-Datei, die SnippetCmdRuntime ausführt.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Start -> Calc "$$n = arg(n)" -> IfElse "$$n > 10": Plug 1 und Plug 2 je eine Meldung,
        /// beide weiter in den Sprung zum Unterblatt -> Exit.
        /// </summary>
        public static byte[] Hauptblatt()
        {
            // Every wire ID pairs an output plug with the input plug of the same wire below: 1→2,
            // 3→4, true 5→7, false 6→9, 8 and 10→11 and 12, 13→14.
            var sw = new SheetWriter();
            sw.Start(1);
            sw.Calc(new long[] { 2 }, 3, "$$n = arg(n)");
            sw.IfElse("$$n > 10", new long[] { 4 }, 5, 6);
            sw.Message(new long[] { 7 }, 8, "Groß", "n ist größer als 10.");
            sw.Message(new long[] { 9 }, 10, "Klein", "n ist höchstens 10.");
            // The title must equal the one the sub-sheet is saved under, "Unterblatt", for the
            // jump to find it after linking.
            sw.Jump(new long[] { 11, 12 }, 13, "Unterblatt");
            sw.Exit(14);
            sw.Wire(1, 2); sw.Wire(3, 4); sw.Wire(5, 7); sw.Wire(6, 9);
            sw.Wire(8, 11); sw.Wire(10, 12); sw.Wire(13, 14);
            // Only this sheet passes true for the main flag; the linker is given exactly one main
            // sheet.
            return sw.ToBytes("Hauptblatt", true);
        }

        public static byte[] Unterblatt()
        {
            var sw = new SheetWriter();
            sw.Start(1);
            sw.Message(new long[] { 2 }, 3, "Gruß", "Hallo aus dem Unterblatt.");
            sw.Exit(4);
            sw.Wire(1, 2); sw.Wire(3, 4);
            return sw.ToBytes("Unterblatt", false);
        }

        public static void WriteProgram(string path)
        {
            var linker = new SnippetLinker();
            foreach (byte[] sheet in new[] { Hauptblatt(), Unterblatt() })
            {
                // The callback prints each compiler report and returns a default result; a null
                // result means the sheet did not compile.
                ExecutableByteCode code = SnippetCompilerEngine.CompileSnippSheet(sheet, (message, position) =>
                {
                    Console.WriteLine(message);
                    return new CompilationDelegateResult();
                });
                if (code == null)
                    throw new Exception("Das Blatt konnte nicht kompiliert werden.");
                linker.BindExecutableByteCode(code);
            }
            linker.LinkProject(path);
        }

        static void Main(string[] args)
        {
            // Without an argument the file is written to beispiel.exs in the working directory.
            string path = args.Length > 0 ? args[0] : "beispiel.exs";
            WriteProgram(path);
            Console.WriteLine("Geschrieben: " + path);
        }
    }
}
