using System.Collections.Generic;
using System.IO.Pipes;

namespace Evritra.Voice.AddinMessage
{
    /// <summary>
    /// One client connected on its own pipe instance.
    /// </summary>
    public class AddinMsgContext
    {
        internal AddinMsgContext(NamedPipeServerStream pipe)
        {
            Pipe = pipe;
        }

        public string Name { get; set; }

        public bool IsRegistered { get; set; }

        /// <summary>
        /// Full path of the client's program; null when it could not be found.
        /// </summary>
        public string Client { get; internal set; }

        internal NamedPipeServerStream Pipe { get; }

        /// <summary>
        /// Callbacks waiting for a reply, by the serial number of the message sent.
        /// </summary>
        internal Dictionary<ushort, AddinMsgCallback> Callbacks { get; } = new Dictionary<ushort, AddinMsgCallback>();

        internal ushort LastSerial { get; set; }

        internal bool IsClosed { get; set; }
    }
}
