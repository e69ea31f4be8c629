/*
 * Serializable result holding one Cancel flag, false by default, which GetObjectData stores and
 * the protected constructor reads back under the key "cancelValue".
 */
using System;
using System.Runtime.Serialization;

namespace SnippetEngine
{
    [Serializable()]
    public class CompilationDelegateResult : ISerializable
    {
        public bool Cancel { get; set; }

        public CompilationDelegateResult()
        {
            this.Cancel = false;
        }

        protected CompilationDelegateResult(SerializationInfo info, StreamingContext context)
        {
             this.Cancel = info.GetBoolean("cancelValue"); 
        }
         public void GetObjectData(SerializationInfo info,
        StreamingContext context)
        {
            info.AddValue("cancelValue", this.Cancel);
        }
    }
}
