// Stand-in for the business process, the program that starts LansaRia and listens on a named
// pipe; the real one cannot be had here. It listens on the pipe named by its argument, accepts the
// program's connection and prints each request it reads (type name and XML) until the pipe closes.
// Usage: dotnet run --project stubs/BusinessProxy -- <pipeName>
using System;
using System.IO;
using System.IO.Pipes;

namespace BusinessProxy
{
    /// <summary>
    /// Reads the program's requests from the pipe: each is its type name, then its XML, both
    /// written with BinaryWriter.Write(string).
    /// </summary>
    public class PipeRequestReader
    {
        private NamedPipeServerStream _pipe;
        private BinaryReader _reader;

        public PipeRequestReader(string pipeName)
        {
            _pipe = new NamedPipeServerStream(pipeName, PipeDirection.In);
            _reader = new BinaryReader(_pipe);
        }

        public void waitForConnection()
        {
            _pipe.WaitForConnection();
        }

        /// <summary>
        /// Reads one request; false once the pipe is closed.
        /// </summary>
        public bool readRequest(out string typeName, out string xml)
        {
            try
            {
                typeName = _reader.ReadString();
                xml = _reader.ReadString();
                return true;
            }
            catch (EndOfStreamException)
            {
                typeName = xml = null;
                return false;
            }
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            PipeRequestReader reader = new PipeRequestReader(args[0]);
            Console.WriteLine("listening on pipe {0}", args[0]);
            reader.waitForConnection();
            Console.WriteLine("connected");
            while (reader.readRequest(out string typeName, out string xml))
            {
                Console.WriteLine("{0}: {1}", typeName, xml);
            }
            Console.WriteLine("pipe closed");
        }
    }
}
