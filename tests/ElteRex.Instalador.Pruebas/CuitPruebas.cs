/*
 * Checks CUIT validation: eleven digits, with or without dashes, whose last digit must match the
 * check digit computed from the first ten.
 */
using ElteRex.Instalador.Servicios;
using Xunit;

namespace ElteRex.Instalador.Pruebas
{
    public class CuitPruebas
    {
        [Fact]
        public void ValidaElDigitoVerificadorYLaLongitud()
        {
            Assert.True(Cuit.EsValido("20-12345678-6"));
            Assert.True(Cuit.EsValido("20123456786"));
            Assert.True(Cuit.EsValido("20-30000007-0"));      // resto 11: el dígito es 0
            Assert.False(Cuit.EsValido("20-12345678-5"));
            Assert.False(Cuit.EsValido("20-30000002-0"));     // resto 10: no hay dígito posible
            // With one digit missing, the CUIT fails even though its last digit is unchanged.
            Assert.False(Cuit.EsValido("20-1234567-6"));
        }
    }
}
