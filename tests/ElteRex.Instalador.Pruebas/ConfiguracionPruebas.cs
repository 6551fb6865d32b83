/*
 * Checks that Configuracion.Cargar reads the settings embedded in the program, by comparing the
 * manifest URL it returns.
 */
using ElteRex.Instalador.Servicios;
using Xunit;

namespace ElteRex.Instalador.Pruebas
{
    public class ConfiguracionPruebas
    {
        [Fact]
        public void CargaLaConfiguracionIncrustadaEnElPrograma()
        {
            var configuracion = Configuracion.Cargar();

            Assert.Equal("https://licencias.example/instalador/version.json", configuracion.ManifiestoUrl);
        }
    }
}
