/*
 * Builds catalogs of prerequisites, modules, services, connections and reports, applies detected
 * states and selection to them, binds them to the window's lists, and keeps their local and remote
 * versions current. Version checks start once without awaiting when the window opens, then repeat
 * every minute from a DispatcherTimer. Item property changes go through the Dispatcher. A remote
 * version comes either from a small published text file, or from comparing the local file's MD5
 * with a published hash and then scanning a partial download for the fixed file-version block;
 * results found this way are cached per hash.
 */
using System;
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using FenneMex.Core;
using FenneMex.Models;
using Wpf.Ui.Controls;

namespace FenneMex;

public partial class MainWindow : FluentWindow, INotifyPropertyChanged
{
    private readonly List<PreReq> _preReqs;
    private readonly List<ItemBase> _modulos;
    private readonly List<Servico> _servicos;
    private readonly List<Servico> _conexoes;
    private readonly List<Modulo> _relatorios;
    private readonly FtpDownloader _ftp;
    private CancellationTokenSource? _cts;
    private const string PastaDownloads = @"C:\Dordetec\Downloads";
    private const string PastaCrystal = @"C:\Dordetec\Crystal";
    /// <summary>
    /// Backing field for PodeAlterarSelecao; the setter calls OnChanged on every assignment without
    /// comparing against the current value.
    /// </summary>
    private bool _podeAlterarSelecao = true;
    public bool PodeAlterarSelecao
    {
        get => _podeAlterarSelecao;
        set { _podeAlterarSelecao = value; OnChanged(nameof(PodeAlterarSelecao)); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool _mostrarInstaladosPreReqs = true;
    private bool _mostrarInstaladosModulos = true;
    private bool _mostrarInstaladosServicos = true;
    private bool _mostrarInstaladosConexoes = true;

    private bool _ignorarChkTodos;
    /// <summary>
    /// The periodic refresh skips its run while this task exists and has not completed.
    /// </summary>
    private Task? _operacaoAtual;
    private bool _fechandoApos;
    private DispatcherTimer? _timerVersoes;
    /// <summary>
    /// Reentrancy guard for the periodic refresh. It is set before the first await, so a timer tick
    /// that arrives mid-refresh returns at once.
    /// </summary>
    private bool _atualizandoVersoes;
    /// <summary>
    /// Maps a published MD5 to the version read from that remote build, so an outdated file is
    /// range-downloaded only once per distinct remote hash rather than every minute.
    /// </summary>
    private readonly Dictionary<string, string> _versaoRemotaPorMd5 = new();
    private Version? _versaoNovaInstalador;
    /// <summary>
    /// Ids of connections whose shortcuts were already ensured; HashSet.Add returning true gates
    /// that work to once per connection per window lifetime.
    /// </summary>
    private readonly HashSet<string> _atalhoConexaoConferido = new();
    /// <summary>
    /// Ids of reports already auto-deselected as up to date. Keeping them here stops later
    /// refreshes from clearing a selection the user makes again.
    /// </summary>
    private readonly HashSet<string> _relatoriosEmDia = new();
    private bool _incluirServicosForaDoModoServidor;
    private string? _ultimoLogExclusividade;
    private bool _reaplicandoFiltro;
    private WindowLog? _windowLog;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = this;
        // Caps the height to the work area minus a margin; SourceInitialized then moves the window
        // to the top when it would start above or end below the work area.
        MaxHeight = SystemParameters.WorkArea.Height - 20;
        SourceInitialized += delegate
        {
            Rect wa = SystemParameters.WorkArea;
            if (Top < wa.Top || Top + ActualHeight > wa.Bottom)
                Top = wa.Top + 5;
        };

        _ftp = new FtpDownloader("Dordetec", FtpConfig.Senha);

        _preReqs = Catalogo.CriarPreReqs();
        _modulos = Catalogo.CriarModulos();
        _servicos = Catalogo.CriarServicos();
        _conexoes = Catalogo.CriarConexoes();
        _relatorios = Catalogo.CriarRelatorios();

        // These steps run on the catalog lists before they become ItemsSource, so the lists first
        // render with the detected states, selection and filter already applied.
        AplicarStatusDetectados();
        AplicarExclusividadePrincipalDetectado();
        AplicarSelecaoInicialPorStatus();
        InscreverGruposExclusivos();
        AplicarFiltroInstalados();
        InscreverReatividadeSelecao();

        listaPreReqs.ItemsSource = _preReqs;
        listaModulos.ItemsSource = _modulos;
        listaServicos.ItemsSource = _servicos;
        listaConexoes.ItemsSource = _conexoes;
        listaRelatorios.ItemsSource = _relatorios;

        // Subscribed before the startup messages below, so they reach OnLogLinha too.
        Core.Log.OnLog += OnLogLinha;
        Core.Log.Info($"Instalador Dordetec iniciado. Arquitetura: {(Detector.EhWindows64Bits() ? "64 bits" : "32 bits")}");
        Core.Log.Info($".NET 4.8 instalado? {(Detector.NetFramework48Instalado() ? "SIM" : "NÃO")}");
        Core.Log.Info($".NET 10 Desktop instalado? {(Detector.NetDesktop10Instalado() ? "SIM" : "NÃO")}");
        Core.Log.Info($".NET 11 Desktop instalado? {(Detector.NetDesktop11Instalado() ? "SIM" : "NÃO")}");
        Core.Log.Info($"ASP.NET Core 11 instalado? {(Detector.AspNetCore11Instalado() ? "SIM" : "NÃO")}");
        // Without curl only the dashboard item gets a warning message; the other items are
        // unaffected.
        if (!Detector.CurlDisponivel())
        {
            Core.Log.Aviso("curl.exe não encontrado — Dashboard BI pode falhar ao verificar versão no FTP.");
            var bi = _modulos.FirstOrDefault(m => m.Id == "dashboard_bi");
            if (bi is not null) bi.Mensagem = "Aviso: curl.exe ausente no Windows — necessário para o update automático do Dashboard.";
        }
        // Started without awaiting so the window opens at once. The returned tasks are discarded,
        // so failures must be handled inside each method.
        _ = CarregarVersoesAsync(atualizarEtapa: true);
        runVersao.Text = $"v{AutoUpdater.VersaoLocalTexto}";
        _ = VerificarAtualizacaoInstaladorAsync();
        _ = VerificarVersaoServicosAsync();
        _ = VerificarVersaoConexoesAsync();
        _ = VerificarVersaoAppsAsync();
        _ = VerificarVersaoRelatoriosAsync();

        // DispatcherTimer raises Tick on the UI thread. The async lambda has nowhere to report
        // exceptions, which is why AtualizarVersoesPeriodicoAsync catches everything.
        _timerVersoes = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _timerVersoes.Tick += async (_, _) => await AtualizarVersoesPeriodicoAsync();
        _timerVersoes.Start();
    }

    /// <summary>Atualização silenciosa a cada 1 min: re-lê versões locais e
    /// re-pergunta as versões remotas dos relatórios. Pula se uma operação
    /// estiver rodando pra não conflitar com o progresso.</summary>
    private async Task AtualizarVersoesPeriodicoAsync()
    {
        if (_atualizandoVersoes) return;
        if (_operacaoAtual is { IsCompleted: false }) return;
        if (TodosItens.Any(i => i.EmExecucao)) return;

        _atualizandoVersoes = true;
        try
        {
            await VerificarVersaoServicosAsync();
            await VerificarVersaoConexoesAsync();
            await VerificarVersaoAppsAsync();
            await VerificarVersaoRelatoriosAsync();
            // Order: item versions are checked first, then the general version load without
            // updating the stage, then the installer's own release. A failure in any step ends the
            // rest of this run; finally clears the guard so the next tick can try again.
            await CarregarVersoesAsync(atualizarEtapa: false);
            await VerificarAtualizacaoInstaladorAsync();
        }
        catch { /* periódico silencioso — falha não incomoda o usuário */ }
        finally { _atualizandoVersoes = false; }
    }

    // ---------- Atualização do próprio instalador ----------

    /// <summary>Roda em background e marca o link de versão (rodapé) se houver release nova.</summary>
    private async Task VerificarAtualizacaoInstaladorAsync()
    {
        try
        {
            // A null result means there is no newer release, and the footer is left as it is.
            var nova = await AutoUpdater.VerificarAtualizacaoAsync();
            if (nova is null) return;
            _versaoNovaInstalador = nova;

            await Dispatcher.InvokeAsync(() =>
            {
                runVersao.Text = $"v{AutoUpdater.VersaoLocalTexto}  •  nova versão v{nova.ToString(3)} — clique para atualizar";
                lnkVersao.Foreground = System.Windows.Media.Brushes.OrangeRed;
                lnkVersao.FontWeight = System.Windows.FontWeights.SemiBold;
            });
            Core.Log.Info($"Instalador: nova versão disponível no servidor: v{nova.ToString(3)} (atual v{AutoUpdater.VersaoLocalTexto}).");
        }
        catch { /* falha silenciosa — periódico/próxima abertura */ }
    }

    // ---------- Versões de serviços, conexões, apps e relatórios ----------

    private async Task VerificarVersaoServicosAsync()
    {
        foreach (var s in _servicos)
        {
            try
            {
                // Services that are not detected or have no Windows service name are skipped. The
                // executable path is resolved from the registered service.
                if (s.Detectar?.Invoke() != true || string.IsNullOrEmpty(s.NomeServicoWindows)) continue;
                var exe = ServiceInstaller.CaminhoExeServico(s.NomeServicoWindows);
                if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) continue;

                string? fv = null;
                try { fv = FileVersionInfo.GetVersionInfo(exe).FileVersion; } catch { }
                if (!string.IsNullOrWhiteSpace(fv))
                    await Dispatcher.InvokeAsync(() => s.VersaoLocal = fv);

                // Zip-packaged services get their local version shown but skip the hash
                // comparison.
                if (s.EhZip) continue;
                // The hash file is named after the package base name; for example, Arquivo
                // "Foo.exe" is checked against "Foo.txt".
                var md5Remoto = await BaixarMd5ServicoAsync(Path.GetFileNameWithoutExtension(s.Arquivo));
                if (string.IsNullOrEmpty(md5Remoto)) continue;

                bool desatualizado = !string.Equals(Md5DoArquivo(exe), md5Remoto, StringComparison.OrdinalIgnoreCase);
                string? versaoRemota = null;
                // The remote version is fetched only when the file is outdated and this hash is
                // not cached yet. A fetch that finds nothing is not cached, so it is retried on
                // the next pass.
                if (desatualizado && !_versaoRemotaPorMd5.TryGetValue(md5Remoto, out versaoRemota))
                {
                    versaoRemota = await LerVersaoRemotaAsync("http://update.example/Update/" + s.Arquivo);
                    if (!string.IsNullOrWhiteSpace(versaoRemota))
                        _versaoRemotaPorMd5[md5Remoto] = versaoRemota;
                }
                await Dispatcher.InvokeAsync(() =>
                {
                    // Selects only on the transition into outdated, and only while the server
                    // block is visible. A user who deselects an item keeps that choice across
                    // later refreshes.
                    if (desatualizado && !s.AtualizacaoDisponivel && BlocoServidorVisivel)
                        s.Selecionado = true;
                    s.AtualizacaoDisponivel = desatualizado;
                    if (!string.IsNullOrWhiteSpace(versaoRemota))
                        s.VersaoRemota = versaoRemota;
                });
            }
            catch { }
        }
    }

