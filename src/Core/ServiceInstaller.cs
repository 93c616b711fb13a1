/*
 * Installs, updates and removes catalog items in a fixed order. InstalarAsync stops the running
 * service or process, deletes legacy files, replaces the folder contents through ColocarArquivos,
 * then registers and starts the Windows service through sc.exe or creates shortcuts, and opens a
 * firewall port through netsh. DesinstalarAsync reverses those steps. ComandoAsync turns a nonzero
 * exit code into an exception: InstalarAsync catches it and returns 1, while DesinstalarAsync lets
 * it reach the caller.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.ServiceProcess;
using Microsoft.Win32;
using FenneMex.Models;

namespace FenneMex.Core;

/// <summary>
/// Instala, atualiza e remove os serviços, aplicativos e conexões do catálogo
/// (sc.exe para o serviço do Windows, netsh para o firewall).
/// </summary>
internal static class ServiceInstaller
{
    /// <summary>
    /// Only DesinstalarAsync uses this folder, to sweep loose files named after the item's
    /// executable.
    /// </summary>
    private const string PastaDordetec = @"C:\Dordetec";

    /// <summary>Instala ou atualiza o item; devolve 0 quando tudo deu certo e 1 quando um passo falhou (o passo fica no log).</summary>
    public static async Task<int> InstalarAsync(Servico s, string arquivoBaixado, IProgress<double> progresso, CancellationToken ct)
    {
        try
        {
            progresso.Report(5);
            // The service or process is stopped first because ColocarArquivos deletes and
            // overwrites files that a running executable would keep locked.
            await PararAsync(s, ct);
            progresso.Report(20);

            // Legacy names are relative to the install folder, and missing ones are skipped, so
            // running the install again is harmless.
            foreach (var legado in s.ArquivosLegadosParaRemover ?? [])
            {
                var caminho = Path.Combine(s.PastaInstalacao, legado);
                if (!File.Exists(caminho)) continue;
                File.Delete(caminho);
                Log.Info($"{s.Nome}: arquivo antigo removido: {caminho}");
            }

            ColocarArquivos(s, arquivoBaixado);
            progresso.Report(50);

            // An item flagged as a service but with an empty Windows service name gets neither
            // registration here nor the shortcuts at the later step.
            if (s.RegistrarComoServico && !string.IsNullOrEmpty(s.NomeServicoWindows))
                await RegistrarEIniciarServicoAsync(s, ct);
            progresso.Report(80);

            if (s.PortaFirewall is int porta)
            {
                // The old rule is deleted before one is added, so repeated installs do not pile up
                // rules with the same name. The exit code is not checked because the rule may not
                // exist yet.
                await Installer.RodarAsync("netsh.exe", $"advfirewall firewall delete rule name=\"{NomeRegraFirewall(s)}\"", ct);
                await ComandoAsync("netsh.exe",
                    $"advfirewall firewall add rule name=\"{NomeRegraFirewall(s)}\" dir=in action=allow protocol=TCP localport={porta}",
                    ct, $"netsh (porta {porta})");
                Log.Info($"{s.Nome}: porta {porta} liberada no firewall.");
            }

            if (!s.RegistrarComoServico)
                await GarantirAtalhosAsync(s, ct);

            progresso.Report(100);
            Log.Info($"{s.Nome}: instalado em {s.PastaInstalacao}.");
            return 0;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees it as a cancellation and not as failure
            // code 1.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure stops the remaining steps without undoing the finished ones. This
            // includes a nonzero sc or netsh exit and a missing additional file.
            Log.Erro($"{s.Nome}: falha na instalação.", ex);
            return 1;
        }
    }

    /// <summary>
    /// Para e remove o serviço (se registrado), apaga a pasta de instalação, limpa os arquivos
    /// antigos soltos em C:\Dordetec e remove a regra de firewall. Lança em caso de falha.
    /// </summary>
    public static async Task DesinstalarAsync(Servico s, CancellationToken ct)
    {
        await PararAsync(s, ct);
        if (!string.IsNullOrEmpty(s.NomeServicoWindows) && Detector.ServicoInstalado(s.NomeServicoWindows))
            await ComandoAsync("sc.exe", $"delete \"{s.NomeServicoWindows}\"", ct, $"sc delete {s.NomeServicoWindows}");

        // Logo após parar, o Windows ainda pode segurar algum arquivo por alguns instantes.
        for (int tentativa = 1; Directory.Exists(s.PastaInstalacao); tentativa++)
        {
            // Attempts 1 to 4 swallow IOException and UnauthorizedAccessException and wait 1 s
            // each. On attempt 5 the filters no longer match, so the exception propagates. The
            // loop ends as soon as the folder is gone.
            try { Directory.Delete(s.PastaInstalacao, recursive: true); }
            catch (IOException) when (tentativa < 5) { await Task.Delay(1000, ct); }
            catch (UnauthorizedAccessException) when (tentativa < 5) { await Task.Delay(1000, ct); }
        }

        if (Directory.Exists(PastaDordetec))
        {
            // With "App.exe" the base is "App" and the pattern is "App*". A match is deleted when
            // its extension is in the list or its path contains "backup". For example,
            // "App_backup.zip" is deleted and "App.config" is kept.
            var baseNome = Path.GetFileNameWithoutExtension(s.ExecutavelPrincipal ?? s.Arquivo);
            string[] extensoes = [".exe", ".tmp", ".pdb", ".bak", ".old"];
            // ToList takes a snapshot, so deleting does not disturb the enumeration.
            foreach (var arquivo in Directory.EnumerateFiles(PastaDordetec, baseNome + "*").ToList())
            {
                if (!extensoes.Contains(Path.GetExtension(arquivo), StringComparer.OrdinalIgnoreCase)
                    && !arquivo.Contains("backup", StringComparison.OrdinalIgnoreCase)) continue;
                File.Delete(arquivo);
                Log.Info($"{s.Nome}: arquivo solto removido: {arquivo}");
            }
        }

        // The rule is found by the same name that InstalarAsync built. Its exit code is not
        // checked.
        if (s.PortaFirewall is not null)
            await Installer.RodarAsync("netsh.exe", $"advfirewall firewall delete rule name=\"{NomeRegraFirewall(s)}\"", ct);
    }

    /// <summary>Executável de um serviço instalado, pela linha de comando registrada (ImagePath); null quando ausente.</summary>
    public static string? CaminhoExeServico(string nomeServico)
    {
        try
        {
            using var chave = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{nomeServico}");
            // A missing key or a non-string ImagePath gives null. Any exception in this block also
            // gives null.
            if (chave?.GetValue("ImagePath") is not string linha) return null;
            linha = Environment.ExpandEnvironmentVariables(linha.Trim());
            // A quoted line yields the text between the first two quotes: "\"C:\P F\svc.exe\" -k"
            // gives C:\P F\svc.exe. Without a closing quote, IndexOf returns -1, the range throws,
            // and the catch returns null.
            if (linha.StartsWith('"')) return linha[1..linha.IndexOf('"', 1)];
            var fim = linha.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // An unquoted line is cut right after the first ".exe": "C:\App\svc.exe /run" gives
            // C:\App\svc.exe. A line with no ".exe" is returned whole.
            return fim >= 0 ? linha[..(fim + 4)] : linha;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Atalhos na Área de Trabalho e no Menu Iniciar (NomeAtalho, senão Nome) para o ExecutavelPrincipal, criados quando faltam.</summary>
    public static Task GarantirAtalhosAsync(Servico s, CancellationToken ct) => Task.Run(() =>
    {
        if (string.IsNullOrEmpty(s.ExecutavelPrincipal)) return;
        var alvo = Path.Combine(s.PastaInstalacao, s.ExecutavelPrincipal);
        foreach (var pasta in new[] { Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.CommonPrograms })
        {
            var atalho = Path.Combine(Environment.GetFolderPath(pasta), (s.NomeAtalho ?? s.Nome) + ".lnk");
            // An existing shortcut is left as it is, even if it points somewhere else.
            if (File.Exists(atalho)) continue;
            try
            {
                // WScript.Shell is used late-bound through dynamic. A failure is only logged as a
                // warning for that shortcut, and the loop moves on to the next folder.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)!)!;
                var lnk = shell.CreateShortcut(atalho);
                lnk.TargetPath = alvo;
                lnk.WorkingDirectory = s.PastaInstalacao;
                lnk.Save();
                Log.Info($"{s.Nome}: atalho criado em {atalho}.");
            }
            catch (Exception ex)
            {
                Log.Aviso($"{s.Nome}: falha ao criar o atalho {atalho}: {ex.Message}");
            }
        }
    }, ct);

    /// <summary>
    /// Põe os arquivos na pasta de instalação: cria a pasta, limpa a instalação anterior (menos
    /// ArquivosPreservar), descompacta o ZIP/GZIP ou copia o arquivo baixado (com SalvarComo),
    /// copia os ArquivosAdicionais baixados ao lado dele e cria as PastasExtras.
    /// </summary>
    internal static void ColocarArquivos(Servico s, string arquivoBaixado)
    {
        var pasta = s.PastaInstalacao;
        Directory.CreateDirectory(pasta);
        // Preserved names match top-level entries only, ignoring case.
        var preservar = new HashSet<string>(s.ArquivosPreservar ?? [], StringComparer.OrdinalIgnoreCase);
        // ToList snapshots the entries before any of them is deleted.
        foreach (var antigo in new DirectoryInfo(pasta).EnumerateFileSystemInfos().Where(e => !preservar.Contains(e.Name)).ToList())
        {
            if (antigo is DirectoryInfo d) d.Delete(recursive: true);
            else antigo.Delete();
        }
        // O que foi preservado e já existe não é sobrescrito pelo pacote novo.
        preservar.RemoveWhere(nome => !Path.Exists(Path.Combine(pasta, nome)));

        if (s.EhZip)
        {
            using var zip = ZipFile.OpenRead(arquivoBaixado);
            foreach (var entrada in zip.Entries)
            {
                // The first segment of the entry path is checked, so an existing preserved
                // "config" skips "config/app.json" and every other entry under it.
                if (preservar.Contains(entrada.FullName.Split('/', '\\')[0])) continue;
                var destino = Path.Combine(pasta, entrada.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
                // Entries with an empty Name are directories, so only the folder is created for
                // them.
                if (entrada.Name.Length > 0) entrada.ExtractToFile(destino, overwrite: true);
            }
        }
        else
        {
            // SalvarComo wins. Otherwise a GZIP drops its last extension ("app.exe.gz" becomes
            // "app.exe") and any other file keeps its own name.
            var nome = s.SalvarComo
                       ?? (s.EhGzip ? Path.GetFileNameWithoutExtension(arquivoBaixado) : Path.GetFileName(arquivoBaixado));
            var destino = Path.Combine(pasta, nome);
            if (s.EhGzip)
            {
                using var origem = new GZipStream(File.OpenRead(arquivoBaixado), CompressionMode.Decompress);
                using var saida = File.Create(destino);
                origem.CopyTo(saida);
            }
            else
            {
                File.Copy(arquivoBaixado, destino, overwrite: true);
            }
        }

        // Additional files must already sit next to the downloaded file. A missing one makes
        // File.Copy throw after the main files are in place.
        var pastaDownloads = Path.GetDirectoryName(Path.GetFullPath(arquivoBaixado))!;
        foreach (var adicional in s.ArquivosAdicionais ?? [])
            File.Copy(Path.Combine(pastaDownloads, adicional), Path.Combine(pasta, adicional), overwrite: true);

        // Extra folders are created as given, not combined with the install folder.
        foreach (var extra in s.PastasExtras ?? [])
            Directory.CreateDirectory(extra);
    }

    /// <summary>Para o serviço (ou encerra o aplicativo) antes de mexer nos arquivos.</summary>
    private static async Task PararAsync(Servico s, CancellationToken ct)
    {
        if (s.RegistrarComoServico && !string.IsNullOrEmpty(s.NomeServicoWindows))
        {
            // A service that is not installed has nothing to stop.
            if (!Detector.ServicoInstalado(s.NomeServicoWindows)) return;
            using var servico = new ServiceController(s.NomeServicoWindows);
            if (servico.Status == ServiceControllerStatus.Stopped) return;
            Log.Info($"{s.Nome}: parando o serviço {s.NomeServicoWindows}…");
            // Stop is skipped while a stop is already pending. WaitForStatus throws if the service
            // is not stopped within 60 s, and that fails the install.
            if (servico.Status != ServiceControllerStatus.StopPending) servico.Stop();
            await Task.Run(() => servico.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60)), ct);
        }
        else if (!string.IsNullOrEmpty(s.ExecutavelPrincipal))
        {
            // Every process with the executable's name is killed along with its child processes,
            // whatever folder it runs from.
            foreach (var processo in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(s.ExecutavelPrincipal)))
            {
                using (processo)
                {
                    Log.Info($"{s.Nome}: encerrando {processo.ProcessName} (PID {processo.Id})…");
                    processo.Kill(entireProcessTree: true);
                    await processo.WaitForExitAsync(ct);
                }
            }
        }
    }

    /// <summary>
    /// Cria (ou reconfigura) o serviço do Windows com a conta salva no diálogo Credenciais —
    /// com o direito "fazer logon como serviço" — ou LocalSystem, e o inicia.
    /// </summary>
    private static async Task RegistrarEIniciarServicoAsync(Servico s, CancellationToken ct)
    {
        var nome = s.NomeServicoWindows!;
        // The executable falls back in this order: ExecutavelPrincipal, then SalvarComo, then the
        // downloaded Arquivo.
        var exe = Path.Combine(s.PastaInstalacao, s.ExecutavelPrincipal ?? s.SalvarComo ?? s.Arquivo);
        // Any other StartType, null included, maps to delayed-auto.
        var inicio = s.StartType switch
        {
            "automatic" => "auto",
            "manual" => "demand",
            "disabled" => "disabled",
            _ => "delayed-auto",
        };

        var conta = "obj= LocalSystem";
        // Credentials are read only when the item requires them and has a path. A null result
        // keeps LocalSystem.
        var credencial = s.RequerCredenciais && !string.IsNullOrEmpty(s.CaminhoCredenciais) ? CredentialStore.Ler(s.CaminhoCredenciais) : null;
        if (credencial is not null)
        {
            var usuario = credencial.Usuario.Contains('\\') || credencial.Usuario.Contains('@')
                ? credencial.Usuario
                : @".\" + credencial.Usuario;
            AccountRights.ConcederLogonAsService(usuario);
            conta = $"obj= \"{usuario}\" password= \"{credencial.Senha}\"";
        }
        Log.Info($"{s.Nome}: serviço {nome} rodará como {(credencial is null ? "LocalSystem" : credencial.Usuario)}.");

        // An existing service is reconfigured in place, so reinstalling does not fail on sc
        // create.
        var verbo = Detector.ServicoInstalado(nome) ? "config" : "create";
        // The inner escaped quotes keep an exe path with spaces intact inside binPath. sc.exe
        // expects the space after each "=".
        await ComandoAsync("sc.exe",
            $"{verbo} \"{nome}\" binPath= \"\\\"{exe}\\\"\" start= {inicio} DisplayName= \"{s.DisplayName ?? s.Nome}\" {conta}",
            ct, $"sc {verbo} {nome}");
        if (!string.IsNullOrEmpty(s.DescricaoServico))
            await ComandoAsync("sc.exe", $"description \"{nome}\" \"{s.DescricaoServico}\"", ct, $"sc description {nome}");
        // For "restart", the actions string is restart/60000 repeated three times: three restarts,
        // each 60 s after a failure, with the failure count reset after 86400 s (one day).
        if (s.FailureAction is "restart" or "reboot")
        {
            var acao = $"{s.FailureAction}/60000";
            await ComandoAsync("sc.exe", $"failure \"{nome}\" reset= 86400 actions= {acao}/{acao}/{acao}", ct, $"sc failure {nome}");
        }

        // A disabled service is registered but never started.
        if (inicio == "disabled") return;
        using var servico = new ServiceController(nome);
        // PararAsync already stopped an existing service, and a newly created one starts stopped,
        // so Start is called here on a stopped service.
        servico.Start();
        await Task.Run(() => servico.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60)), ct);
        Log.Info($"{s.Nome}: serviço {nome} iniciado.");
    }

    /// <summary>
    /// Install and uninstall both build the rule name here, so both see the same name for the same
    /// DisplayName or Nome.
    /// </summary>
    private static string NomeRegraFirewall(Servico s) => "Dordetec - " + (s.DisplayName ?? s.Nome);

    /// <summary>Roda a ferramenta do sistema; código diferente de 0 vira exceção (a descrição não leva senha).</summary>
    private static async Task ComandoAsync(string exe, string argumentos, CancellationToken ct, string descricao)
    {
        int codigo = await Installer.RodarAsync(exe, argumentos, ct);
        // The message carries only descricao, never the arguments, which may hold the service
        // password.
        if (codigo != 0) throw new Exception($"{descricao} retornou código {codigo}.");
    }
}
