/*
 * Tests the map and route pages, the parsing of route stops, and the update check. Map tests read
 * pins, route and region from the screen text and from the requests the server logged. Others call
 * private static helpers by reflection, and the update tests go through AppVersionService against
 * the versions list the server serves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using QuabeLio.Services;
using QuabeLio.Views;
using QuabeLio.Views.Pages;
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

            // The driver's position goes on being followed after a collection.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Environment.SetEnvironmentVariable("QUABELIO_GPS", "40.5,-8.25");
            telefone.EsperarEcra("pino Motorista: 40.5, -8.25");

            telefone.TocarOk("<Voltar>");
            telefone.EsperarEcra("OS 40512");
            // Once the map is gone, the position is no longer read.
            Environment.SetEnvironmentVariable("QUABELIO_GPS", "39.5,-9.0");
            // Six seconds after leaving the map, LatUser must still be 40.5, so nothing went on
            // reading the 39.5 position.
            Thread.Sleep(6000);
            Assert.Equal(40.5, Global.LatUser);

            // A stop that the directions service doesn't know: no route, the map keeps its pins.
            telefone.SemErros(() =>
            {
                Global.wp = "[{location: {placeId: \"desconhecido\"}, stopover: true}]";
                Global.placeIds = new List<string> { "desconhecido" };
                Global.stopover = new List<string> { "true" };
                telefone.TocarOk("<Mapa>");
                mapa = telefone.EsperarEcra("pino Destino: 38.72225, -9.13934");
                Assert.DoesNotContain("rota de", mapa);
            });
        }

        [Fact]
        public void RotaAteMostraAsParagensDoFrete()
        {
            var telefone = Ambiente.Entrar();
            // The stops are looked up, in the route's order, before the route opens.
            List<double> paragensAoAbrir = null;
            // PropertyChanged catches the moment MainPage becomes RotaAte; ??= keeps only the
            // first sighting, so the list holds the stops as they were when the page opened.
            telefone.App.PropertyChanged += (s, e) =>
            {
                if (telefone.App.MainPage is RotaAte)
                    paragensAoAbrir ??= Global.locationwp2.Select(l => l.Latitude).ToList();
            };
            telefone.TocarOk("<Rota até>");
            var rota = telefone.EsperarEcra("pino Paragem 2: ");
            // Latitudes are rounded to five places before comparing, as they may carry more
            // digits.
            Assert.Equal(new[] { 40.20564, 39.74362 }, paragensAoAbrir.Select(l => Math.Round(l, 5)));
            Assert.Contains("pino Paragem 1: 40.20564, -8.41955", rota);
            Assert.Contains("pino Paragem 2: 39.74362, -8.80705", rota);
            telefone.EsperarEcra("rota de 4 pontos: 41.14961, -8.61099 ; 40.20564, -8.41955 ; 39.74362, -8.80705 ; 38.72225, -9.13934");
            // %7C is the escaped '|' that separates place ids and stopover flags in the directions
            // request.
            Assert.Contains(Ambiente.Servidor.Registos, r => r.Contains("&waypoints=place_id:coimbra%7Cplace_id:leiria&stopover:true%7Cstopover:true&key="));
            Assert.Contains("geocode ?place_id=leiria&key=YOUR_GOOGLE_MAPS_API_KEY", Ambiente.Servidor.Registos);

            telefone.TocarOk("<Voltar>");
            telefone.EsperarEcra("Matrícula:");
        }

        [Fact]
        public void RotaAteNaoPrendeOEcraEFicaNoMenuSeARedeFalhar()
        {
            var telefone = Ambiente.Entrar();
            telefone.SemErros(() =>
            {
                Ambiente.ServidorMudo(0, porta =>
                {
                    // Pointing Global.url at the silent listener's port makes the coordinates
                    // request hang; once the listener stops, the failure must come back as an
                    // alert with the menu still shown.
                    Global.url = $"http://127.0.0.1:{porta}/Mob.asmx";
                    telefone.TocarSemBloquear("<Rota até>");
                });
                var alerta = telefone.EsperarAlerta();
                Assert.Equal("Erro Coordenadas : ", alerta.Titulo);
                alerta.Responder(false);
                telefone.EsperarEcra("Matrícula:");
            });
        }

        [Fact]
        public void ParagensLidasDaRota()
        {
            // Place ids and stopover flags come out in order from the route text, whether or not a
            // space follows the colon; an empty array gives an empty list.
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
                // Accepting the alert makes the app print the download address, which Consola
                // captures.
                telefone.ResponderAlerta("A versão 4.2.0 está disponível. Deseja baixar?", true);
            });
            Assert.Contains("[abrir] https://app.norsalia.example/downloads/quabelio-4.2.0.apk", saida);
        }

        [Fact]
        public void SoUmaVersaoMaisNovaEOferecida()
        {
            Ambiente.Abrir();
            // Only a newer version is offered: the served 4.2.0 against 4.1.13. Equal 4.2.0 gives
            // null, as does 4.10, whose minor part 10 is above 2, and an unparsable string.
            Assert.Equal("4.2.0", AppVersionService.GetAvailableUpdateAsync("4.1.13").Result.Version);
            Assert.Null(AppVersionService.GetAvailableUpdateAsync("4.2.0").Result);
            Assert.Null(AppVersionService.GetAvailableUpdateAsync("4.10").Result);
            Assert.Null(AppVersionService.GetAvailableUpdateAsync("quatro").Result);
        }
    }
}
