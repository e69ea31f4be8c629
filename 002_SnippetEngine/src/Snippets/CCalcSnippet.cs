/*
 * Compiler snippet for a multi-line calculation script. ReadFromSnippet parses plug IDs and script
 * lines from the payload, and Prepare compiles the lines into one combined expression and checks
 * the wiring. WriteInstructions then emits one calculation instruction and continues with whatever
 * is connected to outbox plug 1. Prepare must run before WriteInstructions, which throws while the
 * compiled expression is still null. Reaching this snippet again during emission produces a
 * backward jump instead of a second copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace SnippetEngine.Snippets
{
    public class CCalcSnippet : CompilerSnippetClass
    {
        /// <summary>
        /// Script lines in payload order. Line numbers in error messages are indices into this
        /// list.
        /// </summary>
        List<string> Skript = new List<string>();

        public override Guid Kennung
        {
            get { return Guid.Parse("{976FFC2C-D7F6-4992-BFDF-94F9314C6BF9}"); }
        }

        /// <summary>
        /// Set only by a Prepare call that gets past all compile errors.
        /// </summary>
        ExpressionClass exp;

        public override bool Prepare(out string[] Informations)
        {
            //Probieren den Skript zu Kompilieren
            bool allSuccess = true;

            List<int> indexList = new List<int>();

            int curIndex = -1;

            List<Expression> codSeg = new List<Expression>();

            try
            {
                for (int i = 0; i < Skript.Count; i++)
                {
                    // Lines shorter than 3 characters and lines starting with "//" are skipped, so
                    // they add no code and can never fail.
                    if (Skript[i].Length >= 3)
                        if (Skript[i].StartsWith("//") == false)
                        {
                            curIndex = i;
                            ExpressionClass inv_exp;
                            bool thisSuccess = ExpressionCompiler.CompileExpression(Skript[i], out inv_exp);

                            // Code from successful lines is appended in script order. Failing
                            // lines are only recorded by index.
                            if (!thisSuccess) indexList.Add(i); else codSeg.AddRange(inv_exp.Code);

                            allSuccess &= thisSuccess;
                        }
                }
            }
            catch (Exception e)
            {
                // curIndex is the last line handed to the compiler, or -1 if no line was compiled
                // yet.
                throw new SnippetCompilationException("Konnte den Ausdruck nicht kompilieren. Schwerer unerwarteter Fehler in Zeile " + curIndex.ToString() + ".\n" + e.Message, new CompilationErrorPosition("compile expression failed.", this.Id, CompilationErrorPosition.CompilationErrorType.ExpressionCompilation));
            }

            if (allSuccess == false)
            {
                string errorString = "";
                foreach (int i in indexList) { errorString = errorString + i.ToString() + ","; }
                if (errorString.Length > 0) { errorString = errorString.Substring(0, errorString.Length - 1); }

                throw new SnippetCompilationException("Konnte den Ausdruck nicht kompilieren. Fehler in Zeile(n): " + errorString, new CompilationErrorPosition("compile expression failed.", this.Id, CompilationErrorPosition.CompilationErrorType.ExpressionCompilation));
            }

            exp = new ExpressionClass();
            exp.Code = codSeg.ToArray();

            #region Alles außer Ausnahmekreislauf-Dienst
            // Wiring is checked only when some inbox is connected, and then at least one outbox
            // must be connected. A snippet with no connected inbox passes, because allSuccess is
            // still true here.
            if (getPlugs().Any(p => { return ((p.plugboxType & Plugs.PlugboxType.pt_Inbox) > 0) && p.connectedClass != null; }))
            {
                allSuccess = getPlugs().Any(p => { return ((p.plugboxType & Plugs.PlugboxType.pt_Outbox) > 0) && p.connectedClass != null; });
            }

            if (allSuccess == false)
            {
                throw new SnippetCompilationException("Die Befehlskette endet nicht an einem End-Punkt", new CompilationErrorPosition("outbox empty", this.Id, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));
            }
            #endregion

            // Reports the number of compiled expression code elements.
            Informations = new string[] { "CalcSnippet-> ExpressionCode: " + exp.Code.Count().ToString() + " Bytes."};
            return true;
        }

        //FORMAT: 4Double Position, Int-Size inputplug - InputPlugguid (alle Berechnungsplugs := inbox), 1 0utbox, InstructionCount, InstructionString ...
        public override bool ReadFromSnippet(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    // Skips the four position values named in the format note; they are not used
                    // here.
                    br.ReadDouble(); br.ReadDouble(); br.ReadDouble(); br.ReadDouble();

                    int curPlug = br.ReadInt32();
                    for (int i = 0; i < curPlug; i++)
                    {
                        // Each inbox gets plug number 0 and accepts multiple connections.
                        AddPlug(new Plugs(0, br.ReadInt64(), Plugs.PlugboxType.pt_Inbox | Plugs.PlugboxType.pt_Multi));
                    }

                    // The single outbox is plug number 1, which WriteInstructions follows through
                    // getPlugs(1)[0].
                    AddPlug(new Plugs(1, br.ReadInt64(), Plugs.PlugboxType.pt_Outbox)); //Outbox plug ID auslesen

                    //Skript laden
                    int Count = br.ReadInt32();

                    // Cleared so that reading the payload again replaces the script instead of
                    // extending it.
                    Skript.Clear();

                    for (int i = 0; i < Count; i++)
                    {
                        string line = br.ReadString();
                        Skript.Add(line);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Index in Code of this snippet's first instruction, or null before the first
        /// WriteInstructions call.
        /// </summary>
        int? alreadyWritten = null;
        public override bool WriteInstructions(List<SnippetExecutionInstruction> Code, SafeRessource safeRessource)
        {
            if (alreadyWritten != null)
            {
                //Ich hab die Schleife schon geschrieben. Spring in den bereits angelegten Code
                SnippetExecutionInstruction jump = new SnippetExecutionInstruction();
                jump.Code = SnippetExecutionInstruction.InstructionOpCode.ioJump;
                // If the snippet was first written at index 3 and Code.Count is now 10, p1 becomes
                // -7, the distance from the new jump at index 10 back to index 3.
                jump.p1 = Code.Count - alreadyWritten.Value;
                jump.p1 = -1 * jump.p1; //nach Oben muss man?
                Code.Add(jump);
                return true; //Fertig
            }

            if (exp == null) throw new SnippetCompilationException("Ein CalcSnippet kann erst geschrieben werden, wenn der enthaltene Skript bereits compiliert wurde.", new CompilationErrorPosition("prepare needed", this.Id, CompilationErrorPosition.CompilationErrorType.IllegalCompilerUsage));

            // Recorded before following the outbox, so a cycle that leads back here takes the jump
            // branch above.
            alreadyWritten = Code.Count;
                        
            SnippetExecutionInstruction LetzteAnweisung = new SnippetExecutionInstruction();

            LetzteAnweisung.Code = SnippetExecutionInstruction.InstructionOpCode.ioPerformCalc;
            // safeRessource stores the compiled expression and returns the value kept in p1.
            LetzteAnweisung.p1 = safeRessource(exp);
            Code.Add(LetzteAnweisung);
            
            // The result of emitting the rest of the chain becomes this snippet's result.
            return getPlugs(1)[0].connectedClass.WriteInstructions(Code, safeRessource);
        }
    }
}