    private async Task VerificarVersaoConexoesAsync()
    {
        foreach (var c in _conexoes)
        {
            try
            {
                if (string.IsNullOrEmpty(c.ExecutavelPrincipal)) continue;
                var exe = Path.Combine(c.PastaInstalacao, c.ExecutavelPrincipal);
                if (!File.Exists(exe)) continue;

                // Runs once per connection id, and only after its main executable is found.
                if (_atalhoConexaoConferido.Add(c.Id))
                    await ServiceInstaller.GarantirAtalhosAsync(c, CancellationToken.None);

                string? fv = null;
                try { fv = FileVersionInfo.GetVersionInfo(exe).FileVersion; } catch { }
                if (!string.IsNullOrWhiteSpace(fv))
                    await Dispatcher.InvokeAsync(() => c.VersaoLocal = fv);

                var md5Remoto = await BaixarMd5ServicoAsync(Path.GetFileNameWithoutExtension(c.Arquivo));
                if (string.IsNullOrEmpty(md5Remoto)) continue;

                bool desatualizado = !string.Equals(Md5DoArquivo(exe), md5Remoto, StringComparison.OrdinalIgnoreCase);
                string? versaoRemota = null;
                if (desatualizado && !_versaoRemotaPorMd5.TryGetValue(md5Remoto, out versaoRemota))
                {
                    // Connection packages are gzip-compressed, so the partial download is inflated
                    // before the scan.
                    versaoRemota = await LerVersaoRemotaGzipAsync("http://update.example/Update/" + c.Arquivo);
                    if (!string.IsNullOrWhiteSpace(versaoRemota))
                        _versaoRemotaPorMd5[md5Remoto] = versaoRemota;
                }
                await Dispatcher.InvokeAsync(() =>
                {
                    if (desatualizado && !c.AtualizacaoDisponivel && BlocoServidorVisivel)
                        c.Selecionado = true;
                    c.AtualizacaoDisponivel = desatualizado;
                    if (!string.IsNullOrWhiteSpace(versaoRemota))
                        c.VersaoRemota = versaoRemota;
                });
            }
            catch { }
        }
    }

