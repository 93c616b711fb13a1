namespace FenneMex.Core;

/// <summary>
/// O servidor respondeu, mas o arquivo não está disponível (não publicado / erro HTTP):
/// não adianta tentar o FTP.
/// </summary>
internal sealed class DownloadIndisponivelException(string mensagem) : Exception(mensagem);
