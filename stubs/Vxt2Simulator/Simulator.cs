// Stand-in of the VXT2 instrument (M9410A/M9411A) for tests and the example; not the real instrument firmware.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Vxt2Simulator
{
   /// <summary>
   /// A simulated VXT2 answering SCPI over TCP on 127.0.0.1. All connections share one device state.
   /// </summary>
   public class Simulator : IDisposable
   {
      private readonly TcpListener listener;
      private readonly Instrument instrument = new Instrument();
      private readonly List<TcpClient> clients = new List<TcpClient>();
      private readonly object clientsLock = new object();
      private volatile bool disposed;

      #region Public API

      /// <summary>Starts listening on 127.0.0.1 at once; port 0 picks a free port.</summary>
      public Simulator(int port)
      {
         // Listens only on the loopback address, so only programs on the same machine can connect,
         // whereas the real instrument accepts SCPI connections over its network interface.
         listener = new TcpListener(IPAddress.Loopback, port);
         listener.Start();
         Port = ((IPEndPoint)listener.LocalEndpoint).Port;
         var acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "Vxt2Simulator accept" };
         acceptThread.Start();
      }

      /// <summary>The port actually listened on.</summary>
      public int Port { get; }

      /// <summary>Capacity of the ARB play memory in bytes (default 512 MB).</summary>
      public long ArbMemoryBytes
      {
         get { return instrument.ArbMemoryBytes; }
         set { instrument.ArbMemoryBytes = value; }
      }

      /// <summary>Licenses the SA application; the only way to make INST:SEL SA work.</summary>
      public void InstallSaLicense()
      {
         instrument.InstallSaLicense();
      }

      /// <summary>Stops listening and closes every connection.</summary>
      public void Dispose()
      {
         if (disposed)
         {
            return;
         }
         disposed = true;
         try
         {
            listener.Stop();
         }
         catch (SocketException)
         {
         }
         lock (clientsLock)
         {
            foreach (var client in clients)
            {
               client.Close();
            }
            clients.Clear();
         }
      }

      public static int Main(string[] args)
      {
         var port = 5025;
         if (args.Length > 0 && !int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
         {
            Console.Error.WriteLine("usage: Vxt2Simulator [port]");
            return 2;
         }
         using (var simulator = new Simulator(port))
         {
            Console.WriteLine("VXT2 simulator listening on 127.0.0.1:" + simulator.Port);
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
         }
         return 0;
      }

      #endregion

      #region Connections

      private void AcceptLoop()
      {
         while (!disposed)
         {
            TcpClient client;
            try
            {
               client = listener.AcceptTcpClient();
            }
            catch (Exception) when (disposed)
            {
               return;
            }
            catch (SocketException)
            {
               continue;
            }
            catch (ObjectDisposedException)
            {
               return;
            }

            client.NoDelay = true;
            lock (clientsLock)
            {
               if (disposed)
               {
                  client.Close();
                  return;
               }
               clients.Add(client);
            }
            var thread = new Thread(() => Serve(client)) { IsBackground = true, Name = "Vxt2Simulator connection" };
            thread.Start();
         }
      }

      private void Serve(TcpClient client)
      {
         try
         {
            using (var stream = client.GetStream())
            {
               var reader = new CommandReader(new BufferedStream(stream, 65536));
               var output = new BufferedStream(stream, 65536);
               while (!disposed && reader.Read(out var text, out var block))
               {
                  var reply = Execute(text, block);
                  if (reply != null)
                  {
                     reply.WriteTo(output);
                     output.Flush();
                  }
               }
            }
         }
         catch (IOException)
         {
         }
         catch (ObjectDisposedException)
         {
         }
         catch (SocketException)
         {
         }
         finally
         {
            lock (clientsLock)
            {
               clients.Remove(client);
            }
            client.Close();
         }
      }

      private Reply Execute(string text, byte[] block)
      {
         text = text.Trim();
         if (text.Length == 0)
         {
            return null;
         }
         var split = text.IndexOfAny(new[] { ' ', '\t' });
         var header = split < 0 ? text : text.Substring(0, split);
         var argument = split < 0 ? string.Empty : text.Substring(split + 1).Trim();
         var isQuery = header.EndsWith("?", StringComparison.Ordinal);
         try
         {
            return instrument.Execute(header, argument, block, isQuery);
         }
         catch (Exception ex)
         {
            Console.Error.WriteLine("Vxt2Simulator: '" + header + "' failed: " + ex.Message);
            // A failed command is only written to the console here, and a failed query answers
            // "0". A SCPI instrument instead records the failure in its error queue.
            return isQuery ? Reply.FromText("0") : null;
         }
      }

      #endregion
   }

   /// <summary>One answer: a text line or a definite-length binary block, ended by '\n'.</summary>
   internal sealed class Reply
   {
      private string text;
      private byte[] block;

      public static Reply FromText(string text) => new Reply { text = text };

      public static Reply FromBlock(byte[] block) => new Reply { block = block };

      public void WriteTo(Stream stream)
      {
         if (block != null)
         {
            var length = block.Length.ToString(CultureInfo.InvariantCulture);
            var head = Encoding.ASCII.GetBytes("#" + length.Length.ToString(CultureInfo.InvariantCulture) + length);
            stream.Write(head, 0, head.Length);
            stream.Write(block, 0, block.Length);
            stream.WriteByte((byte)'\n');
         }
         else
         {
            var bytes = Encoding.UTF8.GetBytes(text + "\n");
            stream.Write(bytes, 0, bytes.Length);
         }
      }
   }

   #region Wire protocol

   /// <summary>
   /// Reads one command per line; a '#' followed by a digit outside quotes starts an IEEE 488.2
   /// binary block whose raw bytes (which may hold '\n') are returned apart from the text.
   /// </summary>
   internal sealed class CommandReader
   {
      private readonly Stream stream;
      private int pushedBack = -1;

      public CommandReader(Stream stream)
      {
         this.stream = stream;
      }

      /// <summary>Reads the next command; false at end of stream.</summary>
      public bool Read(out string text, out byte[] block)
      {
         var bytes = new List<byte>(128);
         block = null;
         var quote = 0;
         var any = false;
         while (true)
         {
            var b = Next();
            if (b < 0)
            {
               text = Encoding.UTF8.GetString(bytes.ToArray());
               return any;
            }
            any = true;
            if (b == '\n')
            {
               break;
            }
            if (quote != 0)
            {
               if (b == quote)
               {
                  quote = 0;
               }
               bytes.Add((byte)b);
               continue;
            }
            if (b == '\'' || b == '"')
            {
               quote = b;
               bytes.Add((byte)b);
            }
            else if (b == '#')
            {
               var d = Next();
               if (d >= '0' && d <= '9')
               {
                  // A '#0' header reads an empty block here and then continues reading the command
                  // text. IEEE 488.2 instead defines '#0' as an indefinite-length block that runs
                  // to the end of the message.
                  block = ReadBlock(d - '0');
               }
               else
               {
                  bytes.Add((byte)b);
                  pushedBack = d;
               }
            }
            else if (b != '\r')
            {
               bytes.Add((byte)b);
            }
         }
         text = Encoding.UTF8.GetString(bytes.ToArray());
         return true;
      }

      private byte[] ReadBlock(int digits)
      {
         long length = 0;
         for (var i = 0; i < digits; i++)
         {
            var d = Next();
            if (d < '0' || d > '9')
            {
               throw new IOException("Malformed block header.");
            }
            length = length * 10 + (d - '0');
         }
         var data = new byte[length];
         var offset = 0;
         while (offset < length)
         {
            var n = stream.Read(data, offset, (int)Math.Min(length - offset, 1 << 20));
            if (n <= 0)
            {
               throw new EndOfStreamException();
            }
            offset += n;
         }
         return data;
      }

      private int Next()
      {
         if (pushedBack >= 0)
         {
            var b = pushedBack;
            pushedBack = -1;
            return b;
         }
         return stream.ReadByte();
      }
   }

   #endregion
}
