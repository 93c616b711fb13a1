using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;

namespace FenneMex.Core;

/// <summary>
/// Verificações do que o PC já tem (registro, arquivos, serviços), só de leitura.
/// Cada uma responde false, sem lançar, quando a informação não pode ser lida.
/// </summary>
internal static class Detector
{
    public static bool EhWindows64Bits() => Environment.Is64BitOperatingSystem;

    /// <summary>Release 528040 ou maior em NDP\v4\Full = .NET Framework 4.8.</summary>
    public static bool NetFramework48Instalado()
        => Tentar(() => LerValorHklm(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release") is int r && r >= 528040);

    public static bool NetFramework35Instalado()
        => Tentar(() => LerValorHklm(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5", "Install") is int i && i == 1);

    public static bool NetDesktop10Instalado() => RuntimeDotnetInstalado("Microsoft.WindowsDesktop.App", 10);

    public static bool NetDesktop11Instalado() => RuntimeDotnetInstalado("Microsoft.WindowsDesktop.App", 11);

    public static bool AspNetCore11Instalado() => RuntimeDotnetInstalado("Microsoft.AspNetCore.App", 11);

    /// <summary>curl.exe do próprio Windows (System32).</summary>
    public static bool CurlDisponivel()
        => Tentar(() => File.Exists(Path.Combine(Environment.SystemDirectory, "curl.exe")));

    /// <summary>O serviço Windows Update não está desativado (Start 4 = desativado).</summary>
    public static bool WindowsUpdateAtivo()
        => Tentar(() => LerValorHklm(@"SYSTEM\CurrentControlSet\Services\wuauserv", "Start") is int s && s != 4);

    /// <summary>Volta o Windows Update para inicialização manual e o inicia (o dism precisa dele para o .NET 3.5).</summary>
    public static void AtivarWindowsUpdate()
    {
        try
        {
            Installer.RodarAsync("sc.exe", "config wuauserv start= demand", CancellationToken.None).GetAwaiter().GetResult();
            using var servico = new ServiceController("wuauserv");
            if (servico.Status != ServiceControllerStatus.Running) servico.Start();
            Log.Info("Windows Update ativado.");
        }
        catch (Exception ex)
        {
            Log.Aviso($"Falha ao ativar o Windows Update: {ex.Message}");
        }
    }

    /// <summary>Algum programa das entradas de desinstalação (64 e 32 bits) tem todas as partes no nome.</summary>
    public static bool ProgramaInstalado(params string[] partesDoNome) => Tentar(() =>
    {
        foreach (var visao in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var raiz = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, visao);
            using var desinstalar = raiz.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            foreach (var sub in desinstalar?.GetSubKeyNames() ?? [])
            {
                using var chave = desinstalar!.OpenSubKey(sub);
                if (chave?.GetValue("DisplayName") is string nome
                    && partesDoNome.All(p => nome.Contains(p, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
        }
        return false;
    });

    /// <summary>Há produto MSI instalado com este UpgradeCode.</summary>
    public static bool MsiInstalado(string upgradeCode) => VersionChecker.ObterVersaoInstalada(upgradeCode) is not null;

    /// <summary>Serviço do Windows registrado com este nome.</summary>
    public static bool ServicoInstalado(string nome) => Tentar(() =>
    {
        using var chave = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{nome}");
        return chave is not null;
    });

    /// <summary>Runtime do Visual C++ 2015-2022 (14.x) da arquitetura "x86" ou "x64".</summary>
    public static bool VcRedist14Instalado(string arquitetura) => Tentar(() =>
    {
        using var raiz = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        using var chave = raiz.OpenSubKey($@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\{arquitetura}");
        return chave?.GetValue("Installed") is int i && i == 1;
    });

    /// <summary>Runtime .NET (shared framework) da versão maior pedida em Program Files\dotnet\shared.</summary>
    private static bool RuntimeDotnetInstalado(string framework, int versaoMaior) => Tentar(() =>
    {
        var pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared", framework);
        return Directory.EnumerateDirectories(pasta, $"{versaoMaior}.*").Any();
    });

    private static object? LerValorHklm(string caminho, string nome)
    {
        using var chave = Registry.LocalMachine.OpenSubKey(caminho);
        return chave?.GetValue(nome);
    }

    private static bool Tentar(Func<bool> verificacao)
    {
        try { return verificacao(); }
        catch { return false; }
    }
}
