using System.Net;
using System.Net.Sockets;
using System.Text;
using FenneMex.Core;

namespace FenneMex.Tests;

/// <summary>Só na sub-rede de loopback (127.0.0.x): nenhum broadcast, nenhuma outra rede.</summary>
public class SqlScannerTests
{
    [Fact]
    public async Task ScanDaSubRedeAchaOBrowserEAPorta1433()
    {
        using var browser = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 1434));
        var tcp = new TcpListener(IPAddress.Parse("127.0.0.3"), 1433);
        tcp.Start();
        using var fim = new CancellationTokenSource();
        // Runs unawaited until fim is cancelled, answering every probe with one named instance.
        _ = ResponderComoBrowserAsync(browser, "ServerName;SRVTESTE;InstanceName;SQLEXPRESS;IsClustered;No;Version;17.0.1000.7;tcp;1433;;", fim.Token);
        try
        {
            var lista = await SqlScanner.ScanearTodosAsync("127.0.0", new Progress<string>(), CancellationToken.None);

            // One entry comes from the Browser reply and one from the open port 1433.
            Assert.Equal(2, lista.Count);
            var nomeada = Assert.Single(lista, s => s.Servidor == "SRVTESTE");
            Assert.Equal(("SQLEXPRESS", "17.0.1000.7"), (nomeada.Instancia, nomeada.Versao));
            Assert.Contains("127.0.0.2", nomeada.Origem);
            var porta = Assert.Single(lista, s => s.Servidor == "127.0.0.3");
            Assert.Equal("", porta.Instancia);
        }
        finally
        {
            // Kept in finally so the responder stops and port 1433 is released even when an
            // assertion fails.
            fim.Cancel();
            tcp.Stop();
        }
    }

    [Fact]
    public async Task CancelarInterrompeOScanLogo()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        var inicio = DateTime.UtcNow;

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => SqlScanner.ScanearTodosAsync("127.0.0", new Progress<string>(), cts.Token));
        // The token fires after 200 ms, so the scan must stop well before 1.5 s.
        Assert.True(DateTime.UtcNow - inicio < TimeSpan.FromSeconds(1.5));
    }

    [Fact]
    public void RespostaDoBrowserComVariasInstancias()
    {
        var texto = "ServerName;HOST01;InstanceName;MSSQLSERVER;IsClustered;No;Version;16.0.1000.6;tcp;1433;;" +
                    "ServerName;HOST01;InstanceName;SQLEXPRESS;IsClustered;No;Version;17.0.1000.7;tcp;50123;;";
        var lista = SqlScanner.InterpretarRespostaBrowser(RespostaBrowser(texto), "SQL Browser");

        Assert.Equal(2, lista.Count);
        // The default instance MSSQLSERVER is reported with an empty instance name.
        Assert.Equal(("HOST01", "", "16.0.1000.6"), (lista[0].Servidor, lista[0].Instancia, lista[0].Versao));
        Assert.Equal(@"HOST01\SQLEXPRESS", lista[1].NomeCompleto);
        // A reply starting with 0x04 and a zero length yields no entries.
        Assert.Empty(SqlScanner.InterpretarRespostaBrowser([0x04, 0, 0], "SQL Browser"));
    }

    private static byte[] RespostaBrowser(string texto)
    {
        var corpo = Encoding.ASCII.GetBytes(texto);
        // Reply frame: byte 0x05, then the body length as a two-byte ushort in the machine's byte
        // order, then the ASCII records.
        return [0x05, .. BitConverter.GetBytes((ushort)corpo.Length), .. corpo];
    }

    private static async Task ResponderComoBrowserAsync(UdpClient udp, string registros, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                var pedido = await udp.ReceiveAsync(ct);
                // Only a one-byte datagram 0x02 gets a reply, and anything else is ignored.
                if (pedido.Buffer is [0x02])
                    await udp.SendAsync(RespostaBrowser(registros), pedido.RemoteEndPoint, ct);
            }
        }
        catch (OperationCanceledException) { }
    }
}
