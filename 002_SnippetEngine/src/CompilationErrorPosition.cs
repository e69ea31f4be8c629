/*
 * Serializable record of one compilation problem: a reason text, a numeric id and a category from
 * CompilationErrorType, where NoError and CompilationHints are categories too. GetObjectData
 * writes the three fields under "Raison", "id" and "cErrType", and the protected constructor reads
 * them back with the same keys, so both sides must change together.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace SnippetEngine
{
    [Serializable()]
    public class CompilationErrorPosition : ISerializable
    {

        public enum CompilationErrorType
        {
            WrongWireSetting = 0,
            ExpressionCompilation,

            IllegalSnippSheet,
            IllegalCompilerUsage,
            NoError,
            CompilationHints
        }

        public string Raison;
        public long ID;
        public CompilationErrorType compilationErrorType;

       

        protected CompilationErrorPosition(SerializationInfo info, StreamingContext context)
        {
            this.Raison = info.GetString("Raison");
            this.ID = info.GetInt64("id");
            this.compilationErrorType = (CompilationErrorType)info.GetInt16("cErrType");
        }

        public CompilationErrorPosition(string raison, long id, CompilationErrorType ErrorType)
        {
            this.Raison = raison;
            this.ID = id;
            this.compilationErrorType = ErrorType;
        }

         public void GetObjectData(SerializationInfo info,
        StreamingContext context)
        {
            info.AddValue("Raison", Raison);
            info.AddValue("id", this.ID);
            // The category travels as a 16-bit integer and is cast back to the enum on reading;
            // the members count up from WrongWireSetting = 0.
            info.AddValue("cErrType", (short)this.compilationErrorType);
        }
    }
}