    private async Task VerificarVersaoAppsAsync()
    {
        // Only services that publish a plain version text file are handled here. The comparison is
        // by parsed Version, not by hash.
        foreach (var s in _servicos.Where(s => !string.IsNullOrEmpty(s.ArquivoVersaoRemota)))
        {
            try
            {
                if (string.IsNullOrEmpty(s.ExecutavelPrincipal)) continue;
                var exe = Path.Combine(s.PastaInstalacao, s.ExecutavelPrincipal);
                if (!File.Exists(exe)) continue;

                string? fv = null;
                try { fv = FileVersionInfo.GetVersionInfo(exe).FileVersion; } catch { }
                if (!string.IsNullOrWhiteSpace(fv))
                    await Dispatcher.InvokeAsync(() => s.VersaoLocal = fv);

                // The t query value is the current Unix time, making each URL unique so caches do
                // not serve a stale version file.
                var url = $"http://update.example/Update/{s.ArquivoVersaoRemota}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
                var remota = (await _httpVersaoSvc.GetStringAsync(url)).Trim();
                if (!Version.TryParse(remota, out var vRemota) || !Version.TryParse(fv, out var vLocal)) continue;

                bool desatualizado = vRemota > vLocal;
                await Dispatcher.InvokeAsync(() =>
                {
                    s.VersaoRemota = remota;
                    if (desatualizado && !s.AtualizacaoDisponivel && BlocoServidorVisivel)
                        s.Selecionado = true;
                    s.AtualizacaoDisponivel = desatualizado;
                });
            }
            catch { }
        }
    }

