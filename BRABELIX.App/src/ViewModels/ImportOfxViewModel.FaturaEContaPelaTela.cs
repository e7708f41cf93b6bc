using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BRABELIX.App.ViewModels;

public sealed partial class ImportOfxViewModel : ViewModelBase
{
    /// Marca, em cada linha importável de um arquivo que não é de cartão, se ela é um pagamento de fatura,
    /// e monta a lista de cartões possíveis: primeiro os da instituição nomeada na linha, depois os demais.
    private void MarcarPagamentosDeFatura()
    {
        if (Previa is null || Itens.Count == 0) return;
        var destino = ContaMapeada ?? (ContaEscolhida?.Id is > 0 ? ContaEscolhida!.Id : default(long?));
        // A card destination never gets bill-payment flags; with no mapped or chosen account, the
        // file's own type decides, so a card statement imported into a new account is not flagged
        // either.
        var eCartao = destino is { } cid ? _conn.ExecuteScalar<string>("SELECT tipo FROM conta WHERE id=@cid", new { cid }) == "cartao" : TipoDoArquivo() == "cartao";
        var instOrigem = InstituicaoDosPagamentos();
        var pessoa = PessoaDoDestino();
        var cartoesAtivos = CartoesAtivos();
        // Cards with no person come first, then the destination's person's cards; cards of other
        // people are left out, and when no person is set, only cards without a person remain.
        var cartoes = cartoesAtivos.Where(c => c.Pessoa is null).Concat(cartoesAtivos.Where(c => c.Pessoa is not null && c.Pessoa == pessoa)).ToList();
        foreach (var vm in Itens)
        {
            // Assigned once per row and kept across repeated marking, so the button binding is not
            // replaced on each refresh.
            vm.CriarCartaoCommand ??= new RelayCommand(() => CriarCartaoDaFatura(vm));
            // A user's explicit "is a bill" wins over the memo test; the memo only counts for
            // outflows (negative values) that the user has not excluded or marked as a same-person
            // transfer.
            var fatura = !eCartao && vm.EhImportavel && (vm.FaturaPeloUsuario
                                                         || (vm.Item.Transacao.Valor < 0 && !vm.NaoEhFaturaPeloUsuario && !vm.EhDaMesmaPessoa
                                                                                        && !vm.TransferenciaPeloUsuario
                                                                                        && Services.ConciliacaoDoOpenFinance.EhPagamentoDeFatura(vm.Item.Transacao.Memo)));
            if (!fatura) { vm.LimparPagamentoDeFatura(); continue; }
            var inst = InstituicaoDoCartaoDa(vm.Item.Transacao.Memo, instOrigem);
            // With no institution named, no card is preferred and the ranking falls back to all
            // cards after the "no card" entry.
            var daInst = inst is null ? new() : cartoes.Where(c => DaInstituicao(c, inst.Value.Item1, inst.Value.Item3)).ToList();
            var comFatura = daInst.Where(c => c.Pessoa is null).ToList();
            var ranking = new List<ContaDoApp> { ItemOfxVM.SemCartao };
            ranking.AddRange(daInst.Select(c => c.Item1));
            ranking.AddRange(cartoes.Where(c => !daInst.Contains(c)).Select(c => c.Item1));
            // A card is fixed only when exactly one person-less card of that institution exists
            // and the preview is not from Open Finance; two or more, or none, leave the choice to
            // the user.
            var fixado = PreviaDoOpenFinance || comFatura.Count != 1 ? null : comFatura[0].Item1;
            vm.MarcarPagamentoDeFatura(inst, ranking, fixado, inst is null || comFatura.Count == 0);
        }
        OnPropertyChanged(nameof(PagamentosDeFatura));
        OnPropertyChanged(nameof(ComCategoria));
    }

