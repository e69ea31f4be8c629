/*
 * Reads a serialized snippet sheet into compiler snippet objects and then tidies up their wire
 * nodes. A sheet starts with a header chunk giving its title, main-sheet flag and snippet count.
 * That many snippets follow, each preceded by a frame holding a type GUID and a payload length. A
 * static map from GUID to type, filled by the static constructor and extendable through
 * AddCompilerSnippetClass, decides which class is created for each frame, and that instance parses
 * its own payload. NormalizeWires takes the loaded array, first merges wire nodes and then lets
 * every snippet simplify its connections through the remaining ones.
 */
using SnippetEngine.Snippets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SnippetEngine
{
    static class SnippSheetReader
    {

        /// <summary>
        /// Der chunk muss folgende Daten enthalten
        ///     signatur (int)
        ///     Title (binary_string)
        ///     MainSheet (bool)
        ///     SnippetCount (int)
        /// </summary>
        struct SnippSheetChunk
        {
            /// <summary>
            /// Must be the first Int32 of the header, because the reading constructor throws on any
            /// other value. Write and the reading constructor must keep the same field order:
            /// signature, Name, MainPage, SnippCount.
            /// </summary>
            public const int sig = 555888991;
            public bool MainPage;
            public string Name;
            public int SnippCount;

            public void Write(BinaryWriter bw)
            {
                bw.Write(sig);
                // BinaryWriter writes a length prefix before the string, and ReadString in the
                // constructor depends on that prefix.
                bw.Write(Name);
                bw.Write(MainPage);
                bw.Write(SnippCount);
            }

            public SnippSheetChunk(BinaryReader br)
            {
                // The signature is checked before any field is read, so a reader at the wrong
                // position fails here instead of producing a bogus title or count.
                if (br.ReadInt32() != sig)
                {
                    throw new Exception("Ungültigter Chunk!\nKann Sheet nicht einlesen!");
                }

                Name = br.ReadString();
                MainPage = br.ReadBoolean();
                SnippCount = br.ReadInt32();
            }
        }

        /// <summary>
        /// Jedem Snippet ist ein SnippetFrame vorgestellt. Dieses enthält grundsatzlich die Informationen was für ein Snippet folgt und wie viele Bytes dafür zum decodieren benötigt werden.
        /// </summary>
        public struct SnippetFrame
        {
            /// <summary>
            /// Frame signature, read back by the reading constructor with ReadInt32 and written
            /// with write_int.
            /// </summary>
            const int Sig = 123123;

            public Guid SnippetType;
            public int LoadCount;
            /// <summary>
            /// 4-byte signature + 16-byte GUID + 4-byte LoadCount = 24 bytes, the fixed length of a
            /// frame.
            /// </summary>
            public static int size { get { return 24; } }

            public SnippetFrame(Guid snippetType, int loadCount)
            {
                this.SnippetType = snippetType;
                this.LoadCount = loadCount;
            }


            /// <summary>
            /// Consumes exactly those 24 bytes, which leaves the reader at the first byte of the
            /// snippet payload.
            /// </summary>
            public SnippetFrame(BinaryReader br)
            {
                if (br.ReadInt32() != Sig)
                {
                    throw new Exception("Signatur des Snippetframes ist ungültig!");
                }

                // Guid(byte[]) needs exactly 16 bytes, so a truncated stream makes the Guid
                // constructor throw here.
                byte[] tmp = br.ReadBytes(16);
                SnippetType = new Guid(tmp);
                LoadCount = br.ReadInt32();
            }

            /// <summary>
            /// Writes the frame at offset 0 of the stream and then restores the previous position.
            /// This overwrites the placeholder that WriteEmptySnippetFrame puts at the same offset.
            /// </summary>
            public void WriteSnippetFrame(Stream bw)
            {
                long lastPosition = bw.Position;
                bw.Position = 0;

                write_int(bw, Sig);
                byte[] tmp = SnippetType.ToByteArray();
                bw.Write(tmp, 0, 16);
                write_int(bw, LoadCount);

                bw.Position = lastPosition;
            }

            /// <summary>
            /// Emits the least significant byte first. For i = 300 the bytes are 44, 1, 0, 0, which
            /// BinaryReader.ReadInt32 reads back as 300.
            /// </summary>
            private static void write_int(Stream m,int i)
            {
                byte byte1, byte2, byte3, byte4;
                byte1 = (byte)(i % 256);
                i /= 256;
                byte2 = (byte)(i % 256);
                i /= 256;
                byte3 = (byte)(i % 256);
                i /= 256;
                byte4 = (byte)(i % 256);

                byte[] data = new byte[]
                {
                    byte1,
                    byte2,
                    byte3,
                    byte4
                };

                m.Write(data, 0, 4);
            }

            private static int read_int(Stream m)
            {
                byte[] data = new byte[4];
                m.Read(data, 0, 4);

                return data[0] * (256 * 256 * 256) + data[1] * (256 * 256) + data[2] * 256 + data[3];
            }

            /// <summary>
            /// Writes a 24-byte placeholder frame with an empty type and a zero length at offset 0.
            /// </summary>
            public static void WriteEmptySnippetFrame(Stream bw, bool ResetPosition = false)
            {
                long lastPosition = bw.Position;
                bw.Position = 0;

                write_int(bw, Sig);
                byte[] tmp = Guid.Empty.ToByteArray();
                bw.Write(tmp, 0, 16);
                write_int(bw, 0);

                // With ResetPosition false the stream stays at offset 24, so later writes land
                // directly after the placeholder.
                if (ResetPosition) { bw.Position = lastPosition; }
            }
        }

        #region Referencing the Different SnippetCompilerClasses

        /// <summary>
        /// Maps each snippet class's Kennung to its type. LoadFromData resolves every frame's
        /// SnippetType through this map.
        /// </summary>
        private static Dictionary<Guid, Type> CompilerSnippetList;

        /// <summary>
        /// Das SnippetCompilerClass Konstrukt muss bereits existieren.
        /// </summary>
        /// <param name="t"></param>
        public static void AddCompilerSnippetClass(Type t)
        {
            // Requires a public parameterless constructor. The instance exists only so the
            // instance property Kennung can be read.
            object asCCS = t.GetConstructor(Type.EmptyTypes).Invoke(new object[] { });
            // GetAccessors()[0] is used as the getter of Kennung, and its return value must unbox
            // to Guid.
            AddCompilerSnippetClass((Guid)t.GetProperty("Kennung").GetAccessors()[0].Invoke(asCCS, new object[0] { }), t);
        }

        /// <summary>
        /// Das SnippetCompilerClass Konstrukt muss bereits existieren.
        /// </summary>        
        /// <param name="g"></param>
        /// <param name="t"></param>
        public static void AddCompilerSnippetClass(Guid g, Type t)
        {
            // Registering an existing GUID again replaces the type, so the last registration wins.
            if (CompilerSnippetList.ContainsKey(g))
            {
                CompilerSnippetList[g] = t;
            }
            else CompilerSnippetList.Add(g, t);
        }

        static SnippSheetReader()
        {
            // Must be created before the registrations below, which index into it.
            CompilerSnippetList = new Dictionary<Guid, Type>();

            // Eight built-in snippet classes are registered by instantiating each one and reading
            // its Kennung.
            AddCompilerSnippetClass(typeof(CExitSnippet));
            AddCompilerSnippetClass(typeof(CIfElseSnippet));
            AddCompilerSnippetClass(typeof(CIfSnippet));
            AddCompilerSnippetClass(typeof(CMessageSnippet));
            AddCompilerSnippetClass(typeof(CStartSnippet));
            AddCompilerSnippetClass(typeof(CWireNodeSnippet));
            AddCompilerSnippetClass(typeof(CCalcSnippet));
            AddCompilerSnippetClass(typeof(CJumpSnippet));
            //Damit wurde die Map der bekannten Snippet-Compiler-Class hinzugefügt
        }

        #endregion

        /// <summary>
        /// Ließt ein Snippet aus einem Stream ein.
        /// Es wird dabei der zuvor gelesene Snippet-Frame ausgewertet.
        /// Der Stream muss entsprechend auf das Snippet eingestellt werden.
        /// </summary>
        /// <param name="br"></param>
        /// <returns></returns>
        public static CompilerSnippetClass LoadFromData(BinaryReader br)
        {
            //Signatur überprüfen, indem der Snippetframe einglesen wird
            SnippetFrame sf = new SnippetFrame(br);

            //Inhalt einladen
            byte[] data = br.ReadBytes(sf.LoadCount);

            //überpruefen ob der Typ den das Snippet verlang bereits bekannt ist.
            if (CompilerSnippetList.ContainsKey(sf.SnippetType) == false)
            {
                // An unknown type aborts the whole sheet read, because nothing in ReadSnippSheet
                // catches this exception. The payload bytes have already been consumed at this
                // point.
                throw new Exception("Der Snippet-Typ mit der Kennung " + sf.SnippetType.ToString() + " ist nicht bekannt!");
            }

            System.Reflection.ConstructorInfo ci = null;
            lock (CompilerSnippetList)
            {
                // Yields null when the registered type has no parameterless constructor.
                ci = CompilerSnippetList[sf.SnippetType].GetConstructor(Type.EmptyTypes);
            }

            if (ci != null)
            {
                // The raw payload goes to the new instance, which parses its own layout in
                // ReadFromSnippet.
                CompilerSnippetClass ccs = ci.Invoke(new object[0] { }) as CompilerSnippetClass;
                ccs.ReadFromSnippet(data); //Eventuelle Daten einlesen
                return ccs;
            }

            // Reached only when the registered type has no parameterless constructor.
            return null;
        }

        /// <summary>
        /// Liest ein gesamtes Snippetsheet ein, sobald der Stream bzw. Buffer auf den Anfang der Sheet-Daten eingestell wurde.
        /// Das Chunk-Format sollte der Ursprungsfassung entsprechen. (Isd der Buffer von der Datei eingelesen wurde)
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static CompilerSnippetClass[] ReadSnippSheet(byte[] data, out bool MainSheet, out string Title)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                // The sheet header must start at byte 0 of the array.
                ms.Position = 0;
                return ReadSnippSheet(ms, out MainSheet, out Title);
            }
        }

        public static CompilerSnippetClass[] ReadSnippSheet(Stream m, out bool MainSheet, out string Title)
        {
            // Disposing the BinaryReader also disposes the passed stream, so the caller's stream
            // is closed afterwards.
            using (BinaryReader br = new BinaryReader(m))
            {
                return ReadSnippSheet(br, out MainSheet, out Title);
            }
        }

        public static CompilerSnippetClass[] ReadSnippSheet(BinaryReader br, out bool MainSheet, out string Title)
        {
            List<CompilerSnippetClass> snippets = new List<CompilerSnippetClass>();
            // Throws on a bad header signature before any snippet is read.
            SnippSheetChunk ssc = new SnippSheetChunk(br);


            MainSheet = ssc.MainPage;
            Title = ssc.Name;

            for (int i = 0; i < ssc.SnippCount; i++)
            {
                CompilerSnippetClass ss = LoadFromData(br);
                // Ids are 0-based positions in the sheet. Compilation errors raised by the
                // snippets report this Id.
                ss.Id = i;
                snippets.Add(ss);
            }


            return snippets.ToArray();
        }

        public static CompilerSnippetClass[] NormalizeWires(CompilerSnippetClass[] snippets, CompilationLogEntry callback)
        {
            //Erstmal vorbereiten: Alle drahtsnippets finden und ggf. mergen.
            var st = new List<CompilerSnippetClass>(snippets);

            // The index is advanced by hand: when a wire node is removed, the next element shifts
            // into index i and must be visited without advancing. For [A, W1, W2], if W1 merges
            // away the list becomes [A, W2] and i stays at 1, so W2 is visited next.
            for (int i = 0; i < st.Count;)
            {
                var s = st[i];
                if (s is CWireNodeSnippet)
                {
                    try
                    {
                        if ((s as CWireNodeSnippet).NormalizeWire(
                            ((long l) =>
                        {
                            // Resolves an OwnID to a wire node in the current list, or null if
                            // there is none. Because it searches the live list, nodes removed
                            // earlier can no longer be found.
                            if (st.Where((CompilerSnippetClass cc) => { return cc is CWireNodeSnippet && (cc as CWireNodeSnippet).OwnID == l; }).Any())
                                return st.Where((CompilerSnippetClass cc) => { return cc is CWireNodeSnippet && (cc as CWireNodeSnippet).OwnID == l; }).First() as CWireNodeSnippet; else return null;
                        })))
                        {
                            // The node is dropped only when NormalizeWire reports true.
                            st.Remove(s);
                        }
                        else i++;
                    }
                    catch (SnippetCompilationException ex)
                    {
                        // The error is reported through the callback and the loop continues, so a
                        // failing node stays in the list.
                        callback(ex.Message, ex.ErrorPosition);
                        i++;
                    }
                }
                else i++;
            }

            //Nun die Wires vereinfachen

            foreach (var s in st)
            {
                try
                {
                    // Second pass over every remaining snippet, wire nodes included, using the
                    // same lookup into the reduced list.
                    s.SimplifyConnection(
                        ((long l) =>
                        {
                            if (st.Where((CompilerSnippetClass cc) => { return cc is CWireNodeSnippet && (cc as CWireNodeSnippet).OwnID == l; }).Any())
                                return st.Where((CompilerSnippetClass cc) => { return cc is CWireNodeSnippet && (cc as CWireNodeSnippet).OwnID == l; }).First() as CWireNodeSnippet; else return null;
                        }));
                }
                catch (SnippetCompilationException ex)
                {
                    // A failure here is reported, and the remaining snippets are still processed.
                    callback(ex.Message, ex.ErrorPosition);
                }
            }
            // Returns a new array. The caller's array keeps its original entries.
            return st.ToArray();
        }
    }
}