    private async Task VerificarVersaoRelatoriosAsync()
    {
        foreach (var r in _relatorios.Where(r => !string.IsNullOrEmpty(r.ArquivoVersaoRemota)))
        {
            try
            {
                string? local = null;
                if (!string.IsNullOrEmpty(r.ArquivoVersaoLocal) && File.Exists(r.ArquivoVersaoLocal))
                    local = File.ReadAllText(r.ArquivoVersaoLocal).Trim();

                var url = $"http://update.example/Update/{r.ArquivoVersaoRemota}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
                var remota = (await _httpVersaoSvc.GetStringAsync(url)).Trim();
                // Unparseable remote text becomes empty and is then stored as null.
                if (!Version.TryParse(remota, out _))
                    remota = "";

                await Dispatcher.InvokeAsync(() =>
                {
                    r.VersaoLocal = string.IsNullOrEmpty(local) ? null : local;
                    r.VersaoRemota = string.IsNullOrEmpty(remota) ? null : remota;
                    AplicarSelecaoRelatorio(r);
                });
            }
            catch
            {
                try
                {
                    if (!string.IsNullOrEmpty(r.ArquivoVersaoLocal) && File.Exists(r.ArquivoVersaoLocal))
                    {
                        var local = File.ReadAllText(r.ArquivoVersaoLocal).Trim();
                        await Dispatcher.InvokeAsync(() =>
                        {
                            r.VersaoLocal = string.IsNullOrEmpty(local) ? null : local;
                            AplicarSelecaoRelatorio(r);
                        });
                    }
                }
                catch { }
            }
        }
    }

