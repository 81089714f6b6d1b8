/*
 * A file trace listener that puts the local time, to the millisecond, before each message passed
 * to Write or WriteLine, inside a lock on an object supplied by the caller.
 */
using System.Diagnostics;

namespace TerProAdmModule.Utils
{
    public class DateTimeTextWriterTraceListener : TextWriterTraceListener
    {
        private const string FORMAT = @"yyyy-MM-dd HH:mm:ss.fff ";

        /// <summary>
        /// Must not be null, since locking a null reference throws ArgumentNullException.
        /// </summary>
        private object _syncObject;

        public DateTimeTextWriterTraceListener(string fileName, string name, object syncObject) : base(fileName, name)
        {
            _syncObject = syncObject;
        }

        public override void Write(string message)
        {
            lock (_syncObject)
            {
                base.Write(System.DateTime.Now.ToString(FORMAT) + message);
            }
        }

        public override void WriteLine(string message)
        {
            lock (_syncObject)
            {
                base.WriteLine(System.DateTime.Now.ToString(FORMAT) + message);
            }
        }
    }
}
