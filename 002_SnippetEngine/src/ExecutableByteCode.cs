/*
 * Holds a compiled script as an array of instruction blocks plus a resource table of strings,
 * numbers, bools and serialized expressions, and moves both to and from a binary layout. Saving
 * writes a signature, revision, title, main flag, tagged resources, a ".Code" marker and
 * length-prefixed blocks. Loading reads the same order and rejects a wrong signature, major
 * version, newer revision or impossible block length. Execute steps through the blocks with an
 * instruction pointer: operands index into the resource table, jumps move the pointer relatively,
 * and long calls ask the host for another instance to run with the same delegates.
 */
using System;
using System.IO;
using System.Linq;
using SnippetEngine.Snippets;

namespace SnippetEngine {

    /// <summary>
    /// Diese Klasse stell den Abbild/die Repräsentation des Scriptcodes in einer ausführbaren Form. Der Code wird in sich abgeschlossene Blöcke (SnippetExecutionInstruction) aufgeteilt, mit denen eine Programm realisiert werden kann.
    /// Ausdrücke können über Hilfsdaten verwendet werden. 
    /// </summary>
	public class ExecutableByteCode {

		//First writend Code will be this Exec-File version!!
		//	first is big version ( BIG Version and Buildin it not allowed!!)
		//	Second ist the Subversion (NON-Eraising Changes are allowed or a nice try)
		//	(after the execfile sig is written

        /// <summary>
        /// Definiert den Delegat für die Datenausgabe. Wird von einer der Instruktionen während der Ausführung aufgerufen.
        /// </summary>
        /// <param name="OutputData">Die Ausgabedaten</param>
        /// <returns>Ein bool, ob die Daten verarbeitet wurden oder ein Fehler aufgetreten ist.</returns>
        public delegate bool OutputDelegate(object OutputData);

        /// <summary>
        /// Defniert den Delegat zum Externen anfordern von Daten. Wird bei einem Sprung aufgerufen, um den auszuführenden Code anzufordern.
        /// </summary>
        /// <param name="data">Die anzufordernden Daten</param>
        /// <returns>Die angeforderten Daten.</returns>
        public delegate object RequireDataDelegate(string data);

		private const string ExecFileSig = "secb/pe/01";
		private const	short internalRevisionNumber = 1;	//Erhöht bei Änderungen


        #region Ressource handling
        /// <summary>
        /// The enum value, cast to a byte, is the tag stored before each resource, so reordering or
        /// inserting members changes how existing files are read back.
        /// </summary>
        internal enum RessourceType
        {
            rtString,
            rtInt32,
			rtInt64,
			rtDouble, 
			rtBool,
			rtExpression
        }
		/// <summary>
		/// Writes one tag byte followed by the value in BinaryWriter's native form and returns
		/// true; for any type not listed it writes nothing and returns false.
		/// </summary>
		internal static bool WriteRessource(BinaryWriter bw, object o)
		{
            RessourceType rtType;
            if( o is string )
            {
                rtType = RessourceType.rtString;
                bw.Write((byte)rtType);
                bw.Write(o as string);
                return true;
            }

            if( o is int )
            {
                rtType = RessourceType.rtInt32;
                bw.Write((byte)rtType);
                bw.Write((int) o);
                return true;
            }

            if( o is long )
            {
                rtType = RessourceType.rtInt64;
                bw.Write((byte)rtType);
                bw.Write((long) o);
                return true;
            }

            if( o is bool )
            {
                rtType = RessourceType.rtBool;
                bw.Write((byte)rtType);
                bw.Write((bool) o);
                return true;
            }
            if( o is double )
            {
                rtType = RessourceType.rtDouble;
                bw.Write((byte)rtType);
                bw.Write((double) o);
                return true;
            }

            // Expression bytes vary in size, so an Int32 length precedes them; ReadRessource uses
            // that length to read back exactly this block.
            if(o is ExpressionClass )
            {
                rtType = RessourceType.rtExpression;
                byte[] expContent = (o as ExpressionClass).BringToBytes();
                bw.Write((byte)rtType);
                bw.Write(expContent.Count());  //Dynamic!!
                bw.Write(expContent);
                return true;
            }

			return false;
		}
		/// <summary>
		/// Mirror of WriteRessource: the tag byte chooses which reader call follows, and a tag
		/// outside the enum cases returns null without consuming further bytes.
		/// </summary>
		internal static object ReadRessource(BinaryReader br)
		{
			RessourceType rType = (RessourceType)br.ReadByte();
			switch(rType)
			{
				case RessourceType.rtBool:
					return br.ReadBoolean();
				case RessourceType.rtDouble:
					return br.ReadDouble();
				case RessourceType.rtInt32:
					return br.ReadInt32();
				case RessourceType.rtInt64:
					return br.ReadInt64();
				case RessourceType.rtString:
					return br.ReadString();
				case RessourceType.rtExpression:
					// The length is validated before allocating, so a corrupt negative or
					// oversized count throws InvalidDataException instead of reading past the
					// data.
					int buffSize = br.ReadInt32();
					CheckBlockLength(br, buffSize);
					byte[] buff = br.ReadBytes(buffSize);
					if (buff.Length != buffSize)
						throw new EndOfStreamException();
					return ExpressionClass.LoadFromBytes(buff);
			}
			return null;
		}