    private void AplicarSelecaoRelatorio(Modulo r)
    {
        // Without a local version the report counts as not installed, and its selection is left
        // untouched.
        if (string.IsNullOrEmpty(r.VersaoLocal)) return;
        // Items that are running or queued for install keep their state.
        if (r.EmExecucao || r.Status == StatusItem.AguardandoInstalar) return;

        if (!r.TemAtualizacao)
        {
            // Deselects only the first time the report is seen up to date; later passes leave any
            // reselection by the user alone.
            if (_relatoriosEmDia.Add(r.Id))
            {
                r.Selecionado = false;
                if (r.Status is StatusItem.Pendente or StatusItem.Ignorado)
                    r.Status = StatusItem.JaInstalado;
                Core.Log.Info($"{r.Nome}: em dia (v{r.VersaoLocal}) — desmarcado.");
            }
        }
        else if (_relatoriosEmDia.Remove(r.Id) || r.Status == StatusItem.JaInstalado)
        {
            if (r.Status == StatusItem.JaInstalado)
                r.Status = StatusItem.Pendente;
            r.Selecionado = r.Visivel;
            Core.Log.Info($"{r.Nome}: nova versão no site (v{r.VersaoLocal} → v{r.VersaoRemota}) — marcado.");
        }
    }

    /// <summary>
    /// Pads to fixed widths so versions compare as text. Math.Max turns unset components (-1) into
    /// 0. For example, Version(24,3) gives "0024.03.00.0000" and Version(2024,1,5,12) gives
    /// "2024.01.05.0012".
    /// </summary>
    private static string FormatarVersaoRelatorio(Version v)
        => $"{v.Major:D4}.{Math.Max(v.Minor, 0):D2}.{Math.Max(v.Build, 0):D2}.{Math.Max(v.Revision, 0):D4}";

    private static Version? VersaoDoExe(string exe)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(exe);
            // A major version of 0 is treated as having no usable version.
            if (info.FileMajorPart == 0) return null;
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True means the file cached in PastaDownloads does not match the remote report version. A
    /// missing file gives false because there is nothing to replace. An unreadable file version or
    /// an unparseable remote version gives true. Both sides are normalized first, so remote "24.3"
    /// equals a file version of 24.3.0.0.
    /// </summary>
    private bool RelatorioCacheDesatualizado(ItemBase item)
    {
        if (item is not Modulo r || !_relatorios.Contains(r) || string.IsNullOrEmpty(r.VersaoRemota)) return false;
        var arquivo = Path.Combine(PastaDownloads, r.Arquivo);
        if (!File.Exists(arquivo)) return false;

        var versaoCache = VersaoDoExe(arquivo);
        if (versaoCache is null || !Version.TryParse(r.VersaoRemota, out var versaoRemota)) return true;
        return FormatarVersaoRelatorio(versaoCache) != FormatarVersaoRelatorio(versaoRemota);
    }

