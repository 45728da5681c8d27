/*
 * These tests start Server001 as a separate process through Avvio, passing an IP address on its
 * standard input, and talk to it over TCP on port 7896. One test sends several calculations on a
 * single connection, each as three newline-separated lines (two operands and an operator), and
 * checks the text of every reply. The other gives an address that does not parse and checks that
 * the process ends with a nonzero exit code without ever printing "Server avviato".
 */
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
            // 7 divided by 2 is expected to give "3", so the server's division drops the
            // fractional part.
            Assert.Equal("3", Calcola(stream, "7", "2", "/"));
            Assert.Equal("Risultato non definito", Calcola(stream, "7", "0", "/"));
            // An operator the server does not recognise is expected to give "0" rather than an
            // error message.
            Assert.Equal("0", Calcola(stream, "1", "1", "x"));
        }

        [Fact]
        public async Task IpNonValidoTerminaPrimaDiAscoltare()
        {
            using Avvio server = new Avvio("001_Server", "Server001", "abc");
            Assert.True(await server.AttendiRiga("Inserisci l'ip"));
            // AttendiRiga reads until the output ends or Attesa expires, so false here also covers
            // the process having already exited.
            Assert.False(await server.AttendiRiga("Server avviato"));
            Assert.True(server.Processo.WaitForExit((int)Avvio.Attesa.TotalMilliseconds));
            Assert.NotEqual(0, server.Processo.ExitCode);
        }

        // Le tre righe partono insieme in una sola scrittura: il server le separa agli a capo.
        static string Calcola(NetworkStream stream, params string[] parti)
        {
            stream.Write(Encoding.UTF8.GetBytes(string.Join("\n", parti) + "\n"));
            byte[] risposta = new byte[64];
            // A single Read is assumed to return the whole reply, which must fit in 64 bytes;
            // ReceiveTimeout from Avvio.Connetti stops it waiting forever.
            int letti = stream.Read(risposta, 0, risposta.Length);
            return Encoding.UTF8.GetString(risposta, 0, letti);
        }
    }
}
