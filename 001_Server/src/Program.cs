/*
 * Runs a one-client TCP calculator on port 7896 at an address typed on the console. Main accepts
 * one connection and loops forever. Each round reads the first operand, the second operand and the
 * operator with recieveMsg, computes an integer result and writes it back as UTF-8 text with
 * sendMsg. Both helpers share one NetworkStream, so reads must follow the client's send order.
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
                // Convert.ToInt32 turns "7" into 7 but throws on text such as "7a".
                int PrimoNumero = Convert.ToInt32(request);

                string? request2 = recieveMsg(stream);
                int SecondoNumero = Convert.ToInt32(request2);

                string? request3 = recieveMsg(stream);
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
                    // throws DivideByZeroException.
                    case '/': result = PrimoNumero / SecondoNumero;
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

            string? sent = messaggio;
            byte[] sentBytes = Encoding.UTF8.GetBytes(sent);
            stream.Write(sentBytes);
            return sent;
             
        }
        public static string recieveMsg(NetworkStream stream){
            
            byte[] received = new byte[64];
            // One Read returns at most 64 bytes, and 0 bytes once the client closes, which yields
            // an empty string.
            int bytesRead = stream.Read(received, 0, received.Length);
            string? recivedS = Encoding.UTF8.GetString(received, 0, bytesRead);
            return recivedS;
            
        }
    }
}
