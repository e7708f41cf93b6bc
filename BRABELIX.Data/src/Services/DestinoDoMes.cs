namespace BRABELIX.Data.Services;

/// <summary>O MÊS e o que falta dar destino (inc. 285 — a partir da inc. 284).</summary>
/// <remarks>
/// O que ENTRA no mês e o que já tem destino: os tetos (alínea c), os aportes previstos (inc. 207) e
/// o que as metas PEDEM no mês (inc. 210).
/// </remarks>
/// <param name="Competencia">AAAA-MM.</param>
/// <param name="Recebido">Receita do mês pelo relatório gerencial.</param>
/// <param name="AReceber">Em aberto com vencimento NO MÊS, pelo fluxo de caixa previsto.</param>
/// <param name="Tetos">Soma do orçado das linhas de cima do Orçamento que têm teto.</param>
/// <param name="CategoriasComTeto">Quantas linhas de cima com teto entraram na soma dos tetos.</param>
/// <param name="Aportes">Aportes previstos no mês em categorias de não consumo, fora os grupos já ligados a uma meta.</param>
/// <param name="Metas">O que as metas pedem no mês.</param>
/// <param name="MetasNaConta">Quantas metas entraram na conta.</param>
public sealed record DestinoDoMes(
    string Competencia,
    decimal Recebido,
    decimal AReceber,
    decimal Tetos,
    int CategoriasComTeto,
    decimal Aportes,
    decimal Metas,
    int MetasNaConta)
{
    /// <summary>Tudo que entrou: recebido + a receber.</summary>
    public decimal Receita => Recebido + AReceber;

    /// <summary>Tudo a que se deu destino: tetos + aportes das metas + metas do mês.</summary>
    public decimal Destinado => Tetos + Aportes + Metas;

    /// <summary>
    /// <b>Receita − destinado.</b> Positivo: o que ficou sem destino. Negativo: um mês que pede mais do
    /// que tem.
    /// </summary>
    public decimal Falta => Receita - Destinado;

    /// <summary>Mês com algo — entrada ou destino. False = mês parado.</summary>
    public bool TemAlgo => Receita != 0 || Destinado != 0;

    /// <summary>Todo o mês recebido ou a receber já tem destino.</summary>
    public bool TudoTemDestino => TemAlgo && Falta == 0;

    /// <summary>Falta negativa — mais marcado do que entrou.</summary>
    public bool PassaDaRenda => Falta < 0;
}
