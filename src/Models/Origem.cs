namespace FenneMex.Models;

/// <summary>
/// De onde vem o item.
/// </summary>
public enum Origem
{
    /// <summary>Servidor de atualização: HTTP, com o FTP como alternativa.</summary>
    Web,
    /// <summary>Endereço próprio do fabricante (<see cref="ItemBase.UrlDireta"/>).</summary>
    Url,
    /// <summary>Comando do Windows (ex.: dism.exe): nada a baixar.</summary>
    Sistema,
}
