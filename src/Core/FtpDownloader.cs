using System.IO;
using System.Net;

namespace FenneMex.Core;

internal sealed class FtpDownloader
{
    private const int MaxTentativas = 5;
    private readonly string _usuario;
    private readonly string _senha;

    static FtpDownloader()
    {
        // Permite várias conexões simultâneas por host para downloads paralelos.
        ServicePointManager.DefaultConnectionLimit = 12;
    }

    public FtpDownloader(string usuario, string senha)
    {
        _usuario = usuario;
        _senha = senha;
    }

    public async Task<long> ObterTamanhoAsync(string url, CancellationToken ct = default)
    {
        var req = (FtpWebRequest)WebRequest.Create(url);
        req.Credentials = new NetworkCredential(_usuario, _senha);
        req.Method = WebRequestMethods.Ftp.GetFileSize;
        req.UsePassive = true;
        req.UseBinary = true;
        req.KeepAlive = false;
        req.Timeout = 30000;

        using var resp = (FtpWebResponse)await req.GetResponseAsync().WaitAsync(ct);
        return resp.ContentLength;
    }

    public async Task BaixarAsync(
        string url,
        string destino,
        long tamanhoConhecido = -1,
        IProgress<DownloadProgresso>? progresso = null,
        CancellationToken ct = default)
    {
        Exception? ultimoErro = null;
        long offsetAnterior = -1;

        for (int tentativa = 1; tentativa <= MaxTentativas; tentativa++)
        {
            ct.ThrowIfCancellationRequested();

            // Alterna modo: tenta PASV primeiro, depois ATIVO nas 2 últimas tentativas
            bool usarPassivo = tentativa <= (MaxTentativas - 2);

            // Offset de retomada com tolerância a "arquivo ocupado/bloqueado" entre tentativas.
            long offset = 0;
            try
            {
                var path = new FileInfo(destino);
                if (path.Exists) offset = path.Length;
            }
            catch
            {
                offset = 0;
            }

            if (tamanhoConhecido > 0 && offset >= tamanhoConhecido)
            {
                // Parcial já cobre o arquivo inteiro mas ainda não foi confirmado —
                // apaga e refaz do zero.
                await ApagarParcialAsync(destino, ct);
                offset = 0;
            }
            else if (offset > 0 && offset == offsetAnterior)
            {
                // Mesmo offset da última tentativa: a tentativa falhou antes de gravar qualquer byte novo.
                // Tentar de novo no mesmo offset gera o mesmo loop infinito.
                Log.Aviso($"{Path.GetFileName(destino)}: sem progresso desde a última tentativa — recomeçando o download do zero.");
                await ApagarParcialAsync(destino, ct);
                offset = 0;
            }
            offsetAnterior = offset;

            try
            {
                await BaixarInternoAsync(url, destino, tamanhoConhecido, usarPassivo, offset, progresso, ct);
                return;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                ultimoErro = ex;
                var modo = usarPassivo ? "PASV" : "ATIVO";
                var retomada = offset > 0 ? $", retomando de {(double)offset / 1024 / 1024:0.0} MB" : "";
                Log.Aviso($"Tentativa {tentativa}/{MaxTentativas} ({modo}{retomada}) de {Path.GetFileName(destino)} falhou: {ex.Message}");

                // Se o arquivo passou de tamanhoConhecido (download incompleto + append duplicou
                // os bytes na retentativa), apaga o parcial corrompido para a próxima tentativa
                // começar realmente do zero — sem isso, retomar a partir do tamanho errado vira loop.
                try
                {
                    var path = new FileInfo(destino);
                    if (tamanhoConhecido > 0 && path.Exists && path.Length > tamanhoConhecido)
                        await ApagarParcialAsync(destino, ct);
                }
                catch { }

                if (tentativa < MaxTentativas)
                    await Task.Delay(2000 * tentativa, ct);
            }
        }

        throw new Exception($"Download falhou após {MaxTentativas} tentativas. Último erro: {ultimoErro?.Message}", ultimoErro);
    }