    private void RegistrarVersaoRelatorioInstalado(Modulo r, string exeInstalado)
    {
        try
        {
            if (string.IsNullOrEmpty(r.ArquivoVersaoLocal)) return;
            string? local = File.Exists(r.ArquivoVersaoLocal) ? File.ReadAllText(r.ArquivoVersaoLocal).Trim() : null;
            var versaoExe = VersaoDoExe(exeInstalado);
            string? texto = versaoExe is not null ? FormatarVersaoRelatorio(versaoExe) : null;
            // The local version file is rewritten only when the executable's normalized version
            // differs from what it already holds.
            if (texto is not null && local != texto)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(r.ArquivoVersaoLocal)!);
                File.WriteAllText(r.ArquivoVersaoLocal, texto);
                Core.Log.Info($"{r.Nome}: versão {texto} gravada em {r.ArquivoVersaoLocal} (kit {(local == null ? "não gravou" : "gravou " + local)}).");
                local = texto;
            }
            if (!string.IsNullOrEmpty(local))
            {
                // Dispatcher.Invoke blocks until the UI update runs. Adding the id here stops the
                // next refresh from logging a second deselection.
                Dispatcher.Invoke(() =>
                {
                    r.VersaoLocal = local;
                    if (!r.TemAtualizacao)
                    {
                        _relatoriosEmDia.Add(r.Id);
                        r.Selecionado = false;
                    }
                });
            }
        }
        catch (Exception ex)
        {
            Core.Log.Aviso($"{r.Nome}: falha ao registrar versão instalada: {ex.Message}");
        }
    }

    private static async Task<string?> BaixarMd5ServicoAsync(string baseName)
    {
        try
        {
            var url = $"http://update.example/Update/{baseName}.txt?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            var texto = (await _httpVersaoSvc.GetStringAsync(url)).Trim();
            // The hash is trimmed and lowercased to match Md5DoArquivo. Empty text or any failure
            // yields null, which callers treat as "cannot compare".
            return string.IsNullOrEmpty(texto) ? null : texto.ToLowerInvariant();
        }
        catch
        {
            return null;
        }
    }

    private static string Md5DoArquivo(string caminho)
    {
        using var md5 = MD5.Create();
        // Hashes the whole file. A locked or missing file throws to the caller's per-item catch.
        using var fs = File.OpenRead(caminho);
        return Convert.ToHexString(md5.ComputeHash(fs)).ToLowerInvariant();
    }

    private static async Task<string?> LerVersaoRemotaAsync(string url)
    {
        try
        {
            var urlCb = url + (url.Contains('?') ? "&" : "?") + "t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Tries the first 512 KiB and then 2 MiB. The Range end is inclusive, hence size minus
            // one. A server that ignores Range returns the whole body, which is scanned the same
            // way.
            foreach (var tamanho in new[] { 512 * 1024, 2 * 1024 * 1024 })
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, urlCb);
                req.Headers.Range = new RangeHeaderValue(0, tamanho - 1);
                using var resp = await _httpVersaoSvc.SendAsync(req);
                var bytes = await resp.Content.ReadAsByteArrayAsync();
                var versao = ProcurarVersaoFixa(bytes, bytes.Length);
                if (versao is not null) return versao;
            }
        }
        catch { }
        return null;
    }

    private static async Task<string?> LerVersaoRemotaGzipAsync(string url)
    {
        try
        {
            var urlCb = url + (url.Contains('?') ? "&" : "?") + "t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            using var req = new HttpRequestMessage(HttpMethod.Get, urlCb);
            // Only the first 512 KiB of the compressed file are requested, so the stream is
            // usually truncated.
            req.Headers.Range = new RangeHeaderValue(0, 512 * 1024 - 1);
            using var resp = await _httpVersaoSvc.SendAsync(req);
            var comprimido = await resp.Content.ReadAsByteArrayAsync();

            using var ms = new MemoryStream(comprimido);
            using var gz = new GZipStream(ms, CompressionMode.Decompress);
            using var outMs = new MemoryStream();
            var buf = new byte[64 * 1024];
            try
            {
                int lidos;
                while ((lidos = await gz.ReadAsync(buf)) > 0)
                {
                    outMs.Write(buf, 0, lidos);
                    // Output is capped just past 3 MiB. The truncation exception from the inner
                    // catch ends decompression but keeps what was already inflated.
                    if (outMs.Length > 3 * 1024 * 1024) break;
                }
            }
            catch { /* trecho parcial do gzip termina truncado */ }

            // GetBuffer can be larger than the data written, so the real length is passed
            // separately.
            return ProcurarVersaoFixa(outMs.GetBuffer(), (int)outMs.Length);
        }
        catch { }
        return null;
    }

    /// <summary>Procura a assinatura do VS_FIXEDFILEINFO e monta a versão do arquivo.</summary>
    private static string? ProcurarVersaoFixa(byte[] dados, int tamanho)
    {
        // The bound keeps reads within i+15, which covers the two 32-bit words at offsets 8 and
        // 12.
        for (int i = 0; i + 16 < tamanho; i++)
        {
            if (dados[i] == 0xBD && dados[i + 1] == 0x04 && dados[i + 2] == 0xEF && dados[i + 3] == 0xFE)
            {
                uint ms = BitConverter.ToUInt32(dados, i + 8);
                uint ls = BitConverter.ToUInt32(dados, i + 12);
                return $"{ms >> 16}.{ms & 0xFFFF}.{ls >> 16}.{ls & 0xFFFF}";
            }
        }
        return null;
    }
}
