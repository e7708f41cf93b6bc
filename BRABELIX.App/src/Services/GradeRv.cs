using System.Net.Http;
using System.Net.Http.Json;
using Avalonia.Controls;
using BRABELIX.Contracts;
using BRABELIX.Import;
using Velopack;

namespace BRABELIX.App.Services;

/// <summary>A grade de posição em renda variável — ações comuns e FII, já em texto —, com a nota que a acompanha.</summary>
public sealed record GradeRv(
IReadOnlyList<LinhaDaGradeRv> Comuns,
IReadOnlyList<LinhaDaGradeRv> Fii,
string Nota);
