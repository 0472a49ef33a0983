// Stand-in for the knob box, a device: serves two knob angles on a loopback port.
// A client sends the line "ANGLE"; the answer is "<left> <right>", degrees turned since the server started.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace RENVADOR.Stubs.KnobServer
{
    public class KnobServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly ConcurrentBag<TcpClient> _clients = new ConcurrentBag<TcpClient>();

        public KnobServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Task.Run(AcceptLoop);
        }

        public double Left { get; private set; }
        public double Right { get; private set; }

        // The port of the connection string in ECS.xml beside the program.
        public static int PortFromSettings()
        {
            string conStr = XElement.Load(Path.Combine(AppContext.BaseDirectory, "ECS.xml")).Element("Knob").Element("ConStr").Value;
            return Int32.Parse(conStr.Split(':')[1]);
        }

        public void Turn(bool left, double degrees)
        {
            if (left)
            {
                Left += degrees;
            }
            else
            {
                Right += degrees;
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            foreach (TcpClient client in _clients)
            {
                client.Dispose();
            }
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client = await _listener.AcceptTcpClientAsync();
                _clients.Add(client);
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                StreamReader reader = new StreamReader(client.GetStream());
                StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim() == "ANGLE")
                    {
                        writer.WriteLine(string.Join(" ", new[] { Left, Right }.Select(a => a.ToString(CultureInfo.InvariantCulture))));
                    }
                }
            }
        }
    }
}
