/*
 * Compiles hand-wired sheets and checks the compiler log and the messages each sheet produces when
 * run. The cases cover wire-node merging, miswired or unconnected plugs and expression errors.
 * They also cover IfElse branching, loops through a wire back into earlier blocks, a false If and
 * jumps to other sheets. Every sheet is built with SheetWriter and compiled through
 * Helpers.Compile.
 */
using System.Collections.Generic;
using System.Linq;
using WriteExample;
using Xunit;
using ErrorType = SnippetEngine.CompilationErrorPosition.CompilationErrorType;

namespace SnippetEngine.Tests
{
    /// <summary>
    /// Blätter kompilieren (CompileSnippSheet) und den Bytecode ausführen.
    /// </summary>
    public class SheetTests
    {
        [Fact]
        public void CompilesASheetMergesWireNodesAndLogsEachStep()
        {
            var sw = new SheetWriter();
            sw.Start(1);
            sw.Message(new long[] { 2 }, 3, "Titel", "Hallo");
            sw.Exit(4);
            // ein Knoten 50 zwischen den Enden wird beim Kompilieren entfernt
            sw.Wire(1, 50, 2);
            sw.Wire(3, 4);
            var log = new List<CompilationErrorPosition>();

            // The log collects every compiler report, including ones that are not errors.
            ExecutableByteCode code = Helpers.Compile(sw.ToBytes("Blatt", true), log);

            Assert.Equal("Blatt", code.Title);
            Assert.True(code.isMainSheet);
            // The intermediate node 50 is removed and reported with ID 1.
            Assert.Contains(log, p => p.Raison == "SnippSheet normalize removes" && p.ID == 1);
            // A successful compile ends its log with "compile done".
            Assert.Equal("compile done", log.Last().Raison);
            Assert.All(log, p => Assert.Equal(ErrorType.NoError, p.compilationErrorType));
            Assert.Equal(new[] { "Hallo" }, Helpers.Run(code));
        }

        [Fact]
        public void WiringErrorsAreCritical()
        {
            // der zweite Eingang von A hängt am Eingang von B
            var sheet = new SheetWriter();
            sheet.Start(1);
            sheet.Message(new long[] { 2, 10 }, 3, "", "A");
            sheet.Message(new long[] { 5 }, 6, "", "B");
            sheet.Exit(4, 7);
            // Wire (10, 5) joins A's second input to B's input, which the compiler rejects.
            sheet.Wire(1, 2); sheet.Wire(3, 4); sheet.Wire(6, 7); sheet.Wire(10, 5);
            var log = new List<CompilationErrorPosition>();

            // A critical wiring error makes compilation return null.
            Assert.Null(Helpers.Compile(sheet.ToBytes("Blatt", true), log));
            Assert.Contains(log, p => p.Raison == "Two inbox plugs are connected");

            // der Else-Ausgang 4 des If/Else hängt an keinem Draht
            var open = new SheetWriter();
            open.Start(1);
            open.IfElse("1 < 2", new long[] { 2 }, 3, 4);
            open.Message(new long[] { 5 }, 6, "", "THEN");
            open.Exit(7);
            open.Wire(1, 2); open.Wire(3, 5); open.Wire(6, 7);
            log.Clear();

            Assert.Null(Helpers.Compile(open.ToBytes("Blatt", true), log));
            Assert.Contains(log, p => p.Raison == "outbox empty");

            // erster Eingang 10 offen, der zweite verdrahtet, der Ausgang 3 offen
            var message = new SheetWriter();
            message.Start(1);
            // Only the second input is wired here; input 10 and output 3 are left open.
            message.Message(new long[] { 10, 2 }, 3, "", "M");
            message.Wire(1, 2);
            log.Clear();

            Assert.Null(Helpers.Compile(message.ToBytes("Blatt", true), log));
            Assert.Contains(log, p => p.Raison == "outbox empty");
        }

        [Fact]
        public void AnExpressionThatDoesNotCompileStopsCompilation()
        {
            var sw = new SheetWriter();
            sw.Start(1);
            // A Calc line with an unclosed bracket makes the whole sheet fail, with the error
            // typed as ExpressionCompilation.
            sw.Calc(new long[] { 2 }, 3, "$$a = (1 + 2");
            sw.Exit(4);
            sw.Wire(1, 2); sw.Wire(3, 4);
            var log = new List<CompilationErrorPosition>();

            Assert.Null(Helpers.Compile(sw.ToBytes("Blatt", true), log));
            Assert.Contains(log, p => p.compilationErrorType == ErrorType.ExpressionCompilation);
        }