		/// <summary>
		/// Rejects negative lengths always, and lengths beyond the remaining bytes only on seekable
		/// streams; for example Length 100, Position 90 allows at most 10.
		/// </summary>
		private static void CheckBlockLength(BinaryReader br, int len)
		{
			Stream s = br.BaseStream;
			if (len < 0 || (s.CanSeek && len > s.Length - s.Position))
				throw new InvalidDataException("Ungültige Blocklänge in der Snippet-Binary: " + len);
		}

		/// <summary>
		/// Each block starts with two length bytes whose decoded size counts those two bytes too,
		/// so a size of 10 means 8 more bytes; the full block including the prefix is handed on
		/// because LoadFromBytes expects it that way.
		/// </summary>
		private static byte[] ReadInstructionBlock(BinaryReader br)
		{
			//read length and then data.
			byte[] lenbytes = br.ReadBytes(2);
			if (lenbytes.Length != 2)
				throw new EndOfStreamException();
			int blockLen = SnippetExecutionInstruction.CalcSize(lenbytes);
			// A size below 2 could not even cover its own prefix and would make the remaining
			// count negative.
			if (blockLen < 2)
				throw new InvalidDataException("Ungültige Blocklänge in der Snippet-Binary: " + blockLen);
			CheckBlockLength(br, blockLen - 2);
			byte[] instbytes = br.ReadBytes(blockLen - 2);
			if (instbytes.Length != blockLen - 2)
				throw new EndOfStreamException();

			byte[] totalbytes = new byte[blockLen];
			lenbytes.CopyTo(totalbytes, 0);
			instbytes.CopyTo(totalbytes, 2);
			return totalbytes;
		}

        /// <summary>
        /// Indexes the array directly; unlike RessourceAt, a bad id raises the array's own
        /// exception rather than ExpressionExecutionEngineException.
        /// </summary>
        internal object getRessource(int id)
        {
            return _Ressources[id];
        }
        internal int RessourceCount
        {
            get
            {
                return _Ressources.Count();
            }
        }
        internal void setRessources(object[] res)
        {
            _Ressources = res;
        }
        #endregion
        /// <summary>
        /// Instructions refer to entries by their position here, so the order must match the
        /// indices stored in the blocks.
        /// </summary>
        object[] _Ressources;           //Alle Rohdatenressourcen

		bool _isMainSheet;              //Gibt an ob der Code-Segement ein Hauptprogramm ist (also einen Einstiegspunkt besitzt)

        /// <summary>
        /// Used by code that already has blocks and resources in memory; no format checks run on
        /// this path.
        /// </summary>
        internal ExecutableByteCode(SnippetExecutionInstruction[] Code, object[] Ressources)
        {
            _Code = Code;
            _Ressources = Ressources;
        }

