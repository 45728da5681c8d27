/*
 * These tests run Server002 on port 1322, which uses framed messages. Each frame is a 4-byte
 * length written with BitConverter, so in the machine's byte order, followed by that many bytes of
 * UTF-8 text. Scambia sends one frame and then reads one reply through Ricevi. The tests cover a
 * full session followed by a second client, headers that the server must reject by closing the
 * connection, and startup when the port is already taken.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Server.Tests
{
    // Tutti i test sulla porta 1322 stanno in questa classe, così xunit non li esegue in parallelo.
    public class Server002Tests
    {
        [Fact]
        public async Task SessioneCompletaPoiSecondoClient()
        {
            using Avvio server = new Avvio("002_Server", "Server002");
            Assert.True(await server.AttendiRiga("Server avviato"));

            using (TcpClient client = await Avvio.Connetti(1322))
            {
                NetworkStream stream = client.GetStream();
                Assert.Equal("[CONNESSO] Scrivi 'exit' per chiudere", Ricevi(stream));
                Assert.Equal("[SERVER] Messaggio ricevuto -> ciao", Scambia(stream, "ciao"));
                Assert.Equal("[SERVER] Messaggio ricevuto -> a{b}", Scambia(stream, "a{b}"));
                // "/add" with two numbers replies with only their sum, without the "[SERVER]"
                // prefix used for plain messages.
                Assert.Equal("5", Scambia(stream, "/add 2 3"));
                Assert.Equal("Muori fai schifissimo", Scambia(stream, "/add 2"));
                Assert.Equal("[ADDIO]", Scambia(stream, "exit"));
            }
            // After the first client sends "exit", the server must still accept a new connection
            // and greet it again.
            using (TcpClient secondo = await Avvio.Connetti(1322))
            {
                Assert.Equal("[CONNESSO] Scrivi 'exit' per chiudere", Ricevi(secondo.GetStream()));
            }
        }

        [Fact]
        public async Task IntestazioniNonValide()
        {
            using Avvio server = new Avvio("002_Server", "Server002");
            Assert.True(await server.AttendiRiga("Server avviato"));

            // Read che dà 0 byte: il server ha chiuso la sessione senza rispondere.
            using (TcpClient client = await Avvio.Connetti(1322))
            {
                NetworkStream stream = client.GetStream();
                Ricevi(stream);
                // The length header is -1, so it cannot describe any message body.
                stream.Write(BitConverter.GetBytes(-1));
                Assert.Equal(0, stream.Read(new byte[4]));
            }
            using (TcpClient client = await Avvio.Connetti(1322))
            {
                NetworkStream stream = client.GetStream();
                Ricevi(stream);
                // The header announces 10 bytes, but only 3 follow before the send side is shut
                // down, so the server sees the stream end partway through the body.
                stream.Write(BitConverter.GetBytes(10));
                stream.Write(Encoding.UTF8.GetBytes("abc"));
                client.Client.Shutdown(SocketShutdown.Send);
                Assert.Equal(0, stream.Read(new byte[4]));
            }
        }

        [Fact]
        public async Task PortaOccupata()
        {
            // The port is taken before the server starts, so its own bind fails and it must report
            // "Indirizzo in uso".
            TcpListener occupante = new TcpListener(IPAddress.Loopback, 1322);
            occupante.Start();
            try
            {
                using Avvio server = new Avvio("002_Server", "Server002");
                Assert.True(await server.AttendiRiga("Indirizzo in uso"));
            }
            finally
            {
                occupante.Stop();
            }
        }

        static string Scambia(NetworkStream stream, string messaggio)
        {
            byte[] testo = Encoding.UTF8.GetBytes(messaggio);
            stream.Write(BitConverter.GetBytes(testo.Length));
            stream.Write(testo);
            return Ricevi(stream);
        }

        static string Ricevi(NetworkStream stream)
        {
            byte[] intestazione = new byte[4];
            // ReadExactly throws if the connection closes before all 4 header bytes arrive, which
            // makes the test fail rather than hang.
            stream.ReadExactly(intestazione);
            byte[] testo = new byte[BitConverter.ToInt32(intestazione, 0)];
            stream.ReadExactly(testo);
            return Encoding.UTF8.GetString(testo);
        }
    }
}
