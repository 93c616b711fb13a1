using FenneMex.Core;

namespace FenneMex.Models;

/// <summary>
/// Módulo do Dordetec ERP (ou do Admin), com versão local/remota e pré-requisitos próprios.
/// </summary>
public sealed class Modulo : ItemBase
{
    private string? _versaoLocal;
    private string? _versaoRemota;

    /// <summary>True quando é o módulo principal (Dordetec ERP).</summary>
    public bool Principal { get; init; }

    /// <summary>Código de programa usado pelo Dordetec Admin para identificar o módulo (CodModulo).</summary>
    public int CodPrograma { get; init; }

    /// <summary>UpgradeCode do módulo no Windows Installer.</summary>
    public string? UpgradeCode { get; init; }

    /// <summary>IDs dos pré-requisitos que ESTE módulo precisa (campo <c>preRequisitosIds</c> do
    /// <c>catalogo.json</c>).</summary>
    public List<string> PreReqsIds { get; init; } = [];

    /// <summary>Id do módulo PAI (ERP ou ADMIN). Null para itens fora desses blocos.</summary>
    public string? RequerModuloId { get; init; }

    /// <summary>Id do módulo que OCULTA este item quando está instalado/baixado.</summary>
    public string? OcultarSeModuloId { get; init; }

    /// <summary>Caminho local relativo ao InstallerRoot com o manifesto/versao do módulo.</summary>
    public string? ArquivoVersaoLocal { get; init; }
    /// <summary>URL remota do manifesto/versao, usada pra preencher VersaoRemota.</summary>
    public string? ArquivoVersaoRemota { get; init; }

    /// <summary>Versão local detectada do módulo. Formato: dotted decimal "8.3.3".</summary>
    public string? VersaoLocal
    {
        get => _versaoLocal;
        set
        {
            if (Set(ref _versaoLocal, value))
            {
                OnChanged(nameof(TemAtualizacao));
                OnChanged(nameof(TextoVersao));
            }
        }
    }

    /// <summary>Versão publicada na pasta de updates.</summary>
    public string? VersaoRemota
    {
        get => _versaoRemota;
        set
        {
            if (Set(ref _versaoRemota, value))
                OnChanged(nameof(TemAtualizacao));
            OnChanged(nameof(TextoVersao));
        }
    }

    /// <summary>True quando há versão mais nova publicada que a local.</summary>
    /// <remarks>Source of truth: FenneMex.Core.VersionChecker.TemAtualizacao.
    /// Changing the logic? touch the Core file, not just here.</remarks>
    public bool TemAtualizacao => VersionChecker.TemAtualizacao(VersaoLocal, VersaoRemota);

    /// <summary>Texto curto para coluna de Versão do modulo: "8.3.12 → 8.3.13" quando ha update,
    /// senao "v8.3.12" com a versao local. Vazio se nenhuma versao conhecida.</summary>
    public string TextoVersao
    {
        get
        {
            if (string.IsNullOrEmpty(VersaoLocal) && string.IsNullOrEmpty(VersaoRemota)) return "";
            var local = VersaoLocal ?? "—";
            var remota = VersaoRemota ?? "—";
            return TemAtualizacao ? local + " → " + remota : "v" + local;
        }
    }
}
