/*
 * Serializes a sheet into the byte layout that CompileSnippSheet reads. Each public block method
 * records one block; the plug IDs it receives are later joined by Wire calls. ToBytes then
 * prefixes the collected blocks with the title, the main flag and the block count. The writer
 * keeps its blocks and count across calls, so ToBytes can be called only after all blocks and
 * wires are added.
 */
using System;
using System.IO;

namespace WriteExample
{
    /// <summary>
    /// Schreibt ein Blatt im Layout, das SnippetCompilerEngine.CompileSnippSheet liest. Das ist der
    /// Teil des Aufrufers (sonst der Blatt-Editor): Blöcke mit den Draht-IDs ihrer Stecker, und
    /// Drähte zwischen diesen IDs.
    /// </summary>
    public class SheetWriter
    {
        /// <summary>
        /// Holds every block written so far back to back. ToBytes copies it out whole.
        /// </summary>
        MemoryStream blocks = new MemoryStream();
        /// <summary>
        /// Counts the blocks appended to blocks. ToBytes writes it ahead of them so a reader knows
        /// how many to read.
        /// </summary>
        int count = 0;

        /// <summary>
        /// The kennung must parse as a GUID. It is written as its 16 bytes ahead of the
        /// length-prefixed block data.
        /// </summary>
        void Block(string kennung, Action<BinaryWriter> payload)
        {
            // The payload goes into its own stream first, so that its length (32 bytes of geometry
            // plus the payload) can be written before it.
            var ms = new MemoryStream();
            using (var pw = new BinaryWriter(ms))
            {
                // Left, Top, Width, Height: für den Compiler ohne Bedeutung.
                pw.Write(0.0); pw.Write(0.0); pw.Write(100.0); pw.Write(50.0);
                payload(pw);
            }
            byte[] data = ms.ToArray();
            var bw = new BinaryWriter(blocks);
            bw.Write(123123);
            bw.Write(Guid.Parse(kennung).ToByteArray());
            bw.Write(data.Length);
            bw.Write(data);
            count++;
        }

        /// <summary>
        /// Writes the number of input plugs, then each plug's wire ID as a long.
        /// </summary>
        static void Plugs(BinaryWriter bw, long[] inWires)
        {
            bw.Write(inWires.Length);
            foreach (long w in inWires)
                bw.Write(w);
        }

        public void Start(long outWire)
        {
            Block("78156A55-E94A-4C7E-9BD5-0A71A40B24A1", bw => bw.Write(outWire));
        }

        public void Exit(params long[] inWires)
        {
            Block("D6E812E7-6063-40FD-B519-1B25790ABA87", bw => Plugs(bw, inWires));
        }

        public void Message(long[] inWires, long outWire, string caption, string message)
        {
            Block("3A0B15B9-EF16-46F4-BB0A-158F124F90E2", bw => { Plugs(bw, inWires); bw.Write(outWire); bw.Write(caption); bw.Write(message); });
        }

        public void Calc(long[] inWires, long outWire, params string[] lines)
        {
            Block("976FFC2C-D7F6-4992-BFDF-94F9314C6BF9", bw =>
            {
                Plugs(bw, inWires); bw.Write(outWire);
                bw.Write(lines.Length);
                foreach (string l in lines)
                    bw.Write(l);
            });
        }

        public void If(string expression, long[] inWires, long outWire)
        {
            Block("6FC3BED0-7DB4-44EB-A1C9-550BD6753617", bw => { bw.Write(expression); Plugs(bw, inWires); bw.Write(outWire); });
        }

        public void IfElse(string expression, long[] inWires, long trueOut, long falseOut)
        {
            Block("227D4AA8-BA53-4964-ADBE-D5E624BF9073", bw => { bw.Write(expression); Plugs(bw, inWires); bw.Write(trueOut); bw.Write(falseOut); });
        }

        public void Jump(long[] inWires, long outWire, string title)
        {
            Block("8062f8c5-d3fa-4031-9b54-4ccfb0d0fd4e", bw => { Plugs(bw, inWires); bw.Write(outWire); bw.Write(title); });
        }

        /// <summary>
        /// Ein Draht von der ersten zur letzten ID, über die Knoten dazwischen: je ID ein Knoten
        /// (Typ, eigene ID, links, rechts), an den Enden mit -1.
        /// </summary>
        public void Wire(params long[] ids)
        {
            // A single ID gives one node of type 1 with -1 on both sides. Wire(1, 50, 2) gives (1,
            // 1, -1, 50), (0, 50, 1, 2) and (2, 2, 50, -1).
            for (int i = 0; i < ids.Length; i++)
            {
                long left = i == 0 ? -1 : ids[i - 1];
                long right = i == ids.Length - 1 ? -1 : ids[i + 1];
                int type = i == 0 ? 1 : (i == ids.Length - 1 ? 2 : 0);
                // The lambda runs inside Block before the loop advances, so ids[i] still reads the
                // current index.
                Block("00E8CD7F-1A4E-46D7-93AA-9D94D8ACAB78", bw => { bw.Write(type); bw.Write(ids[i]); bw.Write(left); bw.Write(right); });
            }
        }

        /// <summary>
        /// BinaryWriter writes each string with a length prefix, so titles of any length read back.
        /// </summary>
        public byte[] ToBytes(string title, bool mainSheet)
        {
            var ms = new MemoryStream();
            using (var bw = new BinaryWriter(ms))
            {
                bw.Write(555888991);
                bw.Write(title);
                bw.Write(mainSheet);
                bw.Write(count);
                bw.Write(blocks.ToArray());
            }
            return ms.ToArray();
        }
    }
}
