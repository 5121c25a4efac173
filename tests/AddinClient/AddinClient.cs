using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace Evritra.Voice.Addin.Tests
{
    /// <summary>
    /// Add-in made for the tests: connects to the host's pipe, registers as its first argument,
    /// prints each frame it gets as "kind serial text", answers each host message with
    /// "echo text", sends each line of its standard input as a message, and closes its pipe when
    /// that input ends.
    /// </summary>
    public static class AddinClient
    {
        public const string PipeName = "Voice.AddinsServer";

        public static void Main(string[] args)
        {
            using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
            {
                pipe.Connect(10000);
                WriteFrame(pipe, 1, 0, RegisterMessage(args[0]));
                new Thread(() =>
                {
                    while (ReadFrame(pipe, out ushort serialNum, out byte kind, out string text))
                    {
                        Console.WriteLine(kind + " " + serialNum + " " + text);
                        if (kind == 0)
                        {
                            WriteFrame(pipe, serialNum, 1, "echo " + text);
                        }
                    }
                    Console.WriteLine("closed");
                }) { IsBackground = true }.Start();

                string line;
                for (ushort serialNum = 2; (line = Console.ReadLine()) != null; serialNum++)
                {
                    WriteFrame(pipe, serialNum, 0, line);
                }
            }
        }

        public static string RegisterMessage(string addinName)
        {
            return "{\"Msg\":\"Connect\",\"Command\":\"Connect_Register\",\"Content\":\"{\\\"AddinName\\\":\\\"" + addinName + "\\\"}\"}";
        }

        public static void WriteFrame(Stream pipe, ushort serialNum, byte kind, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            lock (pipe)
            {
                var writer = new BinaryWriter(pipe, Encoding.UTF8, true);
                writer.Write(serialNum);
                writer.Write(kind);
                writer.Write(bytes.Length);
                writer.Write(bytes);
                writer.Flush();
            }
        }

        /// <summary>
        /// Reads one frame; false once the pipe is closed.
        /// </summary>
        public static bool ReadFrame(Stream pipe, out ushort serialNum, out byte kind, out string text)
        {
            serialNum = 0;
            kind = 0;
            text = null;
            try
            {
                var reader = new BinaryReader(pipe, Encoding.UTF8, true);
                serialNum = reader.ReadUInt16();
                kind = reader.ReadByte();
                text = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
