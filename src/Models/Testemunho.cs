/*
 * Simple record pairing a Titulo string with a DateTime Data value.
 */
using System;

namespace QuabeLio.Models
{
    public class Testemunho
    {
        public string Titulo { get; set; }
        public DateTime Data { get; set; }
    }
}