        public ExecutableByteCode(BinaryReader br)
        {
            LoadFromStreamReader(br, out _Ressources, out _Code);
        }
        /// <summary>
        /// Disposing the BinaryReader also closes the passed stream, so the caller cannot keep
        /// using it afterwards.
        /// </summary>
        public ExecutableByteCode(Stream m)
        {
            using (BinaryReader br = new BinaryReader(m))
                LoadFromStreamReader(br, out _Ressources, out _Code);
        }
        public ExecutableByteCode(string FileName)
        {
            using (FileStream f = new FileStream(FileName, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader br = new BinaryReader(f))
                {
                    LoadFromStreamReader(br, out _Ressources, out _Code);
                }
            }
        }

        internal void setMainSheet()
        {
            _isMainSheet = true;
        }

		public bool isMainSheet{get{ return _isMainSheet; }}

		public string Title{get; internal set;}

		public bool SaveToFile(string FileName)
		{
			using (FileStream f = new FileStream(FileName, FileMode.Create, FileAccess.Write))
			{
				return SaveToStream(f);
			}
		}
		public bool SaveToStream(Stream s)
		{
			using (BinaryWriter bw = new BinaryWriter(s))
				return SaveToStream(bw);
		}
		/// <summary>
		/// Field order here is the exact order LoadFromStreamReader expects; the same applies to
		/// SaveToStream(Stream), which closes the stream when its writer is disposed.
		/// </summary>
		public bool SaveToStream(BinaryWriter bw)
		{
			bw.Write(ExecFileSig.ToCharArray());

			//Version bei den unwichtigen Informationen verlegt!!
			bw.Write(internalRevisionNumber);

			//Dateninformationen schreiben
			bw.Write(Title ?? "");
			// A null Title is stored as an empty string, so after loading it reads back as ""
			// rather than null.
			bw.Write(_isMainSheet);

			//Ressourcenanzahl schreiben
			int size = _Ressources.Count();
			bw.Write(size);
			//Ressourcen schreiben
			for(int i=0;i<size;i++)
			{
				WriteRessource(bw, _Ressources[i]);
			}
			
			//Code-Segement schreiben
			bw.Write(".Code".ToCharArray());
			// Instruction blocks carry their own length prefix from BringToBytes, so only their
			// count is written before them.
			size = _Code.Count();
			bw.Write(size);
			for(int i=0;i<size;i++)
			{
				byte[] buff = _Code[i].BringToBytes();
				bw.Write(buff);
			}
            
			return true;
		}

        //Schreiben von Teilen des Codesegements für zB ShellLiks
        internal void SaveCodeSegment(BinaryWriter bw)
        {
            int size = _Code.Count();
            bw.Write(size);
            for (int i = 0; i < size; i++)
            {
                byte[] buff = _Code[i].BringToBytes();
                bw.Write(buff);
            }
        }

