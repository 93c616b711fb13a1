using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.Json;

namespace FenneMex.Core;

/// <summary>Resultado da instalação do RustDesk, como o botão RustDesk o mostra.</summary>
internal sealed class RustDeskResultado
{
    public bool JaEstava { get; init; }
    public string? Id { get; init; }
    public string? Senha { get; init; }
    public bool Cadastrado { get; set; }
    public string? AvisoCadastro { get; set; }
}

/// <summary>
/// Acesso remoto: instala e configura o RustDesk pela linha de comando do próprio RustDesk.
/// O instalador e a configuração do servidor (rustdesk_config.txt) vêm do servidor de atualização;
/// o cadastro (ID, senha e nome do PC) é entregue ao Dordetec Service Core por um arquivo na pasta dele.
/// </summary>
internal static class RustDeskInstaller
{
    private const string ArquivoSetup = "rustdesk-setup.exe";
    private const string ArquivoConfig = "rustdesk_config.txt";
    private const string NomeServico = "RustDesk";
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };

    private static string ExeRustDesk => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RustDesk", "rustdesk.exe");

    public static bool RustDeskInstalado() => File.Exists(ExeRustDesk) || Detector.ServicoInstalado(NomeServico);

    /// <summary>O serviço svc_core do catálogo (quem envia o cadastro do RustDesk) está instalado.</summary>
    public static bool ServiceCoreExiste() => Detector.ServicoInstalado(ServiceCore.NomeServicoWindows!);

    private static Models.Servico ServiceCore => Catalogo.CriarServicos().First(s => s.Id == "svc_core");

    public static async Task<RustDeskResultado> InstalarAsync(string pastaDownloads, CancellationToken ct)
    {
        var config = (await _http.GetStringAsync(FtpConfig.UrlHttp(ArquivoConfig), ct)).Trim();
        if (config.Length == 0)
            throw new Exception($"{ArquivoConfig} está vazio no servidor de atualização.");

        if (RustDeskInstalado())
        {
            Log.Info("RustDesk: já instalado — reaplicando a configuração do servidor (senha mantida).");
            await ComandoAsync($"--config {config}", ct);
            return new RustDeskResultado { JaEstava = true, Id = await LerIdAsync(ct) };
        }

        Directory.CreateDirectory(pastaDownloads);
        var setup = Path.Combine(pastaDownloads, ArquivoSetup);
        Log.Info("RustDesk: baixando o instalador…");
        await File.WriteAllBytesAsync(setup, await _http.GetByteArrayAsync(FtpConfig.UrlHttp(ArquivoSetup), ct), ct);

        Log.Info("RustDesk: instalando…");
        int codigo = await Installer.ExecutarExeAsync(setup, "--silent-install", ct);
        if (codigo != 0)
            throw new Exception($"O instalador do RustDesk retornou código {codigo}.");
        await AguardarServicoAsync(ct);

        var senha = RandomNumberGenerator.GetString("abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789", 12);
        await ComandoAsync($"--password {senha}", ct);
        await ComandoAsync($"--config {config}", ct);
        var resultado = new RustDeskResultado { Id = await LerIdAsync(ct), Senha = senha };
        Log.Info($"RustDesk: instalado e configurado. ID {resultado.Id ?? "(não obtido)"}.");
        Cadastrar(resultado);
        return resultado;
    }

    /// <summary>Entrega ID, senha e nome do PC ao Service Core (arquivo rustdesk_cadastro.json na pasta dele).</summary>
    private static void Cadastrar(RustDeskResultado r)
    {
        if (!ServiceCoreExiste())
        {
            r.AvisoCadastro = "o Dordetec Service Core não está instalado neste PC.";
            return;
        }
        if (r.Id is null)
        {
            r.AvisoCadastro = "o ID do RustDesk não foi obtido.";
            return;
        }
        try
        {
            var arquivo = Path.Combine(ServiceCore.PastaInstalacao, "rustdesk_cadastro.json");
            File.WriteAllText(arquivo, JsonSerializer.Serialize(new { r.Id, r.Senha, Computador = Environment.MachineName }));
            r.Cadastrado = true;
            Log.Info($"RustDesk: cadastro entregue ao Service Core ({arquivo}).");
        }
        catch (Exception ex)
        {
            r.AvisoCadastro = $"não foi possível entregar o cadastro ao Service Core: {ex.Message}";
            Log.Aviso("RustDesk: " + r.AvisoCadastro);
        }
    }

    /// <summary>Espera o serviço do RustDesk, criado pelo instalador, estar rodando (até 2 minutos).</summary>
    private static async Task AguardarServicoAsync(CancellationToken ct)
    {
        for (int i = 0; i < 60 && !Detector.ServicoInstalado(NomeServico); i++)
            await Task.Delay(2000, ct);
        if (!Detector.ServicoInstalado(NomeServico) || !File.Exists(ExeRustDesk))
            throw new Exception("O instalador do RustDesk terminou, mas o RustDesk não foi encontrado neste PC.");
        using var servico = new ServiceController(NomeServico);
        if (servico.Status != ServiceControllerStatus.Running) servico.Start();
        await Task.Run(() => servico.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1)), ct);
    }

    /// <summary>O ID deste PC no RustDesk (--get-id); o serviço pode levar alguns segundos para gerá-lo.</summary>
    private static async Task<string?> LerIdAsync(CancellationToken ct)
    {
        for (int tentativa = 0; tentativa < 5; tentativa++)
        {
            string? id = null;
            await Installer.RodarAsync(ExeRustDesk, "--get-id", ct, aoLerLinha: linha =>
            {
                if (linha.Trim().Length > 0 && linha.Trim().All(char.IsDigit)) id = linha.Trim();
            });
            if (id is not null) return id;
            await Task.Delay(2000, ct);
        }
        return null;
    }

    private static async Task ComandoAsync(string argumentos, CancellationToken ct)
    {
        int codigo = await Installer.RodarAsync(ExeRustDesk, argumentos, ct);
        if (codigo != 0)
            throw new Exception($"RustDesk {argumentos.Split(' ')[0]} retornou código {codigo}.");
    }
}
