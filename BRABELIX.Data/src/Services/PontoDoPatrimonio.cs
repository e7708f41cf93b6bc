namespace BRABELIX.Data.Services;

// PATRIMÔNIO, POR VALOR ATUAL.
//
// O que este número diz, e o que ele não pode dizer:
//
//   Diz: "a soma das contas a preço de agora", numa data de fim de mês.
//   Não diz: "patrimônio líquido". Não existe plano/mapeamento de passivo e
//            NÃO entra nada de cartão de crédito
//            nem de outro passivo marcado a mercado. É silenciosamente algo que não é o Patrimônio Líquido.
//
public sealed record PontoDoPatrimonio(
	string Competencia,
	decimal Total,
	int Itens,     // ativos que entraram
	int SemValor,     // ativos que NÃO entraram (sem valor de mercado)
	bool Medido,     // se havia algum valor utilizável naquele mês
	bool AindaNaoAconteceu,
	// Por que esta linha é uma linha de aviso e não de valor. A tela olhava a projeção, que o cálculo produz em todo mês passado, e por isso
	// mostrava caça que nunca existiu. Guardar o porquê na linha, e decidir a tela por ele, é o que faz o AntesDoQueSeSabe depender disso e não do que cada um acha que deve ser desenhado.
	// Fica vazio quando está tudo bem.
	string DescricaoDoBuraco = "")
{
	// Se esse mês tem número de verdade para mostrar. Um mês depois
	// de hoje sai Medido=True só porque a projeção anda para frente
	// todo mês com os valores de hoje — e isso aparecia na tela como
	// patrimônio real, e como se fosse o que valia agora.
	public bool TemDado => Medido && Itens > 0;

	// O mês que acontece depois de hoje nunca é número de hoje: é o
	// de hoje indo para frente. Explícito, e não deduzido de TemDado:
	// "depois de hoje" e "não deu para calcular" são coisas diferentes
	// e a tela trata de forma diferente.
	public bool NoFuturo => AindaNaoAconteceu;

	// O mês de antes do sistema, ainda olhando do agora para trás. O
	// que a fonte mostraria nele é o de hoje: desenhar isso seria
	// contar a história do passado pelo número de hoje.
	public bool AntesDoQueSeSabe => !Medido && !AindaNaoAconteceu;
}
