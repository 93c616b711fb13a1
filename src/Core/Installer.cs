using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace FenneMex.Core;

/// <summary>
/// Executa os instaladores: MSI (msiexec), programas de setup, comandos do sistema (dism),
/// SQL Server e SSMS. Todo processo é encerrado quando a operação é cancelada.
/// </summary>
internal static class Installer
{
    /// <summary>Pasta dos logs de setup do SQL Server 2025 (versão 17 → "170").</summary>
    private static readonly string PastaLogSql = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "Microsoft SQL Server", "170", "Setup Bootstrap", "Log");

    private static readonly Regex Porcentagem = new(@"(\d{1,3}(?:[.,]\d+)?)\s*%", RegexOptions.Compiled);

    /// <summary>
    /// Um MSI desta execução falhou porque a transação side-by-side do VC++ 2005 só conclui
    /// após reiniciar o Windows.
    /// </summary>
    public static bool ExigeRebootVcRedist { get; private set; }

    /// <summary>Zera os sinais de MSI no início de cada operação.</summary>
    public static void ResetSinaisMsi() => ExigeRebootVcRedist = false;

    /// <summary>msiexec silencioso, sem reiniciar, com log detalhado na pasta de logs.</summary>
    public static async Task<int> ExecutarMsiAsync(string msi, CancellationToken ct)
    {
        var log = Path.Combine(Log.Pasta, Path.GetFileNameWithoutExtension(msi) + "_msi.log");
        int codigo = await RodarAsync("msiexec.exe", $"/i \"{msi}\" /qn /norestart /l*v \"{log}\"", ct);
        if (codigo != 0 && codigo != 3010 && File.Exists(log) && LogMsiExigeRebootVcRedist(File.ReadAllText(log)))
        {
            ExigeRebootVcRedist = true;
            Log.Aviso($"{Path.GetFileName(msi)}: transação pendente do VC++ 2005 (SxS) — reinício do Windows necessário.");
        }
        return codigo;
    }

    /// <summary>
    /// Erro 1935 de assembly do VC++ 2005 (Microsoft.VC80) com HRESULT 0x80070BC9
    /// (ERROR_FAIL_REBOOT_REQUIRED): a transação SxS espera um reinício.
    /// </summary>
    internal static bool LogMsiExigeRebootVcRedist(string textoLog)
        => textoLog.Contains("0x80070BC9", StringComparison.OrdinalIgnoreCase)
           && textoLog.Contains("VC80", StringComparison.OrdinalIgnoreCase);

    /// <summary>Executa um setup e devolve o código de saída.</summary>
    public static Task<int> ExecutarExeAsync(string exe, string? argumentos, CancellationToken ct)
        => RodarAsync(exe, argumentos, ct);

    /// <summary>
    /// Executa com progresso. <paramref name="estimarProgresso"/>: o programa não informa
    /// porcentagem, então o progresso é estimado pelo tempo; false (dism) lê a porcentagem
    /// que o próprio programa imprime.
    /// </summary>
    public static async Task<int> ExecutarExeComProgressoAsync(string exe, string? argumentos, IProgress<double> progresso,
        CancellationToken ct, bool mostrarJanela, bool estimarProgresso)
    {
        using var fim = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task estimativa = Task.CompletedTask;
        if (estimarProgresso)
            estimativa = EstimarProgressoAsync(progresso, fim.Token);

        try
        {
            return await RodarAsync(exe, argumentos, ct, mostrarJanela,
                estimarProgresso ? null : linha =>
                {
                    var p = LerPorcentagem(linha);
                    if (p is not null) progresso.Report(p.Value);
                });
        }
        finally
        {
            fim.Cancel();
            try { await estimativa; } catch (OperationCanceledException) { }
        }
    }

    /// <summary>Setup do SQL Server, silencioso com os argumentos do catálogo; acompanha o Detail.txt do setup.</summary>
    public static Task<int> InstalarSqlServerAsync(string setup, string argumentos, IProgress<double> progresso,
        CancellationToken ct, IProgress<string> arquivoLog)
    {
        var inicio = DateTime.Now;
        return RodarAcompanhandoLogAsync(setup, argumentos, () => LogMaisRecente(PastaLogSql, "Detail.txt", inicio),
            progresso, arquivoLog, ct);
    }

    /// <summary>Setup do SSMS, silencioso com os argumentos do catálogo e log em arquivo próprio.</summary>
    public static Task<int> InstalarSsmsAsync(string setup, string argumentos, IProgress<double> progresso,
        IProgress<string> arquivoLog, CancellationToken ct)
    {
        var log = Path.Combine(Log.Pasta, $"SSMS_{DateTime.Now:yyyyMMdd_HHmmss}.log");
        return RodarAcompanhandoLogAsync(setup, $"{argumentos} /log \"{log}\"", () => File.Exists(log) ? log : null,
            progresso, arquivoLog, ct);
    }

    /// <summary>
    /// Roda o processo e devolve o código de saída; ao cancelar, encerra o processo (e filhos).
    /// <paramref name="aoLerLinha"/> recebe cada linha da saída padrão e de erro.
    /// </summary>
    internal static async Task<int> RodarAsync(string exe, string? argumentos, CancellationToken ct,
        bool mostrarJanela = false, Action<string>? aoLerLinha = null)
    {
        var psi = new ProcessStartInfo(exe, argumentos ?? "")
        {
            UseShellExecute = false,
            CreateNoWindow = !mostrarJanela,
            RedirectStandardOutput = aoLerLinha is not null,
            RedirectStandardError = aoLerLinha is not null,
        };
        using var processo = new Process { StartInfo = psi };
        if (aoLerLinha is not null)
        {
            processo.OutputDataReceived += (_, e) => { if (e.Data is not null) aoLerLinha(e.Data); };
            processo.ErrorDataReceived += (_, e) => { if (e.Data is not null) aoLerLinha(e.Data); };
        }

        ct.ThrowIfCancellationRequested();
        processo.Start();
        if (aoLerLinha is not null)
        {
            processo.BeginOutputReadLine();
            processo.BeginErrorReadLine();
        }

        try
        {
            await processo.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            try { processo.Kill(entireProcessTree: true); } catch { }
            Log.Aviso($"{Path.GetFileName(exe)}: processo encerrado pelo cancelamento.");
            throw;
        }
        return processo.ExitCode;
    }

    /// <summary>A última porcentagem da linha (ex.: "[==== 45.3% ====]"), ou null.</summary>
    private static double? LerPorcentagem(string texto)
    {
        var m = Porcentagem.Matches(texto);
        if (m.Count == 0) return null;
        var valor = double.Parse(m[^1].Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
        return Math.Min(valor, 100);
    }

    /// <summary>Progresso estimado pelo tempo: sobe rápido no começo e se aproxima de 95%.</summary>
    private static async Task EstimarProgressoAsync(IProgress<double> progresso, CancellationToken ct)
    {
        var inicio = DateTime.UtcNow;
        while (true)
        {
            await Task.Delay(1000, ct);
            var segundos = (DateTime.UtcNow - inicio).TotalSeconds;
            progresso.Report(95 * (1 - Math.Exp(-segundos / 90)));
        }
    }

    /// <summary>
    /// Roda o setup e, enquanto ele trabalha, lê o log que ele grava: informa o arquivo
    /// lido em <paramref name="arquivoLog"/> e o progresso pelas porcentagens do log.
    /// </summary>
    private static async Task<int> RodarAcompanhandoLogAsync(string setup, string argumentos, Func<string?> localizarLog,
        IProgress<double> progresso, IProgress<string> arquivoLog, CancellationToken ct)
    {
        var execucao = RodarAsync(setup, argumentos, ct);
        string? log = null;
        long lido = 0;
        while (!execucao.IsCompleted)
        {
            await Task.WhenAny(execucao, Task.Delay(2000, CancellationToken.None));
            try
            {
                if (log is null && (log = localizarLog()) is not null)
                    arquivoLog.Report(log);
                if (log is null) continue;

                using var fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                if (fs.Length <= lido) continue;
                fs.Seek(lido, SeekOrigin.Begin);
                using var leitor = new StreamReader(fs);
                var novo = await leitor.ReadToEndAsync(CancellationToken.None);
                lido = fs.Length;
                var p = LerPorcentagem(novo);
                if (p is not null) progresso.Report(p.Value);
            }
            catch (IOException) { /* log ocupado pelo setup: tenta na próxima volta */ }
            catch (UnauthorizedAccessException) { }
        }
        return await execucao;
    }

    /// <summary>O arquivo de log mais recente (gravado desde <paramref name="desde"/>) na pasta e subpastas.</summary>
    private static string? LogMaisRecente(string pasta, string padrao, DateTime desde)
    {
        if (!Directory.Exists(pasta)) return null;
        return new DirectoryInfo(pasta).EnumerateFiles(padrao, SearchOption.AllDirectories)
            .Where(f => f.LastWriteTime >= desde)
            .OrderByDescending(f => f.LastWriteTime)
            .FirstOrDefault()?.FullName;
    }
}
