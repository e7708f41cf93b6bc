using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.Services;

/// <summary>O que a instituição informa na BASE da pessoa também se registra, por
/// escolha e sem tirar dado do BRABELIX.
///
/// **Renda fixa e fundos de investimento entram como POSIÇÃO INFORMADA pela
/// instituição**: uma aplicação com o valor de hoje, sem histórico do BRABELIX. Não
/// lança movimentação com preço inventado e não entra em apuração. O título fica
/// vinculado ao <c>id</c> do Open Finance. Fundos com CNPJ no catálogo da CVM são
/// ligados a ele. Renda variável segue pelas operações.</summary>
public sealed partial class CarteiraDoOpenFinance
{
    /// <summary>A conferência de um investimento do Open Finance com o que o BRABELIX tem,
    /// em uma linha: o texto diz se confere, o que falta e como fechar a lacuna;
    /// <c>Pode</c> habilita o botão que registra.</summary>
    public Conferencia ConferirInvestimento(JsonElement inv, string conector, long? pessoa)
    {
        var id = S(inv, "id") ?? "";
        var saldo = N(inv, "balance") ?? N(inv, "amount");

        if (EhRendaVariavel(inv))
        {
            var ticker = (S(inv, "code") ?? "").Trim().ToUpperInvariant();
            var ativo = ticker.Length > 0 ? _ativos.PorTicker(ticker) : null;
            // Zerada na instituição e sem nada no BRABELIX: nada a conferir.
            if (ativo is null && N(inv, "quantity") is 0m)
                return new($"renda variável «{ticker}» zerada na instituição (quantidade 0) — nada a conferir", false, false);
            // Ativo estrangeiro: a posição vem das operações no exterior, buscadas pelo
            // ticker e pela moeda da instituição.
            if (ativo is null && MoedaDe(inv) != "BRL" && ticker.Length > 0
                && NoExteriorPeloTicker(ticker, MoedaDe(inv)) is (long exId, string exNome, decimal exQtd))
            {
                var qtd = N(inv, "quantity");
                var bateExterior = qtd.HasValue && qtd.Value == exQtd;
                return new($"ligado a «{exNome}» no exterior (pelas operações) · no BRABELIX: "
                    + $"{exQtd.ToString("0.########", Br)} unid. × instituição: {(qtd.HasValue ? qtd.Value.ToString("0.########", Br) : "—")} unid."
                    + (bateExterior ? " · confere" : " · difere — confira as operações no exterior"));
            }
            if (ativo is null)
                return new($"ainda não ligado — «{ticker}» não tem operações no BRABELIX (a renda variável entra pelo histórico: veja as movimentações e importe)",
                    false, false, null, true);
            var pos = new PosicaoService(_conn).Posicao(ativo.Id, _hojeIso);
            var qtdPos = N(inv, "quantity");
            var confere = qtdPos == pos.Quantidade;
            return new($"ligado a «{ticker}» (pelas operações) · no BRABELIX: {pos.Quantidade.ToString("0.########", Br)} unid. "
                + $"(custo médio {Fmt(pos.PrecoMedio)}) × instituição: {(qtdPos.HasValue ? qtdPos.Value.ToString("0.########", Br) : "—")} unid."
                + (confere ? " · confere" : " · difere — veja as movimentações que faltam e importe"),
                false, false, ativo.Id, !confere);
        }
        // Previdência tem plano e regime, escolhas da pessoa: registra-se na tela
        // Previdência (PGBL/VGBL), no menu.
        if (EhPrevidencia(inv))
            return new("previdência: cadastre-a na tela Previdência (PGBL/VGBL), no menu Investimentos — o plano e o regime são escolhas suas");
        // Um título ligado ao exterior (tela Exterior): a posição e o resultado vêm dos
        // eventos, pelo dólar de cada data.
        if (ExteriorDoTitulo(inv) is (long exId1, string exNome1))
            return new($"ligado a «{exNome1}» no exterior (pelos eventos da tela Exterior, com a PTAX de cada data)");
        // A zero or missing balance only stops here when the title has no link; a linked title
        // that went to zero still reaches the comparison, so the person sees the difference with
        // what the application holds.
        if (saldo is null || saldo == 0)
        {
            // Zerado mas já registrado: o vínculo ainda aponta o título e a conferência
            // segue abaixo. Título sem vínculo e com saldo zero: nada a registrar.
            if (_vinculos.Obter("of-inv:" + id) == null)
                return new("zerada/encerrada na instituição (saldo 0,00) — nada a registrar");
        }
        var vExistente = _vinculos.Obter("of-inv:" + id);
        // A link counts here only when its target still exists; a link to a deleted application
        // falls through to the status checks and can be registered again.
        if (vExistente is { } ve && _vinculos.AlvoExiste(ve.tipo, ve.alvoId) && ve.tipo == "aplicacao"
            && PosicaoPelaSoma(ve.alvoId))
        {
            // Título ligado a uma aplicação cuja posição é a soma dos títulos ligados:
            // o saldo compara com essa soma; sem ela, com o saldo do título.
            var apl = _aplicacoes.Obter(ve.alvoId);
            var baseDo = apl == null ? 0m : new MetaService(_conn).BaseDaAplicacao(apl.Id, _hojeIso);
            var ligados = SomaDosLigados(ve.alvoId);
            // Without a sum of linked titles, the comparison falls back to this title's own
            // balance, so a single title still gets a verdict against the application's base.
            var somaLig = ligados.HasValue ? ligados.Value.Item1 : saldo;
            // When neither the sum nor the balance exists, somaLig is null and the line never
            // reports a difference, even if the base is not zero.
            var difere = somaLig is { } a && a != baseDo;
            return new($"ligado a «{apl?.Nome ?? "aplicação"}»{(DaDeclaracao(ve.alvoId) ? " (da declaração)" : "")}"
                + $"{(ligados is { } lg && lg.Item3 > 1 ? $" com {lg.Item3} títulos" : "")} · no BRABELIX: "
                + $"{Fmt(baseDo)} × instituição: {(somaLig is { } b ? Fmt(b) : "—")}"
                + $"{(difere ? " · difere — «Atualizar posição» põe a soma de hoje" : " · saldo confere")}",
                false, difere, ve.alvoId);
        }
        // This branch runs only for an application created from Open Finance that is in no group
        // while the tax return already has a matching item; it offers to merge them so the same
        // money is not counted twice in net worth.
        if (vExistente is { } vj && _vinculos.AlvoExiste(vj.tipo, vj.alvoId) && vj.tipo=="aplicacao" && DoOpenFinance(vj.alvoId) && CaixinhaDaAplicacao(vj.alvoId)==null && CandidataDaDeclaracao(inv, conector, pessoa) is { } cxE)
            return new($"registrado como «{_aplicacoes.Obter(vj.alvoId)?.Nome}», e a declaração já traz «{cxE.nome}» ({Fmt(cxE.principal)} em 31/12): "
                + $"«Ligar à aplicação da declaração» junta as duas (o patrimônio deixa de contar em dobro)",
                false, false, vj.alvoId, false, cxE.grupoId);
        if (vExistente is { } v && _vinculos.AlvoExiste(v.tipo, v.alvoId))
        {
            var apl = _aplicacoes.Obter(v.alvoId);
            var tinha = apl == null ? 0m : new MetaService(_conn).BaseDaAplicacao(apl.Id, _hojeIso);
            var difere = saldo is { } q && q != tinha;
            return new($"ligado a «{apl?.Nome ?? "aplicação"}» · no BRABELIX: {Fmt(tinha)} × instituição: {(saldo is { } s2 ? Fmt(s2) : "—")}"
                + $"{(difere ? " · difere — «Atualizar posição» põe o saldo de hoje" : " · saldo confere")}",
                false, difere, v.alvoId);
        }
        var status = (S(inv, "status") ?? "").Trim().ToUpperInvariant();
        if (status == "PENDING")
            return new("compra em validação na instituição — registre quando ela confirmar (o dinheiro pode ainda não ter saído da conta)");
        if (status == "TOTAL_WITHDRAWAL")
            return new("resgatada ou transferida na instituição — nada a registrar");
        // Institution groups are checked before the tax-return candidate on purpose: once the
        // institution already has a group, linking to the tax-return item would count the same
        // money twice, so only registering into the group is offered.
        if (CaixinhasDaInstituicao(conector, pessoa) is { } carteiras && carteiras.Count > 0)
            return new($"a instituição já tem {(carteiras.Count == 1 ? "a caixinha" : "as caixinhas")} {ListaDeNomes(carteiras)} no BRABELIX: "
                + "escolha a caixinha ao lado e «Registrar aplicação» põe este título dentro dela (sai da parte sem detalhe). "
                + "Ligar à aplicação da declaração contaria o mesmo dinheiro duas vezes",
                PodeRegistrar: true);
        if (CandidataDaDeclaracao(inv, conector, pessoa) is { } cx)
            return new($"a declaração já traz «{cx.nome}» ({Fmt(cx.principal)} em 31/12): "
                + "«Ligar à aplicação da declaração» soma este título na posição dela, sem criar aplicação nova",
                true, false, null, false, cx.grupoId);
        return new("ainda não ligado — «Registrar aplicação» cria a aplicação como posição informada pela instituição "
            + "(saldo de hoje, sem histórico; não entra em apuração)",
            PodeRegistrar: true);

    }
    private static (string natureza, string tipo) ClasseETipo(JsonElement inv)
    {
        var tipo = (S(inv, "type") ?? "").ToUpperInvariant();
        var subtipo = (S(inv, "subtype") ?? "").ToUpperInvariant();
        if (tipo == "MUTUAL_FUND")
            return ("fundo", "fundo_aberto");
        // Every non-fund type, equities included, maps to fixed income. Callers must handle
        // equities and pension plans before this point.
        return ("rf", subtipo switch { "CDB" => "cdb", "LCI" => "lci", "LCA" => "lca", "RDB" => "rdb", "TREASURY" => "tesouro", _ => "outro" });
    }
    // A taxa contratada: com "rateType", vale "rate"; sem ele, a parte prefixada
    // (fixedAnnualRate) quando informada e diferente de zero, senão "rate". A escala é
    // a mesma do cadastro (8,01 = 8,01% a.a.).
    private static string? TaxaContratada(JsonElement inv)
    {
        // Without rateType the title is treated as fixed-rate, so the fixed part wins when it is
        // non-zero. Example: fixedAnnualRate 0 and rate 8.01 give "8,01"; fixedAnnualRate 9.5 and
        // rate 8.01 give "9,5".
        var taxa = string.IsNullOrWhiteSpace(S(inv, "rateType"))
            ? (N(inv, "fixedAnnualRate") is { } fixa && fixa != 0m ? fixa : N(inv, "rate"))
            : N(inv, "rate");
        // A rate of zero or below, or no rate at all, returns null, so the application is saved
        // with no contracted rate instead of a rate of 0.
        return taxa is > 0m ? taxa.Value.ToString("0.####", CultureInfo.GetCultureInfo("pt-BR")) : null;
    }
    // O adicional sobre o indexador, que o rendimento estimado não soma: a mensagem
    // avisa a pessoa.
    private static string? AdicionalDaTaxa(JsonElement inv)
        => !string.IsNullOrWhiteSpace(S(inv, "rateType")) && N(inv, "fixedAnnualRate") is { } fa && fa > 0m
            ? $" A instituição informa também um adicional de {fa.ToString("0.####", CultureInfo.GetCultureInfo("pt-BR"))}% ao ano sobre o indexador, que o BRABELIX não soma no rendimento estimado."
            : "";
    /// <summary>O indexador das aplicações do BRABELIX: CDI, IPCA e Selic têm o seu; um
    /// rateType que não mapeia é «outro»; sem rateType, uma taxa informada faz o título
    /// prefixado; sem taxa nenhuma, fica vazio.</summary>
    private static string? Indexador(JsonElement inv)
    {
        var rateType = (S(inv, "rateType") ?? "").ToUpperInvariant();
        if (rateType == "CDI") return "pos_cdi";
        if (rateType == "IPCA") return "ipca";
        if (rateType == "SELIC") return "selic";
        if (rateType.Length > 0) return "outro";
        // A rate field that is present counts even when it is zero, so such a title is still
        // fixed-rate here while TaxaContratada leaves its rate empty.
        return N(inv, "fixedAnnualRate") is not null || N(inv, "rate") is not null ? "pre" : null;
    }

