/*
 * Builds the choices shown for one investment that an institution reports through Open Finance:
 * where it can go, which one is suggested, why, and any warning. MontarDestinos has three paths.
 * Variable income picks an account to hold the position and an account the money came from. A
 * position not yet registered that is abroad, or that has no stated currency and is not in BRL, is
 * routed to the Exterior screen. Any other position is offered the declaration's copies, matching
 * wallet applications, a new registration, or "Não trazer". ContasDoDinheiro,
 * NomeDaContaDasAplicacoes and MovimentosDaInstituicaoAsync supply the accounts, the investment
 * account name and the paged movements that these choices and their import steps rely on; the two
 * commands hide and restore rows of the found-items tables.
 */
using System.Globalization;
using System.Linq.Expressions;
using Avalonia.Controls.Primitives;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Contracts;
using BRABELIX.Data;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

public sealed partial class OpenFinanceViewModel : ViewModelBase
{
    /// <summary>Tira da tabela o que o banco mandou e não é conta nem aplicação.
    /// Voltar é pelo botão dos itens ocultos.</summary>
    public RelayCommand<object> OcultarDaTabelaCommand => _cmdOcultarDaTabela ??=
        new RelayCommand<object>(linha => OcultarDaTabela(linha, true));

    /// <summary>
    /// Restores every hidden row of both found tables of one connection, accounts and investments
    /// alike, and clears each remembered hidden mark through OcultarDaTabela.
    /// </summary>
    public RelayCommand<ConexaoOfVM> MostrarOcultasCommand => _cmdMostrarOcultas ??=
        new RelayCommand<ConexaoOfVM>(item =>
        {
            // A null parameter does nothing.
            if (item is null) return;
            // A lista encolhe enquanto se percorre, por isto a cópia.
            foreach (var candidato in item.ContasEncontradas.Where(x => x.Oculta).Cast<object>()
                       .Concat(item.InvestimentosEncontrados.Where(x => x.Oculta)).ToList())
                OcultarDaTabela(candidato, oculta: false);
        });

    // ------------------------------------------------------------------
    //  A montagem do investimento: para onde ele vai e por que esse e não outro
    // ------------------------------------------------------------------

