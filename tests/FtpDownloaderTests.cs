/*
 * Checks that FtpDownloader resumes a partial file instead of starting over. ServidorFtpLocal
 * listens on a free loopback port and serves one control session at a time with fixed replies. It
 * remembers the REST offset and logs it when RETR arrives, then streams the content from that
 * offset over the data connection opened by the last PASV. The test pre-fills the destination with
 * the first 100,000 bytes, then checks both the final file and the offsets the server saw.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using FenneMex.Core;

namespace FenneMex.Tests;

/// <summary>O download FTP (alternativa ao HTTP) contra um servidor FTP mínimo em 127.0.0.1.</summary>
public class FtpDownloaderTests
{
    [Fact]
    public async Task RetomaOParcialPeloTamanhoJaBaixado()
    {
        // The pattern repeats every 251 bytes, so resuming at any offset that is not a multiple of
        // 251 would leave mismatched bytes in the file.
        var conteudo = Enumerable.Range(0, 300_000).Select(i => (byte)(i % 251)).ToArray();
        using var servidor = new ServidorFtpLocal(conteudo);
        var destino = Path.GetTempFileName();
        File.WriteAllBytes(destino, conteudo[..100_000]);
        try
        {
            await new FtpDownloader("Dordetec", "senha").BaixarAsync(
                $"ftp://127.0.0.1:{servidor.Porta}/Update/pacote.bin", destino, conteudo.Length);

            Assert.Equal(conteudo, File.ReadAllBytes(destino));
            // A single RETR at offset 100,000 shows that the download resumed from the existing
            // length, not from zero, and used no second transfer.
            Assert.Equal([100_000L], servidor.OffsetsPedidos);
        }
        finally
        {
            File.Delete(destino);
        }
    }

    /// <summary>Atende uma sessão FTP por vez: login, PASV, REST e RETR do conteúdo dado.</summary>
    private sealed class ServidorFtpLocal : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Porta reads back from the bound endpoint.
        /// </summary>
        private readonly TcpListener _controle = new(IPAddress.Loopback, 0);
        private readonly byte[] _conteudo;
        public List<long> OffsetsPedidos { get; } = [];
        public int Porta => ((IPEndPoint)_controle.LocalEndpoint).Port;

        public ServidorFtpLocal(byte[] conteudo)
        {
            _conteudo = conteudo;
            _controle.Start();
            // The serve loop runs in the background without being awaited. It ends when Dispose
            // stops the listener or when a client sends QUIT.
            _ = AtenderAsync();
        }

        private async Task AtenderAsync()
        {
            while (true)
            {
                TcpClient cliente;
                // Stopping the listener makes the pending accept throw, which ends the loop.
                try { cliente = await _controle.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                using (cliente)
                {
                    var stream = cliente.GetStream();
                    var leitor = new StreamReader(stream, Encoding.ASCII);
                    async Task Responder(string linha) => await stream.WriteAsync(Encoding.ASCII.GetBytes(linha + "\r\n"));
                    TcpListener? dados = null;
                    // The offset starts at zero for each control session and keeps its value
                    // between commands until the next REST.
                    long offset = 0;
                    await Responder("220 pronto");
                    while (await leitor.ReadLineAsync() is { } comando)
                    {
                        var verbo = comando.Split(' ')[0].ToUpperInvariant();
                        // For "REST 100000" the verb is REST and the argument is 100000; a command
                        // with no space gets an empty argument.
                        var argumento = comando.Length > verbo.Length ? comando[(verbo.Length + 1)..] : "";
                        switch (verbo)
                        {
                            case "USER": await Responder("331 senha"); break;
                            case "PASS": await Responder("230 ok"); break;
                            case "PWD": await Responder("257 \"/\""); break;
                            // SIZE reports the full content length, whatever path is asked for.
                            case "SIZE": await Responder($"213 {_conteudo.Length}"); break;
                            case "REST": offset = long.Parse(argumento); await Responder("350 ok"); break;
                            case "PASV":
                                dados = new TcpListener(IPAddress.Loopback, 0);
                                dados.Start();
                                var p = ((IPEndPoint)dados.LocalEndpoint).Port;
                                // The port is sent as two bytes, high then low: port 50000 becomes
                                // 195,80, since 195*256+80 is 50000.
                                await Responder($"227 Passivo (127,0,0,1,{p / 256},{p % 256})");
                                break;
                            case "RETR":
                                OffsetsPedidos.Add(offset);
                                await Responder("150 enviando");
                                // Closing the data connection after writing marks the end of the
                                // file for the client.
                                using (var conexao = await dados!.AcceptTcpClientAsync())
                                    await conexao.GetStream().WriteAsync(_conteudo.AsMemory((int)offset));
                                // The data listener is stopped after each transfer, so every RETR
                                // needs a fresh PASV.
                                dados.Stop();
                                await Responder("226 fim");
                                break;
                            // QUIT returns from AtenderAsync itself, so no later session is
                            // accepted.
                            case "QUIT": await Responder("221 tchau"); return;
                            default: await Responder("200 ok"); break;
                        }
                    }
                }
            }
        }

        public void Dispose() => _controle.Stop();
    }
}
