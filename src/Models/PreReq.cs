namespace FenneMex.Models;

/// <summary>
/// Pré-requisito (VC++ Redistributables, instalador do SQL Server, runtime, ou .NET 4.8).
/// </summary>
public sealed class PreReq : ItemBase
{
    /// <summary>
    /// Pré-requisito obrigatório quando o SO é 64-bit.
    /// </summary>
    public bool ObrigatorioSe64Bits { get; init; }
    /// <summary>Pré-requisito obrigatório apenas em SO 32-bit.</summary>
    public bool ObrigatorioSe32Bits { get; init; }
    public bool AlternavelArquitetura { get; init; }
    public bool IgnorarForcar { get; init; }
}