    private MontagemDoInvestimento MontarDestinos(ConexaoOfVM item, LinhaDoPainelVM l,
        InvestimentoOfVM inv, string moeda, long? pessoa)
    {
        // An account counts as this institution's when either its institution column or its own
        // name matches the connection's connector.
        bool DestaInstituicao((long Id, string Nome, string Tipo, string? Pessoa, string? Moeda, string? Instituicao) c)
            => MesmaInstituicao(c.Instituicao, item.Conector) || DaMesmaInstituicao(c.Nome, item.Conector);

        // These locals become the parts of MontagemDoInvestimento: the options, the preselected
        // option, the reason for it, a warning, and a line describing what the base already holds.
        var destinos = new List<DestinoDoInvestimento>();
        DestinoDoInvestimento? sugestao = null;
        string? porque = null;
        string? aviso = null;
        string? vozDaBase = null;

        // Used only on the last path, to match wallet applications by name.
        var nomeInst = CarteiraDoOpenFinance.NomeDaInstituicao(inv.Json);

        // A renda variável só entra por uma operação: a compra diz de onde saiu o
        // dinheiro. Aqui escolhe-se a conta que guarda a posição e a de onde o
        // dinheiro sai.
        if (inv.EhRendaVariavel)
        {
            // Cards and cash are excluded, and the order (brokerage, then abroad, then investment,
            // then the rest, each by name) matters: the suggestion below is simply the first
            // enabled option.
            var contas = _conn.Query<(long Id, string Nome, string Tipo, string? Pessoa, string? Moeda, string? Instituicao)>(
                "SELECT c.id, c.nome, c.tipo, p.nome, c.moeda, c.instituicao FROM conta c LEFT JOIN pessoa p ON p.id = c.pessoa_id "
              + "WHERE c.ativa=1 AND c.arquivada_em IS NULL AND c.tipo NOT IN ('cartao','dinheiro') "
              + "ORDER BY CASE c.tipo WHEN 'corretora' THEN 0 WHEN 'exterior' THEN 1 WHEN 'investimento' THEN 2 ELSE 3 END, c.nome")
                .ToList();
            // True when the found-accounts table has a visible account in this currency; that
            // account is then offered as a placeholder option without an id, resolved later
            // through ContaDaTabela.
            var pelaTabela = item.ContasEncontradas.Any(c => !c.Oculta && MesmaMoeda(c.Moeda, moeda));

            // Same currency and same institution: these accounts can receive the position.
            foreach (var conta in contas.Where(x => MesmaMoeda(x.Moeda, moeda) && DestaInstituicao(x)))
                destinos.Add(new DestinoDoInvestimento(
                    $"Na conta «{conta.Nome}» · {MoedaNormal(conta.Moeda)}{SufixoDeQuem(conta.Pessoa)}", null)
                {
                    ContaId = conta.Id, Nota = "a posição fica nesta conta da instituição",
                });
            if (pelaTabela)
                destinos.Add(new DestinoDoInvestimento(
                    "Na conta " + EmMoeda(moeda) + " desta instituição que a tabela liga acima", null)
                {
                    PelaTabela = true, Nota = "a conta da seção Contas, depois do botão",
                });
            // Institution accounts in another currency are listed, but disabled, so the person
            // sees why they cannot be chosen.
            foreach (var conta in contas.Where(x => !MesmaMoeda(x.Moeda, moeda) && DestaInstituicao(x)))
                destinos.Add(new DestinoDoInvestimento($"«{conta.Nome}» · {MoedaNormal(conta.Moeda)}", null)
                {
                    ContaId = conta.Id, Habilitada = false, Nota = "em outra moeda: não pode receber",
                });
            destinos.Add(new DestinoDoInvestimento("Não trazer", null, false, false, true)
            {
                Nota = "fica de fora; dá para trazer depois, por esta mesma tela",
            });

            // With a brokerage account and a checking account of the institution both in BRL, the
            // brokerage one is suggested because the query sorts it first; with none, the table
            // placeholder is suggested; with neither, the warning is set instead.
            sugestao = destinos.FirstOrDefault(o => o.Habilitada && !o.NaoTrazer);
            if (sugestao is not null)
                porque = sugestao.PelaTabela
                    ? "a conta desta instituição nesta moeda que a tabela liga"
                    : "a conta desta instituição nesta moeda";
            else
                aviso = "Nenhuma conta desta instituição " + EmMoeda(moeda)
                      + " pode guardar a posição: ligue ou crie a conta na seção Contas, ou escolha «Não trazer».";

            // De onde sai o dinheiro: as contas nesta moeda, as desta instituição primeiro.
            var origens = new List<DestinoDoInvestimento>();
            // Every account in this currency can be the source of the money; OrderBy is stable, so
            // within each group the query's type order survives.
            foreach (var conta in contas.Where(x => MesmaMoeda(x.Moeda, moeda)).OrderBy(x => DestaInstituicao(x) ? 0 : 1))
                origens.Add(new DestinoDoInvestimento(
                    $"«{conta.Nome}» · {MoedaNormal(conta.Moeda)}{SufixoDeQuem(conta.Pessoa)}", null)
                {
                    ContaId = conta.Id, Nota = DestaInstituicao(conta) ? "desta instituição" : "de outra instituição",
                });
            // The table placeholder goes to the very top of the source list.
            if (pelaTabela)
                origens.Insert(0, new DestinoDoInvestimento(
                    "A conta " + EmMoeda(moeda) + " desta instituição que a tabela liga acima", null)
                { PelaTabela = true });
            // The default source is the first with a real id from this institution, even though
            // the placeholder sits above it; only without such an account does the placeholder
            // become the default.
            var origemPadrao = origens.FirstOrDefault(d => d.ContaId is { } id
                                   && contas.Any(x => x.Id == id && DestaInstituicao(x)))
                ?? origens.FirstOrDefault(d => d.PelaTabela);

            // The quantity shows only when non-zero, in pt-BR digits with up to eight decimals:
            // 12.5 becomes " · 12,5 unidades".
            var unidades = inv.Quantidade is { } qtd && qtd != 0m
                ? " · " + qtd.ToString("0.########", CultureInfo.GetCultureInfo("pt-BR")) + " unidades"
                : "";
            vozDaBase = "Renda variável" + unidades + " · entra pelas operações (a compra diz de onde saiu o dinheiro)";
            // On this path the sources and their default fill the last slots and no investment
            // account name is passed.
            return new MontagemDoInvestimento(destinos, sugestao, porque, aviso, null, vozDaBase,
                origens, origemPadrao, false);
        }

        // Only a position not yet registered takes this path: one placed abroad, or one with no
        // stated currency whose currency is not BRL.
        if (inv.AlvoId is null && (CarteiraDoOpenFinance.Lugar(inv.Json).Lugar == "exterior"
            || !CarteiraDoOpenFinance.MoedaInformada(inv.Json) && !MesmaMoeda(moeda, "BRL")))
        {
            // Uma posição no exterior pode ser ligada ao que já foi digitado na
            // tela Exterior, para não nascer em dobro.
            var ex = Carteira.AplicacoesNoExterior(inv.Json, moeda, pessoa);
            // Each application already typed on the Exterior screen can absorb this position, so
            // it is not entered twice.
            foreach (var a in ex)
                destinos.Add(new DestinoDoInvestimento($"Ligar a «{a.Nome}» (no exterior)", null)
                {
                    ExteriorId = a.Id,
                    Nota = "a aplicação da tela Exterior; o que já foi digitado nela não entra de novo",
                });
            // Kept apart because it is the fallback suggestion when no single match exists.
            var novo = new DestinoDoInvestimento("Registrar no exterior", null)
            {
                NoExterior = true,
                Nota = "IRPF › Bens e renda no exterior, com a PTAX de cada data",
            };
            destinos.Add(novo);
            destinos.Add(new DestinoDoInvestimento("Não trazer", null, false, false, true)
            {
                Nota = "fica de fora; dá para trazer depois, por esta mesma tela",
            });
            // Uma só aplicação igual na tela Exterior é ligada sozinha.
            var iguais = ex.Where(a => a.Parecida).ToList();
            // Exactly one similar application is linked automatically; two or more leave the new
            // foreign registration preselected and give no reason.
            if (iguais.Count == 1)
            { sugestao = destinos.First(o => o.ExteriorId == iguais[0].Id); porque = "o mesmo nome, na tela Exterior, na mesma moeda"; }
            // The money accounts come from ContasDoDinheiro, which, unlike the query above,
            // excludes investment accounts and puts accounts abroad first.
            var (numa, contaExterior) = ContasDoDinheiro(item, moeda);
            return new MontagemDoInvestimento(destinos,
                sugestao ?? novo, sugestao is null ? null : porque, null, null, null,
                numa, contaExterior, true);
        }

        // The declaration's applications that this position could be.
        var copias = inv.DeclaracoesPossiveis;
        // Only a BRL position may join a declaration copy, since the declaration's totals are in
        // reais.
        var bateCarteira = MesmaMoeda(moeda, "BRL");

        // Already registered: describe where it is and each declaration copy with its total at
        // 31/12.
        if (inv.AlvoId is { } aplicado)
        {
            var ondeEsta = Carteira.NomeDaAplicacao(aplicado) ?? "aplicação";
            vozDaBase = $"Registrado como «{ondeEsta}» → a declaração traz "
                   + string.Join(" e ", copias.Select(d => $"«{d.Nome}» ({ValorNaMoeda(d.Total, "BRL")} em 31/12)"));
        }
        // The label says "Ligar" for a new position and "Juntar" for one already registered; in
        // another currency the copy is shown disabled.
        foreach (var d in copias)
            destinos.Add(new DestinoDoInvestimento(
                  (!bateCarteira ? $"«{d.Nome}» · BRL (da declaração)"
                   : inv.AlvoId is null ? $"Ligar à aplicação da declaração «{d.Nome}»"
                   : $"Juntar à aplicação da declaração «{d.Nome}»"), d.Id, true)
            {
                Nota = bateCarteira
                    ? $"da declaração ({ValorNaMoeda(d.Total, "BRL")} em 31/12): a posição dela passa a somar este título"
                    : "em outra moeda: não pode receber",
                // A cópia em outra moeda não pode ganhar o título: o patrimônio em
                // reais nasceria de um saldo em dólar.
                Habilitada = bateCarteira,
            });
        // Disabled copies do not count, so a non-BRL position always has zero candidates here.
        var decl = destinos.Where(o => o.DaDeclaracao && o.Habilitada).ToList();
        // One candidate is suggested; several produce a question instead of a guess.
        if (decl.Count == 1)
        {
            // The suggestion is an object already in destinos, so the screen can select it by
            // reference.
            sugestao = decl[0];
            porque = inv.AlvoId is null
                ? "a declaração já traz esta aplicação, da mesma instituição e da mesma classe"
                : "o título registrado e a aplicação da declaração são a mesma; juntar faz o patrimônio deixar de contar em dobro";
        }
        else if (decl.Count > 1)
            aviso = $"A declaração tem {decl.Count} aplicações que podem ser este título. Qual delas é ele?";

        // Posição que a carteira já registra: não se pergunta mais nada.
        if (inv.AlvoId is not null)
            return new MontagemDoInvestimento(destinos, sugestao, porque, aviso, null, vozDaBase, null, null, false);

        // Posição nova: acha o que a carteira já tem desta mesma instituição e
        // oferece ligar a ela em vez de criar a mesma segunda vez.
        IReadOnlyList<CarteiraDoOpenFinance.AplicacaoQueCombina> parecidas;
        try
        {
            parecidas = Carteira.AplicacoesQueCombinam(inv.Json, item.Conector, pessoa);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Se a busca falhar, a tela segue criando normalmente em vez de parar.
            parecidas = Array.Empty<CarteiraDoOpenFinance.AplicacaoQueCombina>();
        }
        // Both lists hold the same option objects: outro gets every same-currency match, parecida
        // only those whose name resembles the institution's name for this position.
        var parecida = new List<DestinoDoInvestimento>();
        var outro = new List<DestinoDoInvestimento>();
        foreach (var a in parecidas.Where(x => MesmaMoeda(x.Moeda, moeda)))
        {
            var opcao = new DestinoDoInvestimento(
                $"Ligar a «{a.Nome}» · {a.Moeda}{(a.DeQuem is null ? "" : $" (de {a.DeQuem})")}", a.Id)
            {
                Nota = a.Parecida ? "da carteira, desta instituição" : "da carteira, desta instituição, de outro tipo",
            };
            outro.Add(opcao);
            // Name similarity decides which matches may be linked without asking.
            if (CarteiraDoOpenFinance.NomeParecido(a.Nome, nomeInst)) parecida.Add(opcao);
        }
        // Same-currency wallet matches are inserted before the declaration copies, in the order
        // the search returned them.
        destinos.InsertRange(0, outro);
        // Matches in another currency go after the declaration copies, disabled.
        foreach (var a in parecidas.Where(x => !MesmaMoeda(x.Moeda, moeda)))
            destinos.Add(new DestinoDoInvestimento($"«{a.Nome}» · {a.Moeda}", a.Id)
            { Habilitada = false, Nota = "em outra moeda: não pode receber" });
        // Sem aplicação na declaração, oferece-se registrar uma nova.
        DestinoDoInvestimento? novaAplicacao = null;
        // A new registration is offered only when no enabled declaration copy exists, so the
        // position is not counted twice.
        if (decl.Count == 0)
        {
            novaAplicacao = new DestinoDoInvestimento("Registrar como aplicação nova", null, false, true, false)
            {
                Nota = "nasce como posição informada pela instituição",
            };
            destinos.Add(novaAplicacao);
        }
        destinos.Add(new DestinoDoInvestimento("Não trazer", null, false, false, true)
        {
            Nota = "fica de fora; dá para trazer depois, por esta mesma tela",
        });

        // Uma só parecida, da carteira ou da declaração, liga-se sozinha; o aviso
        // da declaração tem precedência, pois nomeia mais de uma.
        if (sugestao is null && aviso is null && parecida.Count == 1)
        {
            // Reached only with no declaration suggestion and no warning, and with exactly one
            // name-similar match.
            sugestao = parecida[0];
            porque = "o mesmo nome, da mesma instituição e na mesma moeda";
        }
        // Without a suggestion, the new registration is preselected unless the warning about
        // several declaration copies stands; for example, zero copies and two similar matches
        // preselect "Registrar como aplicação nova" with no reason.
        return new MontagemDoInvestimento(destinos, sugestao ?? (aviso is null ? novaAplicacao : null),
            sugestao is null ? null : porque, aviso,
            NomeDaContaDasAplicacoes(item, pessoa, moeda), vozDaBase, null, null, false);
    }

