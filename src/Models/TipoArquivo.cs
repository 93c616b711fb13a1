namespace FenneMex.Models;

/// <summary>
/// Tipo do instalador baixado: executável de setup ou pacote do Windows Installer.
/// </summary>
public enum TipoArquivo
{
    Exe,
    Msi,
}
