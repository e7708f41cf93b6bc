/*
 * TimedExecutor runs a body under a stopwatch and, whether the body returns or throws, records the
 * operation name, elapsed time and a duration band in its sink, then passes the name to
 * SinalDeEscrita.Anunciar. TimingRecorder keeps recorded operations in a list guarded by a lock.
 * NullTimingSink discards them and is the default when no sink is given.
 */
using System.Collections.Concurrent;

namespace BRABELIX.Data.Infra;

public readonly record struct TimedOperation(string Operation, TimeSpan Elapsed, string Faixa);

/// <summary>Destino das medições de tempo: recebe cada operação medida.</summary>
public interface ITimingSink
{
    void Record(TimedOperation op);
}

public sealed class TimingRecorder : ITimingSink
{
    private readonly List<TimedOperation> _ops = new();
    private readonly object _lock = new();
    public void Record(TimedOperation op) { lock (_lock) _ops.Add(op); }
    /// <summary>
    /// Copies the list under the lock, so callers can enumerate while other threads record.
    /// </summary>
    public IReadOnlyList<TimedOperation> Operations { get { lock (_lock) return _ops.ToArray(); } }
    public IReadOnlyList<string> Names => Operations.Select(o => o.Operation).ToArray();
    public bool Contains(string operation) => Operations.Any(o => o.Operation == operation);
}

public sealed class NullTimingSink : ITimingSink
{
    public static readonly NullTimingSink Instance = new();
    public void Record(TimedOperation op) { }
}

public sealed class TimedExecutor
{
    private readonly ITimingSink _sink;
    public TimedExecutor(ITimingSink? sink = null) { _sink = sink ?? NullTimingSink.Instance; }

    public T Run<T>(string operation, Func<T> body)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try { return body(); }
        finally
        {
            sw.Stop();
            _sink.Record(new TimedOperation(operation, sw.Elapsed, Faixa(sw.Elapsed)));
            // Because this is in finally, a body that throws still gets timed and announced.
            Infra.SinalDeEscrita.Anunciar(operation);
        }
    }

    /// <summary>
    /// Wraps the action so it shares the timed path, returning a throwaway 0.
    /// </summary>
    public void Run(string operation, Action body) => Run<int>(operation, () => { body(); return 0; });

    /// <summary>
    /// For example, 5 ms gives "&lt;10ms", and exactly 1000 ms gives "&gt;=1s".
    /// </summary>
    private static string Faixa(TimeSpan t) => t.TotalMilliseconds switch
    {
        < 1 => "<1ms", < 10 => "<10ms", < 100 => "<100ms", < 1000 => "<1s", _ => ">=1s",
    };
}
