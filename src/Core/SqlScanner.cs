using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;
using FenneMex.Models;

namespace FenneMex.Core;

/// <summary>
/// Procura instâncias do SQL Server: as registradas neste PC, as que o SQL Server Browser
/// anuncia (UDP 1434) e os hosts que aceitam conexão na porta TCP 1433.
/// </summary>
internal static class SqlScanner
{
    private const int PortaBrowser = 1434;
    private const int PortaSql = 1433;
    private static readonly TimeSpan EsperaBrowser = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan EsperaTcp = TimeSpan.FromMilliseconds(800);

    /// <summary>
    /// Com sub-rede ("192.168.0"), pergunta aos 254 hosts dela, um a um; vazia, às sub-redes
    /// IPv4 deste PC e ao Browser por broadcast. Uma entrada por instância, sem repetição.
    /// </summary>
    public static async Task<List<SqlServerEncontrado>> ScanearTodosAsync(string? subRede, IProgress<string> progresso, CancellationToken ct)
    {
        var encontrados = new List<SqlServerEncontrado>();
        void Adicionar(SqlServerEncontrado s)
        {
            if (!encontrados.Any(e => string.Equals(e.Servidor, s.Servidor, StringComparison.OrdinalIgnoreCase)
                                      && string.Equals(e.Instancia, s.Instancia, StringComparison.OrdinalIgnoreCase)))
                encontrados.Add(s);
        }

        progresso.Report("Consultando as instâncias registradas neste PC…");
        foreach (var s in InstanciasLocais()) Adicionar(s);

        var prefixos = subRede is null ? SubRedesLocais() : [PrefixoDe(subRede)];
        var hosts = prefixos.SelectMany(p => Enumerable.Range(1, 254).Select(i => IPAddress.Parse($"{p}.{i}"))).ToList();

        progresso.Report($"Perguntando ao SQL Server Browser (UDP {PortaBrowser}) em {string.Join(", ", prefixos.Select(p => p + ".0/24"))}…");
        var tcp = HostsComPortaAbertaAsync(hosts, ct);
        var respostas = await PerguntarBrowserAsync(hosts, broadcast: subRede is null, ct);
        foreach (var (ip, dados) in respostas)
            foreach (var s in InterpretarRespostaBrowser(dados, $"SQL Browser ({ip})")) Adicionar(s);

        progresso.Report($"Testando a porta TCP {PortaSql}…");
        var respondeuBrowser = respostas.Select(r => r.Ip).ToHashSet();
        foreach (var ip in await tcp)
        {
            // O host que o Browser já descreveu não entra de novo pelo IP.
            if (respondeuBrowser.Contains(ip)) continue;
            Adicionar(new SqlServerEncontrado { Servidor = ip.ToString(), Origem = $"Porta TCP {PortaSql}" });
        }

        Log.Info($"Scan SQL ({subRede ?? "sub-redes locais"}): {encontrados.Count} instância(s).");
        return encontrados;
    }

