/*
 * Holds one instruction of the compiled snippet program and its byte form. Bits 10 to 15 of the
 * 16-bit opcode flag which of p1 to p6 follow it. BringToBytes writes the opcode low byte first,
 * then four little-endian bytes per flagged parameter. LoadFromBytes reads them back in the same
 * order, and CalcSize derives the encoded length from the first two bytes.
 */
using SnippetEngine.Snippets;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SnippetEngine.Snippets
{
    public class SnippetExecutionInstruction
    {
        /// <summary>
        /// Bits 10 to 15 mark which parameters an opcode carries; pX means none.
        /// </summary>
        [Flags]
        internal enum ParamCodeSeg: UInt16
        {
            pX = 0,
            p1 = 1 << 10,
            p2 = 1 << 11,
            p3 = 1 << 12,
            p4 = 1 << 13,
            p5 = 1 << 14,
            p6 = 1 << 15
        }; 

        /// <summary>
        /// Each opcode is a base number below 1024 plus its parameter flags, e.g. ioJump = 3 + 1024
        /// = 1027 and ioIfElse = 76 + 1024 + 2048 = 3148; a base of 1024 or more would set
        /// parameter bits.
        /// </summary>
        public enum InstructionOpCode: UInt16
        {
            ioTerminate = 1 + (UInt16)ParamCodeSeg.pX,
            ioJump      = 3 + (UInt16)ParamCodeSeg.p1,
            ioPerformCalc = 11 + (UInt16)ParamCodeSeg.p1,
            ioIf = 75 + (UInt16)ParamCodeSeg.p1,
            ioIfElse = 76 + (UInt16)ParamCodeSeg.p1 + (UInt16)ParamCodeSeg.p2,
            ioMessage = 20 + (UInt16)ParamCodeSeg.p1,
            ioLongCall = 71 + (UInt16)ParamCodeSeg.p1

        }

        public InstructionOpCode Code;
        public int p1, p2, p3, p4, p5, p6;

        /// <summary>
        /// Splits i least significant byte first; in the default unchecked context -3 gives 253,
        /// 255, 255, 255, since % keeps the sign and &gt;&gt; shifts in ones.
        /// </summary>
        static byte[] IntToBytes(int i)
        {
            byte[] p = new byte[4];
            p[0] = (byte)(i % 256);
            i >>= 8;
            p[1] = (byte)(i % 256);
            i >>= 8;
            p[2] = (byte)(i % 256);
            i >>= 8;
            p[3] = (byte)(i % 256);
            return p;
        }

        static int IntFromBytes(byte[] b)
        {
            // As + binds tighter than <<, this is ((b[3]*256 + b[2])*256 + b[1])*256 + b[0], the
            // inverse of IntToBytes; 253, 255, 255, 255 overflows back to -3.
            return (((b[3] << 8) + b[2] << 8) + b[1] << 8) + b[0];
        }

        /// <summary>
        /// Example: an ioJump with p1 = -5 gives 3, 4, 251, 255, 255, 255; parameters whose flag is
        /// not set in Code are left out.
        /// </summary>
        public byte[] BringToBytes()
        {
            List<byte> b = new List<byte>();
            UInt16 op = (UInt16)Code;
            b.Add((byte)(op % 256));
            op >>= 8;
            b.Add((byte)(op % 256));

            ParamCodeSeg paramSeg = (ParamCodeSeg)Code;

            if (paramSeg.HasFlag(ParamCodeSeg.p1))
                b.AddRange(IntToBytes(p1));

            if (paramSeg.HasFlag(ParamCodeSeg.p2))
                b.AddRange(IntToBytes(p2));

            if (paramSeg.HasFlag(ParamCodeSeg.p3))
                b.AddRange(IntToBytes(p3));

            if (paramSeg.HasFlag(ParamCodeSeg.p4))
                b.AddRange(IntToBytes(p4));

            if (paramSeg.HasFlag(ParamCodeSeg.p5))
                b.AddRange(IntToBytes(p5));

            if (paramSeg.HasFlag(ParamCodeSeg.p6))
                b.AddRange(IntToBytes(p6));

            return b.ToArray();
        }

        public static SnippetExecutionInstruction LoadFromBytes(byte[] b)
        {
            SnippetExecutionInstruction instr = new SnippetExecutionInstruction();

            // Expects b to hold at least CalcSize(b) bytes; bytes past the instruction are ignored
            // and unflagged parameters stay 0.
            UInt16 op = b[1];
            op <<= 8;
            op += b[0];

            instr.Code = (InstructionOpCode)op;

            byte[] p = new byte[4];
            int index = 2;
            ParamCodeSeg paramSeg = (ParamCodeSeg)op;


            if (paramSeg.HasFlag(ParamCodeSeg.p1))
            {
                p[0] = b[index];
                p[1] = b[index + 1];
                p[2] = b[index + 2];
                p[3] = b[index + 3];
                instr.p1 = IntFromBytes(p);
                index += 4;
            }

            if (paramSeg.HasFlag(ParamCodeSeg.p2))
            {
                p[0] = b[index];
                p[1] = b[index + 1];
                p[2] = b[index + 2];
                p[3] = b[index + 3];
                instr.p2 = IntFromBytes(p);
                index += 4;
            }

            if (paramSeg.HasFlag(ParamCodeSeg.p3))
            {
                p[0] = b[index];
                p[1] = b[index + 1];
                p[2] = b[index + 2];
                p[3] = b[index + 3];
                instr.p3 = IntFromBytes(p);
                index += 4;
            }

            if (paramSeg.HasFlag(ParamCodeSeg.p4))
            {
                p[0] = b[index];
                p[1] = b[index + 1];
                p[2] = b[index + 2];
                p[3] = b[index + 3];
                instr.p4 = IntFromBytes(p);
                index += 4;
            }

            if (paramSeg.HasFlag(ParamCodeSeg.p5))
            {
                p[0] = b[index];
                p[1] = b[index + 1];
                p[2] = b[index + 2];
                p[3] = b[index + 3];
                instr.p5 = IntFromBytes(p);
                index += 4;
            }

            if (paramSeg.HasFlag(ParamCodeSeg.p6))
            {
                p[0] = b[index];
                p[1] = b[index + 1];
                p[2] = b[index + 2];
                p[3] = b[index + 3];
                instr.p6 = IntFromBytes(p);
                index += 4;
            }

            return instr;
        }

        /// <summary>
        /// Reads only the two opcode bytes to give the full encoded length, e.g. 6 for ioJump and
        /// 10 for ioIfElse, or -1 when fewer than two bytes are given.
        /// </summary>
        public static int CalcSize(byte[] b)
        {
            if (b.Count() < 2)
                return -1;

            ParamCodeSeg op = (ParamCodeSeg)(UInt16)((b[1] << 8) + b[0]);
            int r = 2;
            if(op.HasFlag(ParamCodeSeg.p1))
                r += 4;
            if (op.HasFlag(ParamCodeSeg.p2))
                r += 4;
            if (op.HasFlag(ParamCodeSeg.p3))
                r += 4;
            if (op.HasFlag(ParamCodeSeg.p4))
                r += 4;
            if (op.HasFlag(ParamCodeSeg.p5))
                r += 4;
            if (op.HasFlag(ParamCodeSeg.p6))
                r += 4;

            return r;
        }
    }

}