    /// Cria, na hora, a conta do tipo CARTÃO que um pagamento de fatura precisa — pela instituição da linha
    /// ou pela que o usuário apontou — e a escolhe para a linha, se ela ainda não tem cartão.
    private void CriarCartaoDaFatura(ItemOfxVM origem)
    {
        try
        {
            ExigirEscrita();
            // The institution read from the row wins; the one the user picked is only used when
            // the row names none.
            var inst = origem.InstituicaoDoCartao ?? (string.IsNullOrEmpty(origem.InstituicaoEscolhidaParaCartao) ? null : PelaInstituicaoDeCartao(origem.InstituicaoEscolhidaParaCartao!));
            if (inst is null) { origem.VozDoCartao = "Escolha a instituição do cartão antes de criar. Nada foi gravado."; return; }
            // Stops here when this call has already put a message on the row.
            if (LevarAPrimeiraPessoa(v => origem.VozDoCartao = v)) return;
            var pessoa = PessoaDoDestino();
            // With more than one person in the base, creating a card with no owner is refused
            // rather than guessed.
            if (pessoa is null && PessoasDaBase.Count > 1) { origem.VozDoCartao = "Escolha de quem é a conta, acima, antes de criar o cartão. Nada foi gravado."; return; }
            // Both days must parse to 1–31; "0", "32", blank or non-digits all stop the creation
            // with nothing written.
            if (DiaDoMes(origem.DiaDoFechamentoDoCartao) is not (var fechamento and > 0)
                || DiaDoMes(origem.DiaDoVencimentoDoCartao) is not (var vencimento and > 0))
            { origem.VozDoCartao = "Informe o dia de fechamento e o dia de vencimento da fatura (1 a 31) antes de criar o cartão. Nada foi gravado."; return; }
            var nome = $"{inst.Value.Item3} · {TipoLegivel("cartao")}";
            var id = CriarContaPelaTela(nome, "cartao", "BRL", inst.Value.Item2, inst.Value.Item1, null, null, pessoa, null, fechamento, vencimento);
            // Accounts are reloaded before re-marking so the new card appears in every row's
            // ranking.
            CarregarContasDoApp();
            MarcarPagamentosDeFatura();
            // A card the user already chose for this row is kept; only a row without one receives
            // the new card.
            if (origem.CartaoQueRecebe is not { Id: > 0 })
            {
                var escolhido = origem.CartoesPossiveis.FirstOrDefault(c => c.Id == id);
                if (escolhido is not null) origem.CartaoQueRecebe = escolhido;
            }
            // Counts every row that now points to the new card, which can be more than the clicked
            // row after re-marking fixes it elsewhere.
            var aQueVai = Itens.Count(v => v.CartaoQueRecebe?.Id == id);
            var deQuem = pessoa is null ? null : _conn.ExecuteScalar<string>("SELECT nome FROM pessoa WHERE id=@p", new { p = pessoa.Value });
            origem.VozDoCartao = $"Cartão «{nome}» criado{(deQuem is null ? "" : " (de " + deQuem + ")")} e escolhido para {Plural.De(aQueVai, "o pagamento de fatura", "os pagamentos de fatura")} desta prévia. Os dados dele ficam em Cadastros › Contas.";
            RecontarRevisao();
        }
        catch (Exception e) when (e is not OutOfMemoryException) // qualquer recusa da base vira a voz da tela — o clique NÃO "quebra calado".
        { origem.VozDoCartao = $"Não criei o cartão: {Services.MensagemDeErroDaBase.Para(e, "gravação")}"; }
    }

    /// Abre, para UMA linha, a escolha assistida da outra perna da transferência entre as suas contas:
    /// as contas ativas, não arquivadas e que não são cartão, na mesma moeda da conta da prévia.
    private void AbrirTransferenciaPeloUsuario(ItemOfxVM vm)
    {
        // A row already offered as an automatic transfer candidate keeps that offer.
        if (Previa is null || vm.EhCandidatoTransferencia) return;
        // -1 means no account yet; the query then drops the same-currency filter and excludes no
        // account by id.
        var meu = ContaMapeada ?? (ContaEscolhida?.Id is > 0 ? ContaEscolhida!.Id : -1L);
        var pessoa = PessoaDoDestino();
        var candidatas = _conn.Query<(long id, string nome, string tipo, string dono, long? pessoaId)>(
            "SELECT c.id, c.nome, c.tipo, p.nome, c.pessoa_id FROM conta c LEFT JOIN pessoa p ON p.id = c.pessoa_id " +
            "WHERE c.ativa = 1 AND c.arquivada_em IS NULL AND c.tipo <> 'cartao' AND c.id <> @conta AND (@conta < 0 OR c.moeda = (SELECT moeda FROM conta WHERE id = @conta)) ORDER BY c.nome", new { conta = meu })
            // a que tem o mesmo dono da prévia primeiro.
            .OrderBy(c => pessoa is not null && c.pessoaId != pessoa ? 1 : 0)
            .Select(c => new ContaDoApp(c.id, c.nome, c.tipo, c.dono)).ToList();
        vm.MarcarDaMesmaPessoa(RotuloTransferenciaPeloUsuario, candidatas);
    }

    /// Reconstrói a escolha assistida de transferência entre as suas contas para toda linha marcada pelo usuário.
    private void RefazerTransferenciasPeloUsuario()
    {
        // Rows already resolved as same-person or automatic candidates are skipped so their choice
        // is not rebuilt.
        foreach (var vm in Itens.Where(i => i.TransferenciaPeloUsuario && i.EhImportavel && !i.EhDaMesmaPessoa && !i.EhCandidatoTransferencia))
            AbrirTransferenciaPeloUsuario(vm);
    }

    /// Cria, na HORA, a conta no BRABELIX, sem trocar de aba.
    private long CriarContaPelaTela(string nome, string tipo, string moeda, string nomeCurto,
        long? instituicaoId, string? agencia, string? numero, long? pessoa, string? chaveDoArquivo,
        int? diaFechamento = null, int? diaVencimento = null)
    {
        // Runs inside an atomic block so a failed insert leaves no partial account.
        var id = Atomico.Executar(_conn, "criar_conta_do_arquivo", () =>
            new ContaRepository(_conn).Inserir(new Conta(0, nome, tipo, moeda, nomeCurto, true, "",
                DiaFechamento: diaFechamento, DiaVencimento: diaVencimento, Agencia: agencia, Numero: numero,
                InstituicaoId: instituicaoId), pessoa)).Id;
        // Clearing this after each creation lets the next read take the new account into account.
        SoCartao = null;
        // Remembers the owner so later creations on this screen can start from the same person.
        _ultimaPessoaDaTela = pessoa;
        return id;
    }

