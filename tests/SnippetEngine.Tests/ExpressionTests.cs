/*
 * Compiles expression strings and runs them to check literal typing, operators, variable scopes
 * and byte round trips. It also covers built-in, externally registered and unknown functions. $$
 * variables are process-wide and persist between Run calls until ResetGlobals. The tests that rely
 * on them reset first.
 */
using System;
using System.Globalization;
using System.Linq;
using Xunit;

namespace SnippetEngine.Tests
{
    /// <summary>
    /// Ausdrücke übersetzen und ausführen, mit Variablen und Funktionen.
    /// </summary>
    public class ExpressionTests
    {
        /// <summary>
        /// Fails the test if compilation returns false; syntax errors throw instead, as the bracket
        /// test shows.
        /// </summary>
        static ExpressionClass Compile(string text)
        {
            Assert.True(ExpressionCompiler.CompileExpression(text, out ExpressionClass e));
            return e;
        }

        static object Run(string text) => Compile(text).Execute();

        [Fact]
        public void ArithmeticBracketsAndConstants()
        {
            Assert.Equal(20, Run("(2 + 3) * 4"));
            Assert.Equal(20, Run("((2 + 3) * 4)"));
            Assert.Equal(5, Run("7 - 2"));
            // Two integers divide as integers, so 7 / 2 gives 3.
            Assert.Equal(3, Run("7 / 2"));
            Assert.Equal(1, Run("7 % 3"));
            // A literal too big for an int becomes a long.
            Assert.Equal(5000000000L, Run("5000000000"));
            // der Punkt bleibt Dezimalpunkt, auch wo er Tausender trennt
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Under German culture the comma is the decimal separator; "1.5" must still parse as
            // 1.5.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { Assert.Equal(1.5, Run("1.5")); }
            finally { CultureInfo.CurrentCulture = culture; }
            Assert.Equal(true, Run("true"));
            // Unquoted text that is not a number, bool or operator stays a plain string, spaces
            // included.
            Assert.Equal("Hallo Welt", Run("Hallo Welt"));
            Assert.Equal("", Run("\"\""));
            Assert.Equal("", Run("EMPTY"));
            // Empty text does not compile and returns false rather than throwing.
            Assert.False(ExpressionCompiler.CompileExpression("", out ExpressionClass none));
            Assert.Throws<ExpressionCompilationException>(() => Compile("(1 + 2"));
        }

        [Fact]
        public void Comparisons()
        {
            Assert.Equal(true, Run("3 <= 5"));
            Assert.Equal(false, Run("5 <= 3"));
            Assert.Equal(true, Run("3 <= 3"));
            Assert.Equal(false, Run("3 >= 5"));
            Assert.Equal(true, Run("5 >= 3"));
            Assert.Equal(true, Run("1 < 2"));
            Assert.Equal(false, Run("1 > 2"));
            Assert.Equal(true, Run("abc == abc"));
            Assert.Equal(true, Run("2 != 3"));
        }

        [Fact]
        public void LogicOperators()
        {
            // On bools ^ is exclusive or; on integers it is bitwise, so 5 ^ 3 is 101 ^ 011 = 110,
            // which is 6.
            Assert.Equal(true, Run("true ^ false"));
            Assert.Equal(false, Run("true ^ true"));
            Assert.Equal(6, Run("5 ^ 3"));
            Assert.Equal(false, Run("! true"));
            Assert.Equal(true, Run("true & ! false"));
            // On an integer ! is the bitwise complement: ~5 is -6.
            Assert.Equal(-6, Run("! 5"));
            Assert.Equal(true, Run("false | true"));
            Assert.Equal(2, Run("6 & 3"));
        }

        [Fact]
        public void LocalsLastOneRunAndGlobalsAreSharedUntilReset()
        {
            ExpressionClass.ResetGlobals();
            // wie ein Calc-Block: die Zeilen laufen als ein Ausdruck
            var lines = new ExpressionClass { Code = Compile("$a = 2").Code.Concat(Compile("$$g = $a + 1").Code).ToArray() };
            lines.Execute();
            ExpressionClass local = Compile("$a");
            // A new expression does not see $a from the earlier run: the read gives null and
            // records err_getUnkownVar.
            Assert.Null(local.Execute());
            Assert.Equal(ErrorStats.err_getUnkownVar, local.errors);
            // $$g was set to 2 + 1 = 3 by the joined lines, so this gives 4.
            Assert.Equal(4, Run("$$g + 1"));
            ExpressionClass.ResetGlobals();
            Assert.Null(Run("$$g"));
        }

        [Fact]
        public void CompiledExpressionsSurviveBytesAndNameTheirVariables()
        {
            ExpressionClass.ResetGlobals();
            // The loaded copy runs after $$teil is set to 2, so $$summe becomes 2 + 40 = 42.
            ExpressionClass loaded = ExpressionClass.LoadFromBytes(Compile("$$summe = $$teil + 40").BringToBytes());
            Run("$$teil = 2");
            loaded.Execute();
            Assert.Equal(42, Run("$$summe"));

            ExpressionClass both = Compile("$lokal + $$global");
            // Names come back without their $ or $$ prefix, in order of appearance, filtered by
            // scope.
            Assert.Equal(new[] { "lokal", "global" }, ExpressionCompiler.extractVariables(both, ExpressionCompiler.ExtractVariablesScope.all));
            Assert.Equal(new[] { "lokal" }, ExpressionCompiler.extractVariables(both, ExpressionCompiler.ExtractVariablesScope.local));
            Assert.Equal(new[] { "global" }, ExpressionCompiler.extractVariables(both, ExpressionCompiler.ExtractVariablesScope.global));
        }

        [Fact]
        public void BuiltInAndExternalFunctions()
        {
            Assert.Equal(5, Run("int(4) + 1"));
            Assert.Equal(5000000000L, Run("long(5000000000)"));
            Assert.Equal(true, Run("bool(true)"));
            Assert.Equal("abc", Run("str(abc)"));
            Assert.Equal(DateTime.Today.ToShortDateString(), Run("date()"));

            // Registered as "Doppelt", called as "doppelt" and unregistered as "DOPPELT": function
            // names match regardless of case.
            ExpressionExecutionEngine._RegisterExternalFunction("Doppelt", a => Convert.ToInt32(a[0]) * 2);
            Assert.Equal(42, Run("doppelt(21)"));
            ExpressionExecutionEngine._UnregisterExterrnalFunction("DOPPELT");
            // Once unregistered, the unknown function makes Run throw.
            Assert.Throws<ExpressionCompilationException>(() => Run("doppelt(21)"));
        }

        [Fact]
        public void TheDebugHookDecidesWhatAnUnknownFunctionGives()
        {
            string seen = null;
            // A hook that leaves cancel false only receives the message, and the unknown function
            // yields an empty string.
            ExpressionExecutionEngine.setDebugMode((string message, ref bool cancel) => seen = message);
            try
            {
                Assert.Equal("", Run("unbekannt(1)"));
                Assert.Contains("unbekannt", seen);
                ExpressionExecutionEngine.setDebugMode((string message, ref bool cancel) => cancel = true);
                // Setting cancel in the hook turns the unknown function into an
                // ExpressionCompilationException.
                Assert.Throws<ExpressionCompilationException>(() => Run("unbekannt(1)"));
            }
            finally
            {
                // Cleared in finally so later tests run without a hook even if an assertion fails.
                ExpressionExecutionEngine.setDebugMode(null);
            }
        }
    }
}
