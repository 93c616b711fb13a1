namespace FenneMex.Core;

/// <summary>
/// Fila de instalação: um instalador por vez. Quando a vaga se libera, entra o item
/// que espera com a menor posição; quem desiste (cancelamento) sai da fila.
/// </summary>
internal sealed class FilaInstalacao
{
    private readonly object _lock = new();
    private readonly SortedDictionary<int, TaskCompletionSource> _esperando = new();
    private bool _ocupada;

    public async Task EntrarAsync(int posicao, CancellationToken ct)
    {
        TaskCompletionSource vez;
        lock (_lock)
        {
            if (!_ocupada)
            {
                _ocupada = true;
                return;
            }
            vez = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _esperando.Add(posicao, vez);
        }

        using (ct.Register(() =>
        {
            lock (_lock)
            {
                if (_esperando.Remove(posicao)) vez.TrySetCanceled(ct);
            }
        }))
        {
            await vez.Task;
        }
    }

    /// <summary>Libera a vaga para o próximo da fila (menor posição).</summary>
    public void Sair()
    {
        lock (_lock)
        {
            if (_esperando.Count == 0)
            {
                _ocupada = false;
                return;
            }
            var (posicao, vez) = _esperando.First();
            _esperando.Remove(posicao);
            vez.TrySetResult();
        }
    }
}
