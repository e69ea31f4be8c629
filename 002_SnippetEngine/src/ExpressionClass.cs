/*
 * Runs a compiled expression as a postfix stack program, and saves it to or loads it from a
 * compact byte form. Execute walks the Expression array in order. It pushes constants and variable
 * values, and each operator pops its operands and pushes the result that ExpressionExecutionEngine
 * computes. Variables with a "$$" prefix live in a static table shared by every instance until
 * ResetGlobals clears it, while "$" variables last for one Execute call only. BringToBytes moves
 * every operand value into a resource table and stores a two-byte index in its place, and
 * LoadFromBytes reads the same layout back in the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SnippetEngine
{
    /// <summary>
    /// Code must hold its instructions in postfix order, so every operator finds its operands
    /// already on the stack and a well-formed program ends with one value or none.
    /// </summary>
    public class ExpressionClass
    {
        /// <summary>
        /// Keyed by the full name including the "$$" prefix. Because it is static, a value set by
        /// one instance is visible to every later Execute in the process until ResetGlobals.
        /// </summary>
        private static Dictionary<string,object> GlobalValues= new Dictionary<string, object>();
        /// <summary>
        /// Ursprünglicher Inputcode
        /// </summary>
        public string ExpressionSource;
        /// <summary>
        /// Instructions in execution order; the array index is both the program counter in Execute
        /// and the write order in BringToBytes.
        /// </summary>
        public Expression[] Code;
        /// <summary>
        /// Reset to err_None at the start of each Execute and OR-ed with err_getUnkownVar on each
        /// read of an undefined variable, so several misses still leave a single flag set.
        /// </summary>
        public ErrorStats errors;
        private static object _LastResult;
        /// <summary>
        /// Forgets all "$$" variables; "$" variables need no reset because Execute creates their
        /// table afresh on each call.
        /// </summary>
        public static void ResetGlobals()
        {
            GlobalValues.Clear();
            _LastResult = null;
        }
        /// <summary>
        /// For a binary operator the top item (t1) is the right operand and the one below it (t2)
        /// is the left, because the left side is pushed first. Popping from an empty stack throws
        /// InvalidOperationException, so a malformed program fails here rather than returning null.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public object Execute()
        {
            Stack<object> ExecStack = new Stack<object>();
            // Local variables exist only during this call, so a value set in one Execute is gone
            // in the next.
            Dictionary<string, object> Values = new Dictionary<string, object>();
            errors = ErrorStats.err_None;
            for (int idx = 0; idx < Code.Count(); idx++)
            {
                var mode = Code[idx].expressionType;
                var value = Code[idx].Value;
                object t1, t2;
                switch (mode)
                {
                    case ExpressionType.etAnd:
                        t1 = ExecStack.Pop();
                        t2 = ExecStack.Pop();
                        t1 = ExpressionExecutionEngine._AND(t1, t2);
                        ExecStack.Push(t1);
                        break;
                    case ExpressionType.etOr:
                        t1 = ExecStack.Pop();
                        t2 = ExecStack.Pop();
                        t1 = ExpressionExecutionEngine._OR(t1, t2);
                        ExecStack.Push(t1);
                        break;
                    case ExpressionType.etXor:
                        t1 = ExecStack.Pop();
                        t2 = ExecStack.Pop();
                        t1 = ExpressionExecutionEngine._XOR(t1, t2);
                        ExecStack.Push(t1);
                        break;
                    case ExpressionType.etNot:
                        t1 = ExecStack.Pop();
                        t1 = ExpressionExecutionEngine._NOT(t1);
                        ExecStack.Push(t1);
                        break;
                    case ExpressionType.etEqual:
                        t1 = ExecStack.Pop();
                        t2 = ExecStack.Pop();
                        t1 = ExpressionExecutionEngine._EQUAL(t1, t2);
                        ExecStack.Push(t1);
                        break;
                    case ExpressionType.etNotEqual:
                        t1 = ExecStack.Pop();
                        t2 = ExecStack.Pop();
                        t1 = ExpressionExecutionEngine._NotEQUAL(t1, t2);
                        ExecStack.Push(t1);
                        break;
                    case ExpressionType.etLessEqual:
                        t1 = ExecStack.Pop();
                        t2 = ExecStack.Pop();
                        // Example: for 3 <= 5 the program pushes 3 then 5, so t1 = 5 and t2 = 3,
                        // and _LessEQUAL(3, 5) gives true.
                        t1 = ExpressionExecutionEngine._LessEQUAL(t2, t1);
                        ExecStack.Push(t1);
                        break;
                    case ExpressionType.etMoreEqual:
                        t1 = ExecStack.Pop();
                        t2 = ExecStack.Pop();
                        t1 = ExpressionExecutionEngine._MoreEQUAL(t2, t1);
                        ExecStack.Push(t1);
                        break;
                    case ExpressionType.etMore:
                        t1 = ExecStack.Pop();
                        t2 = ExecStack.Pop();
                        t1 = ExpressionExecutionEngine._MORE(t2, t1);
                        ExecStack.Push(t1);
                        break;
                    case ExpressionType.etLess:
                        t1 = ExecStack.Pop();
                        t2 = ExecStack.Pop();
                        t1 = ExpressionExecutionEngine._LESS(t2, t1);
                        ExecStack.Push(t1);
                        break;
                    case ExpressionType.etPlus:
                        t1 = ExecStack.Pop();
                        t2 = ExecStack.Pop();
                        t1 = ExpressionExecutionEngine._ADD(t1, t2);
                        ExecStack.Push(t1);
                        break;
                    case ExpressionType.etMinus:
                        t1 = ExecStack.Pop();
                        t2 = ExecStack.Pop();
                        // Minus, Div, Mod and the comparisons are order sensitive, so they
                        // pass (left, right) as (t2, t1). The other binary operators pass
                        // (t1, t2) as they are.
                        t1 = ExpressionExecutionEngine._MINUS(t2, t1);
                        ExecStack.Push(t1);
                        break;
                    case ExpressionType.etMult:
                        t1 = ExecStack.Pop();
                        t2 = ExecStack.Pop();
                        t1 = ExpressionExecutionEngine._Multiply(t1, t2);
                        ExecStack.Push(t1);
                        break;
                    case ExpressionType.etDiv:
                        t1 = ExecStack.Pop();
                        t2 = ExecStack.Pop();
                        // With (t1, t2) the program 8 2 / would compute 2 / 8, which is 0 in
                        // integer arithmetic instead of 4.
                        t1 = ExpressionExecutionEngine._Divide(t2, t1);
                        ExecStack.Push(t1);
                        break;
                    case ExpressionType.etMod:
                        t1 = ExecStack.Pop();
                        t2 = ExecStack.Pop();
                        t1 = ExpressionExecutionEngine._MODULO(t2, t1);
                        ExecStack.Push(t1);
                        break;
                    case ExpressionType.etCall:
                        // Value holds the whole call text, such as "int(42)"; the call pops
                        // nothing and pushes the function's result.
                        t1 = ExpressionExecutionEngine._Call(value);
                        ExecStack.Push(t1);
                        break;
                    case ExpressionType.etConst:
                        // A string is either a variable reference or literal text; any other
                        // constant type is pushed unchanged.
                        if (value is string)
                        {
                            var name = value as string;
                            // A name needs at least one character after "$$" to count as global;
                            // the bare "$$" fails this test and the next branch reads it as a
                            // local variable.
                            if (name.Length > 2 && name[0] == '$' && name[1] == '$')//Globale Variable auflösen
                            {
                                if (GlobalValues.ContainsKey(name))
                                {
                                    ExecStack.Push(GlobalValues[name]);
                                }
                                else
                                {
                                    // Pushing null keeps the stack depth correct; the arithmetic,
                                    // logic and comparison helpers turn a null operand into a null
                                    // result.
                                    ExecStack.Push(null);
                                    errors |= ErrorStats.err_getUnkownVar;
                                }
                            }
                            else if (name.Length > 1 && name[0] == '$')//Variable auflösen
                            {
                                if (Values.ContainsKey(name))
                                {
                                    ExecStack.Push(Values[name]);
                                }
                                else
                                {
                                    ExecStack.Push(null);
                                    errors |= ErrorStats.err_getUnkownVar;
                                }
                            }
                            else
                            {
                                // Reached by strings without a "$" prefix and by the bare "$",
                                // which are pushed as literal text.
                                ExecStack.Push(value);
                            }
                        }
                        else
                        {
                            ExecStack.Push(value);
                        }
                        break;
                    case ExpressionType.etSet:
                        // The assigned value is consumed and nothing is pushed back, so a set
                        // leaves the stack one item shorter.
                        t1 = ExecStack.Pop();
                        {
                            var name = value as string;
                            // Any name without the "$$" prefix, even one with no "$" at all, goes
                            // into the local table, but reads only look a name up there when it
                            // starts with "$".
                            if (name.Length > 2 && name[0] == '$' && name[1] == '$')//Globale Variable auflösen
                            {
                                if (GlobalValues.ContainsKey(name))
                                    GlobalValues[name] = t1;
                                else
                                    GlobalValues.Add(name, t1);
                                
                            }else if (Values.ContainsKey(name))
                                Values[name] = t1;
                            else
                                Values.Add(name, t1);
                        }
                        break;
                }
            }
            // Exactly one leftover value is the result. More than one means the instructions were
            // not a single expression, and none (for example a program of only set statements)
            // gives null.
            if (ExecStack.Count > 1)
                throw new ExpressionExecutionEngineException("Ausführungsfehler beim Auswerten des Ausdrucks!\nDer Stack ist beschädigt. Stack.Count()>" + ExecStack.Count);
            else if (ExecStack.Count == 0)
            {
                _LastResult = null;
                return null;
            }
            else
                return (_LastResult = ExecStack.Pop());

        }
        /// <summary>
        /// Returns null whenever the result is not a bool, including when Execute returned null.
        /// </summary>
        public bool? ExecuteBool()
        {
            var r = Execute();
            if (r is bool)
                return (bool)r;
            return null;
        }
        /// <summary>
        /// Sichert die Expression in einen bytearray, sodass eine Kompilierung nur einmalig nötig ist
        /// </summary>
        /// <returns></returns>
        public byte[] BringToBytes()
        {
            int position = 0;
            MemoryStream M = new MemoryStream();
            List<object> Ressources = new List<object>();
            byte[] bin = new byte[0];
            // Expressions are written to a temporary stream first because the header carries the
            // resource table, which is complete only after every expression has been written.
            using (MemoryStream tm = new MemoryStream())
            {
                while (Code != null && position < Code.Count())
                {
                    Code[position].WriteToStream(tm, Res =>
                    {
                        // Each call appends a new entry and returns its position, so indexes run
                        // 0, 1, 2 in write order and a repeated value is stored again rather than
                        // shared.
                        Ressources.Add(Res);
                        return (short)(Ressources.Count - 1);
                    });
                    position++;
                }
                bin = tm.ToArray();
            }
            using (BinaryWriter bw = new BinaryWriter(M))
            {
                // Layout: magic ".exb-", Int16 resource count, the resources, Int32 expression
                // count, Int32 byte length, then the expression bytes. LoadFromBytes reads these
                // fields in exactly this order.
                bw.Write(".exb-".ToCharArray());
                bw.Write((short)Ressources.Count);
                for (int i = 0; i < Ressources.Count; i++)
                {
                    ExecutableByteCode.WriteRessource(bw, Ressources[i]);
                }
                bw.Write(Code.Count());
                bw.Write(bin.Count());
                bw.Write(bin);

                bw.Flush();
                return M.ToArray();
            }
        }
        public static ExpressionClass LoadFromBytes(byte[] Data)
        {
            using (MemoryStream M = new MemoryStream(Data))
            {
                using (BinaryReader br = new BinaryReader(M))
                {
                    string magicRead = new string(br.ReadChars(".exb-".Length));
                    if (magicRead != ".exb-")
                        throw new InvalidDataException("Der Datenstrom bildet keine gültige kompilierte binäre Expression ab!");
                    // Read as Int16 to match the short count written by BringToBytes.
                    int length = br.ReadInt16();
                    List<object> Res = new List<object>();
                    List<Expression> Expreslist = new List<Expression>();
                    for (int i = 0; i < length; i++)
                    {
                        Res.Add( ExecutableByteCode.ReadRessource(br));
                    }
                    int count = br.ReadInt32();
                    // The byte length is skipped because expressions are read one at a time by
                    // count, and each one's type byte tells whether index bytes follow.
                    br.ReadInt32();//binCount
                    for (int i = 0; i < count; i++)
                    {
                        // The callback turns each stored index back into the resource at that
                        // position in Res.
                        Expression r = Expression.ReadExpressionFromStream(br, ress => Res[ress]);
                        Expreslist.Add(r);
                    }   
                    // Source text is not part of the byte form, so a loaded instance has no
                    // ExpressionSource.
                    return new ExpressionClass() { Code = Expreslist.ToArray(), ExpressionSource = null };
                }
            }
        }
    }
    /// <summary>
    /// Die Expression ist die kleinste ausführbare Instanz aus der ExpressionClass
    /// </summary>
    public class Expression
    {
        public ExpressionType expressionType;
        public object Value;
        /// <summary>
        /// Receives an operand value and returns the index under which it was stored.
        /// </summary>
        public delegate short Packressource(object o);
        /// <summary>
        /// Writes one type byte, then a two-byte little-endian resource index for the three kinds
        /// that carry a Value; other kinds have no operand bytes. Example: index 300 becomes 44
        /// (300 % 256), then 1 (300 &gt;&gt; 8).
        /// </summary>
        public void WriteToStream(System.IO.Stream bw, Packressource packressource)
        {
            byte typeByte = (byte)expressionType;
            bw.WriteByte(typeByte);
            if (expressionType == ExpressionType.etCall ||
                expressionType == ExpressionType.etConst ||
                expressionType == ExpressionType.etSet)
            {
                short valuepos = packressource(this.Value);
                typeByte = (byte)(valuepos % 256);
                bw.WriteByte(typeByte);
                typeByte = (byte)(valuepos >> 8);
                bw.WriteByte(typeByte);
            }

        }
        /// <summary>
        /// Maps a stored index back to its operand value.
        /// </summary>
        public delegate object PopRessource(short i);
        public static Expression ReadExpressionFromStream(System.IO.BinaryReader br, PopRessource popRessource)
        {
            byte typeByte = br.ReadByte();
            ExpressionType type = (ExpressionType)typeByte;
            var R = new Expression();
            R.expressionType = type;
            if (R.expressionType == ExpressionType.etCall ||
                R.expressionType == ExpressionType.etConst ||
                R.expressionType == ExpressionType.etSet)
            {
                // Reassembles the index low byte first, so 44 + (1 << 8) gives 300 again. Other
                // kinds keep Value null.
                short valuepos = br.ReadByte();
                valuepos += (short)(br.ReadByte() << 8);
                R.Value = popRessource(valuepos);
            }
            return R;
        }

    }

    /// <summary>
    /// Thrown by ExpressionExecutionEngine._Call during execution when a call cannot be made; the
    /// protected constructor rebuilds the exception from serialized data.
    /// </summary>
    [Serializable]
    public class ExpressionCompilationException : Exception
    {
        public ExpressionCompilationException() : base() { }
        public ExpressionCompilationException(string message) : base(message) { }
        public ExpressionCompilationException(string message, Exception inner) : base(message, inner) { }
        protected ExpressionCompilationException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
