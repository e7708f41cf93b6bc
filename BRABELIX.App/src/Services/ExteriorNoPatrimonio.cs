using System.Runtime.CompilerServices;
using BRABELIX.Data;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Motores;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// A asa do exterior na foto da carteira: o papel estrangeiro que
/// era mostra de outra casa entra na conta como qualquer outra asa.
/// </summary>
/// <remarks>
/// A foto é a da família inteira, e cada posição leva o nº da pessoa dona da
/// aplicação.
/// </remarks>
public static class ExteriorNoPatrimonio
{
    /// <summary>
    /// Liga a avaliação do patrimônio ao exterior: o assembly do exterior
    /// continua ignorando o do patrimônio e o App, que já enxerga os dois, é
    /// quem os liga.
    /// </summary>
    /// <remarks>
    /// O ModuleInitializer existe para a conta valer sem ninguém lembrar de
    /// chamar Registrar: roda uma vez, quando o módulo é carregado. O
    /// Registrar segue público para quem quiser reinstalar.
    /// </remarks>
    [ModuleInitializer]
    internal static void AoCarregar() => Registrar();

    /// <summary>
    /// An evaluator that is already installed is kept, so a second call, or a replacement set
    /// earlier, is not overwritten.
    /// </summary>
    public static void Registrar()
    {
        if (AvaliacaoDoExterior.Avaliador is null)
            AvaliacaoDoExterior.Avaliador = Avaliar;
    }

    /// <summary>
    /// dataCotacao goes straight through to Linhas, so the snapshot values holdings at that date,
    /// just as the drawing screen does.
    /// </summary>
    public static IReadOnlyList<PosicaoExteriorAvaliada> Avaliar(
        SqliteConnection conn, string corteIso, string dataCotacao)
    {
        // Os eventos moram na aplicação, não na linha da posição: o dono da
        // aplicação é quem assina cada posição.
        var dono = new AplicacaoExteriorRepository(conn).Listar()
            .ToDictionary(a => a.Id, a => a.PessoaId);
        // As regras do custo e da cotação moram em um lugar só, nas Linhas da
        // tela do exterior: aqui só se remonta o que o motor da lacuna espera.
        return ExteriorNaCarteira.Linhas(conn, corteIso, dataCotacao: dataCotacao)
            .Select(l => new PosicaoExteriorAvaliada(
                l.AplicacaoId, dono.GetValueOrDefault(l.AplicacaoId),
                l.Ticker, l.Nome, l.Moeda, l.Quantidade,
                l.MercadoBrl, l.Preco?.DataUsada, l.Falta, l.CustoBrl))
            .ToList();
    }
}
