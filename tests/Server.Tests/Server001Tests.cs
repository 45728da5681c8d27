using System.Net.Sockets;
using System.Text;

namespace Server.Tests
{
    public class Server001Tests
    {
        [Fact]
        public async Task CalcolaPiuRoundInUnaConnessione()
        {
            using Avvio server = new Avvio("001_Server", "Server001", "127.0.0.1");
            Assert.True(await server.AttendiRiga("Server avviato"));

            using TcpClient client = await Avvio.Connetti(7896);
            NetworkStream stream = client.GetStream();

            Assert.Equal("9", Calcola(stream, "7", "2", "+"));
            Assert.Equal("3", Calcola(stream, "7", "2", "/"));
            Assert.Equal("0", Calcola(stream, "1", "1", "x"));
        }

        [Fact]
        public async Task IpNonValidoTerminaPrimaDiAscoltare()
        {
            using Avvio server = new Avvio("001_Server", "Server001", "abc");
            Assert.True(await server.AttendiRiga("Inserisci l'ip"));
            Assert.False(await server.AttendiRiga("Server avviato"));
            Assert.True(server.Processo.WaitForExit((int)Avvio.Attesa.TotalMilliseconds));
            Assert.NotEqual(0, server.Processo.ExitCode);
        }

        // Il server legge ogni parte con una sola Read: una pausa tra gli invii le tiene separate.
        static string Calcola(NetworkStream stream, params string[] parti)
        {
            foreach (string parte in parti)
            {
                stream.Write(Encoding.UTF8.GetBytes(parte));
                Thread.Sleep(200);
            }
            byte[] risposta = new byte[64];
            int letti = stream.Read(risposta, 0, risposta.Length);
            return Encoding.UTF8.GetString(risposta, 0, letti);
        }
    }
}
