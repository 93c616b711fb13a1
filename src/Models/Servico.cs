using System.IO;

namespace FenneMex.Models;

/// <summary>
/// Serviço Windows ou aplicativo listado no instalador.
/// </summary>
public sealed class Servico : ItemBase
{
    private string? _versaoLocal;
    private bool _atualizacaoDisponivel;
    private string? _versaoRemota;

    /// <summary>Nome interno do serviço (chave usada no registro do Windows).</summary>
    public string? NomeServicoWindows { get; init; }
    /// <summary>Nome exibido no gerenciador de serviços. Se null, usa <see cref="Nome"/>.</summary>
    public string? DisplayName { get; init; }
    /// <summary>Descrição opcional do serviço (visível em services.msc).</summary>
    public string? DescricaoServico { get; init; }

    public required string PastaInstalacao { get; init; }
    /// <summary>Executável dentro da <see cref="PastaInstalacao"/>. Ex.: DordetecMDSViewer.exe.</summary>
    public string? ExecutavelPrincipal { get; init; }
    /// <summary>Sobrepõe o nome salvo em disco (após extrair ZIP/GZ).</summary>
    public string? SalvarComo { get; init; }
    /// <summary>Quando true, descompacta ZIP em vez de tratar como binário simples.</summary>
    public bool EhZip { get; init; }
    /// <summary>Quando true, descompacta GZIP em vez de tratar como binário simples.</summary>
    public bool EhGzip { get; init; }
    /// <summary>"restart" ou "reboot" (ou null).</summary>
    public string? FailureAction { get; init; }
    /// <summary>Se preenchido, libera a porta indicada no firewall.</summary>
    public int? PortaFirewall { get; init; }
    /// <summary>Outras pastas a criar além de PastaInstalacao.</summary>
    public List<string>? PastasExtras { get; init; }
    /// <summary>Arquivos antigos que devem ser removidos antes da instalação (ex.: DordetecMDSViewer.exe).</summary>
    public List<string>? ArquivosLegadosParaRemover { get; init; }
    /// <summary>
    /// Outros artefatos a baixar junto com o executável principal.
    /// </summary>
    public List<string>? ArquivosAdicionais { get; init; }
    /// <summary>Sinaliza se o serviço precisa de credenciais salvas pelo usuário.</summary>
    public bool RequerCredenciais { get; init; }
    /// <summary>Caminho do arquivo de credenciais. Null quando não aplicável.</summary>
    public string? CaminhoCredenciais { get; init; }

    /// <summary>Endpoint da versão atual do serviço publicada remotamente.</summary>
    public string? ArquivoVersaoRemota { get; init; }
    /// <summary>Arquivos/pastas dentro de PastaInstalacao que NÃO devem ser apagados na atualização (ex.: appsettings.json).</summary>
    public List<string>? ArquivosPreservar { get; init; }

    /// <summary>Nome amigável do atalho criado no Menu Iniciar e na Área de Trabalho (ex.:
    /// "Ajustador Produção"). Se null, usa <see cref="Nome"/> como fallback.</summary>
    public string? NomeAtalho { get; init; }

    /// <summary>Runtimes (ids de prerequisito) necessários pra esse serviço. Null/vazio = sem runtime exigido.</summary>
    public List<string>? RuntimesNecessarios { get; init; }

    /// <summary>Detector de disponibilidade do runtime em <see cref="RuntimesNecessarios"/>.</summary>
    public Func<bool>? RuntimeDisponivel { get; init; }

    /// <inheritdoc/>
    public override bool PodeDesinstalar => PermiteDesinstalar && (Status is StatusItem.JaInstalado or StatusItem.Sucesso);

    public bool TemCredenciaisSalvas => RequerCredenciais && !string.IsNullOrEmpty(CaminhoCredenciais) && File.Exists(CaminhoCredenciais);

    /// <summary>Serviço servidor: os clientes (<see cref="EhSsmsClient"/>) esperam ele instalar.</summary>
    public bool EhServidor { get; init; }
    /// <summary>Cliente dos serviços servidores: instala depois deles.</summary>
    public bool EhSsmsClient { get; init; }

