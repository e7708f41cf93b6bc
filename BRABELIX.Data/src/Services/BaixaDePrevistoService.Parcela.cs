using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;

namespace BRABELIX.Data.Services;

public sealed partial class BaixaDePrevistoService
{
    /// <summary>
    /// A baixa do compromisso que é parcela de contrato. A linha escolhida do extrato, ou a que já
    /// está lá com o valor exato, quita a parcela pela ligação (<see cref="LigarAoExtrato"/>); sem
    /// ela, o pagamento vira um lançamento da parcela (descrição do compromisso, que começa pelo
    /// contrato), a parcela fica paga por ele e, havendo bem, o custo ganha os componentes. O valor
    /// pago diferente da parcela passa por <see cref="ClassificarPagamento"/>: encargo do atraso ou
    /// desconto da antecipação; o que ela recusa não grava nada.
    /// </summary>
    private Lancamento BaixarParcelaPrevista(Previsto previsto, long contaId, long parcelaId,
        string? dataPagamentoIso, bool semPagamentoNoExtrato, decimal? confirmado, long? lancamentoDoExtrato)
    {
        var parcela = new ParcelaRepository(_conn).Obter(parcelaId)
            ?? throw new InvalidOperationException("A parcela deste compromisso não existe mais. Nada foi gravado.");
        if (parcela.Pago)
            throw new InvalidOperationException($"A parcela {parcela.Numero} já está paga: nada foi gravado.");
        if (lancamentoDoExtrato is { } escolhida)
            return LigarAoExtrato(previsto.Id, escolhida);

        var contrato = new ContratoFinanciamentoRepository(_conn).Obter(parcela.ContratoId)
            ?? throw new InvalidOperationException("O contrato desta parcela não existe mais. Nada foi gravado.");
        var data = dataPagamentoIso ?? previsto.Data;
        if (!DataCalendario.EhValida(data))
            throw new InvalidOperationException($"A data do pagamento ({data}) não é um dia do calendário. Nada foi gravado.");

        var pago = confirmado ?? parcela.Valor;
        var classe = ClassificarPagamento(parcela, contrato, pago, data);
        UltimaClassificacao = classe;
        if (classe.Recusa is { } recusa) throw new InvalidOperationException(recusa);

        // O pagamento que já está no extrato com o valor exato é ligado, não repetido; linhas
        // parecidas voltam para a pessoa escolher.
        if (!semPagamentoNoExtrato)
        {
            var casador = new CasamentoDeCompromisso(_conn);
            if (casador.CandidatoNoExtrato(contaId, data, -pago) is { } exata)
                return LigarAoExtrato(previsto.Id, exata);
            var sugestoes = casador.CandidatosParaLigar(contaId, data, -pago);
            if (sugestoes.Count > 0) throw new PagamentoTalvezNoExtratoException(previsto, sugestoes);
        }

        // Com bem, o custo recebe a parcela decomposta: a entrada inteira, ou amortização, juros
        // (menos o desconto), seguro e taxa, e o encargo do atraso como multa.
        var componentes = new List<(string Tipo, decimal Valor)>();
        if (contrato.BemId is not null)
        {
            if (parcela.Numero == 0) componentes.Add((TiposComponenteCusto.Entrada, pago));
            else
            {
                var split = new FinanciamentoService(_conn).Decompor(contrato, parcela);
                componentes.Add((TiposComponenteCusto.Amortizacao, split.Amortizacao));
                componentes.Add((TiposComponenteCusto.Juros, split.Juros - classe.Desconto));
                componentes.Add((TiposComponenteCusto.Seguro, split.SeguroTaxa));
                componentes.Add((TiposComponenteCusto.Multa, classe.Encargo));
            }
        }

        // A imagem do cronograma antes da baixa, só para o pagamento extraordinário (acima do prazo)
        // re-amortizar o saldo.
        var parcelasAntes = parcela.Numero > contrato.ParcelasTotal ? new ParcelaRepository(_conn).DoContrato(contrato.Id) : null;
        using var tx = _conn.BeginTransaction();
        try
        {
            var l = _lanc.Inserir(Lancamento.Novo(contaId, data, -pago, previsto.CategoriaId,
                previsto.Descricao ?? $"{contrato.Descricao} — parcela {parcela.Numero.ToString(CultureInfo.InvariantCulture)}")
                with { ParcelaId = parcelaId }, tx);
            new BaixaParcelaRepository(_conn).Baixar(parcelaId, contrato.BemId, contrato.Id, l.Id, data, componentes, tx);
            _conn.Execute("UPDATE previsto SET valor=@v WHERE id=@id AND baixado_lancamento_id IS NULL",
                new { v = -pago, id = previsto.Id }, transaction: tx);
            _prev.Baixar(previsto.Id, l.Id, tx);
            // O pagamento extraordinário (acima do prazo) re-amortiza o saldo nas parcelas abertas, com
            // o efeito escolhido, ou encerra o contrato que ficou sem saldo.
            if (parcelasAntes is not null)
                new FinanciamentoService(_conn).RecalcularAposBalao(contrato, parcelasAntes, parcela, tx, data, ReduzirPrazoNaAmortizacaoExtra);
            tx.Commit();
            return l;
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }
}
