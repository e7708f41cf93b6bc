namespace BRABELIX.Import.Avenue;

/// <summary>Um lançamento do extrato da Avenue como foi marcado na leitura.</summary>
public sealed class ItemAvenue
{
    public required LinhaAvenue Linha { get; init; }
    /// <summary>
    /// Status is settable so the comparison with stored data can turn a line into a duplicate after
    /// reading.
    /// </summary>
    public required StatusAvenue Status { get; set; }
    /// <summary>O que a tela marcou para gravar.</summary>
    public bool Incluir { get; set; }
    /// <summary>O recibo de câmbio associado a esta linha, quando houver.</summary>
    public CambioAvenue? Cambio { get; set; }
    /// <summary>
    /// Empty unless something sets a reason for the line's status.
    /// </summary>
    public string Motivo { get; set; } = "";
}

/// <summary>A prévia do CSV da Avenue — o que foi lido e o que vai para o banco, item a item.</summary>
public sealed class AvenuePrevia
{
    public required IReadOnlyList<string> Arquivos { get; init; }
    public required string Hash { get; init; }
    public required IReadOnlyList<ItemAvenue> Itens { get; init; }
    /// <summary>Os recibos de câmbio concluídos dentro dos arquivos.</summary>
    public required IReadOnlyList<CambioAvenue> Cambios { get; init; }
    public required IReadOnlyList<string> Erros { get; init; }
    public string? De { get; init; }
    public string? Ate { get; init; }
    /// <summary>O saldo de abertura trazido no próprio CSV.</summary>
    public decimal SaldoAbertura { get; init; }
    public int LinhasDePdf { get; init; }
    public bool SoDoBtgEua { get; init; }
    public int Notas { get; init; }
    public int LinhasDeNota { get; init; }
    public int UnidasNotaEExtrato { get; init; }
    public int RecibosDeCambio { get; init; }
    public int UnidasPdfECsv { get; init; }
    /// <summary>
    /// These counts are recomputed from Itens on every read, so they follow later changes to Status
    /// and Incluir.
    /// </summary>
    public int Importaveis => Itens.Count(i => i.Status == StatusAvenue.Importavel);
    public int Duplicatas => Itens.Count(i => i.Status == StatusAvenue.Duplicata);
    public int ParaGravar => Itens.Count(i => i.Incluir);
    public IReadOnlyList<string> Tickers { get; init; } = Array.Empty<string>();
    /// <summary>As posições anuais da Avenue, em dólar.</summary>
    public IReadOnlyList<PosicaoAnualAvenue> Posicoes { get; init; } = Array.Empty<PosicaoAnualAvenue>();

    /// <summary>As datas das linhas marcadas (ou já gravadas com ticker) cujo tipo pede a PTAX.</summary>
    public IReadOnlyList<string> DatasComEvento
        => Itens.Where(i => (i.Incluir || i.Status == StatusAvenue.Duplicata && i.Linha.Ticker is not null)
                          && PrecisaPtax(i.Linha.Tipo))
                .Select(i => i.Linha.DataIso)
                .Distinct().OrderBy(d => d).ToList();

    /// <summary>Os tipos que pedem a cotação do dia: compra, venda, dividendo e imposto.</summary>
    public static bool PrecisaPtax(TipoAvenue t) => t <= TipoAvenue.Imposto;

    /// <summary>As datas das linhas de imposto marcadas ou já gravadas.</summary>
    public IReadOnlyList<string> DatasComImposto
        => Itens.Where(i => i.Linha.Tipo == TipoAvenue.Imposto && (i.Incluir || i.Status == StatusAvenue.Duplicata))
                .Select(i => i.Linha.DataIso)
                .Distinct().OrderBy(d => d).ToList();
}

/// <summary>O que a gravação encontrou — operação a operação: o que criou, o que já existia.</summary>
public sealed class ResultadoAvenue
{
    public int Lancamentos { get; set; }
    public int Classificadas { get; set; }
    /// <summary>Eventos NOVOS gravados.</summary>
    public int Eventos { get; set; }
    public int AplicacoesCriadas { get; set; }
    /// <summary>Eventos completados nesta gravação.</summary>
    public int EventosCompletados { get; set; }
    /// <summary>O saldo de abertura gravado, quando houve.</summary>
    public decimal? SaldoAberturaGravado { get; set; }
    public int Aberturas { get; set; }
    public int ComprasPeloRecibo { get; set; }
    public int ComprasPelaPtax { get; set; }
    public int ComprasMistas { get; set; }
    public int Estornos { get; set; }
    public int DolarDaAberturaCompletado { get; set; }
    public int ComprasCobertasGuardadas { get; set; }
    public int EstornosRefeitos { get; set; }
    public List<string> SemPtax { get; } = new();
    /// <summary>Compras cuja data ficou sem PTAX.</summary>
    public List<string> SemPtaxDeCompra { get; } = new();
    public long? OrigemId { get; set; }
    public List<string> Pulados { get; } = new();
}
