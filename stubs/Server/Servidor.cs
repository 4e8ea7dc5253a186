// Stand-in for the company's SOAP service (Global.url). It answers each job by its <Action>,
// whatever the SOAPAction or namespace, keeps its state in memory (open days, incidents, notes,
// fuel entries, messages) and reads its seed data from dados.json beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace QuabeLio.Server
{
    public class Servidor
    {
        readonly JsonNode dados = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dados.json")));
        readonly Dictionary<string, JsonNode> sessoes = new Dictionary<string, JsonNode>();
        public List<string> Registos { get; } = new List<string>();
        int diasRegistados;

        public WebApplication Web { get; private set; }

        // The address of its first listener, as bound.
        public string Endereco => Web.Urls.First();

        public static Servidor Iniciar(params string[] enderecos)
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders().AddConsole().SetMinimumLevel(LogLevel.Error);
            builder.WebHost.UseUrls(enderecos);
            // HTTPS, for the addresses that the app calls by fixed name, with the certificate
            // that stubs/preparar makes.
            string certificado = Environment.GetEnvironmentVariable("QUABELIO_CERTIFICADO");
            if (certificado != null)
                builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate =
                    X509Certificate2.CreateFromPemFile(Path.Combine(certificado, "servidor.pem"), Path.Combine(certificado, "servidor.key"))));
            var app = builder.Build();
            var servidor = new Servidor();
            app.MapPost("/{**caminho}", async (HttpRequest pedido) =>
            {
                var corpo = await XDocument.LoadAsync(pedido.Body, LoadOptions.None, default);
                lock (servidor)
                    return servidor.Responder(corpo, $"{pedido.Scheme}://{pedido.Host}");
            });
            app.MapGet("/maps/api/geocode/json", (HttpRequest pedido) =>
            {
                lock (servidor)
                    servidor.Registos.Add("geocode " + pedido.QueryString);
                var local = servidor.dados["locais"][(string)pedido.Query["place_id"] ?? ""];
                return local == null
                    ? Results.Json(new { results = Array.Empty<object>(), status = "ZERO_RESULTS" })
                    : Results.Json(new { results = new[] { new { formatted_address = (string)local["nome"], geometry = new { location = new { lat = (double)local["lat"], lng = (double)local["lng"] } } } }, status = "OK" });
            });
            app.MapGet("/maps/api/directions/json", (HttpRequest pedido) =>
            {
                lock (servidor)
                    servidor.Registos.Add("directions " + pedido.QueryString);
                var pontos = new List<double[]> { Coordenadas(pedido.Query["origin"]) };
                foreach (var paragem in ((string)pedido.Query["waypoints"] ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries))
                {
                    var local = servidor.dados["locais"][paragem.Replace("place_id:", "")];
                    // A stop it does not know: no route, as Google answers.
                    if (local == null)
                        return Results.Json(new { routes = Array.Empty<object>(), status = "NOT_FOUND" });
                    pontos.Add(new[] { (double)local["lat"], (double)local["lng"] });
                }
                pontos.Add(Coordenadas(pedido.Query["destination"]));
                return Results.Json(new { routes = new[] { new { overview_polyline = new { points = Codificar(pontos) } } }, status = "OK" });
            });
            app.MapGet("/versoes.json", () => Results.File(Path.Combine(AppContext.BaseDirectory, "versoes.json"), "application/json"));
            app.MapGet("/documentos/{ficheiro}", (string ficheiro) =>
                Results.File(Path.Combine(AppContext.BaseDirectory, "documentos", Path.GetFileName(ficheiro)), "application/pdf"));
            app.StartAsync().GetAwaiter().GetResult();
            servidor.Web = app;
            return servidor;
        }

        static double[] Coordenadas(string texto) =>
            texto.Split(',').Select(v => double.Parse(v.Trim(), CultureInfo.InvariantCulture)).ToArray();

        // Google's encoded polyline: each coordinate in 1e-5 degrees, as the change from the
        // point before, sign in the lowest bit, in 5-bit chunks (0x20 = more follow) plus 63.
        static string Codificar(IEnumerable<double[]> pontos)
        {
            var texto = new StringBuilder();
            long anteriorLat = 0, anteriorLng = 0;
            foreach (var ponto in pontos)
            {
                long lat = (long)Math.Round(ponto[0] * 1e5), lng = (long)Math.Round(ponto[1] * 1e5);
                foreach (long delta in new[] { lat - anteriorLat, lng - anteriorLng })
                {
                    long valor = delta < 0 ? ~(delta << 1) : delta << 1;
                    while (valor >= 0x20)
                    {
                        texto.Append((char)((0x20 | (valor & 0x1f)) + 63));
                        valor >>= 5;
                    }
                    texto.Append((char)(valor + 63));
                }
                (anteriorLat, anteriorLng) = (lat, lng);
            }
            return texto.ToString();
        }

        // A day already open for that user, as if started on another phone.
        public void AbrirDia(string login)
        {
            lock (this)
                dados["utilizadores"].AsArray().First(u => (string)u["login"] == login)["inicioDiaAberto"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        // Every user's incidents.
        IEnumerable<JsonNode> Ocorrencias => dados["ocorrencias"].AsObject().SelectMany(p => p.Value.AsArray());

        static string Campo(XDocument pedido, string nome) =>
            pedido.Descendants().FirstOrDefault(e => e.Name.LocalName == nome)?.Value ?? "";

        static string Elementos(IEnumerable<KeyValuePair<string, string>> campos) =>
            string.Concat(campos.Select(c => $"<{c.Key}>{SecurityElement.Escape(c.Value)}</{c.Key}>"));

        static string Linhas(IEnumerable<JsonNode> linhas, Func<JsonNode, IEnumerable<KeyValuePair<string, string>>> campos) =>
            string.Concat(linhas.Select(l => "<Empresa>" + Elementos(campos(l)) + "</Empresa>"));

        static IEnumerable<KeyValuePair<string, string>> Texto(JsonNode linha) =>
            linha.AsObject().Where(p => p.Value is JsonValue).Select(p => new KeyValuePair<string, string>(p.Key, p.Value.ToString()));

        static IResult Soap(string conteudo, int estado = 200) => Results.Content(
            "<soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'><soap:Body>" + conteudo + "</soap:Body></soap:Envelope>",
            "text/xml; charset=utf-8", Encoding.UTF8, estado);

        static IResult Falha(string mensagem) => Soap($"<soap:Fault><faultcode>soap:Client</faultcode><faultstring>{SecurityElement.Escape(mensagem)}</faultstring></soap:Fault>", 500);

        static string Ok(string mensagem = "Registrado com sucesso") => $"<Result>OK</Result><Mensagem>{mensagem}</Mensagem>";

        static string Erro(string mensagem) => $"<Result>Erro</Result><Mensagem>{SecurityElement.Escape(mensagem)}</Mensagem>";

        public IResult Responder(XDocument pedido, string endereco)
        {
            string accao = Campo(pedido, "Action");
            Registos.Add(accao);
            if (accao == "Login")
            {
                var conta = dados["utilizadores"].AsArray().FirstOrDefault(u =>
                    (string)u["login"] == Campo(pedido, "Login") && (string)u["senha"] == Campo(pedido, "Senha"));
                if (conta == null)
                    return Soap("<MobResponse><MobResult>" + Erro("Utilizador ou senha inválidos") + "</MobResult></MobResponse>");
                string sessao = Guid.NewGuid().ToString();
                sessoes[sessao] = conta;
                return Resultado($"<Sessao>{sessao}</Sessao><Utilizador>{conta["id"]}</Utilizador><Empresa>{conta["empresa"]}</Empresa><Entidade>{conta["entidade"]}</Entidade><Contribuinte>{conta["contribuinte"]}</Contribuinte>");
            }

            if (!sessoes.TryGetValue(Campo(pedido, "Session"), out var utilizador))
                return Falha("Sessão inválida");
            string id = (string)utilizador["id"];
            var fretes = dados["fretes"][(string)utilizador["matricula"]]?.AsArray() ?? new JsonArray();
            var locais = dados["locais"];

            switch (accao)
            {
                case "Trans.GetMotorMenu":
                    // Inicio and Fim count the days: equal while no day is open.
                    string inicioAberto = (string)utilizador["inicioDiaAberto"];
                    int dias = diasRegistados;
                    string menu = $"<Inicio>{(inicioAberto != null ? dias + 1 : dias)}</Inicio><Fim>{dias}</Fim><Inicio_Ontem>{dias}</Inicio_Ontem><Fim_Ontem>{dias}</Fim_Ontem>" +
                        $"<Chave>{utilizador["matricula"]}</Chave><Movel>{utilizador["movel"]}</Movel>";
                    return Resultado(menu + (inicioAberto != null ? $"<DataHoraInicio>{inicioAberto}</DataHoraInicio>" : ""));

                case "Trans.Begin":
                    bool aberto = utilizador["inicioDiaAberto"] != null;
                    if (Campo(pedido, "Accao") == "I")
                    {
                        if (aberto)
                            return Resultado(Erro("O dia já foi iniciado."));
                        utilizador["inicioDiaAberto"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                        utilizador["movel"] = Campo(pedido, "Movel");
                        Registos.Add($"Início KM {Campo(pedido, "KM")} em {Campo(pedido, "X")},{Campo(pedido, "Y")} pelo {Campo(pedido, "CelularId")}");
                        return Resultado(Ok("Início do dia registrado com sucesso"));
                    }
                    if (!aberto)
                        return Resultado(Erro("Não existe um dia iniciado."));
                    utilizador["inicioDiaAberto"] = null;
                    diasRegistados++;
                    Registos.Add($"Fim KM {Campo(pedido, "KM")}");
                    return Resultado(Ok("Fim do dia registrado com sucesso"));

                case "Trans.GetFrete":
                case "Trans.GetProximoFrete":
                case "Trans.GetIntermediateRoute":
                    var frete = fretes.ElementAtOrDefault(accao == "Trans.GetProximoFrete" ? 1 : 0);
                    if (frete == null)
                        return Resultado("");
                    var origem = locais[(string)frete["Origem"]];
                    var destino = locais[(string)frete["Destino"]];
                    string coordenadas = FormattableString.Invariant($"<X>{origem["lat"]}</X><Y>{origem["lng"]}</Y><X_>{destino["lat"]}</X_><Y_>{destino["lng"]}</Y_>");
                    if (accao == "Trans.GetIntermediateRoute")
                    {
                        var paragens = frete["Paragens"].AsArray().Select(p => $"{{location: {{placeId: \"{p}\"}}, stopover: true}}");
                        return Resultado(coordenadas + $"<Rota>[{string.Join(", ", paragens)}]</Rota>");
                    }
                    var campos = Texto(frete).Select(c => c.Key == "Origem" || c.Key == "Destino"
                        ? new KeyValuePair<string, string>(c.Key, (string)locais[c.Value]["nome"]) : c);
                    return Resultado("<Empresa>" + Elementos(campos) + coordenadas + "</Empresa>");

                case "Trans.GetHistorico":
                    return Resultado(Linhas(dados["historico"][id]?.AsArray() ?? new JsonArray(), Texto));

                case "Trans.Combustivel":
                    Registos.Add($"Combustível {Campo(pedido, "Quantidade")} l, KM {Campo(pedido, "KM")}, em {Campo(pedido, "X")},{Campo(pedido, "Y")}");
                    return Resultado(Ok());

                case "Trans.Mensagem":
                    Registos.Add("Mensagem: " + Campo(pedido, "Mensagem"));
                    return Resultado(Ok("Mensagem enviada"));

                case "doc_mot":
                    var documentos = dados["documentos"].AsArray().Where(d => (string)d["Tipo"] == Campo(pedido, "Tipo") &&
                        (Campo(pedido, "Tipo") != "S" || ((string)d["Ano"] == Campo(pedido, "Ano") && (string)d["Mes"] == Campo(pedido, "Mes"))));
                    return Resultado(Linhas(documentos, d => new Dictionary<string, string>
                    {
                        ["Arquivo"] = (string)d["Arquivo"],
                        ["HL"] = $"{endereco}/documentos/{d["Ficheiro"]}"
                    }));

                case "ver.ocorrencia.user":
                    var tipos = dados["tipos"].AsArray();
                    var ocorrencias = dados["ocorrencias"][id]?.AsArray() ?? new JsonArray();
                    return Resultado(Linhas(ocorrencias, o => new Dictionary<string, string>
                    {
                        ["Ocorrencia"] = (string)o["Ocorrencia"],
                        ["Descricao"] = (string)tipos.FirstOrDefault(t => (string)t["Tipo"] == (string)o["Tipo"])?["Descricao"] ?? "",
                        ["Observacoes"] = (string)o["Observacoes"],
                        ["Data"] = (string)o["Data"]
                    }));

                case "ver.ocorrencia.pais":
                    return Resultado(Linhas(dados["paises"].AsArray(), Texto));
                case "ver.ocorrencia.tipo":
                    return Resultado(Linhas(dados["tipos"].AsArray(), Texto));
                case "ver.ocorrencia.autoridade":
                    return Resultado(Linhas(dados["autoridades"].AsArray(), Texto));
                case "ver.ocorrencia.causa":
                    return Resultado(Linhas(dados["causas"].AsArray(), Texto));

                case "criar.ocorrencia":
                    if (dados["ocorrencias"][id] == null)
                        dados["ocorrencias"][id] = new JsonArray();
                    int numero = Ocorrencias.Select(o => int.Parse((string)o["Ocorrencia"])).DefaultIfEmpty(300).Max() + 1;
                    dados["ocorrencias"][id].AsArray().Add(new JsonObject
                    {
                        ["Ocorrencia"] = numero.ToString(),
                        ["Tipo"] = Campo(pedido, "Tipo"),
                        ["Observacoes"] = Campo(pedido, "Descricao"),
                        ["Data"] = Campo(pedido, "Data_Ocorrencia")
                    });
                    Registos.Add($"Ocorrência {numero}: {Campo(pedido, "Tipo")}, {Campo(pedido, "Pais")}, {Campo(pedido, "Autoridade")}, {Campo(pedido, "Causa")}");
                    return Resultado("<Result>OK</Result>");

                case "Set.Occurence.User":
                    if (!Ocorrencias.Any(o => (string)o["Ocorrencia"] == Campo(pedido, "Ocorrencia")))
                        return Resultado(Erro("A ocorrência não existe."));
                    Registos.Add($"Testemunho da ocorrência {Campo(pedido, "Ocorrencia")}: {Campo(pedido, "Nota")}");
                    return Resultado(Ok());

                default:
                    return Falha("Ação desconhecida: " + accao);
            }
        }

        static IResult Resultado(string conteudo) => Soap("<MobResponse><MobResult>" + conteudo + "</MobResult></MobResponse>");
    }
}