    /// <summary>Indica se o serviço deve ser registrado no Windows Service Manager.</summary>
    public bool RegistrarComoServico { get; init; } = true;

    /// <summary>Permite que o botão de desinstalar remova o serviço do gerenciador.</summary>
    public bool PermiteDesinstalar { get; init; } = true;

    /// <summary>
    /// Tipo de inicialização para o serviço:
    ///   automatic       — serviço padrão (SERVICE_AUTO_START).
    ///   delayed-auto    — serviço automático com atraso (SERVICE_AUTO_START + SERVICE_DELAYED_AUTO_START).
    ///   manual          — serviço iniciado somente por demanda (SERVICE_DEMAND_START).
    ///   disabled        — serviço desabilitado (SERVICE_DISABLED).
    /// </summary>
    public string? StartType { get; init; } = "delayed-auto";

    /// <summary>
    /// Texto curto da credencial salva para exibir na grid ao lado do botão Credenciais.
    /// "" quando o serviço não exige credenciais.
    /// "✓ definidas" quando há credenciais persistidas.
    /// Caso contrário, informa que a credencial é opcional e o serviço usa LocalSystem.
    /// </summary>
    public string TextoCredenciais
    {
        get
        {
            if (!RequerCredenciais) return "";
            if (!TemCredenciaisSalvas) return "(opcional — usa LocalSystem)";
            return "✓ definidas";
        }
    }

    public string CorTextoCredenciais => TemCredenciaisSalvas ? "#16A34A" : "#94A3B8";

    /// <summary>Notifica a UI quando as credenciais são salvas/removidas por fora desta instância,
    /// para o binding da grid atualizar.</summary>
    public void NotificarCredenciaisAlteradas()
    {
        OnChanged(nameof(TemCredenciaisSalvas));
        OnChanged(nameof(TextoCredenciais));
        OnChanged(nameof(CorTextoCredenciais));
    }

    // ---------------- controle de versão / atualização local ----------------

    public string? VersaoLocal
    {
        get => _versaoLocal;
        set { if (Set(ref _versaoLocal, value)) { OnChanged(nameof(TextoVersao)); OnChanged(nameof(TemAtualizacao)); } }
    }

    public bool AtualizacaoDisponivel
    {
        get => _atualizacaoDisponivel;
        set { if (Set(ref _atualizacaoDisponivel, value)) { OnChanged(nameof(TextoVersao)); OnChanged(nameof(TemAtualizacao)); } }
    }

    /// <summary>Versão publicada remotamente (ArquivoVersaoRemota).</summary>
    public string? VersaoRemota
    {
        get => _versaoRemota;
        set { if (Set(ref _versaoRemota, value)) OnChanged(nameof(TextoVersao)); }
    }

    /// <summary>True quando há atualização disponível.</summary>
    public bool TemAtualizacao => AtualizacaoDisponivel;

    /// <summary>Texto curto para coluna de Versão na grid.
    /// Sem atualização: "v8.3.12" (versão local instalada).
    /// Com atualização: "v8.3.12 → v8.3.13" (local → remota).
    /// Quando a versão remota é desconhecida ou igual: "v8.3.12 → atualizar".</summary>
    public string TextoVersao
    {
        get
        {
            if (string.IsNullOrEmpty(VersaoLocal)) return "";
            if (!AtualizacaoDisponivel) return "v" + VersaoLocal;
            // "atual → disponível" — só quando a versão remota é DIFERENTE da local
            // (senão mostra "→ atualizar" como fallback).
            if (!string.IsNullOrEmpty(VersaoRemota) && !MesmaVersao(VersaoLocal, VersaoRemota!)) return "v" + VersaoLocal + " → v" + VersaoRemota;
            return "v" + VersaoLocal + " → atualizar";
        }
    }

    /// <summary>Compara duas versões tratando componentes ausentes como 0
    /// (ex.: "25.06.16" e "25.06.16.0" são a mesma versão).</summary>
    private static bool MesmaVersao(string a, string b)
    {
        // Se um dos lados não parsear, cai em igualdade de string.
        if (System.Version.TryParse(a, out var va) && System.Version.TryParse(b, out var vb))
            return Normalizar(va) == Normalizar(vb);
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    internal static Version Normalizar(Version v) => new(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
