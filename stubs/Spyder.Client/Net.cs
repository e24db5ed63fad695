// Replacement for the Spyder client library's networking, written from what Preset Recall calls;
// it is not the maker's library, and it speaks its own protocol with the stand-in server in
// stubs/SpyderServer, not the maker's.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Spyder.Client.Common;
using Spyder.Client.Net.Notifications;

namespace Spyder.Client.Net
{
    /// <summary>
    /// Asks one Spyder server for its registers and recalls its command keys.
    /// </summary>
    /// <remarks>
    /// The protocol, UTF-8 text in UDP datagrams:
    /// - A server announces itself to AnnouncePort with "SPYDER port", port being the one it
    ///   answers on (ServerPort unless it says otherwise).
    /// - A request is "seq VERB args", seq a number the client chooses; the reply is
    ///   "seq OK" or "seq ERR message", followed by one line a row, fields split by tabs.
    /// - HELLO: "seq OK", to tell that the server answers.
    /// - PAGES type (a RegisterType name): a row a page, "pageIndex\tname".
    /// - REGISTERS type: a row a register, "registerId\tpageIndex\tname".
    /// - CUE registerId: one row, the cue the command key runs, or -1 when it runs none.
    /// - RECALL registerId cue: "seq OK" once the key runs that cue.
    /// </remarks>
    public class SpyderUdpClient
    {
        public const int AnnouncePort = 47001;
        public const int ServerPort = 47002;
        private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(2.0);

        private readonly Func<UDPSocket> socketFactory;
        // The polling worker and the window both make requests; one at a time keeps each
        // reply with its request.
        private readonly SemaphoreSlim requestLock = new SemaphoreSlim(1, 1);
        private UDPSocket socket;
        private int sequence;

        /// <summary>
        /// The listener is taken for the library's form; this replacement needs nothing of it.
        /// </summary>
        public SpyderUdpClient(SpyderServerEventListener serverListener, Func<UDPSocket> socketFactory, string serverIP)
        {
            this.socketFactory = socketFactory;
            this.ServerIP = serverIP;
        }

        /// <summary>
        /// "IP", or "IP:port" for a server that answers on another port than ServerPort.
        /// </summary>
        public string ServerIP { get; private set; }

        public bool IsRunning { get; private set; }

        /// <summary>
        /// Opens a socket to the server; true only when the server answers.
        /// </summary>
        public async Task<bool> Startup()
        {
            string host = this.ServerIP;
            int port = ServerPort;
            int colon = host.LastIndexOf(':');
            if (colon >= 0)
            {
                port = int.Parse(host.Substring(colon + 1));
                host = host.Substring(0, colon);
            }

            this.socket = this.socketFactory();
            this.socket.Connect(host, port);
            try
            {
                await this.Request("HELLO");
                this.IsRunning = true;
            }
            catch (Exception)
            {
                // No answer in time, or the port refused: the server is not there.
                this.IsRunning = false;
            }
            return this.IsRunning;
        }

        public void Shutdown()
        {
            this.IsRunning = false;
            if (this.socket != null) this.socket.Dispose();
        }

        public async Task<List<RegisterPage>> GetRegisterPages(RegisterType type)
        {
            string[][] rows = await this.Request("PAGES " + type);
            return rows.Select(f => new RegisterPage { PageIndex = int.Parse(f[0]), Name = f[1] }).ToList();
        }

        public async Task<List<IRegister>> GetRegisters(RegisterType type)
        {
            string[][] rows = await this.Request("REGISTERS " + type);
            return rows.Select(f => (IRegister)new Register { RegisterID = int.Parse(f[0]), PageIndex = int.Parse(f[1]), Name = f[2] }).ToList();
        }

        /// <summary>
        /// The cue that the command key runs, or -1 when it runs none.
        /// </summary>
        public async Task<int> GetRunningCommandKeyCue(int registerId)
        {
            string[][] rows = await this.Request("CUE " + registerId);
            return int.Parse(rows[0][0]);
        }

        public Task RecallCommandKey(int registerId, int cue)
        {
            return this.Request("RECALL " + registerId + " " + cue);
        }

        /// <summary>
        /// Sends a request and gives the rows of its reply; throws when the server answers ERR
        /// or not in time.
        /// </summary>
        private async Task<string[][]> Request(string request)
        {
            await this.requestLock.WaitAsync();
            try
            {
                string seq = (++this.sequence).ToString();
                await this.socket.Send(Encoding.UTF8.GetBytes(seq + " " + request));
                while (true)
                {
                    string[] lines = Encoding.UTF8.GetString(await this.socket.Receive(ReplyTimeout)).Split('\n');
                    // A reply that came after its request timed out belongs to no one now.
                    if (!lines[0].StartsWith(seq + " ")) continue;

                    string status = lines[0].Substring(seq.Length + 1);
                    if (status != "OK") throw new InvalidOperationException("The server refused " + request + ": " + status);
                    return lines.Skip(1).Select(l => l.Split('\t')).ToArray();
                }
            }
            finally
            {
                this.requestLock.Release();
            }
        }
    }

    /// <summary>
    /// The datagram socket that a client sends through and receives from.
    /// </summary>
    public class UDPSocket : IDisposable
    {
        private readonly UdpClient udp = new UdpClient();

        public void Connect(string host, int port)
        {
            this.udp.Connect(host, port);
        }

        public Task Send(byte[] datagram)
        {
            return this.udp.SendAsync(datagram, datagram.Length);
        }

        /// <summary>
        /// The next datagram; a SocketException when none comes within the timeout.
        /// </summary>
        public Task<byte[]> Receive(TimeSpan timeout)
        {
            this.udp.Client.ReceiveTimeout = (int)timeout.TotalMilliseconds;
            return Task.Run(() =>
            {
                IPEndPoint from = null;
                return this.udp.Receive(ref from);
            });
        }

        public void Dispose()
        {
            this.udp.Dispose();
        }
    }

    /// <summary>
    /// Hears the servers that announce themselves on the network.
    /// </summary>
    public class SpyderServerEventListener
    {
        private static readonly Lazy<SpyderServerEventListener> instance = new Lazy<SpyderServerEventListener>(() => new SpyderServerEventListener());

        private readonly UdpClient udp = new UdpClient(SpyderUdpClient.AnnouncePort);

        private SpyderServerEventListener()
        {
            var thread = new Thread(this.Listen);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// The one listener, bound to the announce port from its first use.
        /// </summary>
        public static SpyderServerEventListener Instance
        {
            get
            {
                return instance.Value;
            }
        }

        /// <summary>
        /// Raised on the listening thread for each announcement.
        /// </summary>
        public event EventHandler<SpyderServerAnnounceInformation> ServerAnnounceMessageReceived;

        private void Listen()
        {
            while (true)
            {
                IPEndPoint from = null;
                string[] words = Encoding.UTF8.GetString(this.udp.Receive(ref from)).Split(' ');
                int port;
                // Anything else sent to the port is no announcement.
                if (words.Length != 2 || words[0] != "SPYDER" || !int.TryParse(words[1], out port)) continue;

                string address = port == SpyderUdpClient.ServerPort ? from.Address.ToString() : from.Address + ":" + port;
                this.ServerAnnounceMessageReceived?.Invoke(this, new SpyderServerAnnounceInformation { Address = address });
            }
        }
    }
}

namespace Spyder.Client.Net.Notifications
{
    /// <summary>
    /// What a server's announcement tells.
    /// </summary>
    public class SpyderServerAnnounceInformation
    {
        /// <summary>
        /// "IP", or "IP:port" when the server answers on another port than the default.
        /// </summary>
        public string Address { get; set; }
    }
}
