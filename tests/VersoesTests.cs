/*
 * Tests version comparison and the remote version lookups without leaving the machine.
 * TemAtualizacao is checked both directly and through Modulo. The lookups in VersionChecker and
 * AutoUpdater reach ServidorHttpLocal because the process-wide HttpClient.DefaultProxy is set to
 * it, and that server answers each request by its path.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using FenneMex.Core;
using FenneMex.Models;

namespace FenneMex.Tests;

public class VersoesTests
{
    [Theory]
    [InlineData("8.3.12", "8.3.12.0", false)]
    [InlineData("8.3", "8.3.0.1", true)]
    [InlineData(null, "8.3.13", false)]
    [InlineData("8.3.12", "abc", false)]
    public void TemAtualizacaoSoQuandoARemotaEMaisNova(string? local, string? remota, bool esperado)
    {
        Assert.Equal(esperado, VersionChecker.TemAtualizacao(local, remota));
        Assert.Equal(esperado, new Modulo { Id = "m", Nome = "M", Arquivo = "m.msi", VersaoLocal = local, VersaoRemota = remota }.TemAtualizacao);
    }

    /// <summary>
    /// O servidor de atualização é atendido por um servidor em 127.0.0.1, usado como proxy HTTP
    /// (HttpClient.DefaultProxy): nenhuma requisição sai da máquina.
    /// </summary>
    [Fact]
    public async Task VersoesPublicadasNoServidorDeAtualizacao()
    {
        using var servidor = new ServidorHttpLocal(new()
        {
            ["/Update/Versao_1.txt"] = "8.3.13\r\n",
            ["/Update/Versao_2.txt"] = "<html>erro</html>",
            ["/Update/FenneMex_versao.txt"] = "99.1",
        });
        // DefaultProxy is process-wide, so requests using the default proxy go to the local
        // server, which receives absolute URIs in the request line.
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{servidor.Porta}");

        var versoes = await VersionChecker.ObterVersoesRemotasAsync([1, 2, 3]);
        // Module 2 gets HTML and module 3 gets a 404, so only module 1 appears, with its line
        // break trimmed.
        Assert.Equal(new Dictionary<int, string> { [1] = "8.3.13" }, versoes);

        var nova = await AutoUpdater.VerificarAtualizacaoAsync();
        // The published 99.1 comes back with build and revision set to 0.
        Assert.Equal(new Version(99, 1, 0, 0), nova);
    }

    /// <summary>Responde GET pelo caminho pedido (404 para o resto), uma conexão por pedido.</summary>
    private sealed class ServidorHttpLocal : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Porta reads back after Start.
        /// </summary>
        private readonly TcpListener _escuta = new(IPAddress.Loopback, 0);
        private readonly Dictionary<string, string> _arquivos;

        public ServidorHttpLocal(Dictionary<string, string> arquivos)
        {
            _arquivos = arquivos;
            _escuta.Start();
            _ = AtenderAsync();
        }

        public int Porta => ((IPEndPoint)_escuta.LocalEndpoint).Port;

        private async Task AtenderAsync()
        {
            while (true)
            {
                TcpClient cliente;
                // Accept throws once Dispose stops the listener, and that ends the loop.
                try { cliente = await _escuta.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(async () =>
                {
                    using (cliente)
                    {
                        var stream = cliente.GetStream();
                        var leitor = new StreamReader(stream, Encoding.ASCII);
                        var pedido = await leitor.ReadLineAsync() ?? "";
                        // Skips the headers up to the blank line that ends them.
                        while (!string.IsNullOrEmpty(await leitor.ReadLineAsync())) { }
                        // Through a proxy the request line carries an absolute URI, so only its
                        // path is matched.
                        var caminho = new Uri(pedido.Split(' ')[1]).AbsolutePath;
                        // Content-Length counts UTF-8 bytes, matching what is written, and
                        // Connection: close fits one request per connection.
                        var resposta = _arquivos.TryGetValue(caminho, out var corpo)
                            ? $"HTTP/1.1 200 OK\r\nContent-Length: {Encoding.UTF8.GetByteCount(corpo)}\r\nConnection: close\r\n\r\n{corpo}"
                            : "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
                        await stream.WriteAsync(Encoding.UTF8.GetBytes(resposta));
                    }
                });
            }
        }

        public void Dispose() => _escuta.Stop();
    }
}
