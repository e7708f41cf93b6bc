using BRABELIX.Data;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.ViewModels;

// A conta de origem de um lançamento, o seu rótulo e, quando houver, a
// pergunta a fazer sobre ela.
public sealed record ImportacaoDaConta(
    long OrigemId,
    string Rotulo,
    string Pergunta = null)
{
    /// <summary>
    /// Both flags test Pergunta for null, so an empty string still counts as a question.
    /// </summary>
    public bool TemPergunta => Pergunta != null;
    public bool SemPergunta => Pergunta == null;
}
