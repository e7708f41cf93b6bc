using CommunityToolkit.Mvvm.ComponentModel;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.ViewModels;

public sealed record LinhaDaCaixaRv(string Rotulo, string Vendas, string Resultado, string Base, string Aliquota, string Imposto, string Irrf, string Isencao)
{
    /// A frase inteira da caixa, para um parágrafo do documento e para o nome acessível da célula.
    public string Frase => $"{BRABELIX.App.Services.FichaDeApuracao.RotuloDaCaixa(Rotulo)}: vendas {Vendas} · resultado {Resultado} · base {Base} · alíquota {Aliquota} · imposto {Imposto} · IRRF retido {Irrf} · {Isencao}";

    public string Caixa => BRABELIX.App.Services.FichaDeApuracao.RotuloDaCaixa(Rotulo);
    public string GanhoDaCaixa => Resultado;
    public string NomeAcessivel => Frase;
}

public sealed record CategoriaARevisar(long Id, string Rotulo) : BRABELIX.App.Services.IOpcaoDeCategoria
{
    /// <summary>
    /// Lists that show the item as text display only the label.
    /// </summary>
    public override string ToString() => Rotulo;

    long? BRABELIX.App.Services.IOpcaoDeCategoria.IdDaCategoria => Id;
    string BRABELIX.App.Services.IOpcaoDeCategoria.TextoDaOpcao => Rotulo;
    /// <summary>
    /// Every category here sits on a single level and can be chosen.
    /// </summary>
    int BRABELIX.App.Services.IOpcaoDeCategoria.NivelDaOpcao => 0;
    bool BRABELIX.App.Services.IOpcaoDeCategoria.Selecionavel => true;
}

