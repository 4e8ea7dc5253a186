using System;
using System.Linq;
using System.Reflection;
using QuabeLio.Services;
using QuabeLio.Views;
using Xunit;

namespace QuabeLio.Tests
{
    public class MapasTests
    {
        [Fact]
        public void MapaDoFreteMostraPinosRotaEMotorista()
        {
            var telefone = Ambiente.EntrarComDiaAberto();
            Global.wp = null;
            telefone.TocarOk("<Frete>");
            telefone.EsperarEcra("OS 40512");
            telefone.TocarOk("<Mapa>");
            var mapa = telefone.EsperarEcra("rota de 2 pontos: 41.14961, -8.61099 ; 38.72225, -9.13934");
            Assert.Contains("pino Origem: 41.14961, -8.61099", mapa);
            Assert.Contains("pino Destino: 38.72225, -9.13934", mapa);
            Assert.Contains("pino Motorista:", mapa);
            Assert.Contains("região: centro 41.14961, -8.61099, raio 80.5 km", mapa);
            Assert.Contains(Ambiente.Servidor.Registos, r => r.StartsWith("directions ?origin=41.14961,%20-8.61099&destination=38.72225,%20-9.13934&key="));

            Environment.SetEnvironmentVariable("QUABELIO_GPS", "40.5,-8.25");
            telefone.EsperarEcra("pino Motorista: 40.5, -8.25");

            telefone.TocarOk("<Voltar>");
            telefone.EsperarEcra("OS 40512");
        }

        [Fact]
        public void RotaAteMostraAsParagensDoFrete()
        {
            var telefone = Ambiente.Entrar();
            telefone.TocarOk("<Rota até>");
            // Each stop is pinned as its look-up returns, in whichever order they do.
            var paragens = telefone.EsperarEcra("pino Paragem 2: ").Split('\n').Where(l => l.Contains("pino Paragem")).ToList();
            Assert.Contains(paragens, l => l.EndsWith(": 40.20564, -8.41955"));
            Assert.Contains(paragens, l => l.EndsWith(": 39.74362, -8.80705"));
            telefone.EsperarEcra("rota de 4 pontos: 41.14961, -8.61099 ; 40.20564, -8.41955 ; 39.74362, -8.80705 ; 38.72225, -9.13934");
            Assert.Contains(Ambiente.Servidor.Registos, r => r.Contains("&waypoints=place_id:coimbra%7Cplace_id:leiria&stopover:true%7Cstopover:true&key="));
            Assert.Contains("geocode ?place_id=leiria&key=YOUR_GOOGLE_MAPS_API_KEY", Ambiente.Servidor.Registos);

            telefone.TocarOk("<Voltar>");
            telefone.EsperarEcra("Matrícula:");
        }

        [Fact]
        public void ParagensLidasDaRota()
        {
            string rota = "[{location: {placeId: \"A1\"}, stopover: true}, {location: {placeId:\"B-2\"}, stopover: false}]";
            var ids = typeof(Principal).GetMethod("ExtractPlaceIds", BindingFlags.NonPublic | BindingFlags.Static);
            var paragens = typeof(Principal).GetMethod("ExtractStopover", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(new[] { "A1", "B-2" }, (System.Collections.Generic.List<string>)ids.Invoke(null, new object[] { rota }));
            Assert.Equal(new[] { "true", "false" }, (System.Collections.Generic.List<string>)paragens.Invoke(null, new object[] { rota }));
            Assert.Empty((System.Collections.Generic.List<string>)ids.Invoke(null, new object[] { "[]" }));
        }

        [Fact]
        public void AtualizacaoOferecidaAoIniciarEDescarregada()
        {
            var telefone = Ambiente.Abrir();
            string saida = Ambiente.Consola(() =>
            {
                telefone.Abrir();
                telefone.ResponderAlerta("A versão 4.2.0 está disponível. Deseja baixar?", true);
            });
            Assert.Contains("[abrir] https://app.norsalia.example/downloads/quabelio-4.2.0.apk", saida);
        }

        [Fact]
        public void SoUmaVersaoMaisNovaEOferecida()
        {
            Ambiente.Abrir();
            Assert.Equal("4.2.0", AppVersionService.GetAvailableUpdateAsync("4.1.13").Result.Version);
            Assert.Null(AppVersionService.GetAvailableUpdateAsync("4.2.0").Result);
            Assert.Null(AppVersionService.GetAvailableUpdateAsync("4.10").Result);
            Assert.Null(AppVersionService.GetAvailableUpdateAsync("quatro").Result);
        }
    }
}
