// Stand-in for the knob box: turns the knobs from typed lines "L <degrees>" or "R <degrees>".
using System;
using System.Globalization;
using RENVADOR.Stubs.KnobServer;

int port = args.Length > 0 ? Int32.Parse(args[0]) : KnobServer.PortFromSettings();
using KnobServer server = new KnobServer(port);
Console.WriteLine($"Knob server on 127.0.0.1:{port}. Type L <degrees> or R <degrees>.");

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 2 && (words[0] == "L" || words[0] == "R") && Double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double degrees))
    {
        server.Turn(words[0] == "L", degrees);
        Console.WriteLine($"Left {server.Left}  Right {server.Right}");
    }
    else
    {
        Console.WriteLine("Usage: L <degrees> or R <degrees> (negative turns back)");
    }
}