/// Uma linha pendente na janela «A revisar».
public sealed partial class ItemARevisarVM : ObservableObject
{
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");
    /// <summary>
    /// The match ignores case and accepts the words with or without accents. "cdc" only matches as
    /// a whole word, so it doesn't fire inside longer words.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxEmprestimo = new(
        "(?i)credi[aá]rio|empr[eé]stimo|cr[eé]dito\\s+pessoal|\\bcdc\\b|consignado",
        System.Text.RegularExpressions.RegexOptions.Compiled);
    private readonly ARevisarViewModel _dono;

    public ItemARevisarVM(BRABELIX.Data.Repositories.LinhaARevisar l, ARevisarViewModel dono, System.Collections.Generic.IReadOnlyList<CategoriaARevisar> categorias)
    {
        Linha = l;
        _dono = dono;
        Categorias = categorias;
        // The stored category id is matched against the list passed in. If the id is not in that
        // list, _categoria stays null, but Linha.CategoriaId still counts as categorised in
        // SemCategoria and the loan checks.
        _categoria = l.CategoriaId is { } cid ? System.Linq.Enumerable.FirstOrDefault(categorias, x => x.Id == cid) : null;
    }

    public BRABELIX.Data.Repositories.LinhaARevisar Linha { get; }
    public long Id => Linha.Id;
    /// <summary>A linha é uma ponta de transferência entre as suas contas.</summary>
    public bool EhTransferencia => Linha.TransferenciaId is not null;
    public System.Collections.Generic.IReadOnlyList<CategoriaARevisar> Categorias { get; }

    /// <summary>
    /// Linha.Valor is stored as invariant text, with a dot as the decimal point. Parsing it with
    /// pt-BR rules would misread "12.50" as 1250. The value is parsed again on every read.
    /// </summary>
    public decimal Valor => decimal.Parse(Linha.Valor, System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// A date that isn't in the exact yyyy-MM-dd form is shown as it was stored instead of failing.
    /// </summary>
    public string DataFmt => System.DateTime.TryParseExact(Linha.Data, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.None, out var d) ? d.ToString("dd/MM", Br) : Linha.Data;
    public string Descricao => string.IsNullOrWhiteSpace(Linha.Descricao) ? "(sem descrição)" : Linha.Descricao;
    public string ValorFmt => Valor.ToString("N2", Br);
    public bool Negativo => Valor < 0;

    /// É uma ponta de pagamento de fatura de cartão (o lançamento da importação/sincronização).
    public bool EhPagamentoDeFatura => EhTransferencia && Linha.TipoDaConta == "cartao";

    /// Parece pagamento de fatura, mas o cartão ainda não foi ligado, então o lado dele
    /// não aparece aqui.
    public bool ParecePagamentoDeFatura => !EhTransferencia && Valor < 0 && BRABELIX.App.Services.ConciliacaoDoOpenFinance.EhPagamentoDeFatura(Descricao)
        && Linha.CategoriaId is null && _categoria is null;

    /// O aporte de uma instituição financeira: é dívida, não receita.
    public bool PareceEmprestimoRecebido => !EhTransferencia && Valor > 0 && RxEmprestimo.IsMatch(Descricao)
        && Linha.CategoriaId is null && _categoria is null;

    /// Pode virar o contrato real: receita parecendo empréstimo, ou na categoria de
    /// empréstimo recebido.
    public bool PodeCadastrarEmprestimo => !EhTransferencia && Valor > 0 && !EmprestimoCadastrado
        && (RxEmprestimo.IsMatch(Descricao)
            || (_dono.IdDoEmprestimoRecebido is { } id
                && (_categoria?.Id ?? Linha.CategoriaId) == id));

    /// Já virou contrato.
    public bool EmprestimoCadastrado
    {
        get => _emprestimoCadastrado;
        // These four properties read EmprestimoCadastrado. They are re-raised only when
        // SetProperty reports an actual change, so setting the same value again triggers no
        // refresh.
        set { if (SetProperty(ref _emprestimoCadastrado, value)) { foreach (var p in new[] { nameof(PodeCadastrarEmprestimo), nameof(EhEmprestimoSemContrato), nameof(TipoRotulo), nameof(NomeAcessivel) }) OnPropertyChanged(p); } }
    }
    private bool _emprestimoCadastrado;

    /// Faltou o contrato: a entrada está na categoria de empréstimo recebido e a obrigação
    /// ainda não entrou na Agenda.
    public bool EhEmprestimoSemContrato => !EhTransferencia && Valor > 0 && !EmprestimoCadastrado
        && (_dono.IdDoEmprestimoRecebido is { } id && (_categoria?.Id ?? Linha.CategoriaId) == id);

    /// Cadastro pontual, na própria janela «A revisar».
    public bool EmCadastroDeEmprestimo { get => _emCadastroDeEmprestimo; set => SetProperty(ref _emCadastroDeEmprestimo, value); }
    /// <summary>
    /// The loan form fields never hold null: a null value turns into "".
    /// </summary>
    public string EmpValorTxt { get => _empValor; set => SetProperty(ref _empValor, value ?? ""); }
    public string EmpParcelasTxt { get => _empParcelas; set => SetProperty(ref _empParcelas, value ?? ""); }
    public string EmpTaxaTxt { get => _empTaxa; set => SetProperty(ref _empTaxa, value ?? ""); }
    public string EmpPrimeiroVencimentoTxt { get => _empPrimeiroVencimento; set => SetProperty(ref _empPrimeiroVencimento, value ?? ""); }
    private bool _emCadastroDeEmprestimo;
    private string _empValor = "", _empParcelas = "", _empTaxa = "", _empPrimeiroVencimento = "";

    /// Prepara o cadastro: o valor da linha e a primeira parcela daqui a um mês; parcelas
    /// e taxa ficam para preencher.
    internal void PrepararCadastroDeEmprestimo()
    {
        // The amount is pre-filled in pt-BR format: 1234.5 becomes "1.234,50".
        EmpValorTxt = Valor.ToString("N2", Br);
        EmpParcelasTxt = "";
        EmpTaxaTxt = "";
        // The first due date is one month after the row's date, and AddMonths clamps to the end of
        // the month: 2024-01-31 gives 29/02/2024. The date is written with slashes in the
        // invariant culture. If the row's date doesn't parse, the field is left empty.
        EmpPrimeiroVencimentoTxt = System.DateTime.TryParseExact(Linha.Data, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var baseD)
            ? baseD.AddMonths(1).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)
            : "";
    }

    /// O que parece esta linha, do caso mais específico ao mais geral.
    public string TipoRotulo => EhPagamentoDeFatura ? "Pagamento de fatura · " + Linha.OutraConta
        : ParecePagamentoDeFatura ? "Parece pagamento de fatura de cartão (o cartão ainda não está ligado)"
        : PareceEmprestimoRecebido ? "Parece empréstimo recebido de uma instituição (é dívida, não receita)"
        : EhEmprestimoSemContrato ? "Empréstimo sem contrato: registre o contrato para as parcelas entrarem na Agenda"
        : PodeRegistrarOperacaoDeCripto ? (Valor < 0 ? "Compra" : "Venda") + " de cripto sem a operação registrada: registre-a para a apuração de cripto"
        : TemParSugerido ? "Parece uma ponta do par que se anula (pendência e cancelamento de recompra)"
        : EhTransferencia ? "Transferência entre suas contas (unida a «" + Linha.OutraConta + "»)"
        : Valor > 0 ? "Receita" : "Despesa";

    public string Origem => Linha.Conta + " · " + DataFmt;

    /// Transferência não pede categoria: a categoria ali sobraria e poluiria o relatório.
    public bool PedeCategoria => !EhTransferencia;

    /// <summary>
    /// Transfers never count as uncategorised, because PedeCategoria is false for them.
    /// </summary>
    public bool SemCategoria => PedeCategoria && Linha.CategoriaId is null && _categoria is null;

    /// A categoria aplicada: só muda aqui quando a tela dona aceita gravá-la.
    public CategoriaARevisar? Categoria
    {
        get => _categoria;
        // Only a non-null choice that differs from the current one, and that the owning screen
        // accepts through Categorizar, is stored. A refused write leaves the row unchanged. The
        // dependent flags are raised after the change because they read _categoria.
        set { if (value is not null && value != _categoria && _dono.Categorizar(this, value)) { SetProperty(ref _categoria, value); foreach (var p in new[] { nameof(SemCategoria), nameof(PodeCadastrarEmprestimo), nameof(EhEmprestimoSemContrato), nameof(TipoRotulo), nameof(NomeAcessivel) }) OnPropertyChanged(p); } }
    }

    /// <summary>
    /// The category part is spoken only for rows that ask for a category, so transfers never say
    /// "sem categoria".
    /// </summary>
    public string NomeAcessivel => $"{DataFmt} · {Descricao} · {ValorFmt} · {TipoRotulo}"
        + (PedeCategoria ? " · " + (_categoria?.Rotulo ?? "sem categoria") : "");

    private CategoriaARevisar? _categoria;

    /// A escolha que a linha guarda na lista aberta, separada da categoria aplicada.
    public CategoriaARevisar? CategoriaNaLista
    {
        get => _naLista ?? _categoria;
        set
        {
            _naLista = value;
            // Escolher nesta lista não aplica na linha por si: o clique ou o Enter
            // pedem ConfirmarEscolha (a view sabe que gesto foi), que aplica.
            OnPropertyChanged(nameof(CategoriaNaLista));
        }
    }
    private CategoriaARevisar? _naLista;

    /// Aplica a escolha da lista: o clique na opção ou o Enter (a view chama).
    public void ConfirmarEscolha()
    {
        // Clearing the pending pick before applying it makes the list fall back to the applied
        // category. If Categorizar refuses the change, the list shows the old category again
        // instead of the rejected one.
        var escolhida = _naLista;
        _naLista = null;
        if (escolhida is not null) Categoria = escolhida;
        OnPropertyChanged(nameof(CategoriaNaLista));
    }

    /// O filtro da busca por descrição: o texto como o internauta digita, e a lista
    /// abaixo já recortada.
    public string FiltroDeCategoria
    {
        get => _filtroDeCategoria;
        set
        {
            // A null value is treated as an empty filter, so the list and the spoken phrase never
            // see null. An unchanged value raises nothing.
            if (value is null) value = "";
            if (_filtroDeCategoria == value) return;
            _filtroDeCategoria = value;
            OnPropertyChanged(nameof(FiltroDeCategoria));
            // The filtered list and the screen-reader phrase both depend on the filter text, so
            // they are refreshed along with it.
            OnPropertyChanged(nameof(CategoriasNaLista));
            OnPropertyChanged(nameof(FiltroDeCategoriaTxt));
        }
    }
    private string _filtroDeCategoria = "";

    /// O que aparece na lista aberta: o filtro sobre as categorias, com a escolhida.
    public System.Collections.Generic.IReadOnlyList<CategoriaARevisar> CategoriasNaLista =>
        BRABELIX.App.Services.AcharCategoria.ComAEscolhida(Categorias, _filtroDeCategoria, c => c.Rotulo, _categoria);

    /// A frase que o leitor de tela ouve ao levantar a lista: por quem a busca casou,
    /// ou o aviso de que nada casou.
    public string FiltroDeCategoriaTxt =>
        BRABELIX.App.Services.AcharCategoria.Frase(Categorias, _filtroDeCategoria, c => c.Rotulo, aberta: false);

    /// Categorias que dizem respeito a esta conta e a este sinal.
    public BRABELIX.App.Services.PertinenciaDeCategorias Pertinencia => _dono.PertinenciaPara(Linha.ContaId, BRABELIX.App.Services.ContextoDoLancamento.SentidoDoValor(Valor), Linha.CategoriaId);

    /// Pode marcar: é despesa/receita (transferência já é).
    public bool PodeMarcarTransferencia => !EhTransferencia;
    public bool EmTransferencia { get => _emTransferencia; set => SetProperty(ref _emTransferencia, value); }
    /// <summary>
    /// The choices are recomputed by the owner on every read, based on this row's account.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<OpcaoDeOutraConta> OpcoesDeOutraConta => _dono.OpcoesDeOutraConta(Linha.ContaId);
    public OpcaoDeOutraConta? OutraContaEscolhida { get => _outraConta; set => SetProperty(ref _outraConta, value); }
    private bool _emTransferencia;
    private OpcaoDeOutraConta? _outraConta;

    /// Compra ou venda de cripto cuja operação ainda não foi registrada.
    public bool PodeRegistrarOperacaoDeCripto => !EhTransferencia && Valor != 0 && _dono.EhCriptoSemOperacao(Id, Descricao);

    /// A outra ponta sugerida para esta linha, se houver.
    public BRABELIX.Data.Services.SugestaoDePar? ParSugerido => _dono.ParSugeridoDe(Id);

    public bool TemParSugerido => ParSugerido is not null;
    /// <summary>
    /// The other entry's value is formatted in pt-BR, for example -49.9 becomes "-49,90". If there
    /// is no suggested pair, the text is empty.
    /// </summary>
    public string ParSugeridoTxt =>
        ParSugerido is { } s
            ? $"A outra ponta parece ser «{s.OutraDescricao}» de {BRABELIX.Vocabulario.DataDoDominio.ParaTela(s.OutraData)} ({s.OutroValor.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))}): {s.Motivo}."
            : "";
}

