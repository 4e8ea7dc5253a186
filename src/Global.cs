using System;
using System.Collections.Generic;
using Xamarin.Essentials;

namespace QuabeLio
{
    // Shared state of the app: the session from the login, the day's and the freight's values,
    // and the route and photo data that one page leaves for the next.
    public static class Global
    {
        // The company's SOAP service; QUABELIO_URL points it elsewhere (the stand-in on this machine).
        public static string url = Environment.GetEnvironmentVariable("QUABELIO_URL") ?? "http://localhost:8085/Mob.asmx";

        public static string Sessao;
        public static string Empresa;
        public static string Entidade;
        public static string Utilizador;
        public static string Contribuinte;

        public static string Accao;
        public static string Agenda = "";
        public static string Movel;
        public static string ChaveFrete;
        public static string InicioDia;
        public static string FimDia;
        public static string InicioDiaOntem;
        public static string FimDiaOntem;

        public static string x;
        public static string y;
        public static string x_;
        public static string y_;
        public static string wp;
        public static List<string> placeIds = new List<string>();
        public static List<string> stopover = new List<string>();
        public static List<Location> locationwp = new List<Location>();
        public static List<Location> locationwp2 = new List<Location>();
        public static double LatUser;
        public static double LongUser;

        public static byte[] bytes;
        public static byte[] ImagemComprensada;
    }
}
