/*
 * Tests FilaInstalacao and Installer. While the queue's slot is held, EntrarAsync waits; each Sair
 * hands the slot to the waiting caller with the lowest position, whatever the arrival order. A
 * cancelled wait drops out and never receives the slot. The Installer tests run /bin/sh and read
 * /proc, so they need a Unix-like host. They check the exit code, that cancelling kills the
 * process, that printed percentages become progress reports, and which MSI log text signals a
 * reboot.
 */
using FenneMex.Core;

namespace FenneMex.Tests;

public class FilaInstalacaoTests
{
    [Fact]
    public async Task VagaLiberadaVaiParaAMenorPosicaoQueEspera()
    {
        var fila = new FilaInstalacao();
        await fila.EntrarAsync(5, CancellationToken.None);

        // Arrival order is 3, 1, 2, so granting the slot by arrival order would fail the checks
        // that follow.
        var terceiro = fila.EntrarAsync(3, CancellationToken.None);
        var primeiro = fila.EntrarAsync(1, CancellationToken.None);
        var segundo = fila.EntrarAsync(2, CancellationToken.None);
        Assert.False(primeiro.IsCompleted || segundo.IsCompleted || terceiro.IsCompleted);

        fila.Sair();
        await primeiro.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(segundo.IsCompleted || terceiro.IsCompleted);

        fila.Sair();
        await segundo.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(terceiro.IsCompleted);
    }

    [Fact]
    public async Task EsperaCanceladaSaiDaFila()
    {
        var fila = new FilaInstalacao();
        await fila.EntrarAsync(0, CancellationToken.None);
        using var cts = new CancellationTokenSource();
        var cancelado = fila.EntrarAsync(1, cts.Token);
        var seguinte = fila.EntrarAsync(2, CancellationToken.None);

        cts.Cancel();
        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelado);

        // The slot skips the cancelled position 1 and goes to 2.
        fila.Sair();
        await seguinte.WaitAsync(TimeSpan.FromSeconds(5));

        // Com a vaga livre de novo, quem chega entra na hora.
        fila.Sair();
        // With no holder, EntrarAsync completes synchronously, without waiting.
        Assert.True(fila.EntrarAsync(9, CancellationToken.None).IsCompletedSuccessfully);
    }
}

public class InstallerTests
{
    [Fact]
    public async Task ExecutarExeDevolveOCodigoDeSaida()
    {
        Assert.Equal(3, await Installer.ExecutarExeAsync("/bin/sh", "-c \"exit 3\"", CancellationToken.None));
    }

    [Fact]
    public async Task CancelarEncerraOProcesso()
    {
        var arquivoPid = Path.GetTempFileName();
        using var cts = new CancellationTokenSource();
        // The shell writes its own PID via $$ and then sleeps. Polling until the file is non-empty
        // ensures the process is running before cancelling.
        var execucao = Installer.ExecutarExeAsync("/bin/sh", $"-c \"echo $$ > {arquivoPid}; sleep 60\"", cts.Token);
        while (new FileInfo(arquivoPid).Length == 0) await Task.Delay(50);

        cts.Cancel();
        // The 10-second limit turns a hang into a failure instead of a stuck test.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => execucao.WaitAsync(TimeSpan.FromSeconds(10)));

        var pid = File.ReadAllText(arquivoPid).Trim();
        // Polls up to 50 times at 100 ms, about 5 seconds, because the process may vanish slightly
        // after the cancellation surfaces.
        for (int i = 0; i < 50 && Directory.Exists($"/proc/{pid}"); i++) await Task.Delay(100);
        Assert.False(Directory.Exists($"/proc/{pid}"));
        File.Delete(arquivoPid);
    }

    [Fact]
    public async Task ProgressoLidoDaSaidaQuandoOProgramaImprimePorcentagem()
    {
        var lidos = new List<double>();
        // A synchronous reporter fills the list before the call returns, which Progress<T> would
        // not guarantee.
        var progresso = new ProgressoSincrono(lidos.Add);

        // printf turns %% into %, emitting two bars separated by carriage returns and no newline.
        // With estimarProgresso false, only the parsed 10.0 and 55.5 may be reported.
        int codigo = await Installer.ExecutarExeComProgressoAsync("/bin/sh",
            "-c \"printf '[==   10.0%%   ]\\r[=====  55.5%%  ]\\r'; exit 0\"", progresso, CancellationToken.None,
            mostrarJanela: false, estimarProgresso: false);

        Assert.Equal(0, codigo);
        Assert.Equal([10.0, 55.5], lidos);
    }

    [Fact]
    public void LogDoMsiSinalizaRebootSoNaTransacaoPendenteDoVcRedist2005()
    {
        // Only the error 1935 line for the VC80 CRT assembly together with that HRESULT counts.
        // The same error with another HRESULT, or that HRESULT on an install-failed line, does
        // not.
        Assert.True(Installer.LogMsiExigeRebootVcRedist(
            "Error 1935. An error occurred during the installation of assembly 'Microsoft.VC80.CRT,version=\"8.0.50727.6195\"'. HRESULT: 0x80070BC9."));
        Assert.False(Installer.LogMsiExigeRebootVcRedist(
            "Error 1935. An error occurred during the installation of assembly 'Microsoft.VC80.CRT'. HRESULT: 0x80073712."));
        Assert.False(Installer.LogMsiExigeRebootVcRedist("MSI (s) (A0:B4) Product: Teste -- Installation failed. 0x80070BC9"));
    }

    /// <summary>IProgress que entrega na hora, na mesma thread (Progress&lt;T&gt; posta depois).</summary>
    private sealed class ProgressoSincrono(Action<double> acao) : IProgress<double>
    {
        /// <summary>
        /// Report calls the action at once, on the caller's thread.
        /// </summary>
        public void Report(double valor) => acao(valor);
    }
}
