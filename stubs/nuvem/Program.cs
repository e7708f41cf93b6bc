// Stand-in for the BRABELIX cloud service (the server the program reaches at the address
// EnderecoDaNuvem resolves). It answers only the routes the program's own HTTP clients call, in
// the shapes they send and read, from a data folder given at start:
//
//   dotnet run --project stubs/nuvem -- --urls http://127.0.0.1:5087 --dados stubs/nuvem/dados-exemplo
//   BRABELIX_NUVEM_URL=http://127.0.0.1:5087 (for the program)
//
// Licence routes always refuse; subscription and billing answer unpaid; no key or token is made.
using BRABELIX.Nuvem.Stub;

var app = ServidorDaNuvem.Criar(args);
await app.RunAsync();
