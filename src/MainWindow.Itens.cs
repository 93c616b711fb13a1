using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using FenneMex.Core;
using FenneMex.Models;

namespace FenneMex;

public partial class MainWindow
{
    private async void Versao_Click(object sender, RoutedEventArgs e)
    {
        // Verificação sob demanda do próprio instalador: consulta no clique, baixa com progresso na etapa e fecha
        // para concluir a troca.
        if (_operacaoAtual is { IsCompleted: false })
        {
            await ShowInfoAsync("Operação em andamento", "Aguarde a operação atual terminar antes de atualizar o instalador.");
            return;
        }

        if (_versaoNovaInstalador is null)
        {
            lnkVersao.IsEnabled = false;
            var antes = runVersao.Text;
            runVersao.Text = "verificando atualização…";
            var nova = await AutoUpdater.VerificarAtualizacaoAsync();
            lnkVersao.IsEnabled = true;
            if (nova is null)
            {
                runVersao.Text = antes;
                await ShowInfoAsync("Nenhuma atualização disponível", $"Você já está na última versão (v{AutoUpdater.VersaoLocalTexto}).");
                return;
            }
            _versaoNovaInstalador = nova;
            runVersao.Text = antes;
        }

        if (MessageBox.Show(this,
                $"Há uma nova versão do instalador: v{_versaoNovaInstalador.ToString(3)} " +
                $"(atual v{AutoUpdater.VersaoLocalTexto}).\n\n" +
                "O instalador vai baixar a nova versão, fechar e reabrir automaticamente.\n\n" +
                "Atualizar agora?",
                "Atualizar instalador", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            lnkVersao.IsEnabled = false;
            PodeAlterarSelecao = false;
            txtEtapa.Text = "Baixando nova versão do instalador…";
            await AutoUpdater.BaixarEAgendarTrocaAsync(
                new Progress<double>(p => txtProgresso.Text = $"Atualização: {p:0}%"));
            Log.Info("Instalador: nova versão baixada. Fechando para concluir a troca…");
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            lnkVersao.IsEnabled = true;
            PodeAlterarSelecao = true;
            txtEtapa.Text = "Aguardando início…";
            Log.Erro("Instalador: falha ao atualizar.", ex);
            await ShowInfoAsync("Falha na atualização", "Não foi possível atualizar o instalador:\n" + ex.Message);
        }
    }

    private async Task CarregarVersoesAsync(bool atualizarEtapa = true)
    {
        try
        {
            if (atualizarEtapa)
            {
                txtEtapa.Text = "Verificando versões…";
            }

            // Versão local dos módulos: só preenche quando o módulo tem UpgradeCode.
            var modulosDordetec = _modulos.OfType<Modulo>().ToList();
            foreach (var p in modulosDordetec.Where(m => !string.IsNullOrEmpty(m.UpgradeCode)))
            {
                p.VersaoLocal = VersionChecker.ObterVersaoInstalada(p.UpgradeCode);
            }
            // Versão local recém-lida: a regra de exclusividade olha VersaoLocal, então é reaplicada já aqui.
            AplicarExclusividadePrincipalDetectado();
            AtualizarBotoesFiltro();

            var codigos = modulosDordetec.Where(m => m.CodPrograma > 0).Select(m => m.CodPrograma);
            var versoes = await Task.Run(() => VersionChecker.ObterVersoesRemotasAsync(codigos));
            foreach (var p in modulosDordetec)
            {
                if (versoes.TryGetValue(p.CodPrograma, out var v))
                {
                    p.VersaoRemota = v;
                }
            }
            if (atualizarEtapa)
            {
                txtEtapa.Text = "Aguardando início…";
            }
        }
        catch (Exception ex)
        {
            Log.Aviso("Verificação de versões falhou: " + ex.Message);
            if (atualizarEtapa)
            {
                txtEtapa.Text = "Aguardando início…";
            }
            // Falha na checagem não pode travar a UI.
        }
    }

    /// <summary>Todos os itens da aba Instalar (pré-reqs + módulos + serviços + conexões + relatórios).</summary>
    private IEnumerable<ItemBase> TodosItens =>
        _preReqs.Cast<ItemBase>().Concat(_modulos).Concat(_servicos).Concat(_conexoes).Concat(_relatorios);

    /// <summary>Liga PropertyChanged em todos os itens com GrupoExclusivo e reaplica a exclusividade ao abrir.</summary>
    private void InscreverGruposExclusivos()
    {
        foreach (var item in TodosItens.Where(i => !string.IsNullOrEmpty(i.GrupoExclusivo)))
        {
            item.PropertyChanged += Item_PropertyChanged;
        }

        foreach (var selecionado in TodosItens.Where(i => !string.IsNullOrEmpty(i.GrupoExclusivo) && i.Selecionado).ToList())
        {
            foreach (var outro in TodosItens.Where(i => i.GrupoExclusivo == selecionado.GrupoExclusivo && !ReferenceEquals(i, selecionado)))
            {
                outro.Selecionado = false;
                outro.Visivel = false;
            }
        }
    }

    /// <summary>Reage à mudança de seleção: marcar um item do grupo exclusivo esconde os demais; desmarcar o último traz os demais de volta.</summary>
    private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ItemBase.Selecionado))
        {
            return;
        }

        if (sender is not ItemBase item || string.IsNullOrEmpty(item.GrupoExclusivo))
        {
            return;
        }

        var outros = TodosItens.Where(i => i.GrupoExclusivo == item.GrupoExclusivo && !ReferenceEquals(i, item)).ToList();
        if (item.Selecionado)
        {
            foreach (var x in outros)
            {
                x.Selecionado = false;
                x.Visivel = false;
            }
        }
        else if (!outros.Any(i => i.Selecionado))
        {
            // Desmarcou sozinho: todos voltam a ser opções de novo.
            var servidor = rdbServidor?.IsChecked == true; // Windows Terminal não tem SQL: não traz o SQL de volta.
            var principalInstalado =
                _modulos.OfType<Modulo>().Any(m => m.Principal && m.Status == StatusItem.JaInstalado);
            foreach (var x in outros)
            {
                if (x.GrupoExclusivo == "sql2025")
                {
                    x.Visivel = servidor;
                }
                else if (x is Modulo { Principal: true } && principalInstalado &&
                         x.Status != StatusItem.JaInstalado)
                {
                    // Instalado continua visível (atualização); o principal que falta fica oculto.
                    x.Visivel = false;
                }
                else
                {
                    x.Visivel = true;
                }
            }
        }

        // Grupo principal: reaplica a exclusividade pelo que já está instalado.
        if (item.GrupoExclusivo == "principal")
        {
            AplicarExclusividadePrincipalDetectado();
        }
    }

    /// <summary>O bloco de serviços só aparece no modo Servidor.</summary>
    private bool BlocoServidorVisivel => rdbServidor.IsChecked == true;

    private bool ServicoEntraNaOperacao => BlocoServidorVisivel || _incluirServicosForaDoModoServidor;

    private void ModoInstalacao_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        // Servidor (SQL local) ↔ Windows Terminal (só a aplicação). O SQL Server 2025 aparece só no modo Servidor
        // (e é desmarcado quando some). O "SQL Server Management Studio" é uma ferramenta de gestão do SQL — acompanha
        // o mesmo modo.
        bool servidor = rdbServidor.IsChecked == true;
        foreach (var sql in _preReqs.Where(p => p.GrupoExclusivo == "sql2025"))
        {
            if (!servidor)
            {
                sql.Selecionado = false;
                sql.Visivel = false;
            }
            else
            {
                // O alternador automático do GrupoExclusivo pode ter ocultado o outro do grupo antes de voltar ao modo Servidor.
                sql.Visivel = !_preReqs.Any(p => p.GrupoExclusivo == "sql2025" && p.Selecionado && !ReferenceEquals(p, sql));
            }
        }

        foreach (var ssms in _preReqs.Where(p => p.Id == "ssms"))
        {
            ssms.Visivel = servidor;
            if (!servidor)
            {
                ssms.Selecionado = false;
            }
        }

        cardServicos.Visibility = servidor ? Visibility.Visible : Visibility.Collapsed;
        cardConexoes.Visibility = servidor ? Visibility.Visible : Visibility.Collapsed;
        if (!servidor)
        {
            foreach (var s in _servicos)
            {
                s.Selecionado = false;
            }
            foreach (var s in _conexoes)
            {
                s.Selecionado = false;
            }
        }
        else
        {
            // Serviço cuja versão subiu vem já marcado pra atualizar.
            foreach (var s in _servicos.Concat(_conexoes).Where(s => s.AtualizacaoDisponivel))
            {
                s.Selecionado = true;
            }
        }

        // Se a janela passou da área útil, reposiciona depois do layout.
        Dispatcher.BeginInvoke(new Action(AjustarPosicaoVertical),
            System.Windows.Threading.DispatcherPriority.Loaded);

        Log.Info($"Modo de instalação: {(servidor ? "Servidor (com SQL Server 2025)" : "Terminal")}");
    }

    /// <summary>Mantém a janela dentro da área útil da tela: se ela passou do topo ou da base, sobe para perto do topo.</summary>
    private void AjustarPosicaoVertical()
    {
        var area = SystemParameters.WorkArea; // área útil: tela menos taskbar. Respeita DPI (está em dpi-independent pixels do WPF).
        if (Top < area.Top || Top + ActualHeight > area.Bottom)
        {
            Top = area.Top + 5;
        }
    }

    private void Credenciais_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Documents.Hyperlink link)
        {
            return;
        }

        if (link.DataContext is not Servico s || !s.RequerCredenciais)
        {
            return;
        }

        var dialog = new WindowCredenciais(s) { Owner = this };
        dialog.ShowDialog();
    }

    private async void Desinstalar_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Documents.Hyperlink link)
        {
            return;
        }

        if (link.DataContext is not Servico s)
        {
            return;
        }

        if (MessageBox.Show(this,
                $"Desinstalar \"{s.Nome}\"?\n\n" +
                $"Isso vai parar o serviço (se estiver registrado), removê-lo, apagar a pasta {s.PastaInstalacao}, " +
                $"limpar arquivos antigos soltos em C:\\Dordetec (exe/tmp/pdb/backup) e remover a regra de firewall.\n\n" +
                $"Deseja continuar?",
                "Confirmar desinstalação", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        if (_operacaoAtual is { IsCompleted: false })
        {
            await ShowInfoAsync("Operação em andamento", "Aguarde a operação atual terminar antes de desinstalar.");
            return;
        }

        s.Status = StatusItem.Instalando;
        s.Mensagem = "Desinstalando…";
        try
        {
            using var cts = new CancellationTokenSource();
            await ServiceInstaller.DesinstalarAsync(s, cts.Token);
            s.Status = (s.Detectar?.Invoke() ?? false) ? StatusItem.JaInstalado : StatusItem.NaoInstalado;
            s.Mensagem = null;
            s.Selecionado = false;
            AplicarFiltroInstalados();
            Log.Info($"{s.Nome}: desinstalado com sucesso.");
        }
        catch (Exception ex)
        {
            s.Status = StatusItem.Erro;
            s.Mensagem = $"Falha ao desinstalar: {ex.Message}";
            Log.Erro($"{s.Nome}: falha ao desinstalar.", ex);
        }
    }

    private void AlternarArquitetura_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Documents.Hyperlink link)
        {
            return;
        }

        if (link.DataContext is not PreReq p || !p.AlternavelArquitetura)
        {
            return;
        }

        var outroId = p.Id == "crystal13_x86" ? "crystal13_x64" : "crystal13_x86";
        var outro = _preReqs.FirstOrDefault(x => x.Id == outroId);
        if (outro is null)
        {
            return;
        }

        var eraSelecionado = p.Selecionado;
        p.Visivel = false;
        p.Selecionado = false;
        outro.Visivel = true;
        outro.Selecionado = eraSelecionado && outro.Detectar?.Invoke() != true;
        outro.Status = (outro.Detectar?.Invoke() ?? false) ? StatusItem.JaInstalado : StatusItem.NaoInstalado;
        Log.Info($"Crystal Runtime 13 alterado para {(outroId == "crystal13_x64" ? "64 bits" : "32 bits")}");
    }

    /// <summary>Marca como instalado o que já está no PC (mesmo antes de baixar/instalar), e libera instalar o que falta.</summary>
    private void AplicarStatusDetectados()
    {
        foreach (var p in _preReqs.Cast<ItemBase>().Concat(_modulos).Concat(_servicos).Concat(_conexoes))
        {
            p.Status = (p.Detectar?.Invoke() ?? false) ? StatusItem.JaInstalado : StatusItem.NaoInstalado;
        }
    }

    /// <summary>
    /// Com módulo principal já instalado (Dordetec ou Fábrica), some o outro — exceto quando o instalado é o "Windows Terminal" (aí
    /// ainda faltam o Dordetec e a Fábrica). Estoque.net entra na exclusividade só com a Fábrica presente.
    /// </summary>
    private void AplicarExclusividadePrincipalDetectado()
    {
        var mods = _modulos.OfType<Modulo>().Where(m => m.Principal).ToList();

        // Dordetec/Fábrica instalada (ou detectada agora): Windows Terminal não entra na exclusividade.
        static bool ContaComoInstalado(Modulo m) =>
            m.Id != "terminal" && (m.Status == StatusItem.JaInstalado || !string.IsNullOrEmpty(m.VersaoLocal));

        var algumInstalado = mods.Any(ContaComoInstalado);
        var jaSelecionado = mods.FirstOrDefault(m => m.Selecionado);

        // Fábrica conta como presente também quando a pasta dela já tem executáveis.
        var fabricaPrincipalPresente = mods.FirstOrDefault(m => m.Id == "fabrica") is { } fab &&
                                       (ContaComoInstalado(fab) || PastaComExe(@"C:\Dordetec\Fabrica"));
        foreach (var m in mods)
        {
            // Algum principal instalado → esconde os principais que não estão instalados.
            var esconderOutroPrincipal = algumInstalado && !ContaComoInstalado(m);
            var esconderPorqueOutroSelecionado =
                jaSelecionado is not null && !ReferenceEquals(m, jaSelecionado);
            var esconderEstoqueNet =
                fabricaPrincipalPresente && m.Id == "estoque";

            m.Visivel = !(esconderOutroPrincipal || esconderPorqueOutroSelecionado || esconderEstoqueNet);
            if (esconderOutroPrincipal || esconderEstoqueNet)
            {
                m.Selecionado = false;
            }
        }

        string? novoLog = null;
        if (algumInstalado)
        {
            novoLog =
                $"Exclusividade principal: instalado(s) [{string.Join(", ", mods.Where(ContaComoInstalado).Select(m => m.Nome))}] → ocultando [{string.Join(", ", mods.Where(m => !ContaComoInstalado(m)).Select(m => m.Nome))}]";
        }

        if (fabricaPrincipalPresente)
        {
            novoLog = (novoLog ?? "Exclusividade principal:") + " · Fábrica presente → ocultando Estoque.net";
        }

        if (novoLog is not null && novoLog != _ultimoLogExclusividade)
        {
            Log.Info(novoLog);
        }

        _ultimoLogExclusividade = novoLog;

        AplicarVisibilidadeDependentesDeModulo();
    }

    private static bool PastaComExe(string pasta)
    {
        try
        {
            return Directory.Exists(pasta) && Directory.EnumerateFiles(pasta, "*.exe").Any();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Relatórios que dependem de um módulo aparecem só com ele selecionado ou já instalado; os que têm OcultarSeModuloId
    /// somem quando aquele módulo está presente.
    /// </summary>
    private void AplicarVisibilidadeDependentesDeModulo()
    {
        var modulosPorId = _modulos.OfType<Modulo>().ToDictionary(m => m.Id);

        bool Presente(string id) =>
            modulosPorId.TryGetValue(id, out var p)
            && (p.Status == StatusItem.JaInstalado || !string.IsNullOrEmpty(p.VersaoLocal) || p.Selecionado);

        foreach (var rel in _relatorios.Where(r => !string.IsNullOrEmpty(r.RequerModuloId) || !string.IsNullOrEmpty(r.OcultarSeModuloId)))
        {
            var visivel = (string.IsNullOrEmpty(rel.RequerModuloId) || Presente(rel.RequerModuloId))
                          && (string.IsNullOrEmpty(rel.OcultarSeModuloId) || !Presente(rel.OcultarSeModuloId));
            rel.Visivel = visivel;
            if (!visivel)
            {
                rel.Selecionado = false;
            }
        }
    }

    /// <summary>Indica se o arquivo do item está na pasta de downloads (sem arquivo = nada a baixar); arquivo zerado não conta.</summary>
    private bool ArquivoEmCache(ItemBase item)
    {
        if (string.IsNullOrEmpty(item.Arquivo))
        {
            return true;
        }

        var cache = new FileInfo(Path.Combine(PastaDownloads, item.Arquivo));
        return cache.Exists && cache.Length > 0;
    }

    /// <summary>
    /// Regra simples de seleção inicial: tudo que ainda NÃO está no PC entra marcado; o que já está entra desmarcado.
    /// O usuário só ajusta — desmarcar o que não quiser, ou marcar algo já instalado pra reinstalar (atualização forçada).
    /// Grupo exclusivo, itens ocultos e serviços ficam de fora.
    /// </summary>
    private void AplicarSelecaoInicialPorStatus()
    {
        foreach (var p in TodosItens.Where(i =>
                     string.IsNullOrEmpty(i.GrupoExclusivo)
                     && i.Visivel // escondidos não entram
                     && i.Status == StatusItem.NaoInstalado
                     && i is not Servico /* serviço fica opcional — só entra se alguém marcar */))
        {
            p.Selecionado = true;
        }
    }

    /// <summary>Marcar ou desmarcar um item já instalado reaplica o filtro de "mostrar já instalados".</summary>
    private void InscreverReatividadeSelecao()
    {
        foreach (var item in TodosItens)
        {
            item.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != nameof(ItemBase.Selecionado))
                {
                    return;
                }

                if (s is not ItemBase alterado || alterado.Status != StatusItem.JaInstalado)
                {
                    return;
                }

                if (_reaplicandoFiltro)
                {
                    return;
                }

                _reaplicandoFiltro = true;
                try
                {
                    AplicarFiltroInstalados();
                }
                finally
                {
                    _reaplicandoFiltro = false;
                }
            };
        }
    }

    /// <summary>Oculta, por categoria, o que já está instalado e não foi marcado — a menos que "mostrar já instalados" esteja ligado.</summary>
    private void AplicarFiltroInstalados()
    {
        foreach (var p in _preReqs)
        {
            p.OcultoPorInstalado = !_mostrarInstaladosPreReqs && p.Status == StatusItem.JaInstalado && !p.Selecionado;
        }
        foreach (var m in _modulos)
        {
            m.OcultoPorInstalado = !_mostrarInstaladosModulos && m.Status == StatusItem.JaInstalado && !m.Selecionado;
        }
        foreach (var s in _servicos)
        {
            s.OcultoPorInstalado = !_mostrarInstaladosServicos && s.Status == StatusItem.JaInstalado && !s.Selecionado;
        }
        foreach (var c in _conexoes)
        {
            c.OcultoPorInstalado = !_mostrarInstaladosConexoes && c.Status == StatusItem.JaInstalado && !c.Selecionado;
        }
        AtualizarBotoesFiltro();
    }
}
