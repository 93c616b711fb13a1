/*
 * Runs the selected items in `_itens` as concurrent tasks and reports each one's progress to the
 * UI through `Dispatcher`. Before any task starts, it builds a map of dependency Ids per item and
 * a completion handle per item in `_tasksItens`. The loop then takes a `_downloadSem` slot in list
 * order before it launches each task, so downloads begin in selection order and are throttled.
 * Each task downloads its file, waits for .NET 3.5 and its other dependencies, and enters
 * `_filaInstalacao` by its list position. It then installs and, in `finally`, frees its slot,
 * leaves the queue and completes its handle so that dependent items wake up.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Wpf.Ui.Controls;
using FenneMex.Core;
using FenneMex.Models;

namespace FenneMex;

public partial class MainWindow : FluentWindow, System.ComponentModel.INotifyPropertyChanged
{
    async Task ExecutarItensAsync(ModoOperacao modo, bool forcar)
    {
        // `_itens` holds the items `ExecutarAsync` kept after detection, so this is the list that
        // will actually run.
        var selecionados = _itens.Where(i => i.Selecionado).ToList();
        if (selecionados.Count == 0) { Log.Info("Nada selecionado."); return; }

        bool cancelado = false;

        // Calcula dependências dentro da seleção atual (servidor entre elas).
        var serverIdsSel = new HashSet<string>(selecionados
            .OfType<Servico>()
            .Where(s => s.EhServidor)
            .Select(s => s.Id), StringComparer.OrdinalIgnoreCase);
        // Maps an item Id to the Ids it must wait for. The comparison ignores case, so "Sql" and
        // "sql" name the same entry.
        var depsPorItem = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var it in selecionados)
        {
            // The sources are tried in priority order: a non-empty `RuntimesNecessarios` wins over
            // `EhSsmsClient`, which wins over `DependeDe`. An item with none of them gets no entry
            // and waits for nothing.
            if (it is Servico sv && sv.RuntimesNecessarios != null && sv.RuntimesNecessarios.Count > 0)
            {
                // Item depende dos instaladores de runtime exigidos (ordem explícita)
                depsPorItem[it.Id] = sv.RuntimesNecessarios.ToList();
            }
            else if (it is Servico sv2 && sv2.EhSsmsClient)
                depsPorItem[it.Id] = serverIdsSel.ToList();
            else if (string.IsNullOrEmpty(it.DependeDe)) continue;
            else
            {
                // For example, "a; b,,c" becomes ["a", "b", "c"], because empty entries are
                // dropped and spaces are trimmed.
                var lista = it.DependeDe
                    .Split(new[] {';', ','}, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .ToList();
                depsPorItem[it.Id] = lista;
            }
        }

        // Coleta TODOS os handles de dependências (criados antecipadamente com TaskCreationOptions.RunContinuationsAsynchronously)
        // para evitar interleaving de continuations quando vários itens terminam juntos.
        foreach (var it in selecionados)
            _tasksItens[it.Id] = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // Identifica itens que dependem do .NET 3.5. Eles são bloqueados até o .NET 3.5
        // confirmar sucesso ANTES de seguir — pra ordem fica previsível, e se o .NET 3.5 falhar
        // os dependentes não são sequer rodados.
        Task? dismTask = null;
        // This set is filled only when "dotnet35" is itself selected. Otherwise `dismTask` stays
        // null and no item waits for .NET 3.5.
        var itensDependemDism = new HashSet<string>();
        // The Id match is exact and case-sensitive.
        if (selecionados.FirstOrDefault(i => i.Id == "dotnet35") is { } dotnetItem)
        {
            // This is the handle's task, not the install itself. It completes whenever the
            // dotnet35 task reaches its `finally`, whether it succeeded, failed or was cancelled.
            dismTask = _tasksItens[dotnetItem.Id].Task;
            foreach (var s in selecionados.OfType<Servico>())
            {
                if (s.RuntimesNecessarios != null &&
                    s.RuntimesNecessarios.Contains("dotnet35")) itensDependemDism.Add(s.Id);
            }
        }

        var tasks = new List<Task>();
        for (int posicao = 0; posicao < selecionados.Count; posicao++)
        {
            var item = selecionados[posicao];
            // Every path completes this handle, so items that wait on it never hang. They learn
            // the outcome by reading statuses, not from the task.
            var mine = _tasksItens[item.Id];
            var deps = new List<(string nomeDep, Task aguardar)>();
            // Dependency Ids with no handle in `_tasksItens` are dropped, so the item does not
            // wait for them.
            if (depsPorItem.TryGetValue(item.Id, out var listaDeps))
                foreach (var depId in listaDeps)
                    if (_tasksItens.TryGetValue(depId, out var dt))
                        deps.Add((depId, dt.Task));
            // The `for` variable is shared by every iteration's closure, so the position is copied
            // here. Each task needs its own value for `EntrarAsync`.
            int minhaPosicao = posicao;
            // Stays -1 and is passed unchanged as the size argument to `BaixarUpdateAsync`.
            long tamanhoCapturado = -1;
            // No modo Instalar, baixa só o que a operação deixou em Baixando (fora do cache ou relatório desatualizado).
            bool faraDownload = modo != ModoOperacao.Instalar || item.Status == StatusItem.Baixando;
            if (faraDownload)
            {
                // This wait happens in the launching loop, not inside the task. The next item is
                // not even started until a slot is free, which keeps downloads in list order.
                try { await _downloadSem.WaitAsync(_cts.Token); }
                catch (OperationCanceledException)
                {
                    // Cancelado à espera da vez de baixar: quem não começou volta a Pendente e libera os dependentes.
                    cancelado = true;
                    // `Skip(posicao)` includes the current item. Every item that never got a task
                    // is reset to `Pendente`, and its handle is completed so that running tasks
                    // waiting on it are released.
                    foreach (var resto in selecionados.Skip(posicao))
                    {
                        resto.Status = StatusItem.Pendente;
                        _tasksItens[resto.Id].TrySetResult();
                    }
                    // Later items never get a task, so `WhenAll` covers only the tasks already
                    // launched.
                    break;
                }
            }

            tasks.Add(Task.Run(async () =>
            {
                // When no download happens, no slot was taken, so this starts as true and
                // `finally` releases nothing. This keeps each slot released exactly once.
                bool downloadLiberado = !faraDownload;   // se o slot de download já foi devolvido
                bool entrouNaFila = false;               // se entrou na fila de instalação, libera no final
                var finalPath = Path.Combine(PastaDownloads, item.Arquivo);
                // This is true only while the main file is being written. That way the catch
                // blocks delete a partial file but never a complete cached one.
                bool baixando = false;
                bool ehComandoSistema = item.Origem == Origem.Sistema;
                try
                {
                    try
                    {
                        if (ehComandoSistema)
                        {
                            // Comando do sistema: não baixa nada, devolve o slot de download.
                            if (faraDownload)
                            {
                                // System commands download nothing, so the slot is returned at
                                // once to let the next item start.
                                _downloadSem.Release();
                                downloadLiberado = true;
                            }
                            await Dispatcher.InvokeAsync(() => { item.Mensagem = null; item.Status = StatusItem.Instalando; AtualizarStatusAgregado(); });

                            // In Baixar mode, a system command is marked as successful without
                            // being run.
                            if (modo == ModoOperacao.Baixar)
                            {
                                await Dispatcher.InvokeAsync(() => { item.Mensagem = null; item.DownloadConcluido = true; item.Status = StatusItem.Sucesso; });
                                return;
                            }

                            // Before the .NET 3.5 command runs, Windows Update is turned on if it
                            // is off. The code then waits 3 s, and `_cts` can cut that wait short.
                            if (item.Id == "dotnet35")
                            {
                                if (!Detector.WindowsUpdateAtivo())
                                {
                                    Log.Aviso("Windows Update está desativado. Ativando…");
                                    await Dispatcher.InvokeAsync(() => item.Mensagem = "Ativando Windows Update…");
                                    Detector.AtivarWindowsUpdate();
                                    await Task.Delay(3000, _cts.Token);
                                    await Dispatcher.InvokeAsync(() => item.Mensagem = null);
                                }
                                else
                                {
                                    Log.Info("Windows Update já está ativo.");
                                }
                            }

                            await Dispatcher.InvokeAsync(() => item.Status = StatusItem.Instalando);
                            Log.Info($"Executando {item.Arquivo} {item.ArgumentosExe}");
                            var progCmd = new Progress<double>(p => item.Progresso = p);
                            bool ehDism = string.Equals(item.Arquivo, "dism.exe", StringComparison.OrdinalIgnoreCase);
                            int r = await Installer.ExecutarExeComProgressoAsync(item.Arquivo, item.ArgumentosExe, progCmd, _cts.Token, false, !ehDism);
                            Log.Info($"{item.Arquivo}: exit code {r}");
                            // 0 and 3010 both count as success. 3010 is the standard Windows
                            // installer code for "succeeded, reboot required".
                            if (r == 0 || r == 3010)
                            {
                                await Dispatcher.InvokeAsync(() => { item.Mensagem = null; item.Status = StatusItem.Sucesso; });
                                return;
                            }
                            if (ehDism)
                            {
                                // The exit code is read as an unsigned HRESULT. For example, the
                                // int -2146498529 becomes 0x800F081F, which selects the first
                                // message.
                                uint hr = (uint)r;
                                string detalhe = hr switch
                                {
                                    0x800F081F => "Origem dos arquivos não encontrada (sem internet ou WSUS bloqueando).",
                                    0x800F0906 => "Não foi possível baixar os arquivos de origem.",
                                    0x800F0907 => "Política de grupo está bloqueando o download.",
                                    0x800F0922 => "Falha geral na instalação do recurso.",
                                    0x800F0950 => "O Windows não conseguiu aplicar o pacote (CBS_E_NOT_APPLICABLE) — geralmente Windows Update corrompido, WSUS sem o KB do .NET 3.5 ou política bloqueando.",
                                    _ => $"Erro DISM 0x{hr:X8}."
                                };
                                // The dialog runs on the UI thread while this task waits for the
                                // answer. Other tasks keep running in the meantime.
                                var resposta = await Dispatcher.InvokeAsync(() =>
                                    System.Windows.MessageBox.Show(this,
                                        $"Não foi possível habilitar o .NET Framework 3.5.\n\n{detalhe}\n\n" +
                                        "Deseja abrir 'Recursos do Windows' para habilitar manualmente?",
                                        ".NET Framework 3.5",
                                        System.Windows.MessageBoxButton.YesNo,
                                        System.Windows.MessageBoxImage.Warning));
                                if (resposta == System.Windows.MessageBoxResult.Yes)
                                {
                                    try
                                    {
                                        Process.Start(new ProcessStartInfo("OptionalFeatures.exe") { UseShellExecute = true });
                                        Log.Info("Aberto 'Recursos do Windows' (OptionalFeatures.exe).");
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Erro("Falha ao abrir Recursos do Windows.", ex);
                                    }
                                }
                                // The exception still marks the item as `Erro` whatever the user
                                // answers. Items that need .NET 3.5 then see that status and skip
                                // themselves.
                                throw new Exception($"DISM falhou (0x{hr:X8}). {detalhe} " + "Após habilitar manualmente, clique em 'Redetectar' e tente novamente.");
                            }
                            throw new Exception($"Comando retornou código {r}.");
                        }

                        // A direct URL is used only for `Origem.Url` items that have one. Every
                        // other item falls back to the FTP URL built from the file name.
                        var url = item.Origem == Origem.Url && !string.IsNullOrEmpty(item.UrlDireta)
                            ? item.UrlDireta
                            : FtpConfig.UrlFtp(item.Arquivo);

                        // Fase download: o slot de download foi obtido antes de iniciar a tarefa.
                        if (faraDownload)
                        {
                            var existente = new FileInfo(finalPath);
                            // Any non-empty file is reused. `ExecutarAsync` has already deleted
                            // the cache for services, forced runs and outdated reports, so a file
                            // that is still here is meant to be kept.
                            if (existente.Exists && existente.Length > 0)
                            {
                                Log.Info($"{item.Arquivo} já existe em {PastaDownloads} ({existente.Length / 1024d / 1024d:0.0} MB), pulando download");
                                item.Progresso = 100;
                            }
                            else
                            {
                                Log.Info($"Baixando {item.Arquivo}");
                                var progDownload = new Progress<DownloadProgresso>(p => item.Progresso = p.Porcentagem);
                                baixando = true;
                                // URL items try HTTP only. Other items go through
                                // `BaixarUpdateAsync`, which tries HTTP and then falls back to
                                // FTP.
                                if (item.Origem == Origem.Url)
                                    await BaixarHttpAsync(url, finalPath, progDownload, _cts.Token);
                                else
                                    await BaixarUpdateAsync(item, finalPath, tamanhoCapturado, progDownload, _cts.Token);
                                baixando = false;
                                Log.Info($"Download concluído: {item.Arquivo}");
                            }

                            if (item is Servico servAdic && servAdic.ArquivosAdicionais != null)
                            {
                                foreach (var adicional in servAdic.ArquivosAdicionais)
                                {
                                    var caminhoAdicional = Path.Combine(PastaDownloads, adicional);
                                    var infoAdicional = new FileInfo(caminhoAdicional);
                                    // With "force" on, each extra file is deleted first. Every
                                    // other extra file that exists and is non-empty is reused.
                                    if (forcar && infoAdicional.Exists)
                                    {
                                        // A failed delete is ignored. `Refresh` updates `Exists`,
                                        // so a file that could not be deleted counts as cached.
                                        try { infoAdicional.Delete(); } catch { }
                                        infoAdicional.Refresh();
                                    }
                                    if (infoAdicional.Exists && infoAdicional.Length != 0)
                                    {
                                        Log.Info($"{item.Nome}: adicional {adicional} já em cache, pulando download.");
                                        continue;
                                    }
                                    Log.Info($"{item.Nome}: baixando adicional {adicional}");
                                    try
                                    {
                                        await BaixarHttpAsync(FtpConfig.UrlHttp(adicional), caminhoAdicional, new Progress<DownloadProgresso>(), _cts.Token);
                                    }
                                    catch (DownloadIndisponivelException) { throw; }
                                    catch (OperationCanceledException) { throw; }
                                    catch (Exception exHttp)
                                    {
                                        Log.Aviso($"{item.Nome}: HTTP do adicional {adicional} falhou ({exHttp.Message}); tentando FTP…");
                                        // The FTP fallback gets no progress reporter. Only the
                                        // main file moves the item's progress bar.
                                        await _ftp.BaixarAsync(FtpConfig.UrlFtp(adicional), caminhoAdicional, -1L, null, _cts.Token);
                                    }
                                    Log.Info($"{item.Nome}: adicional {adicional} baixado.");
                                }
                            }

                            await Dispatcher.InvokeAsync(() => item.DownloadConcluido = true);
                            // The slot is freed once all of this item's files are present. The
                            // next item can start downloading while this one waits to install.
                            _downloadSem.Release();
                            downloadLiberado = true;
                        }

                        // Baixar mode ends here, before any waiting or installing.
                        if (modo == ModoOperacao.Baixar)
                        {
                            await Dispatcher.InvokeAsync(() => { item.Mensagem = null; item.Status = StatusItem.Sucesso; });
                            return;
                        }

                        // In Instalar mode with no download, the file must already be in the cache
                        // and non-empty. Otherwise the item fails with instructions.
                        if (modo == ModoOperacao.Instalar)
                        {
                            var arquivo = new FileInfo(finalPath);
                            if (!arquivo.Exists || arquivo.Length == 0)
                                throw new FileNotFoundException("Arquivo não está em C:\\Dordetec\\Downloads. Use 'Baixar' ou 'Baixar + Instalar' primeiro.");
                            await Dispatcher.InvokeAsync(() => item.DownloadConcluido = true);
                        }

                        await Dispatcher.InvokeAsync(() => { item.Mensagem = "Aguardando fila…"; AtualizarStatusAgregado(); });

                        // Espera o .NET 3.5 confirmar. Item pendura até saber se foi instalado.
                        if (dismTask != null && itensDependemDism.Contains(item.Id))
                        {
                            // The task is only awaited when still running. If .NET 3.5 already
                            // finished, the outcome is read straight from its status.
                            if (!dismTask.IsCompleted)
                            {
                                Log.Info($"{item.Nome}: aguardando .NET Framework 3.5…");
                                await Dispatcher.InvokeAsync(() => item.Mensagem = "Aguardando .NET Framework 3.5…");
                                // Any exception from the handle is ignored. The outcome comes from
                                // the dotnet35 entry in `_preReqs`, checked below.
                                try { await dismTask; } catch { }
                                await Dispatcher.InvokeAsync(() => item.Mensagem = null);
                                _cts.Token.ThrowIfCancellationRequested();
                            }
                            // The item skips itself only when the dotnet35 entry in `_preReqs` is
                            // in `Erro`. Any other status lets it go on.
                            if (_preReqs.FirstOrDefault(p => p.Id == "dotnet35")?.Status == StatusItem.Erro)
                            {
                                await Dispatcher.InvokeAsync(() => { item.Status = StatusItem.Erro; });
                                Log.Aviso($"{item.Nome}: pulado porque .NET 3.5 falhou.");
                                return;
                            }
                            Log.Info($"{item.Nome}: .NET 3.5 pronto, prosseguindo.");
                        }

                        // Aguarda as dependências terminarem (com sucesso ou não) antes de entrar na fila.
                        foreach (var (nomeDep, aguardar) in deps)
                        {
                            // Dependencies are awaited one at a time, in list order. Ones that
                            // have already finished are passed over without showing a "waiting"
                            // message.
                            if (aguardar.IsCompleted) continue;
                            if (!string.IsNullOrEmpty(nomeDep))
                                await Dispatcher.InvokeAsync(() => item.Mensagem = $"Aguardando {nomeDep}…");
                            try { await aguardar; } catch { }
                        }
                        if (deps.Count > 0)
                            await Dispatcher.InvokeAsync(() => item.Mensagem = null);

                        _cts.Token.ThrowIfCancellationRequested();
                        // The item's original list position is passed on. `entrouNaFila` ensures
                        // that `finally` calls `Sair` only after a successful entry.
                        await _filaInstalacao.EntrarAsync(minhaPosicao, _cts.Token);
                        entrouNaFila = true;
                        _cts.Token.ThrowIfCancellationRequested();

                        // Se algum runtime exigido falhou e o runtime não está disponível, o módulo é pulado.
                        if (item is Servico servRt && servRt.RuntimesNecessarios != null
                            && servRt.RuntimesNecessarios
                                .Select(id => _preReqs.FirstOrDefault(p => p.Id == id))
                                .Any(p => p?.Status == StatusItem.Erro)
                            && servRt.RuntimeDisponivel?.Invoke() != true)
                        {
                            // The item is skipped only when a required runtime in `_preReqs` is in
                            // `Erro` and `RuntimeDisponivel` does not return true. A missing
                            // delegate counts as not available.
                            await Dispatcher.InvokeAsync(() => { item.Status = StatusItem.Erro; });
                            Log.Aviso($"{item.Nome}: pulado porque um runtime .NET exigido falhou ao instalar.");
                            return;
                        }

                        await Dispatcher.InvokeAsync(() => item.Status = StatusItem.Instalando);
                        Log.Info($"Instalando {item.Arquivo}");
                        int code;
                        // The installer is chosen in order: service, MSI, the sql2025 group, SSMS,
                        // then a plain executable.
                        if (item is Servico serv)
                        {
                            var progInst = new Progress<double>(p => item.Progresso = p);
                            code = await ServiceInstaller.InstalarAsync(serv, finalPath, progInst, _cts.Token);
                        }
                        else if (item.Tipo == TipoArquivo.Msi)
                        {
                            code = await Installer.ExecutarMsiAsync(finalPath, _cts.Token);
                        }
                        else if (item.GrupoExclusivo == "sql2025")
                        {
                            await Dispatcher.InvokeAsync(() =>
                                item.Mensagem = "Aguardando SQL Server — baixando a mídia e instalando (pode demorar vários minutos)…");
                            var progSql = new Progress<double>(p => item.Progresso = p);
                            // The file name being read goes to `LogAtual` through a non-blocking
                            // `BeginInvoke`.
                            var logFileSql = new Progress<string>(arq => Dispatcher.BeginInvoke(() => LogAtual.Text = $"Lendo {arq}…"));
                            code = await Installer.InstalarSqlServerAsync(finalPath, item.ArgumentosExe ?? "", progSql, _cts.Token, logFileSql);
                        }
                        else if (item.Id == "ssms")
                        {
                            var progSsms = new Progress<double>(p => item.Progresso = p);
                            var logFileSsms = new Progress<string>(arq => Dispatcher.BeginInvoke(() => LogAtual.Text = $"Lendo {arq}…"));
                            code = await Installer.InstalarSsmsAsync(finalPath, item.ArgumentosExe ?? "", progSsms, logFileSsms, _cts.Token);
                        }
                        else
                        {
                            code = await Installer.ExecutarExeAsync(finalPath, item.ArgumentosExe, _cts.Token);
                        }
                        Log.Info($"{item.Arquivo}: exit code {code}");
                        // This exit code gets the reboot-pending message only for the sql2025
                        // group. For any other item it falls through to the generic error.
                        if (code == -2067919934 && item.GrupoExclusivo == "sql2025")
                        {
                            throw new Exception("Reinicialização pendente no Windows — reinicie o computador e instale de novo.");
                        }
                        if (code == 0 || code == 3010)
                        {
                            // A successful install of a report module records its version, using
                            // the file that was just installed.
                            if (item is Modulo mod && _relatorios.Contains(mod)) RegistrarVersaoRelatorioInstalado(mod, finalPath);
                            await Dispatcher.InvokeAsync(() => { item.Mensagem = null; item.Status = StatusItem.Sucesso; });
                        }
                        else throw new Exception($"Instalador retornou código {code}.");
                    }
                    catch (OperationCanceledException)
                    {
                        // On cancel, the item goes back to `Pendente` with progress 0 rather than
                        // `Erro`. The shared `cancelado` flag drives the final log line.
                        if (baixando) RemoverArquivoParcial(finalPath);
                        cancelado = true;
                        await Dispatcher.InvokeAsync(() => { item.Status = StatusItem.Pendente; item.Mensagem = null; item.Progresso = 0; });
                        Log.Aviso($"{item.Nome}: cancelado.");
                    }
                    catch (Exception ex)
                    {
                        if (baixando) RemoverArquivoParcial(finalPath);
                        // The message is cut to 120 characters so it fits the item's row.
                        await Dispatcher.InvokeAsync(() => { item.Status = StatusItem.Erro; item.Mensagem = Limitar(MensagemResumo(ex), 120); });
                        // "Download unavailable" errors are logged without the exception details;
                        // every other error is logged with them.
                        if (ex is DownloadIndisponivelException)
                            Log.Erro($"{item.Nome}: {ex.Message}");
                        else
                            Log.Erro($"{item.Nome}: falhou.", ex);
                    }
                }
                finally
                {
                    // This covers every early `return` and every exception that happened while the
                    // slot was still held.
                    if (!downloadLiberado)
                    {
                        try { _downloadSem.Release(); } catch { }
                    }
                    if (entrouNaFila) _filaInstalacao.Sair();
                    // `TrySetResult` is used because the cancel path in the launching loop may
                    // already have set this handle.
                    mine.TrySetResult();
                    await Dispatcher.InvokeAsync(AtualizarStatusAgregado);
                }
            }));
        }

        try
        {
            // Each task catches its own errors. These handlers only see what escapes the `finally`
            // blocks.
            await Task.WhenAll(tasks);
        }
        catch (OperationCanceledException) { Log.Aviso("⚠ Operação cancelada."); }
        catch (Exception ex) { Log.Erro("Erro inesperado na fila.", ex); }
        if (cancelado) Log.Aviso("⚠ Operação cancelada.");
    }
}
