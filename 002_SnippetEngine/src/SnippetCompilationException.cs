/*
 * Exception that carries a CompilationErrorPosition next to the usual message and inner exception,
 * exposed read-only through ErrorPosition. Each constructor takes the position as its last
 * argument and stores it unchanged, and the position travels with the exception when it is
 * serialized.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace SnippetEngine
{
  

    /// <summary>
    /// Serializable with its error position, which GetObjectData stores and the protected
    /// constructor reads back.
    /// </summary>
    [Serializable]
    public class SnippetCompilationException : Exception
    {

        private CompilationErrorPosition errorPosition;
        public CompilationErrorPosition ErrorPosition
        {
            get
            {
                return this.errorPosition;
            }
        }

        /// <summary>
        /// Sets only the position; the message stays the Exception default.
        /// </summary>
        public SnippetCompilationException(CompilationErrorPosition position) 
        {
            this.errorPosition = position;
        }

        public SnippetCompilationException( string message, CompilationErrorPosition position)
            : base(message)
        {
            this.errorPosition = position;
        }

        public SnippetCompilationException(string message, Exception inner, CompilationErrorPosition position)
            : base(message, inner)
        {
            this.errorPosition = position;
        }

        /// <summary>
        /// The base call stores message, inner exception and stack data first; the position is
        /// added under "errorPos", the key the protected constructor reads, and it serializes
        /// through its own GetObjectData.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info,context);
            info.AddValue("errorPos", this.errorPosition);
        }

        protected SnippetCompilationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {

            this.errorPosition = (CompilationErrorPosition)info.GetValue("errorPos", typeof (CompilationErrorPosition));
        }
       
    }
}
