/*
 * Tests the per-machine license file. Guardar writes one XML per machine and user. Buscar finds
 * the current user's file or, failing that, another user's on the same machine, and the install
 * key does not appear as plain text in the XML. It also checks when the database must be updated
 * and which SQL Server names count as local.
 */
using System;
using System.IO;
using ElteRex.Instalador.Servicios;
using Xunit;

namespace ElteRex.Instalador.Pruebas
{
    public class LicenciaLocalPruebas
    {
        // UsuarioSesion.Obtener consulta Windows; aquí se arma la sesión con sus propiedades.
        private static UsuarioSesion Sesion(string usuario)
        {
            var sesion = new UsuarioSesion();
            // Reflection sets the machine and user names directly, without querying Windows.
            typeof(UsuarioSesion).GetProperty("Equipo").SetValue(sesion, "CAJA1");
            typeof(UsuarioSesion).GetProperty("Usuario").SetValue(sesion, usuario);
            return sesion;
        }

        [Fact]
        public void GuardaYEncuentraLaLicenciaDelUsuarioODeOtroDelEquipo()
        {
            string carpeta = Temporal.Carpeta();
            // An empty folder holds no license, so Buscar returns null.
            Assert.Null(LicenciaLocal.Buscar(carpeta, Sesion("ANA")));

            new LicenciaLocal { LicenciaID = "77", CUIT = "20123456786", ServidorSQL = @".\ELTEREX", ClaveInstalacion = "clave-secreta-123" }
                .Guardar(carpeta, Sesion("ANA"));
            new LicenciaLocal { LicenciaID = "88" }.Guardar(carpeta, Sesion("BETO"));

            // The file name joins machine and user. The install key is absent from the text yet
            // read back intact, so it is stored in another form.
            string xml = File.ReadAllText(Path.Combine(carpeta, "Licencia_CAJA1_ANA.xml"));
            Assert.DoesNotContain("clave-secreta-123", xml);
            var propia = LicenciaLocal.Buscar(carpeta, Sesion("ANA"));
            Assert.Equal("77", propia.LicenciaID);
            Assert.Equal("20123456786", propia.CUIT);
            Assert.Equal(@".\ELTEREX", propia.ServidorSQL);
            Assert.Equal("clave-secreta-123", propia.ClaveInstalacion);

            File.Delete(Path.Combine(carpeta, "Licencia_CAJA1_BETO.xml"));
            // With the second user's file gone, a third user with no file of their own gets the
            // first user's license from the same machine.
            Assert.Equal("77", LicenciaLocal.Buscar(carpeta, Sesion("CARLA")).LicenciaID);
        }

        [Fact]
        public void LaBaseSeActualizaEnElServidorConBasePropiaOConSqlLocal()
        {
            // The update is needed if the machine is the server, has its own database, or uses a
            // local SQL server. Only a remote server with neither flag skips it.
            Assert.True(new LicenciaLocal { EsServidor = "True", ServidorSQL = "OTRAPC" }.DebeActualizarBase());
            Assert.True(new LicenciaLocal { EsServidor = "False", BDPropia = "1", ServidorSQL = "OTRAPC" }.DebeActualizarBase());
            Assert.True(new LicenciaLocal { EsServidor = "False", BDPropia = "0", ServidorSQL = @".\ELTEREX" }.DebeActualizarBase());
            Assert.False(new LicenciaLocal { EsServidor = "False", BDPropia = "0", ServidorSQL = @"OTRAPC\ELTEREX" }.DebeActualizarBase());

            // A dot, (LOCAL), localhost, the loopback address with a tcp prefix and port, and this
            // machine's own name all count as local, with or without an instance.
            foreach (var local in new[] { ".", "(LOCAL)", @"localhost\SQL", "tcp:127.0.0.1,1433", Environment.MachineName + @"\ELTEREX" })
                Assert.True(LicenciaLocal.ServidorEsLocal(local), local);
            Assert.False(LicenciaLocal.ServidorEsLocal("tcp:OTRAPC,1433"));
        }
    }
}
