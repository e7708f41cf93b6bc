using BRABELIX.Data.Repositories;

namespace BRABELIX.App.ViewModels;

/// <summary>O que o «Gravar e preparar o DARF» disse e o DARF que ficou pronto para pagar (null sem DARF).</summary>
public sealed record DesfechoDoDarf(string Texto, Darf? Darf);

/// <summary>
/// O botão único das apurações (renda variável, cripto, ganho de capital): grava o mês, se ainda não
/// está gravado, e prepara o DARF. O mês já gravado não é regravado por aqui (regravar é o
/// «Recomputar gravada», explícito); o DARF já preparado para o recorte é reaproveitado.
/// </summary>
public static class GravarEPrepararDarf
{
    /// <param name="jaGravada">O mês já tem apuração gravada.</param>
    /// <param name="gravar">Grava e devolve a frase do que gravou; lança quando não dá.</param>
    /// <param name="gerarDarf">Prepara o DARF do mês; lança quando não há o que recolher.</param>
    /// <param name="fraseDoDarf">A frase do DARF preparado.</param>
    /// <param name="darfDoRecorte">O DARF já preparado para o mesmo recorte, se houver.</param>
    public static DesfechoDoDarf Executar(bool jaGravada, Func<string> gravar, Func<Darf> gerarDarf,
        Func<Darf, string> fraseDoDarf, Func<Darf?> darfDoRecorte)
    {
        string texto;
        if (jaGravada)
        {
            texto = "A apuração deste mês já estava gravada (para regravar, use «Recomputar gravada»).";
        }
        else
        {
            try { texto = gravar(); }
            catch (Exception e) { return new DesfechoDoDarf("Não deu para gravar: " + e.Message, null); }
        }

        if (darfDoRecorte() is { } existente)
            return new DesfechoDoDarf(texto + " O DARF deste mês já estava preparado: " + fraseDoDarf(existente), existente);
        try
        {
            var darf = gerarDarf();
            return new DesfechoDoDarf(texto + " " + fraseDoDarf(darf), darf);
        }
        catch (Exception e)
        {
            return new DesfechoDoDarf(texto + " O DARF não foi preparado: " + e.Message, null);
        }
    }
}
