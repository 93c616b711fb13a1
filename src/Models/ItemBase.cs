using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace FenneMex.Models;

/// <summary>
/// Base observavel para itens da lista (pre-requisitos e programas/servicos).
/// </summary>
public abstract class ItemBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public required string Id { get; init; }
    public required string Nome { get; init; }
    public required string Arquivo { get; init; }
    public string? Descricao { get; init; }
    /// <summary>
    /// Recurso de imagem para exibir no botão de informações. O valor é o caminho do Pack URI,
    /// por exemplo `pack://application:,,,/FenneMex;component/Assets/img/icone.ico`. A propriedade
    /// expõe o que for informado (null quando ausente).
    /// </summary>
    public string? IconePath { get; init; }
    public TipoArquivo Tipo { get; init; }
    public Origem Origem { get; init; }
    public string? UrlDireta { get; init; }
    public string? ArgumentosExe { get; init; }
    /// <summary>
    /// Delegate que detecta se o item já está instalado na máquina.
    /// </summary>
    public Func<bool>? Detectar { get; init; }
    /// <summary>
    /// Identificador de grupo de exclusividade — o usuário só pode selecionar UM item do mesmo grupo por vez.
    /// Quando null/empty, o item é independente.
    /// </summary>
    public string? GrupoExclusivo { get; init; }
    /// <summary>Ids dos itens que precisam terminar antes deste instalar, separados por ";" ou ",".</summary>
    public string? DependeDe { get; init; }

    private bool _selecionado;
    public bool Selecionado
    {
        get => _selecionado;
        set => Set(ref _selecionado, value);
    }

    private bool _visivel = true;
    public bool Visivel
    {
        get => _visivel;
        set
        {
            if (Set(ref _visivel, value)) OnChanged(nameof(VisivelFinal));
        }
    }

    /// <summary>
    /// Quando true, o item é ocultado da lista por já haver algo instalado que o substitui.
    /// </summary>
    private bool _ocultoPorInstalado;
    public bool OcultoPorInstalado
    {
        get => _ocultoPorInstalado;
        set
        {
            if (Set(ref _ocultoPorInstalado, value)) OnChanged(nameof(VisivelFinal));
        }
    }

    /// <summary>
    /// Visibilidade real do item na UI: respeita o filtro de busca (Visivel) E o
    /// ocultamento por já estar instalado (OcultoPorInstalado). Use este no XAML/CollectionViewSource.
    /// </summary>
    public bool VisivelFinal => Visivel && !OcultoPorInstalado;

    private StatusItem _status;
    public StatusItem Status
    {
        get => _status;
        set
        {
            if (Set(ref _status, value))
            {
                OnChanged(nameof(TextoBaixado));
                OnChanged(nameof(CorBaixado));
                OnChanged(nameof(TextoInstalado));
                OnChanged(nameof(CorInstalado));
                OnChanged(nameof(EmExecucao));
                OnChanged(nameof(Indeterminado));
                OnChanged(nameof(PodeDesinstalar));
                OnChanged(nameof(CorMensagem));
                // Fora de Baixando e AguardandoInstalar, zera o progresso.
                if (value != StatusItem.Baixando && value != StatusItem.AguardandoInstalar)
                    Progresso = 0;
            }
        }
    }

    /// <summary>Flag separado do Status para distinguir se o arquivo foi realmente baixado
    /// vs. se está pendente, mesmo se a instalação falhar.</summary>
    private bool _downloadConcluido;
    public bool DownloadConcluido
    {
        get => _downloadConcluido;
        set
        {
            if (Set(ref _downloadConcluido, value))
            {
                OnChanged(nameof(TextoBaixado));
                OnChanged(nameof(CorBaixado));
                OnChanged(nameof(TextoInstalado));
                OnChanged(nameof(CorInstalado));
            }
        }
    }

    private double _progresso;
    public double Progresso
    {
        get => _progresso;
        set
        {
            var antes = _progresso;
            if (Set(ref _progresso, value))
            {
                if (Status == StatusItem.Baixando)     OnChanged(nameof(TextoBaixado));
                if (Status == StatusItem.Instalando)   OnChanged(nameof(TextoInstalado));
                // Indeterminado depende de Progresso == 0; refletir mudanças pra animação reagir.
                if ((antes == 0) != (value == 0))      OnChanged(nameof(Indeterminado));
            }
        }
    }

    /// <summary>True quando o item está ativamente em progresso (download ou install).</summary>
    public bool EmExecucao => Status is StatusItem.Baixando or StatusItem.Instalando;

    /// <summary>True quando o spinner deve girar: download ou instalação sem progresso ainda,
    /// ou item aguardando a vez de instalar.</summary>
    public bool Indeterminado =>
        (Status == StatusItem.Instalando && Progresso == 0)
        || Status == StatusItem.AguardandoInstalar
        || (Status == StatusItem.Baixando && Progresso == 0);

    /// <summary>Sobrescrito em subclasses que realmente suportam desinstalação.</summary>
    public virtual bool PodeDesinstalar => false;

    /// <summary>Mensagem curta sobre o status atual da instalação. Mensagens iniciadas por
    /// "Aguardando" são tratadas pelo <see cref="CorMensagem"/> como informativas em vez de erro vermelho.</summary>
    private string _mensagem;
    public string Mensagem
    {
        get => _mensagem;
        set
        {
            if (Set(ref _mensagem, value)) OnChanged(nameof(CorMensagem));
        }
    }

    /// <summary>Azul quando a mensagem é informativa (download/fila em andamento);
    /// vermelho quando é erro.</summary>
    public string CorMensagem
    {
        get
        {
            if (Status is StatusItem.Baixando or StatusItem.AguardandoInstalar or StatusItem.Instalando)
                return "#0EA5E9"; // azul — em progresso
            if (Mensagem is { } m && m.StartsWith("Aguardando", StringComparison.Ordinal))
                return "#0EA5E9"; // "Aguardando..." mesmo sem flag específica
            return "#DC2626"; // red — erro
        }
    }

    /// <summary>Coluna "Baixado":
    ///   pending  → "—"
    ///   progress → "…" ou a % do download
    ///   ok       → "✓" (arquivo em disco, também enquanto aguarda/instala)
    ///   error    → "✗" (download falhou)</summary>
    public string TextoBaixado => Status switch
    {
        StatusItem.Baixando                                        => Progresso > 0
                                                                      ? $"{Progresso:0}%"
                                                                      : "…",
        StatusItem.AguardandoInstalar                              => "✓",
        StatusItem.Instalando                                      => "✓",
        StatusItem.Sucesso                                         => "✓",
        // Erro com flag de download concluído = arquivo OK, falhou só na instalação → ✓.
        // Erro sem download concluído = arquivo truncado/corrompido → ✗.
        StatusItem.Erro                                            => DownloadConcluido ? "✓" : "✗",
        _                                                          => "—",
    };

    public string CorBaixado => Status switch
    {
        StatusItem.AguardandoInstalar                              => "#16A34A", // green — download ok
        StatusItem.Instalando                                      => "#16A34A",
        StatusItem.Sucesso                                         => "#16A34A", // green check
        StatusItem.Erro                                            => DownloadConcluido ? "#16A34A" : "#DC2626", // green se baixou, red se não
        StatusItem.Baixando                                        => "#EA580C", // orange progress
        _                                                          => "#94A3B8", // light slate — pending
    };

    /// <summary>Coluna "Instalado":
    ///   pending      → "—"
    ///   progress     → "…" ou a % da instalação
    ///   completed    → "✓" green
    ///   failed       → "✗" red (só após download concluído)
    ///   skipped      → "Pulado"
    /// Itens já instalados também mostram "✓", mas em azul claro.</summary>
    public string TextoInstalado => Status switch
    {
        StatusItem.JaInstalado                                     => "✓",
        StatusItem.Instalando                                      => Progresso > 0
                                                                      ? $"{Progresso:0}%"
                                                                      : "…",
        StatusItem.Sucesso                                         => "✓",
        StatusItem.Erro when DownloadConcluido                     => "✗",
        StatusItem.Ignorado                                        => "Pulado",
        _                                                          => "—",
    };

    public string CorInstalado => Status switch
    {
        StatusItem.JaInstalado                                     => "#0EA5E9", // azul = já instalado
        StatusItem.Sucesso                                         => "#16A34A", // green check
        StatusItem.Instalando                                      => "#EA580C", // orange progress
        StatusItem.Erro when DownloadConcluido                     => "#DC2626", // red — falha após download OK
        StatusItem.Ignorado                                        => "#64748B", // slate
        _                                                          => "#94A3B8", // light slate — pending
    };

    protected bool Set<T>(ref T campo, T valor, [CallerMemberName] string? prop = null)
    {
        if (EqualityComparer<T>.Default.Equals(campo, valor)) return false;
        campo = valor;
        OnChanged(prop);
        return true;
    }

    protected void OnChanged(string? prop)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
}
