using BRABELIX.Import.Ofx;

namespace BRABELIX.Import.Pipeline;

/// <summary>
/// O extrato lido e decidido linha a linha, antes de gravar: o que entra, o que já está no
/// arquivo e o que é só a linha de saldo do banco. As contagens seguem as decisões, que a conta
/// escolhida ainda pode refazer.
/// </summary>
public sealed class Previa
{
    public required string ArquivoNome { get; init; }
    /// <summary>O SHA-256 do arquivo (ou do documento do Open Finance), em hexadecimal.</summary>
    public required string ArquivoHash { get; init; }
    public string? BankId { get; init; }
    public string? AcctId { get; init; }
    public string? Moeda { get; init; }
    public decimal? LedgerBal { get; init; }
    /// <summary>O período do arquivo, aaaa-mm-dd; sem ele no arquivo, o das próprias linhas.</summary>
    public string? De { get; init; }
    public string? Ate { get; init; }
    public AplicacaoAutomaticaDoArquivo? AplicacaoAutomatica { get; init; }
    public required IReadOnlyList<ItemPrevia> Itens { get; init; }
    public IReadOnlyList<string> Erros { get; init; } = [];

    public int Importaveis => Itens.Count(i => i.Status == StatusItem.Importavel);
    public int Duplicatas => Itens.Count(i => i.Status == StatusItem.Duplicata);
    public int PseudoSaldos => Itens.Count(i => i.Status == StatusItem.PseudoSaldo);
    /// <summary>As que entram se confirmar agora: importáveis e marcadas.</summary>
    public int ParaGravar => Itens.Count(i => i.Status == StatusItem.Importavel && i.Incluir);
    public decimal SomaImportaveis => Itens.Where(i => i.Status == StatusItem.Importavel).Sum(i => i.Transacao.Valor);
    /// <summary>As linhas do arquivo que o leitor não conseguiu ler.</summary>
    public int NaoLidas => Erros.Count;
    public int PossiveisRepeticoes => Itens.Count(i => i.Marca == MarcaDaConta.Repeticao);
}

/// <summary>Uma transação do arquivo com a decisão dela.</summary>
public sealed class ItemPrevia
{
    public ItemPrevia(OfxTransacao transacao, string idExterno, StatusItem status, string motivo)
    {
        Transacao = transacao;
        IdExterno = idExterno;
        StatusDaLeitura = Status = _statusBase = status;
        MotivoDaLeitura = Motivo = _motivoBase = motivo;
        Incluir = status == StatusItem.Importavel;
    }

    public OfxTransacao Transacao { get; }
    /// <summary>O código que o lançamento gravado leva (lancamento.id_externo).</summary>
    public string IdExterno { get; }
    public StatusItem Status { get; internal set; }
    public string Motivo { get; internal set; }
    public bool Incluir { get; set; }
    public long? CategoriaId { get; set; }
    public bool Duplicado => Status == StatusItem.Duplicata;

    /// <summary>O código não é do banco (o arquivo não diz o código ou a conta): só se repete
    /// dentro da mesma conta.</summary>
    internal bool IdSintetico { get; init; }
    /// <summary>Duplicata porque o código já está na base, em qualquer conta.</summary>
    internal bool JaNaBase { get; init; }
    internal StatusItem StatusDaLeitura { get; }
    internal string MotivoDaLeitura { get; }

    /// <summary>A decisão da leitura refeita para uma conta (o código sintético), a que a linha
    /// volta quando uma marca sai.</summary>
    internal long? ContaDaBase { get; private set; }
    private StatusItem _statusBase;
    private string _motivoBase;

    /// <summary>O que a conta escolhida decidiu desta linha, e o lançamento a que ela se liga.</summary>
    internal MarcaDaConta Marca { get; private set; }
    internal long? ContaDaMarca { get; private set; }
    internal long? CasadoCom { get; private set; }

    internal void DefinirBase(long? conta, StatusItem status, string motivo)
    {
        ContaDaBase = conta;
        _statusBase = status;
        _motivoBase = motivo;
    }

    /// <summary>Marca a linha pela conta; ela fica desmarcada, à espera do usuário.</summary>
    internal void Marcar(MarcaDaConta marca, long conta, StatusItem status, string motivo, long? casadoCom = null)
    {
        Marca = marca;
        ContaDaMarca = conta;
        Status = status;
        Motivo = motivo;
        CasadoCom = casadoCom;
        Incluir = false;
    }

    internal void Voltar()
    {
        Marca = MarcaDaConta.Nenhuma;
        ContaDaMarca = null;
        CasadoCom = null;
        Status = _statusBase;
        Motivo = _motivoBase;
        Incluir = Status == StatusItem.Importavel;
    }
}

/// <summary>As decisões que dependem da conta de destino.</summary>
internal enum MarcaDaConta { Nenhuma, Parcela, OutraFonte, Repeticao, AntesDoSaldoInicial }

/// <summary>O que desfazer uma importação fez: nada, quando alguma linha já foi conferida.</summary>
public sealed record ImportacaoDesfeita(int Removidos, int ParesDesfeitos, int Conciliados);

/// <summary>O que a instituição mudou nos lançamentos já gravados.</summary>
public sealed record AtualizacoesDaInstituicao(int Atualizadas, int DatasOuDescricoes, IReadOnlyList<DivergenciaDaInstituicao> Pendentes);

/// <summary>Um valor que a instituição mudou num lançamento que o usuário já mexeu: fica para ele decidir.</summary>
public sealed record DivergenciaDaInstituicao(string IdExterno, string Descricao, string Data, decimal NaInstituicao, decimal NoBrabelix);
