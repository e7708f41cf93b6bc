/*
 * Runs the given undo action on the first Dispose only; clearing it afterwards makes repeated
 * disposals do nothing.
 */
using System;

namespace BRABELIX.Data.Infra;

public sealed class FimDaCadeia : IDisposable
{
    private Action? _desfazer;
    public FimDaCadeia(Action desfazer) => _desfazer = desfazer;
    public void Dispose()
    {
        _desfazer?.Invoke();
        _desfazer = null;
    }
}
