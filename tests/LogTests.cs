/*
 * Checks that Log.Aviso reaches OnLog subscribers live, tagged AVISO, and reaches today's log
 * file, and that today is the first available date.
 */
using FenneMex.Core;

namespace FenneMex.Tests;

public class LogTests
{
    [Fact]
    public void LinhaGravadaApareceNoLogDoDiaEAoVivo()
    {
        // Outros testes também gravam no log ao mesmo tempo.
        var aoVivo = new System.Collections.Concurrent.ConcurrentQueue<string>();
        Action<string> ouvir = aoVivo.Enqueue;
        Log.OnLog += ouvir;
        try
        {
            // A unique mark keeps lines from concurrent tests from matching.
            var marca = Guid.NewGuid().ToString("N");
            Log.Aviso(marca);

            Assert.Contains(aoVivo, l => l.Contains("AVISO") && l.Contains(marca));
            Assert.Contains(marca, Log.LerDia(DateTime.Now));
            Assert.Equal(DateTime.Now.Date, Log.DatasDisponiveis().First());
        }
        finally
        {
            // The static event is unsubscribed even when an assertion fails.
            Log.OnLog -= ouvir;
        }
    }
}
