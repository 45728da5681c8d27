using System.Diagnostics;
using System.Net.Sockets;

namespace Server.Tests
{
    /// <summary>
    /// Avvia un server già costruito come processo, come fa chi lo usa, e lo termina alla fine.
    /// </summary>
    sealed class Avvio : IDisposable
    {
        public static readonly TimeSpan Attesa = TimeSpan.FromSeconds(10);
        public readonly Process Processo;

        public Avvio(string cartella, string assembly, string? ingresso = null)
        {
            // bin/<Configurazione>/net10.0 è la stessa coda per i test e per i server
            string progetto = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../"));
            string coda = Path.GetRelativePath(progetto, AppContext.BaseDirectory);
            string dll = Path.GetFullPath(Path.Combine(progetto, "../..", cartella, coda, assembly + ".dll"));
            ProcessStartInfo info = new ProcessStartInfo("dotnet", new[] { dll })
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            Processo = Process.Start(info)!;
            Processo.BeginErrorReadLine();
            if (ingresso != null)
            {
                Processo.StandardInput.WriteLine(ingresso);
                Processo.StandardInput.Close();
            }
        }

        /// <summary>
        /// Legge l'output finché una riga contiene il testo; false se il processo esce o il tempo scade.
        /// </summary>
        public async Task<bool> AttendiRiga(string testo)
        {
            using CancellationTokenSource scadenza = new CancellationTokenSource(Attesa);
            try
            {
                string? riga;
                while ((riga = await Processo.StandardOutput.ReadLineAsync(scadenza.Token)) != null)
                {
                    if (riga.Contains(testo)) return true;
                }
            }
            catch (OperationCanceledException)
            {
            }
            return false;
        }

        /// <summary>
        /// Connette un client al server su loopback; ogni lettura aspetta al massimo Attesa.
        /// </summary>
        public static async Task<TcpClient> Connetti(int porta)
        {
            TcpClient client = new TcpClient { NoDelay = true, ReceiveTimeout = (int)Attesa.TotalMilliseconds };
            await client.ConnectAsync("127.0.0.1", porta).WaitAsync(Attesa);
            return client;
        }

        public void Dispose()
        {
            if (!Processo.HasExited) Processo.Kill(entireProcessTree: true);
            Processo.WaitForExit((int)Attesa.TotalMilliseconds);
            Processo.Dispose();
        }
    }
}