/// Um grupo da janela «A revisar»: as linhas que a descrição normaliza igual. A categoria aqui
/// é o rascunho da escolha.
public sealed class GrupoARevisarVM(
    string chave,
    System.Collections.Generic.IReadOnlyList<ItemARevisarVM> itens,
    System.Collections.Generic.IReadOnlyList<CategoriaARevisar> categorias) : ObservableObject
{
    public string Chave { get; } = chave;
    public System.Collections.Generic.IReadOnlyList<ItemARevisarVM> Itens { get; } = itens;
    public System.Collections.Generic.IReadOnlyList<CategoriaARevisar> Categorias { get; } = categorias;
    /// <summary>
    /// This counts the rows in the group as it was built. Later changes to the items don't alter
    /// the list.
    /// </summary>
    public int Quantas => Itens.Count;
    public string Rotulo => $"{Chave}: {Quantas} linhas";

    /// A descrição que não normaliza tem chave genérica: a categoria não vira regra.
    public bool ChaveGenerica => BRABELIX.Data.Repositories.RegraDeCategoriaRepository.ChaveGenerica(Chave);
    public string Detalhe => ChaveGenerica
        ? "A descrição não diz para quem foi: a categoria vale para estas linhas e não vira regra."
        : "A categoria vale para estas linhas e vira regra: as próximas importações já chegam com ela.";

    /// O aviso curto do cabeçalho: some quando a regra vale.
    public string AvisoCurto => ChaveGenerica ? "não vira regra" : "";
    public bool TemAvisoCurto => ChaveGenerica;

    /// O botão do cabeçalho diz o que faz: o grupo inteiro, não a linha de cima.
    public string RotuloDoBotao => $"Categorizar as {Quantas}";
    /// <summary>
    /// This is only a draft. Setting it doesn't categorise any row by itself.
    /// </summary>
    public CategoriaARevisar? Categoria { get => _categoria; set => SetProperty(ref _categoria, value); }
    private CategoriaARevisar? _categoria;

    /// O que o leitor de tela ouve da linha focada.
    public string NomeAcessivel => $"{Rotulo} · {_categoria?.Rotulo ?? "sem categoria escolhida"} · {Detalhe}";
}
