using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;
namespace BRABELIX.App.Services;
/// <summary>Registra a venda de um bem ou direito do cadastro por código. Quando não é informado, o custo de aquisição é a situação de 31/12 do ano anterior.</summary>
public sealed class VendaDoBemPorCodigo
{
    private readonly SqliteConnection _conn;
    public VendaDoBemPorCodigo(SqliteConnection conn) => _conn = conn;
    /// <summary>Os códigos 06.02 e 99.07 não têm venda: a saída deles não é uma alienação.</summary>
    public static bool SaidaNaoEAlienacao(string grupoECodigo) => grupoECodigo is "06.02" or "99.07";
    /// <summary>Ação do código 03.01 ainda sem classificação ou já classificada como de balcão.</summary>
    public static bool PodeSerAcaoDeBalcao(BemPorCodigo item) => item.GrupoCodigo == "03.01" && (item.Classificacao is null or "balcao");
    /// <summary>O grupo do bem avulso: participação para os códigos do grupo 03, móvel para os demais.</summary>
    public static string GrupoDaCasa(string grupoECodigo) => grupoECodigo.StartsWith("03.", StringComparison.Ordinal) ? "participacao" : "movel";
    /// <summary>Registra a venda: cria o bem avulso com o custo declarado, encerra-o pelo valor da venda e anota a saída no código. Recusas antes de gravar: bem já vendido, código sem venda possível, venda futura ou anterior à aquisição, valor não positivo, e custo negativo ou sem a situação do ano anterior nem valor informado.</summary>
    public long Vender(long itemId, string dataVendaIso, decimal valorVenda, string dataAquisicaoIso, decimal? custoInformado, string hojeIso, bool acoesDeBalcao = false)
    {
        var reps = new BemPorCodigoRepository(_conn);
        var item = reps.Obter(itemId) ?? throw new InvalidOperationException("O bem ou direito não está mais no cadastro por código: nada foi gravado.");
        if (item.DataSaida != null)
            throw new InvalidOperationException($"«{item.Discriminacao}» já foi vendido em {DataDoDominio.ParaTela(item.DataSaida)}: nada foi gravado.");
        if (SaidaNaoEAlienacao(item.GrupoCodigo))
            throw new InvalidOperationException($"A saída do código {item.GrupoCodigo} não é venda (é o saque do saldo ou o recebimento do crédito): informe a situação 0,00 em 31/12 do ano. Nada foi gravado.");
        // Ordinal comparison of ISO dates matches chronological order only when both strings use
        // the same yyyy-MM-dd layout.
        if (string.CompareOrdinal(dataVendaIso, hojeIso) > 0)
            throw new InvalidOperationException($"{DataDoDominio.ParaTela(dataVendaIso)} é uma data futura, e a venda registra o que já aconteceu. Nada foi gravado.");
        if (string.CompareOrdinal(dataVendaIso, dataAquisicaoIso) < 0)
            throw new InvalidOperationException("A venda é anterior à aquisição: confira as datas. Nada foi gravado.");
        if (valorVenda <= 0)
            throw new InvalidOperationException("O valor da venda precisa ser maior que zero. Nada foi gravado.");
        // The year comes from the first four characters of the sale date, so "2024-05-10" gives
        // 2024 and the cost is looked up at 31/12/2023.
        var anoVenda = int.Parse(dataVendaIso[..4], CultureInfo.InvariantCulture);
        // An informed cost, even 0, takes precedence; the prior-year balance is used only when
        // none is given, and the sale is refused when neither exists.
        var custo = custoInformado ?? BemPorCodigoRepository.SituacaoMaisRecente(reps.Situacoes(), itemId, anoVenda - 1)
            ?? throw new InvalidOperationException($"Sem a situação de 31/12/{anoVenda - 1} (o custo declarado), informe o custo de aquisição. Nada foi gravado.");
        if (custo < 0) throw new InvalidOperationException("O custo não pode ser negativo. Nada foi gravado.");
        var btr = new BemRepository(_conn);
        // The description is cut to its first 120 characters for the standalone asset; the coded
        // item keeps the full text.
        var bem = btr.Inserir(Bem.Novo(item.Discriminacao.Length > 120 ? item.Discriminacao[..120] : item.Discriminacao, dataAquisicaoIso, GrupoDaCasa(item.GrupoCodigo), item.PessoaId));
        // This links the new asset back to the coded item and carries over its code and country,
        // which the constructor does not take.
        _conn.Execute("UPDATE bem SET grupo_codigo=@gc, pais=@pais, por_codigo_id=@itemId WHERE id=@id", new { gc = item.GrupoCodigo, pais = item.Pais, itemId, id = bem.Id });
        // A zero cost records no acquisition component at all.
        if (custo > 0)
            new BemComponenteRepository(_conn).Inserir(BemComponente.Novo(bem.Id, "custo_aquisicao", dataAquisicaoIso, custo, null, null));
        btr.Encerrar(bem.Id, dataVendaIso, valorVenda, "vendido");
        // The exit is recorded after closing the asset, and it is what later rejects a second sale
        // of the same item.
        reps.RegistrarSaida(itemId, dataVendaIso, bem.Id);
        // Classification is set only when it is still empty or already "balcao", so another
        // existing classification is never overwritten.
        if (acoesDeBalcao && PodeSerAcaoDeBalcao(item)) reps.DefinirClassificacao(itemId, "balcao", item.Regime);
        return bem.Id;
    }
}
