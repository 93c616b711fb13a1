namespace FenneMex.Core;

/// <summary>
/// Endereços do servidor de atualização: HTTP e FTP no mesmo host e na mesma pasta.
/// A senha do FTP não fica no código: vem da variável de ambiente FENNEMEX_FTP_SENHA.
/// </summary>
internal static class FtpConfig
{
    private const string Servidor = "update.example";
    private const string Pasta = "Update";

    /// <summary>Senha do usuário FTP; vazia quando a variável de ambiente não está definida.</summary>
    public static string Senha => Environment.GetEnvironmentVariable("FENNEMEX_FTP_SENHA") ?? "";

    public static string UrlHttp(string arquivo) => $"http://{Servidor}/{Pasta}/{arquivo}";

    public static string UrlFtp(string arquivo) => $"ftp://{Servidor}/{Pasta}/{arquivo}";

    public static string UrlFtpSub(string pasta, string arquivo) => $"ftp://{Servidor}/{Pasta}/{pasta}/{arquivo}";
}
