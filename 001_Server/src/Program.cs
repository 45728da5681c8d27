/*
 * Runs a one-client TCP calculator on port 7896 at an address typed on the console. Main accepts
 * one connection and loops until the client closes. Each round reads the first operand, the second
 * operand and the operator with recieveMsg, one line each, computes an integer result and writes it
 * back as UTF-8 text with sendMsg. Both helpers share one NetworkStream, so reads must follow the
 * client's send order.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Server{
    internal class Program {
        static void Main(string[] args) {
            int  port = 7896;
            Console.WriteLine("Inserisci l'ip");
            string ipv4 = Console.ReadLine();

            // IPAddress.Parse throws FormatException for text that is not an address, ending the
            // program before it listens.
            IPAddress ip = IPAddress.Parse(ipv4);
            IPEndPoint endPoint = new IPEndPoint(ip, port);

            using TcpListener server = new TcpListener(endPoint);
            server.Start();
            Console.WriteLine("Server avviato");

            using TcpClient client = server.AcceptTcpClient();

            using NetworkStream stream = client.GetStream();

            while(true) {
                
                string? request = recieveMsg(stream);
                // null: the client closed, so the session ends.
                if(request == null) break;
                // Convert.ToInt32 turns "7" into 7 but throws on text such as "7a".
                int PrimoNumero = Convert.ToInt32(request);

                string? request2 = recieveMsg(stream);
                if(request2 == null) break;
                int SecondoNumero = Convert.ToInt32(request2);

                string? request3 = recieveMsg(stream);
                if(request3 == null) break;
                // Convert.ToChar needs exactly one character: "+" works, "++" throws.
                char Operazione = Convert.ToChar(request3);

                int result;

                switch(Operazione) {
                    
                    case '+': result = PrimoNumero + SecondoNumero;
                        break;
                    case '-': result = PrimoNumero - SecondoNumero;
                        break;
                    case '*': result = PrimoNumero * SecondoNumero;
                        break;
                    // Integer division truncates toward zero, so 7 / 2 gives 3; a zero divisor
                    // has no result, so the client gets "Risultato non definito".
                    case '/':
                        if(SecondoNumero == 0) {
                            sendMsg("Risultato non definito", stream);
                            continue;
                        }
                        result = PrimoNumero / SecondoNumero;
                        break;
                    // Any other operator sends back 0.
                    default: result = 0;
                        break;
                    
                }

                string result2 = Convert.ToString(result);

                if(result2 != null){
                    
                    sendMsg(result2, stream);
                
                } else {
                    Console.WriteLine("Risultato non definito");
                }

            }
            
        }
        public static string sendMsg(string messaggio, NetworkStream stream){

            byte[] sentBytes = Encoding.UTF8.GetBytes(messaggio);
            stream.Write(sentBytes);
            return messaggio;
             
        }
        public static string? recieveMsg(NetworkStream stream){
            
            byte[] received = new byte[64];
            // Each message is a line of at most 64 bytes: it reads one byte at a time up to the
            // '\n', so values sent together or split across reads stay apart. Null once the client
            // closes with nothing left to read.
            int bytesRead = 0;
            while(bytesRead < received.Length && stream.Read(received, bytesRead, 1) == 1) {
                if(received[bytesRead] == '\n') return Encoding.UTF8.GetString(received, 0, bytesRead).TrimEnd('\r');
                bytesRead++;
            }
            if(bytesRead == 0) return null;
            return Encoding.UTF8.GetString(received, 0, bytesRead);
            
        }
    }
}