    // Tolerante a "arquivo ocupado": pode haver um handle recém-fechado; retenta.
    private static async Task ApagarParcialAsync(string destino, CancellationToken ct)
    {
        for (int i = 0; i < 10; i++)
        {
            try
            {
                if (File.Exists(destino)) File.Delete(destino);
                return;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            await Task.Delay(300, ct);
        }
        // Sem sucesso após várias tentativas: melhor não bloquear o download por causa disso.
    }

    private async Task BaixarInternoAsync(
        string url,
        string destino,
        long tamanhoConhecido,
        bool usarPassivo,
        long offset,
        IProgress<DownloadProgresso>? progresso,
        CancellationToken ct)
    {
        var req = (FtpWebRequest)WebRequest.Create(url);
        req.Credentials = new NetworkCredential(_usuario, _senha);
        req.Method = WebRequestMethods.Ftp.DownloadFile;
        req.UsePassive = usarPassivo;
        req.UseBinary = true;
        req.KeepAlive = false;
        req.Timeout = 60000;
        req.ReadWriteTimeout = 120000;

        if (offset > 0)
            req.ContentOffset = offset;

        // Garante que pode abrir pelo menos 12 conexões paralelas neste host
        var sp = ServicePointManager.FindServicePoint(new Uri(url));
        sp.ConnectionLimit = 12;

        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);

        FtpWebResponse? resp = null;
        Stream? srcLocal = null;
        FileStream? dst = null;

        try
        {
            // Cancelamento real (WaitAsync) enquanto aguarda a resposta do servidor.
            resp = (FtpWebResponse)await req.GetResponseAsync().WaitAsync(ct);

            long totalEsperado = tamanhoConhecido > 0
                ? tamanhoConhecido
                : resp.ContentLength > 0 ? resp.ContentLength + offset : -1;

            srcLocal = resp.GetResponseStream();

            // FileStream assíncrono: nunca chamar .Result.
            dst = new FileStream(
                destino,
                offset > 0 ? FileMode.Append : FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920,
                useAsync: true);

            // Fecha os streams de rede/resposta no momento do cancelamento, destravando leituras
            // pendentes de imediato.
            using var ctReg = ct.Register(() =>
            {
                try { srcLocal?.Dispose(); } catch { }
                try { resp?.Dispose(); } catch { }
            });

            var buf = new byte[81920];
            long bytes = offset;
            var ultimaNotificacao = DateTime.UtcNow;

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            if (totalEsperado > 0 && bytes >= totalEsperado) break;

            // Cancelamento precisa acontecer JÁ DURANTE a espera da rede (senão "Cancelar" fica preso
            // até cair o timeout de 60s). O registro acima fecha os streams ao cancelar, então o
            // ReadAsync lança em vez de travar. Mantém o timeout de 60s contra servidor que para de mandar bytes.
            int lido;
            try
            {
                var leituraTask = srcLocal.ReadAsync(buf.AsMemory(0, buf.Length), ct).AsTask();
                var vencedor = await Task.WhenAny(leituraTask, Task.Delay(60000, ct));
                if (vencedor != leituraTask)
                {
                    ct.ThrowIfCancellationRequested();
                    try { srcLocal.Dispose(); } catch { }
                    throw new TimeoutException($"Servidor FTP não enviou bytes em 60s (recebido {bytes}/{totalEsperado} bytes).");
                }
                lido = await leituraTask;
            }
            catch (Exception ex) when (ct.IsCancellationRequested && (ex is IOException || ex is ObjectDisposedException || ex is WebException))
            {
                throw new OperationCanceledException("Download cancelado pelo usuário.", ex, ct);
            }

            if (lido == 0) break;

            await dst.WriteAsync(buf.AsMemory(0, lido), ct);

            bytes += lido;
            var agora = DateTime.UtcNow;
            if ((agora - ultimaNotificacao).TotalMilliseconds >= 100)
            {
                progresso?.Report(new DownloadProgresso(bytes, totalEsperado));
                ultimaNotificacao = agora;
            }
        }

            progresso?.Report(new DownloadProgresso(bytes, totalEsperado));

            if (totalEsperado > 0 && bytes < totalEsperado)
                throw new IOException($"Download incompleto: recebido {bytes} de {totalEsperado} bytes.");
        }
        finally
        {
            // Fecha streams FTP imediatamente — evita estouro de handles
            // com muitos downloads paralelos (não esperar o GC).
            try { srcLocal?.Dispose(); } catch { }
            try { resp?.Dispose(); } catch { }

            if (dst != null)
            {
                try
                {
                    await dst.DisposeAsync();
                }
                catch
                {
                    // já fechado ou descartado em falha — ignora
                }
            }
        }
    }
}

internal readonly record struct DownloadProgresso(long Baixado, long Total)
{
    public double Porcentagem => Total > 0 ? (double)Baixado / Total * 100 : 0;

    public string TextoProgresso
    {
        get
        {
            static string FormatarBytes(long bytes)
            {
                string[] unidades = { "B", "KB", "MB", "GB" };
                double v = bytes;
                int i = 0;
                while (v >= 1024 && i < unidades.Length - 1) { v /= 1024; i++; }
                return $"{v:0.0} {unidades[i]}";
            }

            var baixadoTxt = FormatarBytes(Baixado);
            if (Total <= 0) return baixadoTxt;

            return $"{baixadoTxt} / {FormatarBytes(Total)}";
        }
    }
}