    /// <summary>As contas de onde pode ter saído o dinheiro de um investimento,
    /// na moeda dele, as desta instituição primeiro; quando a tabela liga uma
    /// conta nesta moeda, ela vai no topo.</summary>
    private (List<DestinoDoInvestimento> Contas, DestinoDoInvestimento? Padrao) ContasDoDinheiro(
        ConexaoOfVM item, string moeda)
    {
        bool DestaInstituicao((long Id, string Nome, string Tipo, string? Pessoa, string? Moeda, string? Instituicao) c)
            => MesmaInstituicao(c.Instituicao, item.Conector) || DaMesmaInstituicao(c.Nome, item.Conector);

        // The ordering puts accounts abroad first, then brokerages, then the rest by name, and
        // investment accounts are left out because they hold positions, not the money.
        var contas = _conn.Query<(long Id, string Nome, string Tipo, string? Pessoa, string? Moeda, string? Instituicao)>(
            "SELECT c.id, c.nome, c.tipo, p.nome, c.moeda, c.instituicao FROM conta c LEFT JOIN pessoa p ON p.id = c.pessoa_id "
          + "WHERE c.ativa=1 AND c.arquivada_em IS NULL AND c.tipo NOT IN ('cartao','dinheiro','investimento') "
          + "ORDER BY CASE c.tipo WHEN 'exterior' THEN 0 WHEN 'corretora' THEN 1 ELSE 2 END, c.nome")
            .ToList();

        // The stable sort keeps that type order within this institution's accounts and within the
        // others'.
        var naMoeda = contas
            .Where(c => MesmaMoeda(c.Moeda, moeda))
            .OrderBy(c => DestaInstituicao(c) ? 0 : 1)
            .Select(c => new DestinoDoInvestimento(
                $"«{c.Nome}» · {MoedaNormal(c.Moeda)}{SufixoDeQuem(c.Pessoa)}", null)
            {
                ContaId = c.Id, Nota = DestaInstituicao(c) ? "desta instituição" : "de outra instituição",
            })
            .ToList();

        // Same table check as in MontarDestinos: a visible same-currency account in the table
        // becomes the top option.
        if (item.ContasEncontradas.Any(c => !c.Oculta && MesmaMoeda(c.Moeda, moeda)))
            naMoeda.Insert(0, new DestinoDoInvestimento(
                "A conta " + EmMoeda(moeda) + " desta instituição que a tabela liga acima", null)
            { PelaTabela = true });

        // The default is the first of this institution's accounts; only without one does the table
        // placeholder become the default; otherwise it is null.
        var dona = naMoeda
            .FirstOrDefault(d => d.ContaId is { } id && contas.Any(c => c.Id == id && DestaInstituicao(c)))
            ?? naMoeda.FirstOrDefault(d => d.PelaTabela);
        return (naMoeda, dona);
    }