    /// <summary>Registra um investimento da base do Open Finance como aplicação do BRABELIX —
    /// posição informada, valor do dia, sem histórico. O vínculo ao título é gravado.</summary>
    public string RegistrarAplicacao(JsonElement inv, string conector, long? contaId = null) => RegistrarAplicacao(inv, conector, contaId, null);

    /// <summary>Registra o título como posição informada. Quando a pessoa escolhe uma
    /// caixinha, o título entra nela já no registro.</summary>
    public string RegistrarAplicacao(JsonElement inv, string conector, long? contaId, long? caixinha)
    {
        var id = S(inv, "id") ?? throw new InvalidOperationException("O investimento veio sem id.");
        if (EhRendaVariavel(inv))
            throw new InvalidOperationException("Renda variável entra pelas movimentações (compra e venda), não pela posição.");
        if (EhPrevidencia(inv))
            throw new InvalidOperationException("A previdência exige plano e regime — cadastre-a na tela Previdência (PGBL/VGBL), no menu Investimentos.");
        // Vínculo já registrado: nunca duplica; com conta escolhida, liga a aplicação a
        // ela se estava sem conta.
        if (_vinculos.Obter("of-inv:" + id) is { } existente && _vinculos.AlvoExiste(existente.tipo, existente.alvoId))
        {
            // The account is only adopted when the existing application has none; one that already
            // has an account is left as it is, and the plain "already registered" message comes
            // back.
            if (contaId is { } cidExistente && AdotarContaSeOrfa(existente.alvoId, cidExistente))
                return "Este investimento já estava registrado no BRABELIX — agora ligado à conta de aplicações da pessoa.";
            return "Este investimento já está registrado no BRABELIX.";
        }
        var saldo = N(inv, "balance") ?? N(inv, "amount");
        // This check runs before the pending status, so a pending purchase with a zero balance
        // gets the "closed" message.
        if (saldo is null or 0) return "Zerada/encerrada na instituição (saldo 0,00) — nada a registrar.";
        // Aguardando validação: registrar agora fixaria o valor antes da compra existir
        // de fato.
        if (string.Equals(S(inv, "status"), "PENDING", StringComparison.OrdinalIgnoreCase))
            return "Compra em validação na instituição — registre quando ela confirmar.";
        // O que entra é o que a instituição tem de fato: o saldo, e só na falta dele o
        // valor aplicado.
        decimal principal = N(inv, "balance") ?? N(inv, "amount") ?? N(inv, "amountOriginal") ?? throw new InvalidOperationException("A instituição não informou o saldo.");
        // The owner of the chosen account narrows the search for an existing item to that person;
        // with no account the owner is null.
        var pessoaDaContaIv = contaId is { } cidIv
            ? _conn.ExecuteScalar<long?>("SELECT pessoa_id FROM conta WHERE id=@cpr", new { cpr = cidIv }) : null;
        // Mesmo título já informado pela pessoa: a posição fica com o dado da
        // instituição e nenhuma aplicação nova é criada.
        if (AdotarItemDaCaixinha(inv, pessoaDaContaIv) is { } eq)
        {
            if (caixinha is { } cxh)
            {
                // Com a caixinha escolhida, o item adotado entra nela se ainda não estava
                // em nenhuma.
                var sitCx = _conn.ExecuteScalar<long?>("SELECT grupo_id FROM aplicacao_financeira WHERE id=@adotado", new { adotado = eq });
                // An adopted item that already sits in a group is not moved to the chosen one; the
                // group is recalculated only when the item actually joins it.
                if (sitCx is null)
                {
                    _conn.Execute("UPDATE aplicacao_financeira SET grupo_id=@cx0 WHERE id=@adotado", new { cx0 = cxh, adotado = eq });
                    new SaldoEItensDaCaixinha(_conn, _hojeIso).Recalcular(cxh);
                }
            }
            var an = _conn.ExecuteScalar<string>("SELECT nome FROM aplicacao_financeira WHERE id=@adotado", new { adotado = eq });
            return $"«{TextoSemDocumento.Mascarar(NomeDaInstituicao(inv))}» é o mesmo título que você já tinha informado («{an}»): ficaram ligados, com a posição da instituição ({Fmt(principal)}), e nenhuma aplicação nova foi criada.";
        }
        var (natureza, tipo) = ClasseETipo(inv);
        // O nome da instituição entra mascarado: ela pode mandar documento no nome do
        // título, e ele nunca entra às claras no BRABELIX.
        var nome = TextoSemDocumento.Mascarar(NomeDaInstituicao(inv));
        var resgate = Dia(S(inv, "dueDate"));
        var data = Dia(S(inv, "date")) ?? _hojeIso;
        var taxa = TaxaContratada(inv);
        // The second key ties the origin to the connector and the position date, so registrations
        // from the same connector on the same day share that key.
        var origem = _origens.Inserir(new OrigemImport(0, "open-finance",
            "Open Finance · " + conector + " · " + TextoSemDocumento.Mascarar(NomeDaInstituicao(inv)),
            "of-inv:" + id,
            "of:" + conector + "|posicao|" + (Dia(S(inv, "date")) ?? _hojeIso),
            ""));
        var ap = _aplicacoes.Inserir(AplicacaoFinanceira.Nova(natureza, tipo, nome, principal, data,
            Indexador(inv), taxa, dataVencimento: resgate,
            contaId: contaId, origemId: origem.Id));
        // The link is written before the reported position and the detail, and none of these steps
        // run in a transaction; an exception after this line leaves the link and the application
        // in place.
        _vinculos.Definir("of-inv:" + id, "aplicacao", ap.Id);
        BRABELIX.Data.Domain.PosicaoInformada.Registrar(_conn, ap.Id, principal, data);
        GuardarDetalheDaPosicao(ap.Id, inv);
        // Caixinha: entra já na escolhida pela pessoa; fica só no cadastro sem escolha.
        var frasecaixinha = "";
        if (caixinha is { } cx)
        {
            // The group is set after insertion, and the group's balance and items are recalculated
            // at once, so its total includes the new title.
            _conn.Execute("UPDATE aplicacao_financeira SET grupo_id=@cx WHERE id=@id", new { cx, id = ap.Id });
            new SaldoEItensDaCaixinha(_conn, _hojeIso).Recalcular(cx);
            frasecaixinha = " Na caixinha «" + _conn.ExecuteScalar<string>("SELECT nome FROM aplicacao_grupo WHERE id=@cx", new { cx }) + "».";
        }
        // Produto classificado pelo subtipo que a instituição informa; sem classificação,
        // fica vazio e a pessoa corrige se não bater.
        if (BRABELIX.Data.Domain.RendaFixaIsenta.ProdutoDoSubtipo(S(inv, "subtype")) is string produto)
            _conn.Execute("UPDATE aplicacao_financeira SET produto=@produto WHERE id=@id", new { produto, id = ap.Id });
        var pergDeb = BRABELIX.Data.Domain.RendaFixaIsenta.EhDebenture(S(inv, "subtype"))
            ? " É debênture incentivada (Lei 12.431)? Se for, marque em Investimentos › Aplicações (renda fixa e fundos), no botão «Debênture incentivada (Lei 12.431)»; sem a marca, ela segue tributada."
            : "";
        return $"«{TextoSemDocumento.Mascarar(NomeDaInstituicao(inv))}» registrada como {Posicao}: {Fmt(principal)} (não entra em apuração; o histórico é o que você lançar).{frasecaixinha}{pergDeb}{AdicionalDaTaxa(inv)}"
            + (natureza == "fundo" ? LigarAoCatalogoDaCvm(ap.Id, inv) : "");
    }
    /// <summary>A posição do fundo: com o CNPJ no código do investimento, o catálogo da
    /// CVM resolve o nome oficial e a subclasse — a aplicação entra ligada ao catálogo
    /// para a cota vir todo dia. Uma subclasse só liga sozinha; várias, avisa para
    /// escolher. Sem CNPJ ou sem o catálogo no banco, fica «posição informada».</summary>
    private string LigarAoCatalogoDaCvm(long aplicacaoId, JsonElement inv)
    {
        var cnpjBruto = new string((S(inv, "code") ?? "").Where(char.IsDigit).ToArray());
        // Only a code with exactly 14 digits is used as a CNPJ; any other length skips the
        // catalogue and the title stays as a reported position.
        if (cnpjBruto.Length != 14) return "";
        var cnpj = CnpjDoFundo.Pontuar(cnpjBruto);
        try
        {
            // Only rows whose validity has not ended count, so subclasses that have closed do not
            // make the result ambiguous.
            var linhas = _conn.Query<(string Subclasse, string Nome)>(
                "SELECT subclasse AS Subclasse, nome AS Nome FROM catalogo_fundo WHERE cnpj=@cnpj AND vigencia_fim IS NULL",
                new { cnpj }).ToList();
            // The application is tied only when there is exactly one subclass; with several, the
            // person chooses, because the wrong subclass would bring the wrong daily quota.
            if (linhas.Count == 1)
            {
                _conn.Execute("UPDATE aplicacao_financeira SET cnpj=@cnpj, subclasse=@sub WHERE id=@id",
                    new { cnpj, sub = linhas[0].Subclasse, id = aplicacaoId });
                return $" A aplicação foi ligada ao catálogo da CVM pelo CNPJ {cnpj} («{linhas[0].Nome}»): a cota diária vem do robô.";
            }
            if (linhas.Count > 1)
                return $" O CNPJ {cnpj} tem {linhas.Count} subclasses no catálogo da CVM — escolha a sua em Investimentos › Aplicações (renda fixa e fundos), na ligação ao catálogo, para a cota diária vir certa.";
            return ""; // CNPJ fora do catálogo: segue informado como estava
        }
        catch (SqliteException)
        {
            return ""; // banco sem o catálogo: a posição informada segue
        }
    }
    /// <summary>Nome do título como a instituição o manda ou, na falta, o código; sem
    /// nenhum dos dois, o nome do tipo de produto.</summary>
    public static string NomeDaInstituicao(JsonElement inv)
    {
        if (S(inv, "name") is { } nome && nome.Trim().Length > 0) return nome.Trim();
        if (S(inv, "code") is { } codigo && codigo.Trim().Length > 0) return codigo.Trim();
        var (_, tipo) = ClasseETipo(inv);
        return tipo switch
        {
            "cdb" => "CDB", "rdb" => "RDB", "lci" => "LCI", "lca" => "LCA",
            "tesouro" => "Tesouro", "fundo_aberto" => "Fundo", _ => "Renda fixa",
        };
    }

