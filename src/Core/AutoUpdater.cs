using System.Diagnostics;
using System.IO;
using System.Net.Http;
using FenneMex.Models;

namespace FenneMex.Core;

/// <summary>
/// Atualização do próprio instalador: a versão publicada fica em FenneMex_versao.txt e o
/// executável em FenneMex.exe, na pasta do servidor de atualização.
/// </summary>
internal static class AutoUpdater
{
    private const string ArquivoVersao = "FenneMex_versao.txt";
    private const string ArquivoExe = "FenneMex.exe";
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };

    private static Version VersaoLocal => typeof(AutoUpdater).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>Versão deste programa (o &lt;Version&gt; do projeto), em três partes.</summary>
    public static string VersaoLocalTexto => VersaoLocal.ToString(3);

    /// <summary>A versão publicada quando é mais nova que esta; null quando não há ou a consulta falha.</summary>
    public static async Task<Version?> VerificarAtualizacaoAsync()
    {
        try
        {
            var url = FtpConfig.UrlHttp(ArquivoVersao) + $"?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            var texto = (await _http.GetStringAsync(url)).Trim();
            if (!Version.TryParse(texto, out var remota)) return null;
            remota = Servico.Normalizar(remota);
            return remota > Servico.Normalizar(VersaoLocal) ? remota : null;
        }
        catch (Exception ex)
        {
            Log.Aviso($"Instalador: verificação de atualização falhou: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Baixa o novo executável (progresso 0–100) e deixa um script que espera este processo
    /// terminar, troca o executável, reabre o instalador e se apaga. Quem chama fecha o programa.
    /// </summary>
    public static async Task BaixarEAgendarTrocaAsync(IProgress<double> progresso)
    {
        var atual = Environment.ProcessPath ?? throw new InvalidOperationException("Caminho do executável atual desconhecido.");
        var novo = Path.Combine(Path.GetTempPath(), "FenneMex_novo.exe");
        await BaixarAsync(FtpConfig.UrlHttp(ArquivoExe), novo, progresso);

        var script = Path.Combine(Path.GetTempPath(), "FenneMex_troca.cmd");
        var pid = Environment.ProcessId;
        File.WriteAllText(script,
            "@echo off\r\n" +
            ":espera\r\n" +
            $"tasklist /FI \"PID eq {pid}\" | find \"{pid}\" >nul && (timeout /t 1 /nobreak >nul & goto espera)\r\n" +
            $"move /y \"{novo}\" \"{atual}\" >nul\r\n" +
            $"start \"\" \"{atual}\"\r\n" +
            "del \"%~f0\"\r\n");
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"") { UseShellExecute = false, CreateNoWindow = true });
        Log.Info($"Instalador: troca agendada ({novo} → {atual}).");
    }

    /// <summary>Download HTTP com progresso; falha de rede ou HTTP lança, e o arquivo parcial é apagado.</summary>
    private static async Task BaixarAsync(string url, string destino, IProgress<double> progresso)
    {
        try
        {
            using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength ?? -1;
            await using var origem = await resp.Content.ReadAsStreamAsync();
            await using var arquivo = File.Create(destino);
            var buffer = new byte[81920];
            long baixado = 0;
            int lidos;
            while ((lidos = await origem.ReadAsync(buffer)) > 0)
            {
                await arquivo.WriteAsync(buffer.AsMemory(0, lidos));
                baixado += lidos;
                if (total > 0) progresso.Report(baixado * 100d / total);
            }
            if (total > 0 && baixado < total)
                throw new IOException($"Download incompleto: {baixado} de {total} bytes.");
            progresso.Report(100);
        }
        catch
        {
            try { File.Delete(destino); } catch { }
            throw;
        }
    }
}