    /// <summary>O nome da conta de aplicações da pessoa nesta instituição e nesta
    /// moeda: a que já existe prevalece; sem ela, o nome padrão.</summary>
    private string? NomeDaContaDasAplicacoes(ConexaoOfVM item, long? pessoa, string moeda)
    {
        // The default name is computed before the person check, but without a person the result is
        // null anyway.
        var nome = NomeDaContaDeAplicacoes(item.Conector, moeda);
        if (pessoa is null) return null;
        // An active investment account of this person in this currency, where a missing currency
        // counts as BRL, that matches the default name or the connector; with several, the lowest
        // id wins, and with none the default name is returned.
        return _conn.QuerySingleOrDefault<string?>(
            "SELECT nome FROM conta WHERE tipo='investimento' AND pessoa_id=@p AND ativa=1 AND arquivada_em IS NULL "
          + "AND upper(COALESCE(moeda,'BRL'))=@moeda AND (nome=@nome OR instituicao=@inst) ORDER BY id LIMIT 1",
            new
            {
                p = pessoa.Value, nome, moeda = MoedaNormal(moeda), inst = (string?)item.Conector,
            }) ?? nome;
    }

    /// <summary>O nome da conta de aplicações de UMA instituição e de UMA moeda.</summary>
    public static string NomeDaContaDeAplicacoes(string? conector, string? moeda)
        => conector + " · aplicações"
         + (MesmaMoeda(moeda, "BRL") ? "" : " em " + MoedaNormal(moeda));

