namespace FenneMex.Models;

/// <summary>
/// Instância SQL Server detectada na máquina.
/// </summary>
public sealed class SqlServerEncontrado
{
    /// <summary>Nome do servidor (ex: "HOST01"). String vazia se o servidor não foi determinado.</summary>
    public string Servidor { get; init; } = "";

    /// <summary>Nome da instância nomeada (ex: "SQLEXPRESS"). String vazia se é a instância padrão.</summary>
    public string Instancia { get; init; } = "";

    /// <summary>Versão identificada da instância.</summary>
    public string Versao { get; init; } = "";

    /// <summary>Como a instância foi descoberta; vazio se não informado.</summary>
    public string Origem { get; init; } = "";

    /// <summary>
    /// Nome completo exibível: "HOST01\SQLEXPRESS" quando há instância, só o servidor caso contrário.
    /// </summary>
    public string NomeCompleto => !string.IsNullOrEmpty(Instancia)
        ? $"{Servidor}\\{Instancia}"
        : Servidor;
}