		/// <summary>
		/// Fills Title and the main flag as side effects besides the two out arrays, and either
		/// returns true or throws.
		/// </summary>
		bool LoadFromStreamReader(BinaryReader br, out object[] Ressources, out SnippetExecutionInstruction[] CodeSegment)
		{
			System.Collections.Generic.List<object> Res = new System.Collections.Generic.List<object>();
			System.Collections.Generic.List<SnippetExecutionInstruction> Ins = new System.Collections.Generic.List<SnippetExecutionInstruction>();

            // The signature is split: all but its last two characters identify the format, and
            // those last two act as the major version, checked on their own so each failure gets
            // its own message.
            char[] fileSigchr = br.ReadChars(ExecFileSig.Length - 2);
            
            string fileSig = new string(fileSigchr);
			bool bad = fileSig != ExecFileSig.Substring(0, ExecFileSig.Length-2);
			if(bad)
			{
				throw new InvalidDataException( "Das Dateiformat ist ungültig! Das SnippetBinary konnte nicht geöffnet werden.\n" + fileSig  +" ist keine bekannte Datei-Signatur.");
			}

            var rev = br.ReadChars(2);

            string fileRev = new string(rev);
            bad = fileRev != ExecFileSig.Substring(ExecFileSig.Length - 2);

			if(bad)
			{
				throw new InvalidDataException("Die Hauptdateiversion der Snippet-Binary ist höher, als die maximale Hauptdateiversionsnummer, die von dieser Libary verarbeitet werden kann.\nSuchen Sie im Internet nach einer neueren Version des SnippetEngine-Libarys.");
			}

			// Equal or lower revisions load; with internalRevisionNumber 1, a file written with
			// revision 2 is rejected.
			int subVer = br.ReadInt16();
			if(subVer > internalRevisionNumber)
			{
				throw new InvalidDataException("Die Nebendateiversion der Snippet-Binary ist höher, als die maximale Nebendateiversionnummer, die von dieser Library verarbeitet werden kann.\n Suchen Sie im Internet nach einer neueren Version des SnippetEngine-Librarys.");
			}

			// Title and main flag are kept, so that a loaded sheet can be linked like a compiled one.
			Title = br.ReadString();
			_isMainSheet = br.ReadBoolean();

			// Each resource is read in file order, so its list position becomes the index
			// instructions use.
			int size = br.ReadInt32();
			for(int i=0;i<size;i++)
			{
				object ress = ReadRessource(br);
				Res.Add(ress); 
			}

            // The ".Code" marker confirms the resource section ended where expected before the
            // blocks are parsed.
            fileSigchr = br.ReadChars(".Code".Length);
            string fullCodeSeg = new string(fileSigchr);
            if (fullCodeSeg != ".Code")
			{	
				throw new InvalidDataException("Der Einstiegspunkt ins Code-Segement ist fehlerhalft!");
			}
			
			size = br.ReadInt32();
			for(int i=0;i<size;i++)
			{
                byte[] totalbytes = ReadInstructionBlock(br);

                SnippetExecutionInstruction inst = SnippetExecutionInstruction.LoadFromBytes(totalbytes);
				Ins.Add(inst);
			}

			CodeSegment = Ins.ToArray();
			Ressources = Res.ToArray();
			return true;
		}

        /// <summary>
        /// Counterpart of SaveCodeSegment: only an Int32 count and blocks, with no signature,
        /// version or resources.
        /// </summary>
        internal static SnippetExecutionInstruction[] LoadCodeSegment(BinaryReader br)
        {
            System.Collections.Generic.List<SnippetExecutionInstruction> Ins = new System.Collections.Generic.List<SnippetExecutionInstruction>();
            int size = br.ReadInt32();
            for (int i = 0; i < size; i++)
            {
                byte[] totalbytes = ReadInstructionBlock(br);

                SnippetExecutionInstruction inst = SnippetExecutionInstruction.LoadFromBytes(totalbytes);
                Ins.Add(inst);
            }

            return Ins.ToArray();
        }

		/// <summary>
		/// Starts as an empty array so CanExecute and Execute have an array to check even before
		/// anything is loaded.
		/// </summary>
		SnippetExecutionInstruction[] _Code = new SnippetExecutionInstruction[0];

        public bool CanExecute
        {
            get
            {
                return _Code.Length != 0;
            }
        }

        /// <summary>
        /// Bounds-checked lookup used by Execute, turning a bad operand into an engine exception.
        /// </summary>
        private object RessourceAt(int id)
        {
            if (_Ressources == null || id < 0 || id >= _Ressources.Length)
                throw new ExpressionExecutionEngineException("Ungültiger Ressourcenindex: " + id);
            return _Ressources[id];
        }

        private ExpressionClass ExpressionAt(int id)
        {
            ExpressionClass exp = RessourceAt(id) as ExpressionClass;
            if (exp == null)
                throw new ExpressionExecutionEngineException("Die Ressource " + id + " ist kein Ausdruck.");
            return exp;
        }

        /// <summary>
        /// Set by ioPerformCalc and by long calls; Execute never resets it, so it keeps the value
        /// from a previous run until one of those blocks overwrites it.
        /// </summary>
        object _LastResult;
        public object LastResult
        {
            get
            {
                return _LastResult;
            }
        }

