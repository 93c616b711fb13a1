/*
 * Runs one user operation from start to finish. It collects the selected items and locks the
 * buttons. It orders the items, marking those already detected as `Ignorado` and clearing stale
 * caches. The rest go to `ExecutarItensAsync` through `_itens`. Afterwards it ensures
 * itextsharp.dll is in place, shows the totals, unlocks the UI and may offer a reboot. HTTP
 * downloads resume from the bytes already written, and a failure that is not an HTTP error or a
 * cancel triggers a retry. The Cancel button cancels the shared `_cts`, which every download and
 * install step observes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using FenneMex.Core;
using FenneMex.Models;

namespace FenneMex;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow, INotifyPropertyChanged
{
    // ======================================================================
    // Execução orquestrada (Baixar → instalar conforme chegam, ou tudo junto)
    // ======================================================================
    private async Task ExecutarAsync(ModoOperacao modo)
    {
        // The installer's MSI signals are reset before any item runs. `ExigeRebootVcRedist` is
        // read at the end of this method.
        FenneMex.Core.Installer.ResetSinaisMsi();
        // This list is used only to check for an empty selection and to find services without
        // credentials. The run order is built separately below.
        var todos = _preReqs.Where(i => i.Selecionado)
                            .Concat<ItemBase>(_modulos.Where(i => i.Selecionado))
                            .Concat(_servicos.Where(s => s.Selecionado))
                            .Concat(_conexoes.Where(s => s.Selecionado))
                            .Concat(_relatorios.Where(i => i.Selecionado && i.Visivel))
                            .ToList();
        if (todos.Count == 0) { await ShowInfoAsync("Nada selecionado", "Marque pelo menos um item."); return; }

        // Avisa itens de serviço sem credencial salva — eles serão
        // instalados com LocalSystem.
        if (modo != ModoOperacao.Baixar)
        {
            var semCredencial = todos.OfType<Servico>()
                .Where(s => s.RequerCredenciais && !s.TemCredenciaisSalvas)
                .ToList();
            foreach (var s in semCredencial)
                Log.Info($"{s.Nome}: sem credenciais salvas — serviço subirá como LocalSystem.");
        }

        // Each run gets a new token source. `Cancelar_Click` cancels whichever one is current.
        _cts = new CancellationTokenSource();
        Directory.CreateDirectory(PastaDownloads);

        PodeAlterarSelecao = false;
        btnBaixar.IsEnabled = false; btnInstalar.IsEnabled = false; btnTudo.IsEnabled = false;
        btnCancelar.IsEnabled = true; btnForcar.IsEnabled = false; btnMarcarTudo.IsEnabled = false; btnRedetectar.IsEnabled = false;
        var forcar = chkForcar.IsChecked == true;
        bool cancelado = false;

        Log.Info($"=== Iniciando operação: {modo} ===");
        // These four PreReqs are moved to the end of the order, so they get the last positions in
        // the list.
        var itensDependemDism = new HashSet<string> { "crystal13_x86", "crystal13_x64", "crystal115", "wse3" };
        // The order is: the other selected PreReqs, then modules, services, connections, visible
        // reports, and finally the four PreReqs named above.
        var ordem = _preReqs.Where(i => i.Selecionado && !itensDependemDism.Contains(i.Id))
                            .Concat<ItemBase>(_modulos.Where(i => i.Selecionado))
                            .Concat(_servicos.Where(s => s.Selecionado))
                            .Concat(_conexoes.Where(s => s.Selecionado))
                            .Concat(_relatorios.Where(i => i.Selecionado && i.Visivel))
                            .Concat(_preReqs.Where(i => i.Selecionado && itensDependemDism.Contains(i.Id)))
                            .ToList();
        var restantes = new List<ItemBase>();

        foreach (var item in ordem)
        {
            if (_cts.IsCancellationRequested) break;

            // Já detectado → marca como ignorado e PULA o download por completo.
            var ignoraForcar = item is PreReq { IgnorarForcar: true };
            // Detection is checked for non-service items when "force" is off. It is also checked
            // for any PreReq with `IgnorarForcar`, even when "force" is on. Services are never
            // skipped by detection.
            if (!(forcar || item is Servico) || ignoraForcar)
            {
                // "Forçar reinstalação" marca tudo para instalar novamente, mesmo
                // que a detecção diga que já existe; IgnorarForcar mantém o
                // comportamento de pular quando detectado.
                if (item.Detectar?.Invoke() == true)
                {
                    item.Status   = StatusItem.Ignorado;
                    item.Mensagem = "Já presente — pulando (use 'Forçar' para reinstalar).";
                    Log.Info($"{item.Nome}: já instalado, ignorado.");
                    AtualizarStatusAgregado();
                    continue;
                }
            }

            // Modo Instalar com o arquivo já em cache → pula download, mantém ordem
            var faraDownload = !(modo == ModoOperacao.Instalar && ArquivoEmCache(item));
            if (!faraDownload && RelatorioCacheDesatualizado(item))
                faraDownload = true; // relatório em cache desatualizado → baixar versão nova
            // "Forçar reinstalação" (ou cache antigo de serviço) → limpa o cache.
            if (faraDownload && (item is Servico || (forcar && !ignoraForcar) || RelatorioCacheDesatualizado(item)))
            {
                var antigo = new FileInfo(Path.Combine(PastaDownloads, item.Arquivo));
                if (antigo.Exists)
                {
                    try { antigo.Delete(); Log.Info($"{item.Nome}: cache antigo removido para forçar redownload."); }
                    catch (Exception ex) { Log.Aviso($"{item.Nome}: falha ao limpar cache: {ex.Message}"); }
                }
            }

            // Define o status inicial do item (baixando ou já pronto)
            if (faraDownload)
            {
                item.Mensagem = null;
                // `ExecutarItensAsync` reads this `Baixando` status in Instalar mode to decide
                // whether to download.
                item.Status = StatusItem.Baixando;
            }
            else
                item.Mensagem = null;

            restantes.Add(item);
        }

        AtualizarStatusAgregado();

        // Os itens que restaram seguem para o motor de execução (MainWindow.Motor.cs).
        _itens = restantes;
        await ExecutarItensAsync(modo, forcar);
        cancelado = _cts.IsCancellationRequested;

        // Crystal: garante C:\Dordetec\Crystal\itextsharp.dll no disco ao fim da execução,
        // mesmo que a cópia feita pelo pacote do Crystal tenha falhado.
        if (!cancelado && modo != ModoOperacao.Baixar && ordem.Any(EhItemCrystal))
            await GarantirItextsharpCrystalAsync(_cts.Token);

        // The totals count over `ordem`, so ignored items, which never reached the engine, are
        // included.
        var ok = ordem.Count(i => i.Status == StatusItem.Sucesso);
        var err = ordem.Count(i => i.Status == StatusItem.Erro);
        var ign = ordem.Count(i => i.Status == StatusItem.Ignorado);
        var label = modo switch { ModoOperacao.Baixar => "Downloads", ModoOperacao.Instalar => "Instalações", _ => "Operações" };

        if (cancelado)
            txtEtapa.Text = $"{label} canceladas. Ajuste a seleção e tente novamente.";
        else
            txtEtapa.Text = $"{label} concluídas";
        txtProgresso.Text = $"✓ {ok} ok   •   ✗ {err} com erro   •   — {ign} ignorados";

        PodeAlterarSelecao = true;
        btnBaixar.IsEnabled = true; btnInstalar.IsEnabled = true; btnTudo.IsEnabled = true;
        btnCancelar.IsEnabled = false; btnCancelar.Content = "Cancelar";
        btnForcar.IsEnabled = true; btnMarcarTudo.IsEnabled = true; btnRedetectar.IsEnabled = true;
        Log.Info($"=== Operação {modo} finalizada: ✓{ok} ✗{err} —{ign} ===");

        // Transação SxS pendente do VC++ 2005: o Crystal só conclui após reiniciar.
        if (FenneMex.Core.Installer.ExigeRebootVcRedist &&
            System.Windows.MessageBox.Show(this,
                "O Crystal Reports não concluiu porque há uma transação pendente do Windows (runtime VC++ 2005) que só é finalizada ao reiniciar.\n\nReinicie o Windows e rode o instalador novamente — aí o Crystal instala normalmente.\n\nDeseja reiniciar agora?",
                "Reinício necessário — Crystal / VC++",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
        {
            Log.Info("Reiniciando o Windows a pedido do usuário (concluir transação SxS do VC++)…");
            try
            {
                Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 5 /c \"Reinício para concluir a instalação do Crystal (Dordetec)\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            catch (Exception ex)
            {
                Log.Aviso($"Falha ao reiniciar automaticamente: {ex.Message}. Reinicie manualmente.");
            }
        }
    }

    /// <summary>
    /// An item counts as Crystal if it is one of the `_relatorios` objects (by reference) or if its
    /// Id starts with "crystal", ignoring case. A null Id counts as false.
    /// </summary>
    private bool EhItemCrystal(ItemBase i)
    => _relatorios.Any(r => ReferenceEquals(r, i)) ||
       (i.Id?.StartsWith("crystal", StringComparison.OrdinalIgnoreCase) ?? false);

    // Garante C:\Dordetec\Crystal\itextsharp.dll existir — ver chamada
    // no final de ExecutarAsync.
    private async Task GarantirItextsharpCrystalAsync(CancellationToken ct)
    {
        // All errors are only logged, so a failure here never changes the item statuses or the
        // totals.
        try
        {
            var url = FtpConfig.UrlFtpSub("crystal", "itextsharp.dll");
            const string nomeDll = "itextsharp.dll";
            var dest = new FileInfo(Path.Combine(PastaDownloads, nomeDll));

            // Baixa o arquivo para a pasta de downloads se ainda não estiver em cache.
            if (!dest.Exists || dest.Length == 0)
            {
                Log.Info("Crystal: baixando itextsharp.dll do FTP (crystal/).");
                // The file is downloaded over FTP only, and only when there is no non-empty cached
                // copy.
                await _ftp.BaixarAsync(url, dest.FullName, -1, null, ct);
            }

            Directory.CreateDirectory(PastaCrystal);
            var dllAlvo = Path.Combine(PastaCrystal, nomeDll);

            // Sempre copia nesta chamada: se uma cópia anterior falhou, tenta de novo.
            File.Copy(dest.FullName, dllAlvo, overwrite: true);
            // Reached only after the copy succeeds. A failed copy is logged by the catch as a
            // warning.
            Log.Info($"Crystal: {nomeDll} garantido em {dllAlvo}.");
        }
        catch (OperationCanceledException) { /* cancelado pelo usuário — sai quieto */ }
        catch (Exception ex) { Log.Aviso($"Crystal: falha ao garantir itextsharp.dll em C:\\Dordetec\\Crystal: {ex.Message}"); }
    }

    /// <summary>
    /// A failed delete is logged, not thrown. This lets it be called from the engine's catch blocks
    /// without masking the original error.
    /// </summary>
    private static void RemoverArquivoParcial(string caminho)
    {
        try { if (File.Exists(caminho)) { File.Delete(caminho); Log.Aviso($"Arquivo parcial removido: {Path.GetFileName(caminho)}"); } }
        catch (Exception ex) { Log.Erro($"Falha ao remover parcial {Path.GetFileName(caminho)}: {ex.Message}"); }
    }

    private void AtualizarStatusAgregado()
    {
        // Reports are not counted here, and selection is read at the time of the call. For
        // example, 5 selected items with 1 `Baixando`, 2 `Sucesso` and 1 `Ignorado` show
        // "Processando… 3/5 concluídos" and "1 baixando".
        var itensSelecionados = _preReqs.Concat<ItemBase>(_modulos).Concat(_servicos).Concat(_conexoes)
            .Where(i => i.Selecionado).ToList();

        int baix   = itensSelecionados.Count(i => i.Status == StatusItem.Baixando);
        int inst   = itensSelecionados.Count(i => i.Status == StatusItem.Instalando);
        int done   = itensSelecionados.Count(i => i.Status == StatusItem.Sucesso || i.Status == StatusItem.Ignorado);
        int erros  = itensSelecionados.Count(i => i.Status == StatusItem.Erro);
        int total  = itensSelecionados.Count;

        txtEtapa.Text   = (baix + inst) > 0
            ? $"Processando… {done}/{total} concluídos"
            : $"{done}/{total} concluídos";

        var sub = new List<string>();
        if (baix  > 0) sub.Add($"{baix} baixando");
        if (inst  > 0) sub.Add($"{inst} instalando");
        if (erros > 0) sub.Add($"{erros} com erro");
        txtProgresso.Text = string.Join("   •   ", sub);
    }

    // Arquivo da atualização: tenta HTTP primeiro e, se falhar por outro motivo
    // que não indisponibilidade ou cancelamento, cai para o FTP.
    private async Task BaixarUpdateAsync(ItemBase item, string destino, long tamanhoFtp,
        IProgress<DownloadProgresso> progresso, CancellationToken ct)
    {
        try
        {
            // The same file name is used on both servers. Only the URL builder differs between
            // HTTP and FTP.
            await BaixarHttpAsync(FtpConfig.UrlHttp(item.Arquivo), destino, progresso, ct);
        }
        catch (DownloadIndisponivelException) { throw; } // sem fallback
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Log.Aviso($"{item.Nome}: HTTP falhou ({ex.Message}); tentando FTP…");
            await _ftp.BaixarAsync(FtpConfig.UrlFtp(item.Arquivo), destino, tamanhoFtp, progresso, ct);
        }
    }

    // ================================================================
    // Download HTTP com progresso por bytes (conexão única do .NET)
    // ================================================================

    // Baixa via HTTP com retomada: a cada nova tentativa pede logo após os bytes já
    // gravados (Range: bytes=N-) e acrescenta ao arquivo. Falha de rede / timeout de
    // leitura reconectam da posição atual (até 4 tentativas); resposta HTTP de erro
    // e cancelamento propagam na hora.
    private async Task BaixarHttpAsync(string url, string destino,
        IProgress<DownloadProgresso> progresso, CancellationToken ct)
    {
        // There are up to 4 attempts, waiting 2 s, 4 s and 6 s between them. The fourth failure
        // propagates. A timeout that does not come from `ct` is retried like a network error.
        int tentativa = 1;
        while (true)
        {
            try
            {
                // The first attempt always starts a new file. Later attempts resume from the bytes
                // already on disk.
                await BaixarHttpTentativaAsync(url, destino, tentativa > 1, progresso, ct);
                break;
            }
            catch (DownloadIndisponivelException) { throw; }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (tentativa < 4)
            {
                // The partial file is kept so the next attempt can append to it.
                long parcial = File.Exists(destino) ? new FileInfo(destino).Length : 0;
                Log.Aviso($"{Path.GetFileName(destino)}: download interrompido em {parcial / 1024d / 1024d:0.0} MB ({ex.Message}). " +
                    $"Retomando de onde parou (tentativa {tentativa + 1}/4)…");
                await Task.Delay(2000 * tentativa, ct);
            }
            tentativa++;
        }
    }

    private async Task BaixarHttpTentativaAsync(string url, string destino, bool retomar,
        IProgress<DownloadProgresso> progresso, CancellationToken ct)
    {
        // A new client is created for each attempt and disposed when the attempt ends.
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        // `offset` is the current file length, so an attempt that wrote nothing starts again from
        // zero.
        long offset = retomar && File.Exists(destino) ? new FileInfo(destino).Length : 0;

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (offset > 0)
            req.Headers.Range = new RangeHeaderValue(offset, null);

        using var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // Any status that is not a success becomes `DownloadIndisponivelException`.
        // `BaixarHttpAsync` and `BaixarUpdateAsync` rethrow this without retrying or falling back
        // to FTP.
        if (!resp.IsSuccessStatusCode)
        {
            string razao = resp.StatusCode == System.Net.HttpStatusCode.NotFound
                ? "arquivo não encontrado no servidor (HTTP 404) — pode não ter sido publicado ainda"
                : $"servidor retornou HTTP {(int)resp.StatusCode} ({resp.ReasonPhrase})";
            throw new DownloadIndisponivelException($"Download indisponível: {razao}.");
        }
        // Se pedimos um intervalo mas o servidor mandou o arquivo inteiro (200),
        // descarta o parcial e regrava desde o começo — sem isso o arquivo final
        // sairia corrompido (bytes 0..N duplicados em 0..2N).
        if (resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
            offset = 0;

        // The total is the offset plus the remaining length. For example, 40 MB on disk and a 60
        // MB `Content-Length` give 100 MB. With no length, the total is -1 and the final check is
        // skipped.
        var restante = resp.Content.Headers.ContentLength;
        long total = restante.HasValue ? offset + restante.Value : -1;

        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        // `Append` keeps the partial file, while `Create` truncates it, which matches the `offset`
        // reset above.
        await using var dst = new FileStream(destino,
            offset > 0 ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None, bufferSize: 81920, useAsync: true);

        var buf = new byte[81920];
        long baixado = offset;
        var ultimo = DateTime.UtcNow;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            int n;
            // Each read gets its own deadline linked to `ct`. A read that stalls becomes a
            // `TimeoutException`, which the retry loop resumes from.
            using (var ctsLeitura = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                ctsLeitura.CancelAfter(TimeoutSemDados);
                try { n = await src.ReadAsync(buf.AsMemory(), ctsLeitura.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Estourou o prazo SEM dados — não é o cancelamento do usuário.
                    throw new TimeoutException($"sem dados há {TimeoutSemDados.TotalSeconds:0} s");
                }
            }
            if (n == 0) break;
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            baixado += n;
            // Progress is reported at most every 100 ms, with a final report after the loop so the
            // bar reaches the last byte.
            if ((DateTime.UtcNow - ultimo).TotalMilliseconds >= 100)
            {
                progresso.Report(new DownloadProgresso(baixado, total));
                ultimo = DateTime.UtcNow;
            }
        }
        progresso.Report(new DownloadProgresso(baixado, total));

        // If the body ends early with a known total, an `IOException` is thrown. The retry resumes
        // from the bytes written.
        if (total > 0 && baixado < total)
            throw new IOException($"conexão encerrada antes do fim ({baixado} de {total} bytes)");
    }

    // ================================================================
    // Cancelamento + diálogos
    // ================================================================
    private void Cancelar_Click(object sender, RoutedEventArgs e)
    {
        // While the button reads "Fechar", a click closes the window instead of cancelling.
        if (btnCancelar.Content?.ToString() == "Fechar") { Close(); return; }
        // The button is disabled after one request. `ExecutarAsync` resets its state when the run
        // ends.
        _cts?.Cancel();
        btnCancelar.IsEnabled = false;
        Log.Aviso("Cancelamento solicitado…");
    }

    /// <summary>
    /// The message box is shown synchronously, and the method then returns an already completed
    /// task.
    /// </summary>
    private static Task ShowInfoAsync(string titulo, string msg)
    {
        System.Windows.MessageBox.Show(msg, titulo, MessageBoxButton.OK, MessageBoxImage.Information);
        return Task.CompletedTask;
    }

    // ======================================================================
    // INotifyPropertyChanged
    // ======================================================================
    protected void OnChanged([CallerMemberName] string? prop = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
}
