// Stand-in for a Spyder server, a device that can't be had here: not the maker's server. It
// serves the command keys of registers.txt over the protocol of stubs/Spyder.Client (described
// on SpyderUdpClient), keeps the cue each key was recalled to, and announces itself once a
// second to 127.0.0.1, or to the address given as its argument. It runs until it is stopped.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Spyder.Client.Net;

var pages = new List<(int Index, string Name)>();
var keys = new List<(int Id, int Page, string Name)>();
foreach (string line in File.ReadLines(Path.Combine(AppContext.BaseDirectory, "registers.txt")))
{
    string[] f = line.Split('\t');
    if (f[0] == "page") pages.Add((int.Parse(f[1]), f[2]));
    else if (f[0] == "key") keys.Add((int.Parse(f[1]), int.Parse(f[2]), f[3]));
}

// The running cue of each recalled command key; a key not recalled runs none.
var cues = new Dictionary<int, int>();

string Answer(string[] w)
{
    switch (w[0])
    {
        case "HELLO":
            return "OK";
        case "PAGES" when w[1] == "CommandKeys":
            return "OK" + string.Concat(pages.Select(p => $"\n{p.Index}\t{p.Name}"));
        case "REGISTERS" when w[1] == "CommandKeys":
            return "OK" + string.Concat(keys.Select(k => $"\n{k.Id}\t{k.Page}\t{k.Name}"));
        case "CUE":
            return "OK\n" + cues.GetValueOrDefault(int.Parse(w[1]), -1);
        case "RECALL":
            var key = keys.Find(k => k.Id == int.Parse(w[1]));
            if (key.Name == null) return "ERR no command key " + w[1];
            cues[key.Id] = int.Parse(w[2]);
            Console.WriteLine($"Recalled command key {key.Id} ({key.Name}) to cue {w[2]}");
            return "OK";
        default:
            return "ERR unknown request " + string.Join(' ', w);
    }
}

string announceTo = args.Length > 0 ? args[0] : "127.0.0.1";
var announcer = new UdpClient();
byte[] announcement = Encoding.UTF8.GetBytes("SPYDER " + SpyderUdpClient.ServerPort);
_ = Task.Run(async () =>
{
    while (true)
    {
        await announcer.SendAsync(announcement, announcement.Length, announceTo, SpyderUdpClient.AnnouncePort);
        await Task.Delay(1000);
    }
});

var server = new UdpClient(new IPEndPoint(IPAddress.Any, SpyderUdpClient.ServerPort));
Console.WriteLine($"Spyder stand-in: {pages.Count} pages, {keys.Count} command keys, port {SpyderUdpClient.ServerPort}, announcing to {announceTo}");
while (true)
{
    UdpReceiveResult request = await server.ReceiveAsync();
    string[] words = Encoding.UTF8.GetString(request.Buffer).Split(' ');
    string reply;
    try
    {
        reply = Answer(words[1..]);
    }
    catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException)
    {
        reply = "ERR malformed request";
    }
    byte[] datagram = Encoding.UTF8.GetBytes(words[0] + " " + reply);
    await server.SendAsync(datagram, datagram.Length, request.RemoteEndPoint);
}
