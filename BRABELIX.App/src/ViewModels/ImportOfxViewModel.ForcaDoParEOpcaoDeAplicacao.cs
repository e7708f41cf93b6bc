using Avalonia.Platform.Storage;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Import.Ofx;
using BRABELIX.Import.Pipeline;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

public sealed partial class ImportOfxViewModel : ViewModelBase
{
    /// <summary>
    /// Values are fixed from 0 upward; code that stores or compares them as numbers depends on
    /// Plena = 0, SemUnir = 1, Fora = 2.
    /// </summary>
    public enum ForcaDoPar
    {
        Plena = 0,
        SemUnir = 1,
        Fora = 2,
    }
}

/// <summary>Uma aplicação que o utilizador ligou e que o extrato continua trazendo.</summary>
public sealed record OpcaoDeAplicacao(long Id, string Rotulo, string? NomeNova = null)
{
    /// <summary>Uma aplicação nova — criada aqui, na própria ImportOFX. Guarda o que ela é.</summary>
    public bool Criar => Id < 0;

    /// <summary>
    /// Returns the label so a list or combo box that shows the record as text displays Rotulo
    /// rather than the generated record text with every field.
    /// </summary>
    public override string ToString() => Rotulo;
}