    /// <summary>
    /// Resposta do Browser: 0x05, tamanho (2 bytes) e registros
    /// "ServerName;X;InstanceName;Y;IsClustered;No;Version;Z;tcp;1433;;" (um por instância).
    /// </summary>
    internal static List<SqlServerEncontrado> InterpretarRespostaBrowser(byte[] dados, string origem)
    {
        var lista = new List<SqlServerEncontrado>();
        if (dados.Length < 3 || dados[0] != 0x05) return lista;
        var texto = Encoding.ASCII.GetString(dados, 3, Math.Min(dados.Length - 3, BitConverter.ToUInt16(dados, 1)));
        foreach (var registro in texto.Split(";;", StringSplitOptions.RemoveEmptyEntries))
        {
            var partes = registro.Split(';');
            var campos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < partes.Length; i += 2) campos[partes[i]] = partes[i + 1];
            if (!campos.TryGetValue("ServerName", out var servidor)) continue;
            var instancia = campos.GetValueOrDefault("InstanceName", "");
            lista.Add(new SqlServerEncontrado
            {
                Servidor = servidor,
                Instancia = instancia.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "" : instancia,
                Versao = campos.GetValueOrDefault("Version", ""),
                Origem = origem,
            });
        }
        return lista;
    }

    /// <summary>Instâncias registradas no registro deste PC (Instance Names\SQL), com a versão do Setup.</summary>
    private static List<SqlServerEncontrado> InstanciasLocais()
    {
        var lista = new List<SqlServerEncontrado>();
        try
        {
            using var raiz = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var nomes = raiz.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
            foreach (var instancia in nomes?.GetValueNames() ?? [])
            {
                using var setup = raiz.OpenSubKey($@"SOFTWARE\Microsoft\Microsoft SQL Server\{nomes!.GetValue(instancia)}\Setup");
                lista.Add(new SqlServerEncontrado
                {
                    Servidor = Environment.MachineName,
                    Instancia = instancia.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "" : instancia,
                    Versao = setup?.GetValue("Version") as string ?? "",
                    Origem = "Registro deste PC",
                });
            }
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or System.Security.SecurityException or UnauthorizedAccessException)
        {
            // Sem registro do Windows (ou sem acesso): segue só pela rede.
        }
        return lista;
    }

    /// <summary>"192.168.0", "192.168.0.0" ou "192.168.0.15" → "192.168.0".</summary>
    private static string PrefixoDe(string subRede)
    {
        var prefixo = string.Join('.', subRede.Trim().Split('.').Take(3));
        if (prefixo.Count(c => c == '.') != 2 || !IPAddress.TryParse(prefixo + ".1", out _))
            throw new ArgumentException($"Sub-rede inválida: \"{subRede}\". Use o formato 192.168.0.");
        return prefixo;
    }

    /// <summary>As sub-redes /24 dos endereços IPv4 das placas de rede ativas deste PC.</summary>
    private static List<string> SubRedesLocais()
        => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
            .Select(a => PrefixoDe(a.Address.ToString()))
            .Distinct()
            .ToList();

    /// <summary>Envia o pedido 0x02 do Browser a cada host (e, se pedido, por broadcast) e junta as respostas.</summary>
    private static async Task<List<(IPAddress Ip, byte[] Dados)>> PerguntarBrowserAsync(List<IPAddress> hosts, bool broadcast, CancellationToken ct)
    {
        var respostas = new List<(IPAddress, byte[])>();
        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = broadcast };
        byte[] pedido = [0x02];
        var destinos = hosts.Select(h => new IPEndPoint(h, PortaBrowser)).ToList();
        if (broadcast) destinos.Add(new IPEndPoint(IPAddress.Broadcast, PortaBrowser));
        foreach (var destino in destinos)
        {
            try { await udp.SendAsync(pedido, destino, ct); }
            catch (SocketException) { /* destino inalcançável: segue */ }
        }

        using var prazo = CancellationTokenSource.CreateLinkedTokenSource(ct);
        prazo.CancelAfter(EsperaBrowser);
        while (true)
        {
            try
            {
                var r = await udp.ReceiveAsync(prazo.Token);
                if (!respostas.Any(x => x.Item1.Equals(r.RemoteEndPoint.Address)))
                    respostas.Add((r.RemoteEndPoint.Address, r.Buffer));
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return respostas; // fim da espera
            }
            catch (SocketException)
            {
                // No Windows, o "porta inalcançável" de um host chega aqui: segue ouvindo os demais.
            }
        }
    }

    /// <summary>Tenta conectar na porta 1433 de todos os hosts em paralelo, cada um com prazo curto.</summary>
    private static async Task<List<IPAddress>> HostsComPortaAbertaAsync(List<IPAddress> hosts, CancellationToken ct)
    {
        var tentativas = hosts.Select(async ip =>
        {
            using var cliente = new TcpClient(AddressFamily.InterNetwork);
            using var prazo = CancellationTokenSource.CreateLinkedTokenSource(ct);
            prazo.CancelAfter(EsperaTcp);
            try
            {
                await cliente.ConnectAsync(ip, PortaSql, prazo.Token);
                return ip;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
            catch (SocketException) { return null; }
        });
        return (await Task.WhenAll(tentativas)).OfType<IPAddress>().ToList();
    }
}