    /// <summary>A conta lembrada para a primeira linha da tabela que não é cartão
    /// e está nesta moeda.</summary>
    private long? ContaDaTabela(ConexaoOfVM item, string moeda)
        => item.Linhas.Where(l => l.Conta is { EhCartao: false }
                                  && MesmaMoeda(l.Conta.Moeda, moeda))
                      .Select(l => Importacao.ContaLembradaDe(ChaveDe(item, l.Conta)))
                      .FirstOrDefault(x => x is not null);

    private long? ContaDaInstituicaoNaMoeda(ConexaoOfVM item, string moeda)
    {
        // A remembered mapping from the table wins over any search.
        if (ContaDaTabela(item, moeda) is { } tabelada) return tabelada;
        // Senão, a primeira conta da própria instituição nesta moeda, a do
        // exterior e a da corretora na frente.
        return _conn.Query<(long Id, string Nome, string Instituicao, string Moeda)>(
                "SELECT id, nome, instituicao, moeda FROM conta WHERE ativa=1 AND arquivada_em IS NULL "
              + "AND tipo NOT IN ('cartao','investimento','dinheiro') ORDER BY CASE tipo WHEN 'exterior' THEN 0 "
              + "WHEN 'corretora' THEN 1 ELSE 2 END, id")
            .Where(c => MesmaMoeda(c.Moeda, moeda) && (MesmaInstituicao(c.Instituicao, item.Conector)
                || DaMesmaInstituicao(c.Nome, item.Conector)))
            .Select(c => (long?)c.Id).FirstOrDefault();
    }

