using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;

namespace Server
{
    /// <summary>
    /// Single-threaded server: accepts one local client at a time, runs its session to the end,
    /// then returns to accept the next one.
    /// </summary>
    class Program
    {
        const int Porta = 1322;
        /// <summary>
        /// 300000 ms is five minutes; it is applied to each read on the client socket, so a client
        /// silent that long has its session ended.
        /// </summary>
        const int TimeoutLetturaMs = 300000;

        static void Main(string[] args)
        {
            Console.WriteLine("Hello, Server!");
            // creo un listener TCP per accettare le connessioni in ingresso
            TcpListener tcpListener = null;
            // No UTF-8 byte order mark, so no extra bytes are put in front of text written through
            // this encoding.
            Encoding encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

            try
            {
                // accetto solo connessioni dal pc locale
                IPAddress ip = IPAddress.Parse("127.0.0.1");
                // creo un listener sulla porta scelta
                tcpListener = new TcpListener(ip, Porta);
                //inizzio ad aspettare le connessioni in ingresso
                tcpListener.Start();
                Console.WriteLine("Server avviato.");
                // ciclo infinito per accettare più client uno dopo l'altro
                while(true)
                {
                    // il using chiude automaticamente il client alla fine di questo giro
                    using (TcpClient client = tcpListener.AcceptTcpClient())
                    {
                        try
                        {
                            // timeout in lettura così la ReadLine non resta bloccata per sempre
                            client.ReceiveTimeout = TimeoutLetturaMs;
                            // la NetworkStream è il canale reale di comunicazione con il client
                            using (NetworkStream stream = client.GetStream())
                            {
                                // non chiudo lo stream dentro i wrapper: lo chiude già il using NetworkStream
                                using (StreamReader reader = new StreamReader(stream, encoding))
                                {
                                    using (StreamWriter writer = new StreamWriter(stream, encoding))
                                    {
                                        // AutoFlush serve per mandare subito la risposta al client
                                        writer.AutoFlush = true;
                                        // Every message to the client goes out with a 4-byte
                                        // length header, so the client must read the header first
                                        // to frame the text.
                                        sendMsg("[CONNESSO] Scrivi 'exit' per chiudere", stream);
                                        string? line;
                                        // A null from recieveMsg ends the session: the peer
                                        // closed, a read failed, the read timed out or a header
                                        // held a length that is not valid.
                                        while ((line = recieveMsg(stream)) != null)
                                        {

                                            Console.WriteLine("[Client] " + line);
                                            // se il client mi manda exit termino la connessione
                                            if (line.Trim().Equals("exit"))
                                            {
                                                sendMsg("[ADDIO]", stream);
                                                break;
                                            }
                                            else if (line.StartsWith("/add"))
                                            {

                                                
                                                try
                                                {
                                                    // Split on a single space keeps empty parts, so
                                                    // "/add  2 3" gives an empty second part and
                                                    // int.Parse throws; a missing number throws
                                                    // IndexOutOfRange. Both go to the catch below.
                                                    string[] Stringa = line.Split(" ",StringSplitOptions.None);
                                                    // "/add 2 3" sends back "5". Values outside the int
                                                    // range throw in int.Parse; a sum that overflows
                                                    // wraps around, since the addition is unchecked by
                                                    // default.
                                                    sendMsg((int.Parse(Stringa[1]) + int.Parse(Stringa[2])).ToString(),stream);

                                                }
                                                catch (Exception)
                                                {
                                                    sendMsg($"Muori fai schifissimo",stream);
                                                }
                                            }
                                            else
                                            {
                                                // qui gestisco il messaggio standard del client
                                                sendMsg("[SERVER] Messaggio ricevuto -> " + line, stream);
                                            }
                                        }
                                        // se il client chiude la connessione senza mandare exit
                                        if (line == null)
                                        {
                                            Console.WriteLine("Client è morto");
                                        }
                                    }
                                }
                            }
                        }
                        // gestisco timeout, chiusure o errori di rete del client
                        catch (IOException ex)
                        {

                            // The timeout shows up as an IOException wrapping a SocketException
                            // with TimedOut, so the inner exception is checked to tell it apart.
                            SocketException? socketEx = ex.InnerException as SocketException;

                            if (socketEx != null && socketEx.SocketErrorCode == SocketError.TimedOut)
                            {
                                Console.WriteLine("Time out");
                            }
                            else
                            {
                                Console.WriteLine("Connessione terminata dal server: " + ex.Message);
                            }
                            Console.WriteLine(ex.Message);
                        }
                        catch (SocketException ex)
                        {
                            Console.WriteLine("errore di rete: " + ex.Message);
                            switch (ex.SocketErrorCode)
                            {
                                case SocketError.ConnectionRefused:
                                    Console.WriteLine("Connessione rifiutata dal server");
                                    break;

                                case SocketError.HostNotFound:
                                    Console.WriteLine("Host non trovato");
                                    break;
                                case SocketError.TimedOut:
                                    Console.WriteLine("Time out");
                                    break;

                                default:
                                    Console.WriteLine(ex.SocketErrorCode);
                                        break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Errore: " + ex.Message);
                        }
                        Console.WriteLine("Connessione terminata");
                    }
                    
                }
            }
            // gestione errori solo livello listener
            catch (SocketException ex)
            {

                // Errors here come from starting the listener or accepting, and they end the
                // server, not just one session.
                switch (ex.SocketErrorCode)
                {
                    case SocketError.AddressAlreadyInUse:
                        Console.WriteLine("Indirizzo in uso");
                        break;
                    case SocketError.AccessDenied:
                        Console.WriteLine("non te lo puoi permettere");
                        break;
                    default:
                        Console.WriteLine("Errore: " + ex.Message);
                        break;
                }


            }
            catch(Exception ex)
            {
                Console.WriteLine("Errore: " + ex.Message);
            }

            // chiudo il server quando esco dal while oppure quando scatta un errore
            finally
            {
                // Null when the listener could not be created, for example if the address parse or
                // the constructor threw.
                if (tcpListener != null)
                {
                    try
                    {
                        tcpListener.Stop();
                        Console.WriteLine("Server Terminato");
                    }
                    catch(SocketException ex)
                    {
                        Console.WriteLine("Errore nello spegnimento server: " + ex.Message);
                    }
                }
                // invece di far morire la console la blocco apposta tipo un breakpoint 
                Console.WriteLine("Premi un tasto per chiudere");
                // se non faccio questa vai a capo finisce il programma
                Console.ReadKey();
            }


        }
        /// <summary>
        /// Funzione per l'invio di un messaggio
        /// </summary>
        /// <param name="messaggio">string</param>
        /// <param name="stream">NetworkStream</param>
        /// <returns></returns>
        public static string sendMsg(string messaggio, NetworkStream stream)
        {
            // The 1 MiB limit (1,048,576 bytes) counts encoded bytes, not characters, and must
            // match the limit in recieveMsg, or the other side rejects the message.
            const int LunghezzaMassima = 1024 * 1024;
            const int LunghezzaIntestazione = 4;

            if (messaggio == null)
            {
                throw new ArgumentNullException(nameof(messaggio));
            }

            try
            {
                byte[] MessaggioBytes = Encoding.UTF8.GetBytes(messaggio);
                // An oversized message is not written at all; the caller only gets the returned
                // text.
                if (MessaggioBytes.Length > LunghezzaMassima) return "Messaggio troppo lungo";
                // The header holds the byte length in this machine's byte order; both ends must
                // use the same order. "ciao" is 4 bytes, so 8 bytes are written in total.
                byte[] lunghezzaMessaggio = BitConverter.GetBytes(MessaggioBytes.Length);
                // qui unisco messagigio lunghezza dell'intestazione e lunghezza del messaggio
                byte[] messaggioDaInviare = new byte[LunghezzaIntestazione + MessaggioBytes.Length];
                // Only the first 4 bytes are copied; BitConverter.GetBytes on an int always gives
                // exactly 4.
                Buffer.BlockCopy(lunghezzaMessaggio, 0, messaggioDaInviare, 0, LunghezzaIntestazione);
                Buffer.BlockCopy(MessaggioBytes, 0, messaggioDaInviare, LunghezzaIntestazione, MessaggioBytes.Length);
                // scrivo i byte sullo strem connesso al client
                stream.Write(messaggioDaInviare, 0, messaggioDaInviare.Length);
                
                // Failures never throw out of this method except for a null message; they come
                // back as the returned text.
                return "Messaggio inviato";
            }
            catch(Exception)
            {
                return "Errore nell'invio del messaggio";
            }
        }

        /// <summary>
        /// Funzione per la ricezione del messaggio
        /// </summary>
        /// <param name="stream">Neetwork Streamo</param>
        /// <returns>string</returns>
        public static string? recieveMsg(NetworkStream stream)
        {
            const int LunghezzaMassima = 1024 * 1024;
            const int LunghezzaIntestazione = 4;

            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }
            try
            {
                //leggo prima la mia intestazione in questo modo so la dimensione effettiva del messaggio dopo mi serve per dire alla funzione privata quando stream deve smettere di leggere
                byte[] intestazione = new byte[LunghezzaIntestazione];
                // connessione chiusa prima di poter leggere
                if (!leggiByteDaStream(stream, intestazione, intestazione.Length)) return null;

                // The length is read in this machine's byte order, matching how sendMsg writes it.
                int MessaggioLunghezza = BitConverter.ToInt32(intestazione, 0);

                // A negative or oversized length gives null: the body cannot be skipped, so the
                // session ends instead of reading its bytes as headers.
                if (MessaggioLunghezza < 0 || MessaggioLunghezza > LunghezzaMassima) return null;

                // A zero length gives an empty buffer; the read below then succeeds at once and an
                // empty string is returned.
                byte[] messaggioBuffer = new byte[MessaggioLunghezza];

                if (!leggiByteDaStream(stream, messaggioBuffer, messaggioBuffer.Length)) return null;

                return Encoding.UTF8.GetString(messaggioBuffer);

            }
            catch (Exception)
            {
                // Any failure, timeouts included, gives null, which the caller treats the same as
                // a closed connection.
                return null;
            }
        }
        /// <summary>
        /// Funzione Privata che evita che il messaggio venga spezzzzzzzo
        /// </summary>
        /// <param name="stream">NetworkStream</param>
        /// <param name="buffer">Buffer</param>
        /// <param name="lunghezza">Int32</param>
        /// <returns></returns>
        private static bool leggiByteDaStream(NetworkStream stream, byte[] buffer, int lunghezza)
        {
            //funzione privata che legge la quantità specifica di byte cosi non rimane parziale o non si blocca e evitiamo eccezzioni strane
            int byteLetti = 0;

            // A single Read may return fewer bytes than asked for, so it loops until the whole
            // buffer is filled.
            while(byteLetti < lunghezza)
            {
                int letti = stream.Read(buffer, byteLetti, lunghezza - byteLetti);
                // A Read returning 0 means the peer closed the connection; the partly filled
                // buffer is discarded by reporting false.
                if (letti == 0) return false;
                byteLetti += letti;
            }
            return true;

        }
    }
}