        /// <summary>
        /// Führt den Code aus.
        /// </summary>
        /// <param name="outputDelegate">Der Delegat für die Ausgabe</param>
        /// <param name="requireData">Der Delegat für das Anfordern von Sprungdaten</param>
        /// <returns>Liefert nach dem Ende der Ausführung immer True.</returns>
		public bool Execute(OutputDelegate outputDelegate, RequireDataDelegate requireData)
        {
            bool terminate=false;
            // The loop ends only when a block sets terminate; running past the last block without
            // one hits the position check and throws.
            for(int curInst=0;!terminate;++curInst)
            {
                if (curInst < 0 || curInst >= _Code.Length)
                    throw new ExpressionExecutionEngineException("Ungültige Instruktionsposition: " + curInst);
                var Inst = _Code[curInst];

                switch(Inst.Code)
                {
                    case SnippetExecutionInstruction.InstructionOpCode.ioTerminate:
                        terminate = true;
                        continue;
                    case SnippetExecutionInstruction.InstructionOpCode.ioIf: //Bedingung, wenn False terminate
                        ExpressionClass exp = ExpressionAt(Inst.p1);
                        var eval1 = exp.ExecuteBool();
                        if (!eval1.HasValue)
                            throw new ExpressionExecutionEngineException("Der Ausdruck lieferte keine boolsches Ergebnis.\nFehler:" + Enum.GetName(typeof(ErrorStats), exp.errors));
                        // A true condition continues with the next block; false stops the whole
                        // run.
                        if(eval1.Value == true)
                            continue; //Alles ok, weiter mit dem nächsten Block.
                        terminate = true;
                        continue;
                    // True falls through to plug 1's code, and false jumps by p2 relative to
                    // this block to plug 2's code.
                    case SnippetExecutionInstruction.InstructionOpCode.ioIfElse:
                        exp = ExpressionAt(Inst.p1);
                        var eval2 = exp.ExecuteBool();
                        if (!eval2.HasValue)
                            throw new ExpressionExecutionEngineException("Der Ausdruck lieferte keine boolsches Ergebnis.\nFehler:" + Enum.GetName(typeof(ErrorStats), exp.errors));
                        if (eval2.Value == true)
                            continue;
                        // Subtracting 1 offsets the loop's ++curInst, so the net move is p2; for
                        // example at block 5 with p2 3, curInst becomes 7, then 8.
                        curInst += Inst.p2 - 1;
                        continue;
                    case SnippetExecutionInstruction.InstructionOpCode.ioJump:
                        // Same offset trick: at block 3 with p1 4, curInst becomes 6 and the
                        // increment lands on 7, which is 3 + 4.
                        curInst += Inst.p1 - 1;
                        continue;
                    case SnippetExecutionInstruction.InstructionOpCode.ioMessage:
                        // The resource is passed as is, of any stored type, and the delegate's
                        // bool result is not used.
                        outputDelegate(RessourceAt(Inst.p1));
                        continue;
                    case SnippetExecutionInstruction.InstructionOpCode.ioPerformCalc:
                        exp = ExpressionAt(Inst.p1);
                        // The result is stored in LastResult and not passed to output.
                        _LastResult = exp.Execute();
                        continue;
                    case SnippetExecutionInstruction.InstructionOpCode.ioLongCall:
                        // p1 names a string resource, which is prefixed with "sh:" before being
                        // sent to the host's requireData delegate.
                        string name = RessourceAt(Inst.p1) as string;
                        var Res = requireData("sh:" + name);
                        // The returned object runs as a nested ExecutableByteCode with the same
                        // delegates until it terminates, and its LastResult becomes this
                        // instance's.
                        if(Res != null)
                        {
                            var exec = Res as ExecutableByteCode;
                            exec.Execute(outputDelegate, requireData);
                            _LastResult = exec.LastResult;
                            continue;
                        }
                        // When the host returns null, execution does not stop; a message goes
                        // through the output delegate and the next block runs.
                        outputDelegate("!!!Sprung: " + name + " nicht gefunden!");
                        continue;
                }
            }
			return true;
		}
    }

    /// <summary>
    /// Thrown for invalid instruction positions, bad resource indices, non-expression resources and
    /// conditions without a boolean result.
    /// </summary>
    [Serializable]
    public class ExpressionExecutionEngineException : Exception
    {
        public ExpressionExecutionEngineException() { }
        public ExpressionExecutionEngineException(string message) : base(message) { }
        public ExpressionExecutionEngineException(string message, Exception inner) : base(message, inner) { }
        protected ExpressionExecutionEngineException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

}