        /// <summary>
        /// Start -> IfElse: Plug 1 -> "THEN", Plug 2 -> "ELSE", beide -> Exit.
        /// </summary>
        [Theory]
        [InlineData("1 < 2", "THEN")]
        [InlineData("2 < 1", "ELSE")]
        public void IfElseTakesPlugOneWhenTrueAndPlugTwoWhenFalse(string condition, string expected)
        {
            var sw = new SheetWriter();
            sw.Start(1);
            sw.IfElse(condition, new long[] { 2 }, 3, 4);
            sw.Message(new long[] { 5 }, 6, "", "THEN");
            sw.Message(new long[] { 7 }, 8, "", "ELSE");
            sw.Exit(9, 10);
            // Plug 3 is the true output and plug 4 the false output.
            sw.Wire(1, 2); sw.Wire(3, 5); sw.Wire(4, 7); sw.Wire(6, 9); sw.Wire(8, 10);

            Assert.Equal(new[] { expected }, Helpers.Run(Helpers.Compile(sw.ToBytes("Blatt", true))));
        }

        [Fact]
        public void AWireBackIntoWrittenCodeLoops()
        {
            ExpressionClass.ResetGlobals();
            var sw = new SheetWriter();
            sw.Start(1);
            sw.Calc(new long[] { 2 }, 3, "$$i = 0");
            // The second input 9 receives the wire from the increment's output 11, closing the
            // loop.
            sw.IfElse("$$i < 3", new long[] { 4, 9 }, 5, 6);
            sw.Message(new long[] { 7 }, 8, "", "tick");
            sw.Calc(new long[] { 10 }, 11, "$$i = $$i + 1");
            sw.Exit(12);
            sw.Wire(1, 2); sw.Wire(3, 4); sw.Wire(5, 7); sw.Wire(8, 10); sw.Wire(11, 9); sw.Wire(6, 12);

            // $$i goes 0, 1, 2 with a tick each time; at 3 the false output 6 leads to Exit.
            Assert.Equal(new[] { "tick", "tick", "tick" }, Helpers.Run(Helpers.Compile(sw.ToBytes("Blatt", true))));
        }

        [Fact]
        public void AFalseIfEndsTheRun()
        {
            var sw = new SheetWriter();
            sw.Start(1);
            sw.Message(new long[] { 2 }, 3, "", "vorher");
            // A false If has no other output, so the run stops and "nachher" is never printed.
            sw.If("1 > 2", new long[] { 4 }, 5);
            sw.Message(new long[] { 6 }, 7, "", "nachher");
            sw.Exit(8);
            sw.Wire(1, 2); sw.Wire(3, 4); sw.Wire(5, 6); sw.Wire(7, 8);

            Assert.Equal(new[] { "vorher" }, Helpers.Run(Helpers.Compile(sw.ToBytes("Blatt", true))));
        }

        [Fact]
        public void AJumpRunsTheSheetOfThatTitleOrReportsItMissing()
        {
            ExecutableByteCode unter = Helpers.Compile(Helpers.MessageSheet("Unter", false, "im Unterblatt"));
            var sw = new SheetWriter();
            sw.Start(1);
            sw.Jump(new long[] { 2 }, 3, "Unter");
            sw.Message(new long[] { 4 }, 5, "", "zurück");
            sw.Exit(6);
            sw.Wire(1, 2); sw.Wire(3, 4); sw.Wire(5, 6);
            ExecutableByteCode main = Helpers.Compile(sw.ToBytes("Haupt", true));
            var asked = new List<string>();

            // The resolver is asked exactly once, for "sh:Unter", and the sub-sheet's message
            // comes before "zurück".
            Assert.Equal(new[] { "im Unterblatt", "zurück" }, Helpers.Run(main, name => { asked.Add(name); return name == "sh:Unter" ? unter : null; }));
            Assert.Equal(new[] { "sh:Unter" }, asked);
            // Without a resolver the jump prints a not-found message and the run continues after
            // it.
            Assert.Equal(new[] { "!!!Sprung: Unter nicht gefunden!", "zurück" }, Helpers.Run(main));
        }
    }
}
