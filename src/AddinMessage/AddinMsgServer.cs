using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Evritra.Voice.Common;
using Evritra.Voice.Utilities.Addin;

namespace Evritra.Voice.AddinMessage
{
    /// <summary>
    /// Named-pipe server for add-ins, one pipe instance a client. A frame, both ways, is a serial
    /// number (UInt16), a kind (byte: 0 message, 1 reply), a length (Int32) and that many bytes of
    /// UTF-8 text, little-endian.
    /// </summary>
    public class AddinMsgServer
    {
        private static readonly string ClassName = "AddinMsgServer";
        private const byte MessageKind = 0;
        private const byte ReplyKind = 1;

        public static AddinMsgServer Instance { get; } = new AddinMsgServer();

        /// <summary>
        /// A message from a client, with its serial number.
        /// </summary>
        public event AddinMessageEventHandler AddinMessageEvent;

        /// <summary>
        /// Server state changes; data is the client's context for Client_DisConnect.
        /// </summary>
        public event AddinMsgStateEventHandler AddinMsgStateEvent;

        // Connected clients, each until its logout is raised; also guards the listening pipe and the
        // current run
        private readonly List<AddinMsgContext> _clients = new List<AddinMsgContext>();
        private NamedPipeServerStream _listeningPipe;

        // One object a start, null when stopped, so a listener left from an earlier run ends quietly
        private object _run;

        private AddinMsgServer()
        {
        }

        /// <summary>
        /// Listens on a background thread and returns at once, or on this thread until stopped.
        /// </summary>
        public bool StartChannel(bool isBackground)
        {
            var run = new object();
            lock (_clients)
            {
                _run = run;
            }

            if (isBackground)
            {
                new Thread(() => Listen(run)) { IsBackground = true, Name = ClassName }.Start();
            }
            else
            {
                Listen(run);
            }
            return true;
        }

        /// <summary>
        /// Stops listening and closes every client's pipe.
        /// </summary>
        public void StopChannel()
        {
            AddinMsgContext[] clients;
            lock (_clients)
            {
                _run = null;
                _listeningPipe?.Dispose();
                clients = _clients.ToArray();
            }

            foreach (var ctx in clients)
            {
                ReleaseClientContext(ctx);
            }

            // Clients that other threads are releasing log out before the server ends
            lock (_clients)
            {
                while (_clients.Count > 0)
                {
                    Monitor.Wait(_clients);
                }
            }
            AddinMsgStateEvent?.Invoke(AddinMsgServerState.Server_Endding, null);
        }

        /// <summary>
        /// Writes a reply carrying the serial number of the message it answers.
        /// </summary>
        public bool ResponseMessage(AddinMsgContext ctx, string message, ushort serialNum)
        {
            return WriteFrame(ctx, serialNum, ReplyKind, message);
        }

        /// <summary>
        /// Writes a message with the client's next serial number; callback gets the reply to it.
        /// </summary>
        public bool SendMessage(AddinMsgContext ctx, string message, AddinMsgCallback callback)
        {
            ushort serialNum;
            lock (ctx.Callbacks)
            {
                serialNum = ++ctx.LastSerial;
                if (callback != null)
                {
                    ctx.Callbacks[serialNum] = callback;
                }
            }

            if (WriteFrame(ctx, serialNum, MessageKind, message))
            {
                return true;
            }

            lock (ctx.Callbacks)
            {
                ctx.Callbacks.Remove(serialNum);
            }
            return false;
        }

        /// <summary>
        /// Closes the client's pipe; Client_DisConnect is raised once a client, whoever closed it.
        /// </summary>
        public void ReleaseClientContext(AddinMsgContext ctx)
        {
            lock (_clients)
            {
                if (ctx == null || ctx.IsClosed)
                {
                    return;
                }
                ctx.IsClosed = true;
                ctx.Pipe.Dispose();
            }

            AddinMsgStateEvent?.Invoke(AddinMsgServerState.Client_DisConnect, ctx);
            lock (_clients)
            {
                _clients.Remove(ctx);
                Monitor.PulseAll(_clients);
            }
        }

        private void Listen(object run)
        {
            AddinMsgStateEvent?.Invoke(AddinMsgServerState.Server_Starting, null);
            try
            {
                while (true)
                {
                    NamedPipeServerStream pipe;
                    lock (_clients)
                    {
                        if (_run != run)
                        {
                            return;
                        }
                        pipe = new NamedPipeServerStream(AddinConfigUtil.AddinsServerEndpoint, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                        _listeningPipe = pipe;
                    }

                    pipe.WaitForConnection();

                    var ctx = new AddinMsgContext(pipe) { Client = GetClientProgram(pipe) };
                    Logger.Instance.Info(ClassName, nameof(Listen), "Client connected: " + ctx.Client);
                    lock (_clients)
                    {
                        if (_run != run)
                        {
                            pipe.Dispose();
                            return;
                        }
                        _clients.Add(ctx);
                    }
                    new Thread(() => Receive(ctx)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e)
            {
                lock (_clients)
                {
                    if (_run != run)
                    {
                        return;
                    }
                }
                Logger.Instance.Error(ClassName, nameof(Listen), "Listening failed. exception=" + e.Message);
                AddinMsgStateEvent?.Invoke(AddinMsgServerState.Server_Break, null);
            }
        }

        private void Receive(AddinMsgContext ctx)
        {
            try
            {
                var reader = new BinaryReader(ctx.Pipe);
                while (true)
                {
                    ushort serialNum = reader.ReadUInt16();
                    byte kind = reader.ReadByte();
                    string text = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));

                    if (kind != ReplyKind)
                    {
                        AddinMessageEvent?.Invoke(ctx, text, serialNum);
                        continue;
                    }

                    AddinMsgCallback callback;
                    lock (ctx.Callbacks)
                    {
                        if (ctx.Callbacks.TryGetValue(serialNum, out callback))
                        {
                            ctx.Callbacks.Remove(serialNum);
                        }
                    }
                    callback?.Invoke(text);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Info(ClassName, nameof(Receive), "Client " + ctx.Name + " closed: " + e.Message);
            }
            ReleaseClientContext(ctx);
        }

        private static bool WriteFrame(AddinMsgContext ctx, ushort serialNum, byte kind, string text)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                lock (ctx.Pipe)
                {
                    var writer = new BinaryWriter(ctx.Pipe, Encoding.UTF8, true);
                    writer.Write(serialNum);
                    writer.Write(kind);
                    writer.Write(bytes.Length);
                    writer.Write(bytes);
                    writer.Flush();
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Warn(ClassName, nameof(WriteFrame), "Failed to write to " + ctx.Name + ". exception=" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Full path of the program at the other end of the pipe, or null.
        /// </summary>
        private static string GetClientProgram(NamedPipeServerStream pipe)
        {
            if (!NativeHelper.GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out uint processId))
            {
                return null;
            }

            IntPtr process = NativeHelper.OpenProcess(NativeHelper.PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
            if (process == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                var exeName = new StringBuilder(1024);
                int size = exeName.Capacity;
                return NativeHelper.QueryFullProcessImageName(process, 0, exeName, ref size) ? exeName.ToString() : null;
            }
            finally
            {
                NativeHelper.CloseHandle(process);
            }
        }
    }
}
