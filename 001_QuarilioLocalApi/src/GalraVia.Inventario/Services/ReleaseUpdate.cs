/*
 * Carries an installer release's version, SHA-256 string and size.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GalraVia.Inventario.Domain;
using GalraVia.Inventario.Services;
using Microsoft.Data.SqlClient;
using System.Threading.RateLimiting;

namespace GalraVia.Inventario.Services;
/// <summary>
/// Version 1.2.3 yields QUARILIO-Setup-1.2.3.exe through Version's string form.
/// </summary>
internal sealed record ReleaseUpdate(Version Version,string Sha256,long Size){public string FileName=>$"QUARILIO-Setup-{Version}.exe";}
