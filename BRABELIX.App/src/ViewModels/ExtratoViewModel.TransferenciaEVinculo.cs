/*
 * Lets a statement line be marked as money changing pockets, either as a transfer to another
 * account or as an event of a financial application, and keeps the screen's pick lists and
 * messages in step. The Recarregar methods fill the lists: destinations, candidate legs in another
 * currency, and applications. The Aplicar methods write the choice for one line and return either
 * an empty string or a sentence fragment that starts with a space. A transfer pair is created
 * already joined through _transf, and DesunirPelaTela drops only the link. Saving an aporte or
 * resgate link also stores a description rule and leaves an offer in the _ofertaVinculo fields,
 * which the two commands later accept or dismiss.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

public sealed partial class ExtratoViewModel : ViewModelBase, IOfereceSelecao
{
    /// <summary>
    /// Fills the list only when a destination is chosen and it is in another currency; otherwise
    /// the list stays empty and the selection null, but the change notifications below still fire.
    /// </summary>
    private void RecarregarPernasNaOutraMoeda()
    {
        PernasNaOutraMoeda.Clear();
        _pernaNaOutraMoeda = null;
        if (DestinoEmOutraMoeda && TransferenciaDaLinha is { } d)
        {
            // Id 0 is the placeholder meaning "create the other leg from the typed amount";
            // AplicarTransferenciaDaLinha treats any Id <= 0 this way.
            PernasNaOutraMoeda.Add(new PernaCandidata(0, "criar a linha de lá com o valor abaixo"));
            // Existing candidates are searched only for a line that is being edited and still
            // exists, because the query needs its sign and date.
            if (EditandoLancamentoId is { } editando
                && _lanc.Obter(editando) is { } daqui)
            {
                // The sign parameter keeps only destination lines of the opposite sign: here −500
                // gives sinal 1, so only positive lines pass. Lines already in a transfer or
                // outside ±3 days are excluded, and ties in distance fall back to id order.
                var pt = CultureInfo.GetCultureInfo("pt-BR");
                // A outra perna: sinal contrário, ainda sem transferência e até
                // 3 dias de distância da data desta linha, a mais próxima primeiro.
                foreach (var (id, contaData, valor, descricao) in _conn.Query<(long Id, string Data, string Valor, string Descricao)>(
                    "SELECT id AS Id, data AS Data, valor AS Valor, descricao AS Descricao "
                    + "FROM lancamento WHERE conta_id=@c AND transferencia_id IS NULL "
                    + "AND CAST(valor AS REAL) * @sinal > 0 "
                    + "AND data BETWEEN date(@d,'-3 day') AND date(@d,'+3 day') "
                    + "ORDER BY abs(julianday(data) - julianday(@d)), id",
                    new { c = d.Id, sinal = daqui.Valor < 0 ? 1 : -1, d = daqui.Data }))
                {
                    // valor is stored as text, so it is parsed with the invariant culture;
                    // unparsable text shows as 0,00 instead of failing.
                    var somaOriginal = decimal.TryParse(valor, NumberStyles.Number,
                        CultureInfo.InvariantCulture, out var v0) ? v0 : 0m;
                    PernasNaOutraMoeda.Add(new PernaCandidata(id,
                        $"{DataDoDominio.ParaTela(contaData)} · {somaOriginal.ToString("N2", pt)} "
                        + $"{d.Moeda} · {descricao}"));
                }
            }
            // Preselects the nearest real candidate when one exists, else the placeholder.
            _pernaNaOutraMoeda = PernasNaOutraMoeda.Count > 1 ? PernasNaOutraMoeda[1] : PernasNaOutraMoeda[0];
        }
        OnPropertyChanged(nameof(PernaNaOutraMoeda));
        OnPropertyChanged(nameof(PernasNaOutraMoeda));
        OnPropertyChanged(nameof(DestinoEmOutraMoeda));
        OnPropertyChanged(nameof(PedeValorNaOutraMoeda));
    }

    /// <summary>
    /// Greater than 1 because index 0 is always the "not a transfer" placeholder.
    /// </summary>
    public bool TemDestinosDaLinha => DestinosDaLinha.Count > 1;

    /// <summary>
    /// Account id to owner name; the LEFT JOIN yields a null name for accounts without an owner.
    /// </summary>
    private Dictionary<long, string> PessoaDaConta() =>
        _conn.Query<(long Id, string Pessoa)>(
            "SELECT c.id AS Id, p.nome AS Pessoa FROM conta c LEFT JOIN pessoa p ON p.id = c.pessoa_id")
            .ToDictionary(x => x.Id, x => x.Pessoa);

    /// <summary>
    /// Returns an empty suffix when the account has no owner or the name is blank.
    /// </summary>
    private string DeQuem(long contaId) =>
        _pessoaDaConta.TryGetValue(contaId, out var nome) && !string.IsNullOrWhiteSpace(nome)
            ? " — de " + nome : "";

    /// <summary>
    /// The people map is rebuilt before the loop because DeQuem reads it for every label.
    /// </summary>
    private void RecarregarDestinosDaLinha()
    {
        DestinosDaLinha.Clear();
        DestinosDaLinha.Add(new DestinoDaLinha(0, "— não é transferência —", null));
        _pessoaDaConta = PessoaDaConta();
        var moedaOrigem = _contas.Obter(ContaId)?.Moeda;
        // Excludes this account and inactive ones. The ordering puts same-currency accounts first
        // (false sorts before true), then cash accounts, then names ignoring case. The Moeda
        // passed along lets DestinoEmOutraMoeda compare currencies.
        foreach (var c in _contas.Listar()
            .Where(c => c.Id != ContaId && c.Ativa)
            .OrderBy(c => !string.Equals(c.Moeda, moedaOrigem, StringComparison.OrdinalIgnoreCase))
            .ThenBy(c => c.Tipo != "dinheiro")
            .ThenBy(c => c.Nome, StringComparer.CurrentCultureIgnoreCase))
            DestinosDaLinha.Add(new DestinoDaLinha(c.Id,
                c.Nome + (c.Tipo == "dinheiro" ? " (carteira)" : "") + DeQuem(c.Id)
                    + (string.Equals(c.Moeda, moedaOrigem, StringComparison.OrdinalIgnoreCase)
                        ? "" : " (em " + c.Moeda + ")"), c.Moeda));
        // Reatribuição DELIBERADA: ao trocar de linha a lista é recarregada e
        // sem a atribuição ficava mostrando o destino da linha anterior.
        _transferenciaDaLinha = DestinosDaLinha[0];
        // Raised by hand because the backing field was set directly rather than through the
        // property.
        OnPropertyChanged(nameof(TransferenciaDaLinha));
        OnPropertyChanged(nameof(TemDestinosDaLinha));
        OnPropertyChanged(nameof(MostraTransferenciaDaLinha));
    }

    /// <summary>
    /// Transferência indicada NA linha: a outra perna nasce com o destino escolhido,
    /// no valor simétrico (mesmo módulo, sinal invertido) E JÁ UNIDA.
    /// </summary>
    private string AplicarTransferenciaDaLinha(long lancamentoId, string iso, decimal valor)
    {
        // Returns "" with nothing written when no real destination is chosen (null or the Id 0
        // placeholder).
        var destino = TransferenciaDaLinha;
        if (destino is null || destino.Id <= 0) return "";
        // Called before any check that can still lead to a write.
        ExigirEscrita();
        if (valor == 0) return " Transferência não feita: o valor é zero.";
        var linha = _lanc.Obter(lancamentoId);
        // Also returns "" when the line no longer exists.
        if (linha is null || linha.TransferenciaId is not null) return "";   // já unida: mexer agora desuniria em silêncio
        var esta = _contas.Obter(ContaId)?.Nome ?? "conta";
        // Em moeda diferente, a perna de lá é a escolhida na lista ou nasce com o
        // valor digitado (a moeda dela vem do cadastro), e o par é unido com o
        // câmbio de cada perna.
        if (DestinoEmOutraMoeda)
        {
            // Currency defaults apply only to the message text; the pair itself is joined by
            // AdotarParComCambio.
            var pt = CultureInfo.GetCultureInfo("pt-BR");
            var moedaAqui = _contas.Obter(ContaId)?.Moeda ?? "BRL";
            var moedaLa = destino.Moeda ?? "?";
            var nomeLa = _contas.Obter(destino.Id)?.Nome ?? destino.Nome;
            long parId;
            // A listed candidate with a real id is adopted as it is; no new line is inserted.
            if (PernaNaOutraMoeda is { } pernaEscolhida && pernaEscolhida.Id > 0)
            {
                parId = pernaEscolhida.Id;
            }
            else
            {
                // The typed amount must parse and be positive; its sign is set below, opposite to
                // this line: for −1000 here, the new leg gets +fora.
                var fora = DinheiroDigitado.Ler(ValorNaOutraMoeda, false);
                if (!fora.EhOk || fora.Valor <= 0)
                    return $" Remessa não unida: informe o valor em {moedaLa} que entrou (ou saiu) em «{nomeLa}».";
                parId = _lanc.Inserir(Lancamento.Novo(destino.Id, iso,
                    valor < 0 ? fora.Valor : -fora.Valor,
                    descricao: (linha.Descricao ?? "Remessa")
                        + (valor < 0 ? $" (de «{esta}»)" : $" (para «{esta}»)"))).Id;
            }
            // ValorNaOutraMoeda is cleared only after the pair is joined, so a refusal above keeps
            // what was typed.
            _transf.AdotarParComCambio(lancamentoId, parId);
            ValorNaOutraMoeda = "";
            Recarregar();
            // The leg is read back after Recarregar to get its stored amount. Example: +1000 here
            // with −200 there reports 200,00 out, 1000,00 in and a rate of round(1000 / 200, 4) =
            // 5,0000.
            var perna = _lanc.Obter(parId);
            return valor >= 0
                ? $" Remessa unida: {(-perna!.Valor).ToString("N2", pt)} {moedaLa} saíram de «{nomeLa}» e {valor.ToString("N2", pt)} {moedaAqui} "
                  + $"entraram em «{esta}» (câmbio implícito {Math.Round(valor / -perna!.Valor, 4).ToString("N4", pt)}), fora das despesas e das receitas."
                : $" Remessa unida: {(-valor).ToString("N2", pt)} {moedaAqui} saíram de «{esta}» e {perna!.Valor.ToString("N2", pt)} {moedaLa} "
                  + $"entraram em «{nomeLa}» (câmbio implícito {Math.Round(-valor / perna.Valor, 4).ToString("N4", pt)}), fora das despesas e das receitas.";
        }
        // Same currency: the other leg mirrors the amount, so −300 here creates +300 in the
        // destination, described as "(de «esta»)".
        var deOutra = _lanc.Inserir(Lancamento.Novo(destino.Id, iso, -valor,
            descricao: (linha.Descricao ?? "Transferência")
                + (valor < 0 ? $" (de «{esta}»)" : $" (para «{esta}»)")));
        // O par JÁ NASCE unido: uma transferência existe completa ou não existe.
        _transf.AdotarPar(lancamentoId, deOutra.Id, linha.Descricao);
        Recarregar();
        return valor >= 0
            ? $" O dinheiro ({valor.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))}) veio de «{destino.Nome}»: transferência unida, fora das receitas."
            : $" O dinheiro ({(-valor).ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))}) foi para «{destino.Nome}»: transferência unida, fora das despesas.";
    }

    /// <summary>
    /// Desfaz a transferência UNIDA desta linha: cada perna volta a ser
    /// um lançamento comum, SÓ o vínculo cai.
    /// </summary>
    public void DesunirPelaTela(long lancamentoId)
    {
        // Any exception from the checks or the write ends up as a message in ResultadoLancamento
        // instead of reaching the caller.
        try
        {
            ExigirEscrita();
            // The line's TransferenciaId identifies the link; a missing line and a line that is
            // not a transfer get the same message.
            if (_lanc.Obter(lancamentoId)?.TransferenciaId is not { } id)
            {
                ResultadoLancamento = "Esta linha não é uma transferência.";
                NotificarEdicaoDeLancamento();
                return;
            }
            // Desunir returns how many lines it released; 0 means the link was already gone.
            var feitas = _transf.Desunir(id);
            Recarregar();
            ResultadoLancamento = feitas == 0
                ? "Essa união já tinha sido desfeita."
                : $"União desfeita: as {feitas} linhas ficaram como lançamentos comuns, "
                  + "uma em cada conta, sem categoria — edite pelo ✎ e classifique.";
            NotificarEdicaoDeLancamento();
        }
        catch (Exception ex)
        {
            ResultadoLancamento = "Não deu para desunir: " + MensagemDeErroDaBase.Para(ex, "gravação");
            NotificarEdicaoDeLancamento();
        }
    }

    /// <summary>
    /// Index into TiposDeVinculoAplicacao: 0 is a plain entry, and 1, 2 and 3 follow TipoDoVinculo.
    /// </summary>
    public int VinculoTipo
    {
        get => _vinculoTipo;
        set
        {
            // Dependents are notified and the sign is rechecked only when the value actually
            // changes.
            if (SetProperty(ref _vinculoTipo, value))
            {
                OnPropertyChanged(nameof(VinculaAplicacao));
                OnPropertyChanged(nameof(MostraTransferenciaDaLinha));
                DizerOSinalDoVinculo();
            }
        }
    }

    /// <summary>
    /// Hides the transfer picker while an application link is chosen, so a line is never offered
    /// both.
    /// </summary>
    public bool MostraTransferenciaDaLinha => TemDestinosDaLinha && !VinculaAplicacao;

    /// <summary>
    /// Only acts while a line is being edited. Choosing a link resets any chosen transfer
    /// destination to the placeholder. Type 2 of the new entry is switched to 1 or 0 following the
    /// sign stored for the transfer.
    /// </summary>
    private void DizerOSinalDoVinculo()
    {
        if (!EmEdicaoDeLancamento) return;
        if (VinculaAplicacao && TransferenciaDaLinha is { Id: not 0 } && DestinosDaLinha.Count > 0)
            TransferenciaDaLinha = DestinosDaLinha[0];
        if (VinculaAplicacao && _tipoDoNovo == 2)
            EscolherTipoDoNovo(_sinalDaTransferenciaNaEdicao >= 0 ? 1 : 0);
        NotificarTipoDoNovo();
        var valor = ValorDoFormularioComSinal();
        // Under a link, a wrong sign replaces the result with a hint to fix it before saving. Once
        // the sign is fixed, a hint left by this method or by a refused save is cleared. Any other
        // message is left alone, and no notification is raised.
        var aviso = VinculaAplicacao && valor is { } c ? RecusaDoSinal(c) : null;
        if (aviso is not null)
        {
            ResultadoLancamento = aviso.Replace("Nada foi gravado.",
                "Troque «Esta linha é» (ou o tipo: Receita ou Despesa) antes de gravar.");
        }
        else if (ResultadoLancamento is string r && (r.Contains("Nada foi gravado") || r.Contains("antes de gravar")))
            ResultadoLancamento = null;
        else return;
        OnPropertyChanged(nameof(ResultadoLancamento));
    }
    public bool VinculaAplicacao => _vinculoTipo > 0;

    /// <summary>A APLICAÇÃO que a linha amarra — escolhida na lista.</summary>
    public AplicacaoOpcao? AplicacaoVinculada { get => _aplicacaoVinculada; set => SetProperty(ref _aplicacaoVinculada, value); }

    public bool TemAplicacoesParaVinculo => AplicacoesParaVinculo.Count > 0;

    /// <summary>
    /// Inverse of IndiceDoTipo; any other index gives "", and an unknown type text gives 0.
    /// </summary>
    private static string TipoDoVinculo(int i) => i switch { 1 => "aporte", 2 => "resgate", 3 => "rendimento", _ => "" };

    private static int IndiceDoTipo(string? tipo) => tipo switch
    {
        "aporte" => 1, "resgate" => 2, "rendimento" => 3, _ => 0,
    };

    /// <summary>
    /// Todas as aplicações, não só as da conta desta linha; o rótulo de cada
    /// opção diz a conta e de quem ela é.
    /// </summary>
    private void RecarregarAplicacoesParaVinculo()
    {
        AplicacoesParaVinculo.Clear();
        // Application id to account and owner names; both are nullable because of the LEFT JOINs.
        var contaDe = _conn.Query<(long Id, string? Conta, string? Pessoa)>(
            "SELECT a.id AS Id, c.nome AS Conta, p.nome AS Pessoa "
            + "FROM aplicacao_financeira a "
            + "LEFT JOIN conta c ON c.id = a.conta_id LEFT JOIN pessoa p ON p.id = c.pessoa_id")
            .ToDictionary(x => x.Id, x => (x.Conta, x.Pessoa));
        foreach (var a in new AplicacaoFinanceiraRepository(_conn).Listar(true).OrderBy(a => a.Nome, StringComparer.CurrentCultureIgnoreCase))
        {
            // An application missing from the map is shown as "sem conta" with no owner.
            var (conta, pessoa) = contaDe.TryGetValue(a.Id, out var cp) ? cp : (null, null);
            AplicacoesParaVinculo.Add(new AplicacaoOpcao(a.Id, a.Nome,
                a.Nome + " — " + (conta ?? "sem conta") + (pessoa is null ? "" : " · de " + pessoa)));
        }
        OnPropertyChanged(nameof(TemAplicacoesParaVinculo));
    }

    /// <summary>
    /// Se a linha sob o ✎ já amarra uma aplicação, o vínculo entra preenchido.
    /// </summary>
    private void CarregarVinculoDeAplicacao(long lancamentoId)
    {
        // Options are reloaded first so the lookup below can find the linked application.
        RecarregarAplicacoesParaVinculo();
        // With no row, FirstOrDefault yields (0, null), and a null type means no link. An
        // application missing from the list leaves AplicacaoVinculada null.
        var (aplicacaoId, tipo) = _conn.Query<(long AplicacaoId, string Tipo)>(
            "SELECT aplicacao_id AS AplicacaoId, tipo AS Tipo FROM evento_aplicacao WHERE lancamento_id=@id LIMIT 1",
            new { id = lancamentoId }).FirstOrDefault();
        VinculoTipo = tipo is null ? 0 : IndiceDoTipo(tipo);
        AplicacaoVinculada = tipo is null ? null : AplicacoesParaVinculo.FirstOrDefault(a => a.Id == aplicacaoId);
        // Raised again even when the values did not change, so the form refreshes when switching
        // between lines.
        OnPropertyChanged(nameof(VinculoTipo));
        OnPropertyChanged(nameof(AplicacaoVinculada));
    }

    private HashSet<long> LancamentosLigadosAAplicacao()
    {
        try
        {
            // Only rows that point to a line are collected; a base that rejects the query yields
            // an empty set.
            return _conn.Query<long>("SELECT lancamento_id FROM evento_aplicacao WHERE lancamento_id IS NOT NULL")
                        .ToHashSet();
        }
        catch (SqliteException)
        {
            // Base sem a coluna: ninguém aponta nada.
            return new HashSet<long>();
        }
    }

    /// <summary>
    /// Looks up a fixed category code for each type; it returns null for type 0 or when the code is
    /// absent.
    /// </summary>
    private long? CategoriaDoVinculo(int tipo) => tipo switch
    {
        1 => _conn.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo='V2-11-05-03'"),
        2 => _conn.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo='V2-11-05-04'"),
        3 => _conn.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo='V2-15-02-03'"),
        _ => null,
    };

    /// <summary>
    /// Nothing to refuse when no link is chosen; otherwise an application must be picked before the
    /// sign is checked.
    /// </summary>
    private string? RecusaDoVinculoDeAplicacao(decimal valor)
    {
        if (!VinculaAplicacao) return null;
        if (AplicacaoVinculada is null)
            return "Escolha a APLICAÇÃO desta linha (o campo «Aplicação») ou volte «Esta linha é» para «lançamento comum». Nada foi gravado.";
        return RecusaDoSinal(valor);
    }

    private string? RecusaDoSinal(decimal valor)
    {
        // Zero is refused for every type: aporte needs a negative amount, resgate and rendimento a
        // positive one.
        if (_vinculoTipo == 1 && valor >= 0)
            return "Aporte é dinheiro SAINDO da conta: o valor precisa ser negativo (o tipo «Despesa»). Nada foi gravado.";
        if (_vinculoTipo is 2 or 3 && valor <= 0)
            return (_vinculoTipo == 2 ? "Resgate" : "Rendimento creditado")
                + " é dinheiro ENTRANDO na conta: o valor precisa ser positivo (o tipo «Receita»). Nada foi gravado.";
        return null;
    }

    private string AplicarVinculoDeAplicacao(long lancamentoId, string iso, decimal valor)
    {
        ExigirEscrita();
        // At most one event is expected per line; LIMIT 1 takes the first if there are more.
        var existente = _conn.ExecuteScalar<long?>(
            "SELECT id FROM evento_aplicacao WHERE lancamento_id=@id LIMIT 1", new { id = lancamentoId });
        // Switching back to a plain entry deletes the linked event; the line itself is kept.
        if (!VinculaAplicacao)
        {
            if (existente is null) return "";
            _conn.Execute("DELETE FROM evento_aplicacao WHERE id=@id", new { id = existente });
            Recarregar();
            return " O evento da aplicação que estava amarrado a esta linha foi desfeito.";
        }
        var tipo = TipoDoVinculo(_vinculoTipo)!;
        var aplicacao = AplicacaoVinculada!;
        if (existente is { } pai)
        {
            // The event stores the absolute amount; its direction comes from tipo.
            _conn.Execute(
                "UPDATE evento_aplicacao SET aplicacao_id=@a, tipo=@t, data=@d, valor=@v WHERE id=@id",
                new { a = aplicacao.Id, t = tipo, d = iso, v = Math.Abs(valor), id = pai });
        }
        else
        {
            // The new event is inserted first and then pointed at the line with a second UPDATE,
            // because the link is set outside Novo.
            var evento = new EventoAplicacaoRepository(_conn).Inserir(
                EventoAplicacao.Novo(aplicacao.Id, tipo, iso, Math.Abs(valor)));
            _conn.Execute("UPDATE evento_aplicacao SET lancamento_id=@l WHERE id=@id",
                new { l = lancamentoId, id = evento.Id });
        }
        Recarregar();
        // Only aporte and resgate teach a rule; rendimento does not.
        if (_vinculoTipo is 1 or 2)
            AprenderVinculo(NovaDescricao, lancamentoId, aplicacao);
        return $" {TiposDeVinculoAplicacao[VinculoTipo]} de {Math.Abs(valor).ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))} em «{aplicacao.Nome}», amarrado a esta linha: dinheiro trocando de bolso, fora das despesas.";
    }

    public string? OfertaDeVinculo { get; private set; }
    public bool TemOfertaDeVinculo => OfertaDeVinculo is not null;

    public bool PodeLigarVinculo => _ofertaVinculoIds.Count > 0;

    public string RotuloLigarVinculo => $"Ligar as {_ofertaVinculoIds.Count}";
    public string RotuloDispensarVinculo => PodeLigarVinculo ? "Agora não" : "Fechar";

    /// <summary>
    /// The previous offer is cleared first, so a refusal or an empty key leaves no stale offer on
    /// screen.
    /// </summary>
    private void AprenderVinculo(string descricao, long lancamentoId, AplicacaoOpcao app)
    {
        LimparOfertaDeVinculo();
        if (Barrado(out var barrado)) return;
        var service = new VinculoDeAplicacaoService(_conn);
        var chave = VinculoDeAplicacaoService.Chave(descricao);
        // An empty key stores no rule and makes no offer.
        if (chave.Length == 0) return;
        service.Definir(chave, app.Id);
        // Lines with the same key that are still unlinked, in every account, excluding this line;
        // their ids wait in _ofertaVinculoIds for the command.
        var irmas = service.IrmasSemVinculo(chave, lancamentoId);
        var sem = $"Regra guardada: «{descricao.Trim()}» → aplicação «{app.Nome}» (as próximas importações já ligam: saída é aporte, entrada é resgate).";
        if (irmas.Count > 0)
        {
            _ofertaVinculoIds = irmas;
            _ofertaVinculoAplicacao = app.Id;
            _ofertaVinculoNome = app.Nome;
            OfertaDeVinculo = sem +
                $" Há {Plural.De(irmas.Count, "outra linha", "outras linhas")} com essa descrição sem vínculo (em todas as contas) — ligar todas a «{app.Nome}»?";
        }
        else
        {
            OfertaDeVinculo = sem;
        }
        NotificarOfertaDeVinculo();
    }

    private void LimparOfertaDeVinculo()
    {
        _ofertaVinculoIds = Array.Empty<long>();
        _ofertaVinculoAplicacao = null;
        OfertaDeVinculo = null;
        NotificarOfertaDeVinculo();
    }

    /// <summary>
    /// The derived properties have no setters, so they are raised together whenever the offer
    /// fields change.
    /// </summary>
    private void NotificarOfertaDeVinculo()
    {
        foreach (var p in new[] { nameof(OfertaDeVinculo), nameof(TemOfertaDeVinculo),
                                  nameof(PodeLigarVinculo), nameof(RotuloLigarVinculo),
                                  nameof(RotuloDispensarVinculo) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Created once and cached in its field.
    /// </summary>
    public RelayCommand LigarVinculoAsIrmasCommand => _cmdLigarVinculoAsIrmasCommand ??= new RelayCommand(() =>
    {
        // When Barrado refuses, its reason replaces the offer text and nothing is linked.
        if (Barrado(out var recusa))
        {
            OfertaDeVinculo = recusa;
            NotificarOfertaDeVinculo();
            return;
        }
        // Does nothing when no offer with lines is pending.
        if (_ofertaVinculoAplicacao is not { } app || _ofertaVinculoIds.Count == 0) return;
        ExigirEscrita();
        var feitas = new VinculoDeAplicacaoService(_conn).Ligar(_ofertaVinculoIds, app);
        // The pending ids are cleared before the reload, so the button disappears and the label
        // becomes "Fechar"; _ofertaVinculoNome is kept for the message.
        _ofertaVinculoIds = Array.Empty<long>();
        _ofertaVinculoAplicacao = null;
        Recarregar();
        OfertaDeVinculo = Plural.De(feitas, "linha ligada", "linhas ligadas") + " a «" +
            _ofertaVinculoNome + "»: as saídas viraram aporte e as entradas resgate, fora das despesas e das receitas.";
        NotificarOfertaDeVinculo();
    });

    /// <summary>
    /// Dismissing only clears the offer; the rule stored by AprenderVinculo stays.
    /// </summary>
    public RelayCommand DispensarOfertaDeVinculoCommand => _cmdDispensarOfertaDeVinculoCommand ??= new RelayCommand(LimparOfertaDeVinculo);

}
