namespace PelviTra.Console.Trading;

/// <summary>
/// Asks the user on the console to accept an order before it is sent. One question at a time, so
/// robots asking together never mix their answers.
/// </summary>
internal sealed class ConvictionPrompt(TextReader input, TextWriter output)
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<bool> ConfirmAsync(string summary, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await output.WriteLineAsync($"[Emir] {summary}").ConfigureAwait(false);
            await output.WriteAsync("[Emir] Bu emri onaylıyor musunuz? (e/h): ").ConfigureAwait(false);
            await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            var answer = (await input.ReadLineAsync(cancellationToken).ConfigureAwait(false))?.Trim();
            return string.Equals(answer, "e", StringComparison.OrdinalIgnoreCase)
                || string.Equals(answer, "evet", StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            _gate.Release();
        }
    }
}