    /// <summary>Desfaz o registro do título. Título ligado a uma aplicação cuja posição é
    /// a soma dos títulos: solta só o vínculo, a aplicação fica. Nos demais casos, se o
    /// exame permitir, apaga o vínculo e a aplicação.</summary>
    public string DesfazerRegistro(JsonElement inv)
    {
        var id = S(inv, "id") ?? "";
        // Aplicação com posição pela soma dos títulos: desfaz só a ligação.
        if (_vinculos.Obter("of-inv:" + id) is { } vInv && vInv.tipo == "aplicacao"
            && _vinculos.AlvoExiste(vInv.tipo, vInv.alvoId) && PosicaoPelaSoma(vInv.alvoId))
        {
            _conn.Execute("DELETE FROM of_vinculo WHERE id_externo=@k", new { k = "of-inv:" + id });
            return "A ligação deste título com «" + _aplicacoes.Obter(vInv.alvoId)?.Nome + "» foi desfeita; a aplicação fica no BRABELIX.";
        }
        // The same check that ConferirDesfazer shows ahead of time; any question it returns stops
        // the undo before anything is deleted.
        var (ap, pergunta) = AplicacaoParaDesfazer(inv);
        if (pergunta != null) return pergunta;
        // The link and the application are removed in one transaction, so a failure never leaves a
        // link pointing at a missing application or the reverse.
        using var tx = _conn.BeginTransaction();
        _conn.Execute("DELETE FROM of_vinculo WHERE id_externo=@k", new { k = "of-inv:" + id }, tx);
        _conn.Execute("DELETE FROM aplicacao_financeira WHERE id=@id", new { id = ap.Id }, tx);
        tx.Commit();
        return "O registro de «" + ap.Nome + "» foi desfeito: a aplicação saiu do BRABELIX. Se precisar dela de novo, «Registrar aplicação» na linha certa.";
    }

    /// <summary>O aviso do «Desfazer o registro»: o mesmo exame que o desfazer aplica
    /// antes de apagar, expresso como mensagem — a tela avisa antes, em vez da pessoa
    /// confirmar o desfazer e ouvir a recusa depois.</summary>
    public string ConferirDesfazer(JsonElement inv)
    {
        var (ap, pergunta) = AplicacaoParaDesfazer(inv);
        return pergunta ?? "Clique de novo em «Desfazer o registro» para confirmar: a aplicação «" + ap.Nome
            + "» (" + Fmt(ap.ValorAplicado) + ", sem movimentos) sai do BRABELIX. Nada mais se perde.";
    }
}
