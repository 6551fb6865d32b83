/*
 * Validates an 11-digit CUIT by its mod-11 check digit, ignoring non-digits such as dashes.
 */
using System.Linq;

namespace ElteRex.Instalador.Servicios
{
    public static class Cuit
    {
        private static readonly int[] Pesos = { 5, 4, 3, 2, 7, 6, 5, 4, 3, 2 };

        public static string Normalizar(string texto)
        {
            return new string((texto ?? "").Where(char.IsDigit).ToArray());
        }

        public static bool EsValido(string texto)
        {
            string numeros = Normalizar(texto);
            if (numeros.Length != 11) return false;

            int suma = 0;
            for (int i = 0; i < 10; i++) suma += (numeros[i] - '0') * Pesos[i];
            // The first ten digits are weighted and summed. A sum of 110 gives a check digit of 0;
            // a sum of 100 gives 10, which no digit can match.
            int resto = 11 - (suma % 11);
            if (resto == 11) resto = 0;
            if (resto == 10) return false;
            return resto == (numeros[10] - '0');
        }
    }
}
