/*
 * Tests the update service. FechaDeVersion must read a date only from a zero-padded year.month.day
 * prefix. Verificar, given an undated version, a non-numeric license or an empty CUIT, must skip
 * the check and log why.
 */
using System;
using System.IO;
using ElteRex.Instalador.Servicios;
using Xunit;

namespace ElteRex.Instalador.Pruebas
{
    public class ActualizacionesPruebas
    {
        [Fact]
        public void LaFechaSaleDelPrincipioDeLaVersion()
        {
            Assert.Equal(new DateTime(2026, 8, 24), Actualizaciones.FechaDeVersion("2026.08.24-1"));
            // An unpadded month yields null, as do month 13 and a null version below.
            Assert.Null(Actualizaciones.FechaDeVersion("2026.8.24"));
            Assert.Null(Actualizaciones.FechaDeVersion("2026.13.01-1"));
            Assert.Null(Actualizaciones.FechaDeVersion(null));
        }

        // Otras pruebas escriben en la bitácora a la vez: se lee sin bloquearlas.
        private static string LeerBitacora()
        {
            using (var lector = new StreamReader(new FileStream(Bitacora.Archivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return lector.ReadToEnd();
        }

        [Fact]
        public void SinFechaLicenciaOCuitNumericosNoConsultaYDejaSeguir()
        {
            // Each triple is version, license and CUIT, in that order. Each one breaks a different
            // precondition of the check.
            foreach (var caso in new[] { new[] { "beta-7", "12", "20-12345678-6" }, new[] { "2026.08.24-1", "L12", "20-12345678-6" },
                                         new[] { "2026.08.24-1", "12", "" } })
            {
                Actualizaciones.Verificar(caso[1], caso[2], caso[0]);
                // The log is shared and only grows, so the test looks for the line among
                // everything written so far.
                Assert.Contains("Actualizaciones: no se controló (versión " + caso[0] + ", licencia " + caso[1] + ")",
                                LeerBitacora());
            }
        }
    }
}
