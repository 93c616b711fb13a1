/*
 * Handles the main window's action buttons: showing or hiding installed items per category,
 * select-all checkboxes, the log window, redetection, remote-access tool installs, starting
 * download or install operations, and closing while an operation runs. The running operation is
 * kept in _operacaoAtual. RodarOperacao sets and clears it, and the service-core install and
 * OnClosing check it before acting. _ignorarChkTodos keeps the select-all handlers from acting
 * while DesmarcarTudo_Click resets their checkboxes. Each filter toggle flips a per-category flag
 * and calls AplicarFiltroInstalados, which recomputes hidden items and then calls
 * AtualizarBotoesFiltro.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows;
using FenneMex.Core;
using FenneMex.Models;

namespace FenneMex;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow, INotifyPropertyChanged
{
    /// <summary>
    /// Counts installed items that are still visible in each category. A category's button is
    /// collapsed when its count is zero, and the label and arrow follow its show-installed flag.
    /// Example: 3 visible installed pre-reqs with the flag off gives a visible button, the text
    /// "Mostrar 3 instalados" and the arrow "▶".
    /// </summary>
    private void AtualizarBotoesFiltro()
    {
        int contPreReqs  = _preReqs.Count(p => p.Status == StatusItem.JaInstalado && p.Visivel);
        int contModulos  = _modulos.Count(m => m.Status == StatusItem.JaInstalado && m.Visivel);
        int contServicos = _servicos.Count(s => s.Status == StatusItem.JaInstalado && s.Visivel);

        btnTogglePreReqs.Visibility = contPreReqs > 0 ? Visibility.Visible : Visibility.Collapsed;
        txtContadorPreReqs.Text = _mostrarInstaladosPreReqs ? $"{contPreReqs} instalados" : $"Mostrar {contPreReqs} instalados";
        iconTogglePreReqs.Text = _mostrarInstaladosPreReqs ? "▼" : "▶";

        btnToggleModulos.Visibility = contModulos > 0 ? Visibility.Visible : Visibility.Collapsed;
        txtContadorModulos.Text = _mostrarInstaladosModulos ? $"{contModulos} instalados" : $"Mostrar {contModulos} instalados";
        iconToggleModulos.Text = _mostrarInstaladosModulos ? "▼" : "▶";

        btnToggleServicos.Visibility = contServicos > 0 ? Visibility.Visible : Visibility.Collapsed;
        txtContadorServicos.Text = _mostrarInstaladosServicos ? $"{contServicos} instalados" : $"Mostrar {contServicos} instalados";
        iconToggleServicos.Text = _mostrarInstaladosServicos ? "▼" : "▶";

        int contConexoes = _conexoes.Count(c => c.Status == StatusItem.JaInstalado && c.Visivel);
        btnToggleConexoes.Visibility = contConexoes > 0 ? Visibility.Visible : Visibility.Collapsed;
        txtContadorConexoes.Text = _mostrarInstaladosConexoes ? $"{contConexoes} instalados" : $"Mostrar {contConexoes} instalados";
        iconToggleConexoes.Text = _mostrarInstaladosConexoes ? "▼" : "▶";
    }

    /// <summary>
    /// Each toggle flips its flag and reapplies the filter. The filter sets OcultoPorInstalado for
    /// installed, unselected items and then refreshes these buttons' counts and labels.
    /// </summary>
    private void TogglePreReqs_Click(object sender, RoutedEventArgs e)
    {
        _mostrarInstaladosPreReqs = !_mostrarInstaladosPreReqs;
        AplicarFiltroInstalados();
    }

    private void ToggleModulos_Click(object sender, RoutedEventArgs e)
    {
        _mostrarInstaladosModulos = !_mostrarInstaladosModulos;
        AplicarFiltroInstalados();
    }
    private void ToggleServicos_Click(object sender, RoutedEventArgs e)
    {
        _mostrarInstaladosServicos = !_mostrarInstaladosServicos;
        AplicarFiltroInstalados();
    }
    private void ToggleConexoes_Click(object sender, RoutedEventArgs e)
    {
        _mostrarInstaladosConexoes = !_mostrarInstaladosConexoes;
        AplicarFiltroInstalados();
    }

	    /// <summary>
	    /// BeginInvoke queues the update without blocking the worker thread, so the displayed line
	    /// may lag behind the latest one logged.
	    /// </summary>
	    private void OnLogLinha(string linha)
	    {
        // As linhas do log chegam de threads de trabalho: a UI é atualizada pelo Dispatcher.
        Dispatcher.BeginInvoke(() => LogAtual.Text = linha);
	    }

    /// <summary>
    /// Keeps at most one log window. The Closed handler nulls the field so the next click builds a
    /// new one, and an existing window that is not loaded is replaced instead of activated.
    /// </summary>
    private void VerLog_Click(object sender, RoutedEventArgs e)
    {
        if (_windowLog == null || !_windowLog.IsLoaded)
        {
            _windowLog = new WindowLog { Owner = this };
            _windowLog.Closed += (_, _) => _windowLog = null;
            _windowLog.Show();
        }
        else
        {
            _windowLog.Activate();
        }
    }

    /// <summary>
    /// The select-all handlers change only items whose VisivelFinal is true, so hidden items keep
    /// their selection. They do nothing while _ignorarChkTodos is set.
    /// </summary>
    private void ChkTodosPreReqs_Changed(object sender, RoutedEventArgs e) { if (_ignorarChkTodos) return; bool v = chkTodosPreReqs.IsChecked == true; foreach (var p in _preReqs.Where(x => x.VisivelFinal)) p.Selecionado = v; }
    private void ChkTodosModulos_Changed(object sender, RoutedEventArgs e) { if (_ignorarChkTodos) return; bool v = chkTodosModulos.IsChecked == true; foreach (var m in _modulos.Where(x => x.VisivelFinal)) m.Selecionado = v; }
    private void ChkTodosServicos_Changed(object sender, RoutedEventArgs e) { if (_ignorarChkTodos) return; bool v = chkTodosServicos.IsChecked == true; foreach (var s in _servicos.Where(x => x.VisivelFinal)) s.Selecionado = v; }
    private void ChkTodosConexoes_Changed(object sender, RoutedEventArgs e) { if (_ignorarChkTodos) return; bool v = chkTodosConexoes.IsChecked == true; foreach (var c in _conexoes.Where(x => x.VisivelFinal)) c.Selecionado = v; }
    private void ChkTodosRelatorios_Changed(object sender, RoutedEventArgs e) { if (_ignorarChkTodos) return; bool v = chkTodosRelatorios.IsChecked == true; foreach (var r in _relatorios.Where(x => x.VisivelFinal)) r.Selecionado = v; }

    /// <summary>
    /// Acts as a toggle. If every visible pre-req is already selected, the box is set to false and
    /// they are cleared; otherwise all are selected. Example: 2 of 3 selected makes `all` false,
    /// the box true, and all 3 become selected. The handler is then called directly.
    /// </summary>
    private void MarcarTudoPreReqs_Click(object sender, RoutedEventArgs e) { bool all = _preReqs.Where(p => p.VisivelFinal).All(p => p.Selecionado); chkTodosPreReqs.IsChecked = !all; ChkTodosPreReqs_Changed(sender, e); }
    private void DesmarcarTudo_Click(object sender, RoutedEventArgs e)
    {
        // The flag stops the five select-all boxes from running their handlers as they are
        // unchecked below. The finally block clears it even if a setter throws.
        _ignorarChkTodos = true;
        try
        {
            foreach (var p in _preReqs)    p.Selecionado = false;
            foreach (var m in _modulos)    m.Selecionado = false;
            foreach (var s in _servicos)   s.Selecionado = false;
            foreach (var c in _conexoes)   c.Selecionado = false;
            foreach (var r in _relatorios) r.Selecionado = false;
            chkTodosPreReqs.IsChecked = false;   chkTodosModulos.IsChecked = false;
            chkTodosServicos.IsChecked = false;  chkTodosConexoes.IsChecked = false;
            chkTodosRelatorios.IsChecked = false;
        }
        finally { _ignorarChkTodos = false; }
        // Runs after every selection is cleared so the aggregate status reflects the empty
        // selection.
        AtualizarStatusAgregado();
        Core.Log.Info("Todos os itens foram desmarcados.");
    }

    private void Redetectar_Click(object sender, RoutedEventArgs e)
    {
        // Order matters. Statuses are redetected first because the exclusivity rule reads Status.
        // Installed items are then unchecked, the initial selection marks visible items that are
        // not installed, and the filter finally hides installed items left unselected.
        AplicarStatusDetectados();
        AplicarExclusividadePrincipalDetectado();
        // Desmarca os já instalados (não reinstala por engano)
        foreach (var item in TodosItens.Where(i => i.Status == StatusItem.JaInstalado))
            item.Selecionado = false;
        AplicarSelecaoInicialPorStatus();
        AplicarFiltroInstalados();
        Core.Log.Info("Redeteção concluída.");
    }

    private void SqlScanner_Click(object sender, RoutedEventArgs e)
    {
        var w = new WindowSqlScanner { Owner = this };
        w.Show();
    }

    // ── Ferramentas de suporte (acesso remoto) ───────────────────────────
    private const string UrlTeamViewer = "https://download.teamviewer.com/download/version_12x/TeamViewer_Host_Setup.exe";

    /// <summary>
    /// The button is disabled for the whole download so a second click cannot start a parallel one,
    /// and it is re-enabled in finally. The downloaded file is opened through the shell, and any
    /// failure is logged and shown in a message box.
    /// </summary>
    private async void TeamViewer_Click(object sender, RoutedEventArgs e)
    {
        string destino = Path.Combine(PastaDownloads, "TeamViewer_Host_Setup.exe");
        btnTeamViewer.IsEnabled = false;
        try
        {
            Core.Log.Info("Baixando TeamViewer Host de " + UrlTeamViewer);
            // With an empty progress reporter and no cancellation token, the download runs until
            // it completes or throws.
            await BaixarHttpAsync(UrlTeamViewer, destino, new Progress<DownloadProgresso>(), System.Threading.CancellationToken.None);
            Core.Log.Info("TeamViewer Host baixado em " + destino + ". Abrindo instalador…");
            Process.Start(new ProcessStartInfo(destino) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Core.Log.Erro("Falha ao baixar/abrir TeamViewer Host: " + ex.Message);
            System.Windows.MessageBox.Show(this, "Não foi possível baixar o TeamViewer Host:\n" + ex.Message,
                "TeamViewer Host", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            btnTeamViewer.IsEnabled = true;
        }
    }

    /// <summary>
    /// When neither the remote-access tool nor the service core is present, the user is first
    /// offered the service-core install. An already installed tool only gets a message with its ID.
    /// Otherwise the ID and password are written to a text file in the log folder and opened in
    /// Notepad.
    /// </summary>
    private async void RustDesk_Click(object sender, RoutedEventArgs e)
    {
        btnRustDesk.IsEnabled = false;
        try
        {
            Core.Log.Info("=== Instalando RustDesk (acesso remoto) ===");
            if (!RustDeskInstaller.RustDeskInstalado() && !RustDeskInstaller.ServiceCoreExiste())
                await InstalarServiceCoreParaRustDeskAsync();
            var r = await RustDeskInstaller.InstalarAsync(PastaDownloads, System.Threading.CancellationToken.None);
            if (r.JaEstava)
            {
                System.Windows.MessageBox.Show(this, "O RustDesk já estava instalado.\n\nA configuração do datacenter Dordetec foi reaplicada e a senha foi MANTIDA (é a que está cadastrada na Dordetec).\n\nID: " + (r.Id ?? "(veja no RustDesk, campo 'Seu ID')"),
                    "RustDesk", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            // The text in the file depends on whether registration was sent. When it was not, it
            // carries the installer's warning, or a default one if that is null.
            var cad = r.Cadastrado ? "Cadastro enviado à Dordetec (lista de usuários do DordetecCloud)."
                                   : "ATENÇÃO: " + (r.AvisoCadastro ?? "cadastro na Dordetec não enviado.") + "\r\nPasse o ID e a senha abaixo para a Dordetec cadastrar manualmente.";
            string arquivo = Path.Combine(Core.Log.Pasta, "RustDesk_acesso.txt");
            // The file is overwritten on each successful new install.
            File.WriteAllText(arquivo, $"RustDesk instalado e configurado (datacenter Dordetec).\r\n{cad}\r\n\r\n" +
                $"ID: {r.Id ?? "(não obtido — veja no RustDesk, campo 'Seu ID')"}\r\nSenha: {r.Senha}\r\n\r\n" +
                $"Gerado em {DateTime.Now:dd/MM/yyyy HH:mm}. Também fica no log do instalador.\r\n");
            Core.Log.Info("RustDesk: dados de acesso salvos em " + arquivo);
            Process.Start("notepad.exe", "\"" + arquivo + "\"");
        }
        catch (Exception ex)
        {
            Core.Log.Erro("RustDesk: falha na instalação: " + ex.Message);
            System.Windows.MessageBox.Show(this, "Não foi possível instalar o RustDesk:\n" + ex.Message,
                "RustDesk", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            btnRustDesk.IsEnabled = true;
        }
    }

    // Desmarca tudo e instala o Service Core — necessário para
    // o cadastro do RustDesk na Dordetec ser confirmado. Roda sozinho antes,
    // em execução separada da instalação do RustDesk.
    private async Task InstalarServiceCoreParaRustDeskAsync()
    {
        // Returns silently when no service has the id "svc_core".
        var sc = _servicos.FirstOrDefault(s => s.Id == "svc_core");
        if (sc == null) return;

        // Does not start a second operation while one is running. It only logs a warning, and the
        // caller goes on to install the tool anyway.
        if (_operacaoAtual != null && !_operacaoAtual.IsCompleted)
        {
            Core.Log.Aviso("RustDesk: há uma operação em andamento — Service Core não instalado agora; o cadastro na Dordetec pode falhar.");
            return;
        }
        // Yes is the default button; any other answer skips the service-core install.
        if (System.Windows.MessageBox.Show(this,
            "O cadastro do RustDesk na Dordetec é enviado pelo Dordetec Service Core, que não está instalado neste PC.\n\n" +
            "Instalar o Dordetec Service Core agora (recomendado)?",
            "RustDesk", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question,
            System.Windows.MessageBoxResult.Yes) != System.Windows.MessageBoxResult.Yes)
        {
            Core.Log.Aviso("RustDesk: usuário optou por não instalar o Service Core — cadastro na Dordetec não será enviado.");
            return;
        }

        // Isola a instalação do Service Core: salva a seleção atual, desmarca tudo,
        // marca só o Service Core + runtimes exigidos e roda normalmente.
        var selecaoAnterior = TodosItens.ToDictionary(i => i, i => i.Selecionado);
        // The selection snapshot taken just before is restored in finally, so the user's choices
        // come back even if the operation throws.
        try
        {
            foreach (var i in TodosItens) i.Selecionado = false;
            sc.Selecionado = true;
            // A null runtime list counts as empty. A runtime is selected unless its detector
            // returns true, so a runtime with no detector is selected.
            foreach (var rtId in sc.RuntimesNecessarios ?? new List<string>())
            {
                var rt = _preReqs.FirstOrDefault(p => p.Id == rtId);
                if (rt != null && rt.Detectar?.Invoke() != true) rt.Selecionado = true;
            }
            Core.Log.Info("RustDesk: instalando o Dordetec Service Core antes (necessário para o cadastro na Dordetec)…");
            // ServicoEntraNaOperacao reads this flag, so the service is included even when server
            // mode is off. The finally block resets it.
            _incluirServicosForaDoModoServidor = true; // Service Core é servidor-only — liberar aqui
            await RodarOperacao(ModoOperacao.Tudo);
        }
        finally
        {
            _incluirServicosForaDoModoServidor = false;
            foreach (var (item, sel) in selecaoAnterior) item.Selecionado = sel;
        }
    }

	    private void AlternarForcar_Click(object sender, RoutedEventArgs e)
	    {
        // A null IsChecked counts as unchecked, so the box becomes checked.
        chkForcar.IsChecked = !(chkForcar.IsChecked == true);
    }

    private async void Baixar_Click(object sender, RoutedEventArgs e)
    {
        await RodarOperacao(ModoOperacao.Baixar);
    }

    private async void Instalar_Click(object sender, RoutedEventArgs e)
    {
        await RodarOperacao(ModoOperacao.Instalar);
    }

    private async void Tudo_Click(object sender, RoutedEventArgs e)
    {
        await RodarOperacao(ModoOperacao.Tudo);
    }

    /// <summary>
    /// Storing the task lets other handlers and OnClosing see that an operation is running. The
    /// field is cleared in finally whether the operation succeeds or throws.
    /// </summary>
    private async Task RodarOperacao(ModoOperacao modo)
    {
        _operacaoAtual = ExecutarAsync(modo);
        try { await _operacaoAtual; }
        finally { _operacaoAtual = null; }
    }

    // ── Fechar durante operação ─────────────────────────────────────────
    protected override void OnClosing(CancelEventArgs e)
    {
        // The version timer is stopped on every close attempt, including one that is cancelled
        // below.
        _timerVersoes?.Stop();

        // Second pass: a close deferred by an earlier attempt now proceeds normally.
        if (_fechandoApos)
        {
            base.OnClosing(e);
            return;
        }

        // While an operation runs, the first close is cancelled and cancellation is requested. The
        // wait for the task is queued on the dispatcher, and then Close is called again, which
        // takes the branch above.
        if (_operacaoAtual != null && !_operacaoAtual.IsCompleted)
        {
            e.Cancel = true;
            _fechandoApos = true;
            _cts?.Cancel();
            txtEtapa.Text = "Cancelando e limpando arquivos parciais…";
            txtProgresso.Text = "Aguarde…";

            Dispatcher.BeginInvoke(async () =>
            {
                try
                {
                    // Exceptions from the cancelled operation are swallowed so the window still
                    // closes.
                    if (_operacaoAtual != null)
                        await _operacaoAtual;
                }
                catch { }
                Close();
            });
        }
        else
        {
            base.OnClosing(e);
        }
    }
}
