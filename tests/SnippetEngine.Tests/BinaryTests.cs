/*
 * Checks that compiled sheets survive saving and loading as bytecode. Also checks that the linker
 * joins them into one .exs program that runs and resolves jumps by title. MainSheet runs Calc, If,
 * a message and a jump to "Unter", and Sub supplies that target. The tests either run the bytecode
 * directly, passing a resolver for "sh:"-prefixed names, or link both sheets and run the resulting
 * SnippetExecutable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WriteExample;
using Xunit;

namespace SnippetEngine.Tests
{
    /// <summary>
    /// Bytecode speichern und laden, Blätter zu einer .exs linken und diese ausführen.
    /// </summary>
    public class BinaryTests
    {
        /// <summary>
        /// Hauptblatt: Calc -> If -> Meldung "Haupt" -> Sprung "Unter" -> Exit; Unterblatt: Meldung "Unter".
        /// </summary>
        static ExecutableByteCode MainSheet()
        {
            var sw = new SheetWriter();
            sw.Start(1);
            sw.Calc(new long[] { 2 }, 3, "$$x = 1 + 1");
            sw.If("$$x == 2", new long[] { 4 }, 5);
            sw.Message(new long[] { 6 }, 7, "", "Haupt");
            sw.Jump(new long[] { 8 }, 9, "Unter");
            sw.Exit(10);
            // Joins outputs to inputs in pairs: (1,2), (3,4), (5,6), (7,8), (9,10).
            for (long w = 1; w < 10; w += 2)
                sw.Wire(w, w + 1);
            return Helpers.Compile(sw.ToBytes("Haupt", true));
        }

        static ExecutableByteCode Sub() => Helpers.Compile(Helpers.MessageSheet("Unter", false, "Unter"));

        static byte[] Saved(ExecutableByteCode code)
        {
            var ms = new MemoryStream();
            code.SaveToStream(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Collects the text of each output the program produces; returning true lets the run go
        /// on.
        /// </summary>
        static List<string> Run(SnippetExecutable exe)
        {
            var output = new List<string>();
            exe.Execute(o => { output.Add(o.ToString()); return true; });
            return output;
        }

        [Fact]
        public void SavedBytecodeLoadsWithCodeResourcesTitleAndMainFlag()
        {
            string file = Path.GetTempFileName();
            MainSheet().SaveToFile(file);

            // Loads the same saved file both by path and from a stream, so both constructors are
            // checked alike.
            foreach (var loaded in new[] { new ExecutableByteCode(file), new ExecutableByteCode(new MemoryStream(File.ReadAllBytes(file))) })
            {
                Assert.Equal("Haupt", loaded.Title);
                Assert.True(loaded.isMainSheet);
                // The jump looks up its target as "sh:" plus the title; the resolver returns null
                // for every other name.
                Assert.Equal(new[] { "Haupt", "Unter" }, Helpers.Run(loaded, name => name == "sh:Unter" ? Sub() : null));
            }
        }

        [Fact]
        public void LoadingRejectsAForeignSignature()
        {
            byte[] data = Saved(Sub());
            // Overwriting the first byte breaks the leading signature, so loading must throw
            // InvalidDataException rather than read on.
            data[0] = (byte)'x';

            Assert.Throws<InvalidDataException>(() => new ExecutableByteCode(new MemoryStream(data)));
        }

        [Fact]
        public void LinksSavedAndCompiledSheetsIntoOneRunnableProgram()
        {
            var linker = new SnippetLinker();
            // Bind accepts raw saved bytes as well as a stream and returns true on success.
            Assert.True(linker.BindExecutableByteCode(Saved(Sub())));
            Assert.True(linker.BindExecutableByteCode(new MemoryStream(Saved(MainSheet()))));
            var ms = new MemoryStream();
            linker.LinkProject(ms);

            Assert.Equal(new[] { "Haupt", "Unter" }, Run(new SnippetExecutable(new MemoryStream(ms.ToArray()))));
        }

        [Fact]
        public void TheLinkerNeedsExactlyOneMainSheet()
        {
            var linker = new SnippetLinker();
            linker.BindExecutableByteCode(Sub());
            // With no main sheet bound, linking throws.
            Assert.Throws<SnippetLinkerException>(() => linker.LinkProject(new MemoryStream()));

            linker = new SnippetLinker();
            Assert.True(linker.BindExecutableByteCode(MainSheet()));
            // A second main sheet is refused with false instead of an exception.
            Assert.False(linker.BindExecutableByteCode(MainSheet()));
        }

        [Fact]
        public void ALinkedProgramRunsFromItsFileAndFindsSheetsByTitle()
        {
            var file = new FileInfo(Path.GetTempFileName());
            var linker = new SnippetLinker();
            linker.BindExecutableByteCode(MainSheet());
            linker.BindExecutableByteCode(Sub());
            linker.LinkProject(file);

            var exe = new SnippetExecutable(file);

            Assert.Equal(new[] { "Haupt", "Unter" }, Run(exe));
            // Inside a linked program, sheets are found by "sh:" plus their title; the bare title
            // gives null.
            Assert.Equal("Unter", ((ExecutableByteCode)exe.RequireData("sh:Unter")).Title);
            Assert.Null(exe.RequireData("Unter"));
        }
    }
}
