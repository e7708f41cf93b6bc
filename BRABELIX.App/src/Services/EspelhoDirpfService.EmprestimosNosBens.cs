using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Dapper;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

public sealed partial class EspelhoDirpfService
{
    /// <summary>Empréstimos concedidos com saldo em 31/12 do ano ou do ano
    /// anterior viram linhas de bens. Quando a importação gravou um código de
    /// bens, a linha vai para esse grupo/código; senão, para o Grupo 05 /
    /// Código 01, com o documento do devedor quando houver.</summary>
    private void EmprestimosConcedidosNosBens(int ano, List<LinhaFicha> linhas)
    {
        var fim = $"{ano:D4}-12-31";
        var inicio = $"{ano - 1:D4}-12-31";
        var svc = new EmprestimoConcedidoService(_conn);
        var guardados = new Dictionary<long, (string Grupo, string? Pais)>();
        // Starts as an empty map so that a database without the group_codigo column sends every
        // loan to Group 05 / Code 01.
        try
        {
            guardados = _conn.Query<(long Id, string Grupo, string? Pais)>(
                "SELECT id, grupo_codigo, pais FROM emprestimo_concedido " +
                "WHERE grupo_codigo IS NOT NULL")
                .ToDictionary(x => x.Id, x => (x.Grupo, x.Pais));
        }
        catch (SqliteException)
        {
            // banco sem a coluna: tudo vai para o Grupo 05 / Código 01
        }
        foreach (var p in svc.Ativos().Where(e => _escopo.Inclui(e.PessoaId)))
        {
            var s = svc.SaldoEm(p, fim);
            var sAnterior = svc.SaldoEm(p, inicio);
            // A loan is skipped only when both the year-end and the prior-year balance are zero or
            // missing; a loan paid off during the year still yields a line showing zero now and
            // its prior balance.
            if (s.GetValueOrDefault() == 0 && sAnterior.GetValueOrDefault() == 0) continue;
            var bem = _escopo.EhDependente(p.PessoaId)
                ? "Bem pertencente a: dependente " + NomeDa(p.PessoaId)
                : "Bem pertencente a: titular";
            // An imported group code takes precedence only when the helper parses it; an
            // unparseable code falls through to Group 05 / Code 01.
            if (guardados.TryGetValue(p.Id, out var g) && CodigoDeBensDaAjuda.Ler(g.Grupo) is { } cod)
            {
                // o código de bens gravado na importação decide grupo e código
                var vaQuadro = QuadroDoAtivoNoExterior(ano, "emprestimo_concedido", p.Id, comLocalizacao: true);
                // The country stored on the loan is shown only when no foreign investment is
                // linked, since the investment block already carries its own location; only
                // three-letter codes are used, and an unlabelled code is shown as is.
                var local = vaQuadro.Length == 0 && g.Pais is { Length: 3 } pc
                    ? " · Localização: " + (Paises.Rotulo(pc) ?? pc) : "";
                linhas.Add(new LinhaFicha(
                    p.Descricao, s.GetValueOrDefault(),
                    $"Grupo {cod.Item1} · Código {cod.Item2} · {cod.Item3} · {bem} · " +
                    $"o saldo de {DataDoDominio.ParaTela(p.SaldoEm)} menos os recebimentos " +
                    "registrados até 31/12 (cada recebimento baixa o saldo pelo valor inteiro)" +
                    local + vaQuadro,
                    sAnterior, true));
                continue;
            }
            // Computed before the document lookup because its emptiness decides whether the Brazil
            // location and the missing-document notice are added.
            var vaLQ = QuadroDoAtivoNoExterior(ano, "emprestimo_concedido", p.Id, comLocalizacao: true);
            // o documento do devedor: o informado no empréstimo ou o da pessoa ligada
            var doc = DocumentoDoDevedor(
                _conn.ExecuteScalar<string?>(
                    "SELECT COALESCE(NULLIF(ec.devedor_cpf,''), p.cpf, p.cnpj) FROM emprestimo_concedido ec " +
                    "LEFT JOIN pessoa p ON p.id = ec.devedor_pessoa_id WHERE ec.id=@id", new { id = p.Id }));
            linhas.Add(new LinhaFicha(
                ImportDecService.EmprestimoConcedidoA(p.Devedor), s.GetValueOrDefault(),
                $"Grupo 05 · Código 01 · Empréstimos concedidos · {bem} · " +
                $"o saldo de {DataDoDominio.ParaTela(p.SaldoEm)} menos os recebimentos " +
                $"registrados até 31/12 (cada recebimento baixa o saldo pelo valor inteiro)" +
                (vaLQ.Length == 0 ? " · Localização: 105 – Brasil" : "") +
                (doc != null ? " · " + doc :
                 vaLQ.Length == 0 ? " · CPF ou CNPJ do devedor: o BRABELIX não o tem (informe-o na declaração)" : "")
                + vaLQ,
                sAnterior, true));
        }
    }

    /// <summary>Quadro da aplicação financeira no exterior ligada ao ativo:
    /// localização (opcional), rendimento e imposto pago no exterior do ano.
    /// Sem aplicação ligada, devolve texto vazio.</summary>
    private string QuadroDoAtivoNoExterior(
        int ano, string ativoTipo, long ativoId, bool comLocalizacao = false)
    {
        // a aplicação no exterior ligada ao ativo; sem ela, sem nada
        var appId = new BRABELIX.Data.Repositories.AplicacaoExteriorRepository(_conn)
            .DoAtivo(ativoTipo, ativoId);
        // An empty string, not null, lets callers test Length == 0 to mean "not a foreign
        // investment".
        if (appId is null) return "";
        // rendimento e imposto pago no exterior, da apuração do ano
        decimal rend = 0, impExt = 0;
        try
        {
            var d = new ApuracaoExteriorService(_conn).DeducoesDoAno(ano)
                .FirstOrDefault(x => x.Item1 == appId.Value).Item2;
            // A default tuple gives a null record here, so an investment with no entry for the
            // year leaves income and tax at zero.
            if (d is not null) { rend = d.RendimentoBrl; impExt = d.ImpostoPagoBrl; }
        }
        catch (ArgumentException) { /* aplicação sem apuração neste ano */ }
        var pais = comLocalizacao
            ? DividendoDoExterior.PaisParaTela(
                _conn.ExecuteScalar<string?>("SELECT pais FROM aplicacao_exterior WHERE id=@appId",
                                             new { appId = appId.Value }))
            : null;
        // With comLocalizacao set and no country stored, the text asks for the debtor's country
        // instead of defaulting to Brazil.
        return (comLocalizacao
            ? " · Localização: " + (pais ?? "o país do devedor — informe-o (não é 105 – Brasil)")
            : "")
            + " · é aplicação financeira no exterior (Ajuda do IRPF 2026, p. 221): o rendimento e o imposto pago lá fora entram por IRPF › Bens e renda no exterior" + $" · Aplicação Financeira (R$) de {ano}: Rendimento ou Perda {rend.ToString("N2", Br)} · Imposto pago no Exterior {impExt.ToString("N2", Br)}";
    }
}
