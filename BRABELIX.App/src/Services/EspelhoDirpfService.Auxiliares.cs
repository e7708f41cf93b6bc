/*
 * Builds the reais values and explanatory notes behind declaration lines, plus small predicate
 * holders used to filter positions, operations and saved apurações by the people in the service's
 * `_escopo`. The nested `bnr` caches foreign tax deductions per person and converts
 * foreign-currency balances to reais, either by the Bacen selling rate or by the weighted cost in
 * reais. `FracaoDaPosicao` and `QuantidadeDaPosicao` work together: `Fracao` builds a
 * `QuantidadeDaPosicao` that calls back into `FracaoDaPosicao.posicoes` for each quantity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dapper;
using BRABELIX.Data;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Motores;

namespace BRABELIX.App.Services;

/// <summary>
/// O valor de cada linha do sistema, alinhado ao código da Receita.
/// </summary>
public sealed partial class EspelhoDirpfService
{
    // As deduções do imposto pago no exterior, por aplicação, carregadas uma
    // vez por pessoa; e o saldo em moeda estrangeira levado a reais.
    private sealed partial class bnr
    {
        /// <summary>
        /// Loads a person's deductions on first use and caches them, so later calls for the same
        /// person hit no database; it returns null when that application has no deduction.
        /// </summary>
        internal DeducaoExterior DeducaoDa(long appId, long? pessoa)
        {
            if (!deducoes.TryGetValue(pessoa ?? -1L, out var porConta))
            {
                // An ArgumentException, which ToDictionary also throws on a repeated application
                // id, leaves an empty map for this person instead of failing the whole line.
                try { porConta = new ApuracaoExteriorService(shw._conn).DeducoesDoAno(ano, pessoa).ToDictionary(x => x.Item1, x => x.Item2); }
                catch (ArgumentException) { porConta = new Dictionary<long, DeducaoExterior>(); }
                // The empty map is cached too, so a failed load is not retried for this person.
                deducoes[pessoa ?? -1L] = porConta;
            }
            return porConta.TryGetValue(appId, out var ded) ? ded : null;
        }

        internal string ObservacaoDaDeducao(long appId, long? pessoa)
        {
            var ded = DeducaoDa(appId, pessoa);
            // With no deduction, the note still shows both amounts as zero.
            if (ded == null) return $" · Aplicação Financeira (R$) de {ano}: Rendimento ou Perda 0,00 · Imposto pago no Exterior 0,00";
            // The ceiling explanation is appended only when foreign tax was paid, i.e.
            // `ImpostoPagoBrl` is above zero.
            return $" · Aplicação Financeira (R$) de {ano}: Rendimento ou Perda {ded.RendimentoBrl.ToString("N2", Br)}"
                 + $" · Imposto pago no Exterior {ded.ImpostoPagoBrl.ToString("N2", Br)}"
                 + (ded.ImpostoPagoBrl > 0
                    ? $" (pela cotação de compra do dia do pagamento, já sem os estornos) · deduzível {ded.Deduzivel.ToString("N2", Br)}: o teto é {ded.Teto.ToString("N2", Br)}, o menor entre 15 % do "
                      + $"rendimento da aplicação ({ded.TetoQuinze.ToString("N2", Br)}) e a diferença do imposto com e sem ele ({ded.TetoComESem.ToString("N2", Br)}); o de uma aplicação não deduz o "
                      + "de outra e o que sobra não passa a outro ano (Ajuda do IRPF 2026, p. 222; os EUA dispensam a prova de reciprocidade, p. 135)"
                    : "");
        }

        /// <summary>
        /// Returns the balance unchanged with an empty note for a domestic account, and null when
        /// no rate is found up to the date. Otherwise it multiplies by the rate and rounds to
        /// cents, halves away from zero, e.g. 1,234.56 × 5.1234 = 6,325.144704, giving 6,325.14.
        /// </summary>
        internal (decimal, string)? PelaPtax(decimal saldo, string dataIso, ref ContaDoSaldo origem)
        {
            if (!origem.emMoedaEstrangeira) return (saldo, "");
            // A zero balance needs no rate, so a missing quote cannot turn it into null.
            if (saldo == 0m) return (0m, "");
            var ponto = shw.PtaxVendaAte(origem.conta.Moeda, dataIso);
            if (ponto == null) return null;
            var (cotacao, dataCotacao, fonte) = ponto.Value;
            return (Math.Round(saldo * cotacao, 2, MidpointRounding.AwayFromZero),
                    $"{saldo.ToString("N2", Br)} {origem.conta.Moeda} × {cotacao.ToString("0.0000", Br)} (cotação de fechamento para venda do Bacen de "
                    + $"{BRABELIX.Vocabulario.DataDoDominio.ParaTela(dataCotacao)}"
                    + (dataCotacao != dataIso ? $", o último dia com cotação até {BRABELIX.Vocabulario.DataDoDominio.ParaTela(dataIso)}" : "")
                    + $" · fonte {fonte})");
        }

        /// <summary>
        /// The reais value is the account's weighted cost from `CustoPonderadoNaMoeda`, not saldo
        /// times a rate; saldo serves only the zero check and the note. Null means no cost position
        /// could be computed.
        /// </summary>
        internal (decimal, string)? PeloCustoEmReais(decimal saldo, string dataIso, ref ContaDoSaldo origem)
        {
            if (saldo == 0m) return (0m, "");
            var posicao = shw.CustoPonderadoNaMoeda(origem.conta.Id, origem.conta.Moeda, dataIso);
            if (posicao == null) return null;
            var (emMoeda, semCusto) = posicao.Value;
            return (emMoeda,
                $"{saldo.ToString("N2", Br)} {origem.conta.Moeda} pelo custo em reais"
                + (origem.especie
                    ? " (custo médio ponderado: cada entrada pela cotação de venda do Bacen do dia; Ajuda do IRPF 2026, p. 220)"
                    : " (ajustado a cada aplicação e resgate: cada entrada, os juros creditados também, pela cotação de venda do Bacen do dia; Ajuda do IRPF 2026, p. 222)")
                + (semCusto ? " · o saldo de abertura pelo valor declarado em reais" : ""));
        }
    }

    // Renda variável no corte por pessoa.
    private sealed class OperacoesRvDoAtivo
    {
        public BRABELIX.Data.Domain.Ativo ativo;
        public EspelhoDirpfService.bnr contexto;

        /// <summary>
        /// True when at least one variable-income operation for this asset exists up to
        /// `contexto.corte` for the person.
        /// </summary>
        internal bool TemAteCorte(long pessoa) =>
            contexto.opsRv.AteCorte(ativo.Id, contexto.corte, pessoa).Count > 0;
    }

    // Cripto no corte por pessoa: o ExecuteScalar confirma de cada titular,
    // sem materializar a lista.
    private sealed class OperacoesCriptoDoAtivo
    {
        public long idCripto;
        public EspelhoDirpfService.bnr contexto;

        /// <summary>
        /// Counts in SQL and only compares with zero, so no operation rows are loaded.
        /// </summary>
        internal bool TemAteCorte(long d) => Dapper.SqlMapper.ExecuteScalar<long>(contexto.shw._conn,
            "SELECT count(*) FROM cripto_operacao WHERE cripto_ativo_id=@id AND data<=@corte AND pessoa_id=@d",
            new { id = idCripto, corte = contexto.corte, d }) > 0;
    }

    // A parte da posição que pertence às pessoas do escopo. A casa, ou o que
    // entra sem dono, vale a posição inteira (1).
    private sealed class FracaoDaPosicao
    {
        public EspelhoDirpfService servico;
        public PosicaoService posicoes;
        public CultureInfo pt;
        public Func<decimal?, string> formataPercentual;
        public Func<(string, string, decimal, decimal, long?), bool> noEscopo;

        /// <summary>
        /// Whole-household or owner-less scope always counts as holding. Otherwise one person with
        /// a positive quantity is enough; a `PosicaoInsuficienteException` for a person just moves
        /// on to the next.
        /// </summary>
        internal bool TemPosicao(long ativoId, string data)
        {
            if (servico._escopo.EhDaCasa || servico._escopo.SemDonoEntra) return true;
            foreach (var pessoa in servico._escopo.Pessoas)
            {
                try
                {
                    if (posicoes.Posicao(ativoId, data, pessoa, null).Quantidade > 0m) return true;
                }
                catch (PosicaoInsuficienteException)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// The share is the scope people's quantity over the quantity asked with no person, capped
        /// at 1. For example, a total of 100 with people holding 30 and 20 gives 0.5. When the
        /// total is not positive, any holding by the people gives 1, else 0.
        /// </summary>
        internal decimal Fracao(long ativoId, string data)
        {
            var posicao = new QuantidadeDaPosicao { escopo = this, ativoId = ativoId, data = data };
            if (servico._escopo.EhDaCasa || servico._escopo.SemDonoEntra) return 1m;
            var total = posicao.Quantidade(null);
            var dosTitulares = servico._escopo.Pessoas.Sum(p => posicao.QuantidadeDa(p));
            if (total > 0m) return Math.Min(1m, dosTitulares / total);
            return dosTitulares > 0m ? 1m : 0m;
        }

        /// <summary>
        /// Item1 is read as the asset id and Item3 as the date.
        /// </summary>
        internal bool TemPosicaoNaData((long, string, string, string, string) x) =>
            TemPosicao(x.Item1, x.Item3);

        internal ((long, string, string, string, string), decimal) ComFracao((long, string, string, string, string) x) =>
            (x, Fracao(x.Item1, x.Item3));

        /// <summary>
        /// Uses one optional decimal in culture `pt`, so 0.1234 becomes 12.3 followed by %.
        /// </summary>
        internal string Percentual(decimal? valor) =>
            (valor.Value * 100m).ToString("0.#", pt) + "%";

        /// <summary>
        /// Item5 is the owner checked against the scope; `DentroDoEscopo` is its exact negation.
        /// </summary>
        internal bool ForaDoEscopo((string, string, decimal, decimal, long?) x) =>
            !servico._escopo.Inclui(x.Item5);

        internal bool DentroDoEscopo((string, string, decimal, decimal, long?) x) =>
            servico._escopo.Inclui(x.Item5);

        /// <summary>
        /// The line is kept or dropped by the owner of its account, looked up through
        /// `DonoDaConta`.
        /// </summary>
        internal bool DaContaNoEscopo(RemuneracaoDoDoador l) =>
            servico._escopo.Inclui(servico.DonoDaConta(l.ContaId));
    }

    private sealed class QuantidadeDaPosicao
    {
        public long ativoId;
        public string data;
        public FracaoDaPosicao escopo;

        /// <summary>
        /// Any `PosicaoInsuficienteException` counts as zero quantity, so `Fracao` never fails on
        /// it.
        /// </summary>
        internal decimal Quantidade(long? pessoa)
        {
            try
            {
                return escopo.posicoes.Posicao(ativoId, data, pessoa, null).Quantidade;
            }
            catch (PosicaoInsuficienteException)
            {
                return 0m;
            }
        }

        internal decimal QuantidadeDa(long pessoa) => Quantidade(pessoa);
    }

    // Filtros das apurações salvas: pelo motor, pela declaração e pelas
    // pessoas do escopo.
    private sealed class FiltroDeApuracoes
    {
        public string motor;
        public long? declaracaoId;
        public EspelhoDirpfService servico;

        /// <summary>
        /// Each pair is complementary: an apuração with no declaration counts as belonging to this
        /// one, and one with no person counts as in scope.
        /// </summary>
        internal bool DoMotor(Apuracao a) => a.Motor == motor;

        internal bool DeOutraDeclaracao(Apuracao a) =>
            a.DeclaracaoId.HasValue && a.DeclaracaoId != declaracaoId;

        internal bool DestaDeclaracao(Apuracao a) =>
            !a.DeclaracaoId.HasValue || a.DeclaracaoId == declaracaoId;

        internal bool DePessoaForaDoEscopo(Apuracao a) =>
            a.PessoaId.HasValue && !servico._escopo.Inclui(a.PessoaId);

        internal bool DoEscopo(Apuracao a) =>
            !a.PessoaId.HasValue || servico._escopo.Inclui(a.PessoaId);
    }

    /// <summary>
    /// Applies the same motor, declaration and scope rules as `FiltroDeApuracoes`.
    /// </summary>
    private sealed class FiltroDeApuracoesDoEspelho
    {
        public string motor;
        public long? declaracaoId;
        public EspelhoDirpfService servico;

        internal bool DoMotor(Apuracao a) => a.Motor == motor;

        internal bool DeOutraDeclaracao(Apuracao a) =>
            a.DeclaracaoId.HasValue && a.DeclaracaoId != declaracaoId;

        internal bool DestaDeclaracao(Apuracao a) =>
            !a.DeclaracaoId.HasValue || a.DeclaracaoId == declaracaoId;

        internal bool DePessoaForaDoEscopo(Apuracao a) =>
            a.PessoaId.HasValue && !servico._escopo.Inclui(a.PessoaId);

        internal bool DoEscopo(Apuracao a) =>
            !a.PessoaId.HasValue || servico._escopo.Inclui(a.PessoaId);
    }

    // As doações em que o bem foi trocado, e o bem doado.
    private struct TrocasDoBem
    {
        public List<BRABELIX.Data.Repositories.Doacao> trocas;
        /// <summary>
        /// Holds the donated asset as an id and two strings, paired with the donations that swapped
        /// it.
        /// </summary>
        public (long, string, string) doBem;
    }

    private struct AplicacaoDoSaldo
    {
        public BRABELIX.Data.Domain.AplicacaoFinanceira aplicacao;
    }

    // A conta de um saldo: se está em moeda estrangeira e se é espécie.
    private struct ContaDoSaldo
    {
        /// <summary>
        /// `emMoedaEstrangeira` decides whether `PelaPtax` converts, and `especie` selects the note
        /// text in `PeloCustoEmReais`.
        /// </summary>
        public bool emMoedaEstrangeira;
        public BRABELIX.Data.Domain.Conta conta;
        public bool especie;
    }
}