    /// <summary>Todos os movimentos da posição, paginados (até 50 páginas).</summary>
    private async Task<(List<System.Text.Json.JsonElement> Todos, string? Falha)> MovimentosDaInstituicaoAsync(
        ConexaoOfVM item, InvestimentoOfVM inv)
    {
        // Without a client, there is no list and the reason is given.
        if (_cliente is null) return (new(), "o Open Finance não está ligado nesta base");
        // Pages are numbered from 1; the first page also reports the total page count.
        var r = await _cliente.MovimentosDoInvestimentoAsync(Jwt, InstallId, item.ItemId, inv.Id, 1);
        // A failed first page returns an empty list with the server's message, its reason, or a
        // generic text.
        if (!r.Ok) return (new(), r.Mensagem ?? r.Razao ?? "a instituição não respondeu");
        var todos = Resultados(r.Json).ToList();
        var paginas = TotalDePaginas(r.Json);
        // At most 50 pages are fetched: if 80 are reported, pages 1 to 50 are returned with no
        // failure message.
        for (var pg = 2; pg <= Math.Min(paginas, 50); pg++)
        {
            var mais = await _cliente.MovimentosDoInvestimentoAsync(Jwt, InstallId, item.ItemId, inv.Id, pg);
            // A failed later page stops the loop but keeps the movements already gathered, so
            // callers can use a partial list and show the message.
            if (!mais.Ok) return (todos, "uma página das movimentações não veio");
            todos.AddRange(Resultados(mais.Json));
        }
        return (todos, null);
    }

    /// <summary>
    /// Shown when the institution sent no purchases, asking for the date, amount invested and units
    /// so that the position can join the foreign calculation.
    /// </summary>
    private static string VozSemCompras(string nome)
        => $"«{nome}»: a instituição não mandou as compras; informe na linha a data, o valor aplicado e as unidades. Fica fora da apuração do exterior até informar as compras.";

}
