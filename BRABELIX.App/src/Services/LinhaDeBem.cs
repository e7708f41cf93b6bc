using System.Net.Http;
using System.Net.Http.Json;
using Avalonia.Controls;
using BRABELIX.Contracts;
using BRABELIX.Import;
using Velopack;

namespace BRABELIX.App.Services;

/// <summary>Uma linha da folha «Bens e Direitos» — a versão achatada de
/// <see cref="LinhaDeBemDirf"/>, já em texto, para a grade não precisar calcular nada.</summary>
public sealed record LinhaDeBem(
string Grupo,
string Codigo,
string NomeDoCodigo,
string Localizacao,
/// <summary>CNPJ da instituição, como está no arquivo — com a máscara, e sem ele onde não tem.</summary>
string Cnpj,
/// <summary>Quando o código de operação exige CNPJ e o arquivo não traz — o aviso da grade.</summary>
bool CnpjFalta,
/// <summary>A discriminação inteira, pedaços separados por linha — nunca cortada.</summary>
string Discriminacao,
/// <summary>Os campos que a discriminação não guardou — vão para a taxonomia como campos crus.</summary>
string DemaisCampos,
string Anterior,
string Atual,
/// <summary>O que copiar — só quando o valor chega e dá o mesmo em reais.</summary>
string? AnteriorParaCopiar,
string? AtualParaCopiar,
/// <summary>O ticker da corretora, quando veio — com o CNPJ da instituição, porque o
/// corpo das ações do IRPF pede os dois.</summary>
string Ticker)
{
    /// <summary>Os campos que sobraram — o aviso da grade de que a taxonomia os guarda.</summary>
    public bool TemDemaisCampos => DemaisCampos.Length > 0;

    /// <summary>Tem valor no ano anterior para copiar.</summary>
    public bool TemAnterior => AnteriorParaCopiar is not null;

    /// <summary>O CNPJ tem de valer — sem a marca de «falta», não vazio e sem o travessão.</summary>
    public bool TemCnpj => !CnpjFalta && Cnpj.Length > 0 && Cnpj != "—";

    /// <summary>
    /// Text read aloud for this row by assistive technology: group, code, the whole description and
    /// both values in one string, so a screen-reader user hears the same row the grid shows. Since
    /// Discriminacao keeps its line breaks and is never cut, a long description makes this name
    /// long too. It uses the display values Anterior and Atual, not the copy values, so it is never
    /// null.
    /// </summary>
    public string NomeAcessivel =>
        $"Grupo {Grupo} · Código {Codigo} · {Discriminacao} · " +
        $"situação anterior {Anterior} · situação atual {Atual}";
}
