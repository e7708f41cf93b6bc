namespace BRABELIX.Data.Services;

/// <summary>
/// O papel de uma ponta de transferência na fronteira entre a família e as empresas (e entre as
/// pessoas da família), decidido por <see cref="EntreFamiliaEEmpresa.Classificar"/> e pelo relatório.
/// </summary>
public enum PapelEntreFamiliaEEmpresa
{
    Nenhum,
    /// <summary>Lado da família: entrada vinda das empresas (vale como receita).</summary>
    DasEmpresas,
    /// <summary>Lado da família: saída posta nas empresas (fora do consumo).</summary>
    ParaAsEmpresas,
    /// <summary>Lado da empresa: saída para o sócio.</summary>
    OperacaoParaASocio,
    /// <summary>Lado da empresa: entrada vinda do sócio.</summary>
    AporteDoSocio,
    /// <summary>O mesmo que <see cref="OperacaoParaASocio"/>, pelo nome que o relatório lê.</summary>
    ParaOsSocios = OperacaoParaASocio,
    /// <summary>O mesmo que <see cref="AporteDoSocio"/>, pelo nome que o relatório lê.</summary>
    DosSocios = AporteDoSocio,
    DeOutraPessoaDaFamilia,
    ParaOutraPessoaDaFamilia,
    ComContaSemTitular,
}