    /// "12", "1" → 12, 1 (1–31); nulo ou fora da faixa → null — a criação do cartão do pagamento da fatura pede o dia de fechar e o de vencer.
    private static int? DiaDoMes(string? texto) => int.TryParse((texto ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var d) && d is >= 1 and <= 31 ? d : (int?)null;

    public string? VozDaRevisao
    {
        get => _vozDaRevisao;
        private set => SetProperty(ref _vozDaRevisao, value);
    }

    /// Há contas na revisão da fila.
    public bool TemRevisaoDaFila => RevisaoDaFila.Count > 0;
    public string TituloDaRevisao => $"Contas encontradas nos {_arquivosDaRevisao} arquivos";
    public int ContasQueFaltam => RevisaoDaFila.Count(r => r.Falta);
    public bool FaltamContas => ContasQueFaltam > 0;
    public string ExplicacaoDaRevisao => !FaltamContas
        ? "Todas as contas destes arquivos já estão no BRABELIX."
        : $"{Plural.De(ContasQueFaltam, "conta ainda não está", "contas ainda não estão")} no BRABELIX. Crie antes de importar: cada arquivo já encontra a sua conta, e os pagamentos de fatura já encontram o cartão.";

    /// O «Ao» só aparece quando faltam contas e há mais de uma pessoa na base.
    public bool RevisaoPerguntaAPessoa => FaltamContas && PessoasDaBase.Count > 1;

    /// Lê só o cabeçalho do arquivo (os primeiros 64 KB, em Latin-1) e tira dele as etiquetas BRANCHID, ACCTTYPE,
    /// FID e ORG, e se há um bloco de cartão (<CCACCTFROM>). Sem <OFX>, nada.
    /// The tuple names say what the review reads from each tag: BRANCHID is the agency, ACCTTYPE the
    /// account type, FID the bank's code and ORG the bank's (product's) name.
    private static (string? Agencia, string? tipoDaConta, bool cartao, string? Org, string? Produto) CabecalhoDaRevisao(byte[] bytes)
    {
        // Only the first 64 KB is decoded; Latin-1 maps every byte to one char, so any byte
        // sequence decodes without error.
        var texto = System.Text.Encoding.Latin1.GetString(bytes, 0, Math.Min(bytes.Length, 64 * 1024));
        if (texto.IndexOf("<OFX>", StringComparison.OrdinalIgnoreCase) < 0) return (null, null, false, null, null);
        return (Etiqueta("BRANCHID", ref texto), Etiqueta("ACCTTYPE", ref texto),
            texto.IndexOf("<CCACCTFROM>", StringComparison.OrdinalIgnoreCase) >= 0, Etiqueta("FID", ref texto),
            Etiqueta("ORG", ref texto));
    }

    private static string TipoDaRevisao((string? Agencia, string? tipoDaConta, bool cartao, string? Org, string? Produto) cab, string? bankId, string? nomeDoArquivo)
    {
        // A credit-card block or the "CARTAO" bank id overrides ACCTTYPE.
        if (cab.cartao || bankId == "CARTAO") return "cartao";
        var porTipo = (cab.tipoDaConta ?? "").ToUpperInvariant() switch
        {
            "SAVINGS" => "poupanca",  "CREDITLINE" => "cartao",    "MONEYMRKT" => "investimento", "CHECKING" => "corrente", _ => "",
        };
        if (porTipo.Length > 0) return porTipo;
        // Falls back to the file name, so a name like "fatura_marco.ofx" is read as a card when
        // the header gives no known type.
        if (RegraDeCategoriaRepository.Normalizar(nomeDoArquivo) is var n && (n.Contains("FATURA") || n.Contains("CARTAO") || n.Contains("CARD"))) return "cartao";
        return "corrente";
    }

    /// A instituição pelo código numérico (sem os zeros à esquerda). Um erro do SQLite na leitura
    /// não interrompe a revisão: a instituição apenas não é encontrada.
    private (long Id, string? Codigo, string? NomeCurto)? InstituicaoPeloCodigo(string? codigo)
    {
        // Only ASCII digits are accepted, so codes such as "001" and "1" match the same row after
        // leading zeros are trimmed.
        if (string.IsNullOrEmpty(codigo) || !codigo.All(char.IsAsciiDigit)) return null;
        try
        {
            var (id, cod, nome) = _conn.QueryFirstOrDefault<(long id, string cod, string nome)>(
                "SELECT id, codigo, nome_curto FROM instituicao WHERE ltrim(codigo,'0') = ltrim(@c,'0') AND ltrim(@c,'0') <> '' LIMIT 1", new { c = codigo! });
            // The default tuple has id 0, which here stands for no matching row.
            return id != 0 ? (id, cod, nome) : null;
        }
        catch (SqliteException) { return null; }
    }
}
