// Starts the stand-in on the addresses given (default: http://localhost:8085, Global.url's default).
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using QuabeLio.Server;

var enderecos = args.Length > 0 ? args : new[] { "http://localhost:8085" };
var servidor = Servidor.Iniciar(enderecos);
System.Console.WriteLine("Servidor em " + string.Join(", ", enderecos));
servidor.Web.WaitForShutdown();
