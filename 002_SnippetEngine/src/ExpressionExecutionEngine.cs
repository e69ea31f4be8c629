/*
 * Carries out the single operations of the expression stack machine and resolves calls to named
 * functions. Each helper accepts bools only where the operation has a boolean meaning, and strings
 * only for equality. Otherwise it converts both operands to the widest numeric type present, in
 * the order double, long, int, short, byte, and computes in that type. An operand combination a
 * helper does not support gives null instead of an exception, so the error spreads as a null
 * result through the rest of the expression. Named functions live in a static table keyed in lower
 * case, which the static constructor fills with built-ins and registration extends, and _Call
 * parses call text into a name and semicolon-separated arguments before looking it up.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SnippetEngine
{
    public static class ExpressionExecutionEngine
    {
        /// <summary>
        /// Cancel is passed by reference so the hook can decide whether an unknown function aborts
        /// the call.
        /// </summary>
        public delegate void SnippetEngineDebugHook(string message, ref bool Cancel);
        /// <summary>
        /// Replaces any earlier hook; passing null restores the default, where an unknown function
        /// throws.
        /// </summary>
        public static void setDebugMode(SnippetEngineDebugHook hook)
        {
            _debugHook = hook;
        }
        /// <summary>
        /// Registration lower-cases the name and _Call lower-cases the requested name before
        /// lookup, so names match without regard to case.
        /// </summary>
        static Dictionary<string, CallExternalFunction> Externals;
        static SnippetEngineDebugHook _debugHook;
        /// <summary>
        /// Runs once before first use and installs the built-ins. The date and time functions
        /// ignore their arguments and format the current date or time with the current culture's
        /// patterns. The conversion functions use only the first argument, which is raw text,
        /// because _Call passes arguments unevaluated.
        /// </summary>
        static ExpressionExecutionEngine()
        {
            Externals = new Dictionary<string, CallExternalFunction>();
            Externals.Add("date", (a) =>
            {
                return DateTime.Today.ToShortDateString();
            });
            Externals.Add("datelong", (a) =>
            {
                return DateTime.Today.ToLongDateString();
            });
            Externals.Add("time", (a) =>
            {
                return DateTime.Now.ToShortTimeString();
            });
            Externals.Add("timelong", (a) =>
            {
                return DateTime.Now.ToLongTimeString();
            });
            // Example: "int(42)" arrives as { "42" } and returns the int 42, while "int()" arrives
            // as { "" }, which Convert.ToInt32 rejects with a FormatException.
            Externals.Add("int", (a) =>
            {
                return Convert.ToInt32(a[0]);
            });
            Externals.Add("long", (a) =>
            {
                return Convert.ToInt64(a[0]);
            });
            Externals.Add("double", (a) =>
            {
                return Convert.ToDouble(a[0]);
            });
            Externals.Add("bool", (a) =>
            {
                return Convert.ToBoolean(a[0]);
            });
            Externals.Add("str", (a) =>
            {
                return Convert.ToString(a[0]);
            });
        }
        /// <summary>
        /// Dictionary.Add throws ArgumentException if the lower-cased name is already present,
        /// built-in names included, so a function must be unregistered before it can be replaced.
        /// </summary>
        public static void _RegisterExternalFunction(string name, CallExternalFunction external)
        {
            Externals.Add(name.ToLower(), external);
        }
        /// <summary>
        /// Does nothing when the name is not registered; built-ins can be removed this way too.
        /// </summary>
        public static void _UnregisterExterrnalFunction(string name)
        {
            if (Externals.ContainsKey(name.ToLower()))
                Externals.Remove(name.ToLower());
        }

        /// <summary>
        /// Two bools give logical AND; both operands were already evaluated, so nothing is
        /// short-circuited. A bool mixed with an integer, or any double, string or null operand,
        /// gives null. Example: int 6 and byte 3 both convert to int and give 2.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static object _AND(object a, object b)
        {
            if (a is bool && b is bool)
            {
                return (bool)a && (bool)b;
            }
            else if ((!(a is long) && !(a is int) && !(a is short) && !(a is byte)))
                return null;
            else if ((!(b is long) && !(b is int) && !(b is short) && !(b is byte)))
                return null;
            else if (a is long || b is long)
            {
                long va = Convert.ToInt64(a);
                long vb = Convert.ToInt64(b);
                return va & vb;
            }
            else if (a is int || b is int)
            {
                int va = Convert.ToInt32(a);
                int vb = Convert.ToInt32(b);
                return va & vb;
            }
            else if (a is short || b is short)
            {
                short va = Convert.ToInt16(a);
                short vb = Convert.ToInt16(b);
                // C# performs & on short and byte values in int, so the cast keeps the result in
                // the operand type.
                return (short)(va & vb);
            }
            else
            {
                byte va = Convert.ToByte(a);
                byte vb = Convert.ToByte(b);
                return (byte)(va & vb);
            }
        }
        /// <summary>
        /// Same type rules as _AND. Example: short 4 | byte 1 converts both to short and gives
        /// short 5.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static object _OR(object a, object b)
        {
            if (a is bool && b is bool)
            {
                return (bool)a || (bool)b;
            }
            else if ((!(a is long) && !(a is int) && !(a is short) && !(a is byte)))
                return null;
            else if ((!(b is long) && !(b is int) && !(b is short) && !(b is byte)))
                return null;
            else if (a is long || b is long)
            {
                long va = Convert.ToInt64(a);
                long vb = Convert.ToInt64(b);
                return va | vb;
            }
            else if (a is int || b is int)
            {
                int va = Convert.ToInt32(a);
                int vb = Convert.ToInt32(b);
                return va | vb;
            }
            else if (a is short || b is short)
            {
                short va = Convert.ToInt16(a);
                short vb = Convert.ToInt16(b);
                return (short)(va | vb);
            }
            else
            {
                byte va = Convert.ToByte(a);
                byte vb = Convert.ToByte(b);
                return (byte)(va | vb);
            }
        }
        /// <summary>
        /// Same type rules as _AND; for bools the result is true when exactly one side is true.
        /// Example: int 6 ^ int 3 gives 5.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static object _XOR(object a, object b)
        {
            if (a is bool && b is bool)
            {
                return (bool)a ^ (bool)b;
            }
            else if ((!(a is long) && !(a is int) && !(a is short) && !(a is byte)))
                return null;
            else if ((!(b is long) && !(b is int) && !(b is short) && !(b is byte)))
                return null;
            else if (a is long || b is long)
            {
                long va = Convert.ToInt64(a);
                long vb = Convert.ToInt64(b);
                return va ^ vb;
            }
            else if (a is int || b is int)
            {
                int va = Convert.ToInt32(a);
                int vb = Convert.ToInt32(b);
                return va ^ vb;
            }
            else if (a is short || b is short)
            {
                short va = Convert.ToInt16(a);
                short vb = Convert.ToInt16(b);
                return (short)(va ^ vb);
            }
            else
            {
                byte va = Convert.ToByte(a);
                byte vb = Convert.ToByte(b);
                return (byte)(va ^ vb);
            }
        }
        /// <summary>
        /// Integers get their bitwise complement, so int 5 gives -6 and byte 5 gives 250.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static object _NOT(object a)
        {
            // Bools are negated; doubles, strings and null give null.
            if (a is bool)
            {
                return !(bool)a;
            }
            else if ((!(a is long) && !(a is int) && !(a is short) && !(a is byte)))
                return null;
            else if (a is long)
                return ~Convert.ToInt64(a);
            else if (a is int)
                return ~Convert.ToInt32(a);
            else if (a is short)
                return (short)~Convert.ToInt16(a);
            else
                return (byte)(Convert.ToByte(a) ^ byte.MaxValue);
        }
        /// <summary>
        /// Compares values, not references: int 1 and double 1.0 both become double and are equal.
        /// Two strings compare by content. A string against a number, a bool against a number, or
        /// null on either side gives null rather than false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static object _EQUAL(object a, object b)
        {
            if (a is bool && b is bool)
            {
                return (bool)a == (bool)b;
            }
            else if (a is string && b is string)
                return (string)a == (string)b;
            else if ((!(a is long) && !(a is int) && !(a is short) && !(a is byte) && !(a is double)))
                return null;
            else if ((!(b is long) && !(b is int) && !(b is short) && !(b is byte) && !(b is double)))
                return null;
            else if (a is double || b is double)
            {
                double va = Convert.ToDouble(a);
                double vb = Convert.ToDouble(b);
                return va == vb;
            }
            else if (a is long || b is long)
            {
                long va = Convert.ToInt64(a);
                long vb = Convert.ToInt64(b);
                return va == vb;
            }
            else if (a is int || b is int)
            {
                int va = Convert.ToInt32(a);
                int vb = Convert.ToInt32(b);
                return va == vb;
            }
            else if (a is short || b is short)
            {
                short va = Convert.ToInt16(a);
                short vb = Convert.ToInt16(b);
                return va == vb;
            }
            else
            {
                byte va = Convert.ToByte(a);
                byte vb = Convert.ToByte(b);
                return va == vb;
            }

        }
        /// <summary>
        /// Mirrors _EQUAL, so a mismatched pair gives null here too rather than true; != cannot be
        /// used to detect a type difference.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static object _NotEQUAL(object a, object b)
        {
            if (a is bool && b is bool)
            {
                return !((bool)a == (bool)b);
            }
            else if (a is string && b is string)
                return (string)a != (string)b;
            else if ((!(a is long) && !(a is int) && !(a is short) && !(a is byte) && !(a is double)))
                return null;
            else if ((!(b is long) && !(b is int) && !(b is short) && !(b is byte) && !(b is double)))
                return null;
            else if (a is double || b is double)
            {
                double va = Convert.ToDouble(a);
                double vb = Convert.ToDouble(b);
                return va != vb;
            }
            else if (a is long || b is long)
            {
                long va = Convert.ToInt64(a);
                long vb = Convert.ToInt64(b);
                return va != vb;
            }
            else if (a is int || b is int)
            {
                int va = Convert.ToInt32(a);
                int vb = Convert.ToInt32(b);
                return va != vb;
            }
            else if (a is short || b is short)
            {
                short va = Convert.ToInt16(a);
                short vb = Convert.ToInt16(b);
                return va != vb;
            }
            else
            {
                byte va = Convert.ToByte(a);
                byte vb = Convert.ToByte(b);
                return va != vb;
            }
        }
        /// <summary>
        /// Execute calls this as (left, right). Any bool operand gives null at once, and strings
        /// and null fail the numeric checks, so only numbers can be ordered. Example: long 5 &lt;=
        /// int 7 converts both to long and gives true.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static object _LessEQUAL(object a, object b)
        {
            if (a is bool || b is bool)
            {
                return null;
            }
            if ((!(a is long) && !(a is int) && !(a is short) && !(a is byte) && !(a is double)))
                return null;
            else if ((!(b is long) && !(b is int) && !(b is short) && !(b is byte) && !(b is double)))
                return null;
            else if (a is double || b is double)
            {
                double va = Convert.ToDouble(a);
                double vb = Convert.ToDouble(b);
                return va <= vb;
            }
            else if (a is long || b is long)
            {
                long va = Convert.ToInt64(a);
                long vb = Convert.ToInt64(b);
                return va <= vb;
            }
            else if (a is int || b is int)
            {
                int va = Convert.ToInt32(a);
                int vb = Convert.ToInt32(b);
                return va <= vb;
            }
            else if (a is short || b is short)
            {
                short va = Convert.ToInt16(a);
                short vb = Convert.ToInt16(b);
                return va <= vb;
            }
            else
            {
                byte va = Convert.ToByte(a);
                byte vb = Convert.ToByte(b);
                return va <= vb;
            }

        }
        /// <summary>
        /// Same type rules as _LessEQUAL; with doubles, a NaN on either side makes the result
        /// false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static object _MoreEQUAL(object a, object b)
        {
            if (a is bool || b is bool)
            {
                return null;
            }
            if ((!(a is long) && !(a is int) && !(a is short) && !(a is byte) && !(a is double)))
                return null;
            else if ((!(b is long) && !(b is int) && !(b is short) && !(b is byte) && !(b is double)))
                return null;
            else if (a is double || b is double)
            {
                double va = Convert.ToDouble(a);
                double vb = Convert.ToDouble(b);
                return va >= vb;
            }
            else if (a is long || b is long)
            {
                long va = Convert.ToInt64(a);
                long vb = Convert.ToInt64(b);
                return va >= vb;
            }
            else if (a is int || b is int)
            {
                int va = Convert.ToInt32(a);
                int vb = Convert.ToInt32(b);
                return va >= vb;
            }
            else if (a is short || b is short)
            {
                short va = Convert.ToInt16(a);
                short vb = Convert.ToInt16(b);
                return va >= vb;
            }
            else
            {
                byte va = Convert.ToByte(a);
                byte vb = Convert.ToByte(b);
                return va >= vb;
            }

        }
        /// <summary>
        /// Same rules as _LessEQUAL. Example: byte 200 &lt; short 100 converts both to short and
        /// gives false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static object _LESS(object a, object b)
        {
            if (a is bool || b is bool)
            {
                return null;
            }
            if ((!(a is long) && !(a is int) && !(a is short) && !(a is byte) && !(a is double)))
                return null;
            else if ((!(b is long) && !(b is int) && !(b is short) && !(b is byte) && !(b is double)))
                return null;
            else if (a is double || b is double)
            {
                double va = Convert.ToDouble(a);
                double vb = Convert.ToDouble(b);
                return va < vb;
            }
            else if (a is long || b is long)
            {
                long va = Convert.ToInt64(a);
                long vb = Convert.ToInt64(b);
                return va < vb;
            }
            else if (a is int || b is int)
            {
                int va = Convert.ToInt32(a);
                int vb = Convert.ToInt32(b);
                return va < vb;
            }
            else if (a is short || b is short)
            {
                short va = Convert.ToInt16(a);
                short vb = Convert.ToInt16(b);
                return va < vb;
            }
            else
            {
                byte va = Convert.ToByte(a);
                byte vb = Convert.ToByte(b);
                return va < vb;
            }


        }

        /// <summary>
        /// Same rules as _LessEQUAL. Example: int 3 and double 2.5 both become double, and 3.0 &gt;
        /// 2.5 gives true.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static object _MORE(object a, object b)
        {
            if (a is bool || b is bool)
            {
                return null;
            }
            if ((!(a is long) && !(a is int) && !(a is short) && !(a is byte) && !(a is double)))
                return null;
            else if ((!(b is long) && !(b is int) && !(b is short) && !(b is byte) && !(b is double)))
                return null;
            else if (a is double || b is double)
            {
                double va = Convert.ToDouble(a);
                double vb = Convert.ToDouble(b);
                return va > vb;
            }
            else if (a is long || b is long)
            {
                long va = Convert.ToInt64(a);
                long vb = Convert.ToInt64(b);
                return va > vb;
            }
            else if (a is int || b is int)
            {
                int va = Convert.ToInt32(a);
                int vb = Convert.ToInt32(b);
                return va > vb;
            }
            else if (a is short || b is short)
            {
                short va = Convert.ToInt16(a);
                short vb = Convert.ToInt16(b);
                return va > vb;
            }
            else
            {
                byte va = Convert.ToByte(a);
                byte vb = Convert.ToByte(b);
                return va > vb;
            }

        }
        /// <summary>
        /// Strings are not concatenated. Any string, bool or null operand gives null, caught by the
        /// first test when both sides are bools and by the numeric checks when only one is.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static object _ADD(object a, object b)
        {
            if (a is bool && b is bool)
            {
                return null;
            }
            if ((!(a is long) && !(a is int) && !(a is short) && !(a is byte) && !(a is double)))
                return null;
            else if ((!(b is long) && !(b is int) && !(b is short) && !(b is byte) && !(b is double)))
                return null;
            else if (a is double || b is double)
            {
                double va = Convert.ToDouble(a);
                double vb = Convert.ToDouble(b);
                return va + vb;
            }
            else if (a is long || b is long)
            {
                long va = Convert.ToInt64(a);
                long vb = Convert.ToInt64(b);
                return va + vb;
            }
            else if (a is int || b is int)
            {
                int va = Convert.ToInt32(a);
                int vb = Convert.ToInt32(b);
                return va + vb;
            }
            else if (a is short || b is short)
            {
                short va = Convert.ToInt16(a);
                short vb = Convert.ToInt16(b);
                return (short)(va + vb);
            }
            else
            {
                // The sum is computed in int and cut back to byte, so in an unchecked context 200
                // + 100 gives 44. Int and long sums likewise wrap on overflow there.
                byte va = Convert.ToByte(a);
                byte vb = Convert.ToByte(b);
                return (byte)(va + vb);
            }
        }
        /// <summary>
        /// Execute calls this as (left, right). Byte results cannot be negative: byte 3 - byte 5 is
        /// -2 in int and becomes 254 after the byte cast in an unchecked context.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static object _MINUS(object a, object b)
        {
            if (a is bool && b is bool)
            {
                return null;
            }
            if ((!(a is long) && !(a is int) && !(a is short) && !(a is byte) && !(a is double)))
                return null;
            else if ((!(b is long) && !(b is int) && !(b is short) && !(b is byte) && !(b is double)))
                return null;
            else if (a is double || b is double)
            {
                double va = Convert.ToDouble(a);
                double vb = Convert.ToDouble(b);
                return va - vb;
            }
            else if (a is long || b is long)
            {
                long va = Convert.ToInt64(a);
                long vb = Convert.ToInt64(b);
                return va - vb;
            }
            else if (a is int || b is int)
            {
                int va = Convert.ToInt32(a);
                int vb = Convert.ToInt32(b);
                return va - vb;
            }
            else if (a is short || b is short)
            {
                short va = Convert.ToInt16(a);
                short vb = Convert.ToInt16(b);
                return (short)(va - vb);
            }
            else
            {
                byte va = Convert.ToByte(a);
                byte vb = Convert.ToByte(b);
                return (byte)(va - vb);
            }

        }

        /// <summary>
        /// Same type rules as _ADD. Example: byte 16 * byte 16 is 256 in int and becomes 0 as a
        /// byte in an unchecked context, while int 2 * double 1.5 gives the double 3.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static object _Multiply(object a, object b)
        {
            if (a is bool && b is bool)
            {
                return null;
            }
            if ((!(a is long) && !(a is int) && !(a is short) && !(a is byte) && !(a is double)))
                return null;
            else if ((!(b is long) && !(b is int) && !(b is short) && !(b is byte) && !(b is double)))
                return null;
            else if (a is double || b is double)
            {
                double va = Convert.ToDouble(a);
                double vb = Convert.ToDouble(b);
                return va * vb;
            }
            else if (a is long || b is long)
            {
                long va = Convert.ToInt64(a);
                long vb = Convert.ToInt64(b);
                return va * vb;
            }
            else if (a is int || b is int)
            {
                int va = Convert.ToInt32(a);
                int vb = Convert.ToInt32(b);
                return va * vb;
            }
            else if (a is short || b is short)
            {
                short va = Convert.ToInt16(a);
                short vb = Convert.ToInt16(b);
                return (short)(va * vb);
            }
            else
            {
                byte va = Convert.ToByte(a);
                byte vb = Convert.ToByte(b);
                return (byte)(va * vb);
            }
        }
        /// <summary>
        /// Execute calls this as (left, right). Integer types divide with truncation toward zero,
        /// so int 7 / int 2 gives 3 while int 7 / double 2 gives 3.5. An integer divisor of zero
        /// throws DivideByZeroException, while a double zero gives an infinity or NaN.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static object _Divide(object a, object b)
        {
            if (a is bool && b is bool)
            {
                return null;
            }
            if ((!(a is long) && !(a is int) && !(a is short) && !(a is byte) && !(a is double)))
                return null;
            else if ((!(b is long) && !(b is int) && !(b is short) && !(b is byte) && !(b is double)))
                return null;
            else if (a is double || b is double)
            {
                double va = Convert.ToDouble(a);
                double vb = Convert.ToDouble(b);
                return va / vb;
            }
            else if (a is long || b is long)
            {
                long va = Convert.ToInt64(a);
                long vb = Convert.ToInt64(b);
                return va / vb;
            }
            else if (a is int || b is int)
            {
                int va = Convert.ToInt32(a);
                int vb = Convert.ToInt32(b);
                return va / vb;
            }
            else if (a is short || b is short)
            {
                short va = Convert.ToInt16(a);
                short vb = Convert.ToInt16(b);
                return (short)(va / vb);
            }
            else
            {
                byte va = Convert.ToByte(a);
                byte vb = Convert.ToByte(b);
                return (byte)(va / vb);
            }
        }
        /// <summary>
        /// Integer remainders take the sign of the left operand, so -7 % 3 gives -1. An integer
        /// zero divisor throws DivideByZeroException, while double operands give NaN.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static object _MODULO(object a, object b)
        {
            if (a is bool && b is bool)
            {
                return null;
            }
            if ((!(a is long) && !(a is int) && !(a is short) && !(a is byte) && !(a is double)))
                return null;
            else if ((!(b is long) && !(b is int) && !(b is short) && !(b is byte) && !(b is double)))
                return null;
            else if (a is double || b is double)
            {
                double va = Convert.ToDouble(a);
                double vb = Convert.ToDouble(b);
                return va % vb;
            }
            else if (a is long || b is long)
            {
                long va = Convert.ToInt64(a);
                long vb = Convert.ToInt64(b);
                return va % vb;
            }
            else if (a is int || b is int)
            {
                int va = Convert.ToInt32(a);
                int vb = Convert.ToInt32(b);
                return va % vb;
            }
            else if (a is short || b is short)
            {
                short va = Convert.ToInt16(a);
                short vb = Convert.ToInt16(b);
                return (short)(va % vb);
            }
            else
            {
                byte va = Convert.ToByte(a);
                byte vb = Convert.ToByte(b);
                return (byte)(va % vb);
            }
        }

        /// <summary>
        /// Reads its argument as call text, "Name(a;b)" or a bare "Name", and pops nothing.
        /// Example: "Int(4;5)" gives the name "int", the argument text "4;5" and the arguments {
        /// "4", "5" }, while a bare "date" gives the single argument "".
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static object _Call(object a)
        {
            if (!(a is string))
                throw new ExpressionCompilationException("Fataler Fehler:" + "\n" + "Der _CALL erwartet einen String auf dem Stack. Kein " + a.GetType().Name + ".");
            string externalfunctioncall = a as string;
            string funktionname = "";
            string callargs = "";
            if (externalfunctioncall.IndexOf('(') == -1)
            {
                funktionname = externalfunctioncall;
                callargs = "";
            }
            else
            {
                // Only the presence of some ')' is checked. Arguments run from the first '(' to
                // the last ')', so "str(f(1))" passes the text "f(1)" unevaluated, and anything
                // after the last ')' is dropped.
                if (externalfunctioncall.LastIndexOf(')') == -1)
                    throw new ExpressionCompilationException("Fataler Fehler:" + "\n" + "Funktionsaufruf überschreitet zulässige Länge. (Missing \")\"?" + "\n" + externalfunctioncall);
                funktionname = externalfunctioncall.Substring(0, externalfunctioncall.IndexOf('(')).ToLower();
                callargs = externalfunctioncall.Substring(externalfunctioncall.IndexOf('(') + 1, externalfunctioncall.LastIndexOf(')') - externalfunctioncall.IndexOf('(') - 1);
            }
            // Split always returns at least one element, so a function reading a[0] finds an
            // element, though it may be empty text.
            var arguments = callargs.Split(';');
            if (!Externals.ContainsKey(funktionname.ToLower()))
            {
                // Without a hook, an unknown function throws. With a hook, Cancel starts false,
                // and the call returns an empty string unless the hook sets Cancel to true.
                bool Cancel = true;
                if (_debugHook != null)
                {
                    Cancel = false;
                    _debugHook($"Aufruf von externer Funktion: {funktionname}", ref Cancel);
                }

                if (Cancel)
                    throw new ExpressionCompilationException("Fataler Fehler:" + "\n" + "Funktion mit dem Namen \"" + funktionname + "\" wurde nicht im ExpressionExecutionEngine hinterlegt.");
                else
                    return "";
            }
            // Execute pushes the returned value as it is, so its type decides how later operators
            // treat it; for example, the string from date() gives null in arithmetic.
            return Externals[funktionname.ToLower()](arguments);
        }
    }
}
