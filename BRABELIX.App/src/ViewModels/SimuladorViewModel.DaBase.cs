using System.Globalization;
using BRABELIX.App.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>«Trazer do espelho»: o cenário do Simulador preenchido com o que a base tem no ano.</summary>
public sealed partial class SimuladorViewModel
{
    private static readonly CultureInfo BrDaBase = new("pt-BR");

    /// <summary>
    /// Soma os rendimentos das fichas do espelho do ano (tributáveis, isentos e de tributação
    /// exclusiva) na renda bruta anual, põe a tributação exclusiva à parte e traz o DARF do exterior
    /// pago no ano. Os demais campos ficam como o usuário deixou.
    /// </summary>
    private void TrazerDaBase()
    {
        if (_conn is null) { ResultadoTrazer = "Sem base aberta: preencha o cenário à mão."; return; }
        if (!int.TryParse(AnoTxt, NumberStyles.None, CultureInfo.InvariantCulture, out var ano) || ano is < 1900 or > 2100)
        {
            ResultadoTrazer = $"«{AnoTxt}» não é um ano-calendário.";
            return;
        }
        if (DeQuemEscolhido is not { } quem) { ResultadoTrazer = "Escolha de quem é o cenário no «De quem»."; return; }
        try
        {
            var espelho = new EspelhoDirpfService(_conn).Do(ano, quem.Id, quem.DaCasa);
            var rendimentos = espelho.Fichas.Where(f => f.Nome.StartsWith("Rendimentos", StringComparison.Ordinal)).ToList();
            var bruta = rendimentos.Sum(f => f.Total);
            var exclusiva = rendimentos.Where(f => f.Nome.Contains("Tributação Exclusiva", StringComparison.Ordinal)).Sum(f => f.Total);
            RendaBrutaAnualTxt = bruta.ToString("N2", BrDaBase);
            OnPropertyChanged(nameof(RendaBrutaAnualTxt));
            RendaAmplaTxt = exclusiva.ToString("N2", BrDaBase);

            var darfExterior = DarfDoExteriorPagoNoAno(_conn, ano, new[] { quem.Id });
            DarfDoExteriorPagoTxt = darfExterior > 0m
                ? $"DARF do exterior pago em {ano}: {darfExterior.ToString("N2", BrDaBase)} (Lei 14.754)."
                : SemDarfDoExterior;
            OnPropertyChanged(nameof(DarfDoExteriorPagoTxt));
            OnPropertyChanged(nameof(TemDarfDoExteriorPagoTxt));
            if (darfExterior > 0m)
            {
                TemExterior = true;
                ImpostoExteriorTxt = darfExterior.ToString("N2", BrDaBase);
                OnPropertyChanged(nameof(ImpostoExteriorTxt));
            }

            ResultadoTrazer = rendimentos.Count == 0
                ? $"O espelho de {ano} de {quem.Nome} não tem rendimento: preencha o cenário à mão."
                : $"Trazido do espelho de {ano} de {quem.Nome}: renda bruta {bruta.ToString("N2", BrDaBase)}, " +
                  $"dos quais {exclusiva.ToString("N2", BrDaBase)} de tributação exclusiva. Confira e apure.";
        }
        catch (SqliteException e)
        {
            ResultadoTrazer = "Não deu para ler a base: " + MensagemDeErroDaBase.Para(e, "leitura");
        }
    }
}
