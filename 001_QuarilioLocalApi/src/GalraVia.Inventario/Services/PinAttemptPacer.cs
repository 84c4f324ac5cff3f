/*
 * Slows repeated wrong PINs per caller key, keeping per-key state in a case-insensitive dictionary
 * guarded by a lock. Each call reserves a pending slot under the lock and then waits on that key's
 * one-slot semaphore, so checks for one key run one at a time. It delays according to the failure
 * count, runs the check, and records a failure when the result is judged unsuccessful.
 */
using System.Diagnostics;

namespace GalraVia.Inventario.Services
{
    internal static class PinAttemptPacer
    {
        private const int MaximumSources = 256;
        private const int MaximumPendingPerSource = 4;

        // No persiste PINs. Los intentos de cada origen se atienden de uno en uno
        // y, a partir del tercer fallo seguido, cada verificación se retrasa
        // (hasta dos segundos). El contador se reinicia tras un periodo sin fallos.
        public static async Task<T> VerifyAsync<T>(
            string scope,
            Func<Task<T>> verify,
            Func<T, bool> succeeded,
            CancellationToken ct)
        {
            Source source;
            lock (Sources)
            {
                if (!Sources.TryGetValue(scope, out source!))
                {
                    // Only entries with no pending calls and unused for the quiet period are
                    // removed, so disposing their semaphore cannot strand a waiter.
                    foreach (var entry in Sources.Where(item => item.Value.Pending == 0
                        && Stopwatch.GetElapsedTime(item.Value.LastUse) >= QuietPeriod).ToArray())
                    {
                        Sources.Remove(entry.Key);
                        entry.Value.Gate.Dispose();
                    }
                    if (Sources.Count >= MaximumSources)
                        throw new InvalidOperationException("Hay demasiados accesos de Servicio en curso. Intenta en un momento.");
                    Sources.Add(scope, source = new Source());
                }
                if (source.Pending >= MaximumPendingPerSource)
                    throw new InvalidOperationException("Ya hay varios intentos en curso en este puesto. Espera un momento.");
                // Reserved under the lock before any await, so pruning never removes a source
                // still in use.
                source.Pending++;
            }
            try
            {
                // If cancellation ends this wait, the outer finally still gives back the pending
                // slot.
                await source.Gate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // A success leaves the count as is; only two minutes without a failure clear
                    // it.
                    if (Stopwatch.GetElapsedTime(source.LastFailure) >= QuietPeriod) source.Failures = 0;
                    // Example: after three straight failures the fourth check waits 500 ms, and
                    // the sixth and later checks wait 2000 ms.
                    var delay = source.Failures switch { < 3 => 0, 3 => 500, 4 => 1000, _ => 2000 };
                    if (delay > 0) await Task.Delay(delay, ct).ConfigureAwait(false);
                    var result = await verify().ConfigureAwait(false);
                    if (!succeeded(result))
                    {
                        // Capped at 5, the value that already gives the longest delay.
                        source.Failures = Math.Min(5, source.Failures + 1);
                        source.LastFailure = Stopwatch.GetTimestamp();
                    }
                    return result;
                }
                finally { source.Gate.Release(); }
            }
            finally
            {
                // La cubeta de cada origen ocupa poquísima memoria, pero la lista
                // DHCP/IPv6-random/localhost no debe crecer durante toda la vida
                // de una máquina aunque se utilicen codificaciones extraordinarias.
                lock (Sources)
                {
                    // Stamped when the call ends, so pruning's quiet period counts from the last
                    // finished attempt.
                    source.LastUse = Stopwatch.GetTimestamp();
                    source.Pending--;
                }
            }
        }
        private static readonly TimeSpan QuietPeriod = TimeSpan.FromMinutes(2);
        private static readonly Dictionary<string, Source> Sources = new(StringComparer.OrdinalIgnoreCase);
        private sealed class Source
        {
            public readonly SemaphoreSlim Gate = new(1, 1);
            public int Pending, Failures;
            public long LastFailure, LastUse = Stopwatch.GetTimestamp();
        }
    }
    public sealed record TableBoardRow(long Id, string Table, string Staff, int Version, DateTime OpenedUtc, decimal Total, int Lines);

    public sealed record TableOrderLine(long Id, string Product, int Quantity, decimal Price, decimal Total)
    {
        public int ProductId { get; init; }
        public decimal ServingMl { get; init; }
        public bool CanRemove { get; init; }
        /// <summary>
        /// Display text derived only from CanRemove.
        /// </summary>
        public string Confirmation => CanRemove ? "Sin confirmar · puedes quitarlo" : "Confirmado";
    }

    public sealed record BarTicket(long Id, long TabId, string Table, long LineId, string Product, int Quantity, decimal ServingMl, string State, DateTime CreatedUtc);
}
