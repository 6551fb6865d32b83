/*
 * Checks that a blank SQL user, password and database name fall back to the built-in sa account
 * and the default database name. A user made only of spaces counts as blank.
 */
using ElteRex.Instalador.Servicios;
using Xunit;

namespace ElteRex.Instalador.Pruebas
{
    public class InstalacionPruebas
    {
        [Fact]
        public void SinUsuarioSeUsaLaCuentaSaDeElteRexYLaBaseBelvatecLite()
        {
            var datos = new DatosPrimeraInstalacion { UsuarioSql = " ", PasswordSql = "", NombreBaseDatos = "" };

            Assert.Equal(SqlExpress.UsuarioSa, datos.Usuario);
            Assert.Equal(SqlExpress.PasswordSa, datos.Password);
            Assert.Equal(Instalacion.NombreBase, datos.Base);
            Assert.Equal("BelvatecLite", datos.Base);
        }
    }
}
