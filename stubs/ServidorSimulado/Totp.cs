// Stand-in del backend de SysaDex (no es el servidor real): códigos de un solo uso por tiempo (RFC 6238).
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SysaDex.Simulado;

/// <summary>
/// TOTP de RFC 6238 como lo usan las apps autenticadoras: HMAC-SHA1, pasos de 30 segundos,
/// 6 dígitos, secreto en Base32. Se acepta el paso anterior y el siguiente por el desfase del reloj.
/// </summary>
public static class Totp
{
    private const string Alfabeto = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>Un secreto nuevo de 160 bits, en Base32.</summary>
    public static string NuevoSecreto()
    {
        var bytes = RandomNumberGenerator.GetBytes(20);
        var texto = new StringBuilder();
        for (var bit = 0; bit < bytes.Length * 8; bit += 5)
        {
            var valor = 0;
            for (var i = 0; i < 5; i++)
            {
                var b = bit + i;
                valor = (valor << 1) | (b < bytes.Length * 8 ? (bytes[b / 8] >> (7 - b % 8)) & 1 : 0);
            }
            texto.Append(Alfabeto[valor]);
        }
        return texto.ToString();
    }

    /// <summary>El código de 6 dígitos de un secreto en un instante (UTC).</summary>
    public static string Codigo(string secretoBase32, DateTime utc)
    {
        var paso = new DateTimeOffset(utc, TimeSpan.Zero).ToUnixTimeSeconds() / 30;
        return CodigoDelPaso(Base32(secretoBase32), paso);
    }

    /// <summary>Si el código vale para el secreto en ese instante, con un paso de margen a cada lado.</summary>
    public static bool Valido(string secretoBase32, string codigo, DateTime utc)
    {
        var clave = Base32(secretoBase32);
        var paso = new DateTimeOffset(utc, TimeSpan.Zero).ToUnixTimeSeconds() / 30;
        return codigo.Length == 6 && Enumerable.Range(-1, 3).Any(d => CodigoDelPaso(clave, paso + d) == codigo);
    }

    private static string CodigoDelPaso(byte[] clave, long paso)
    {
        var contador = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(contador, paso);
        var hash = HMACSHA1.HashData(clave, contador);
        var desplazamiento = hash[^1] & 0x0F;
        var numero = (BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(desplazamiento)) & 0x7FFFFFFF) % 1_000_000;
        return numero.ToString("D6", CultureInfo.InvariantCulture);
    }

    private static byte[] Base32(string texto)
    {
        var bits = new List<byte>();
        int acumulado = 0, cuantos = 0;
        foreach (var c in texto.TrimEnd('=').ToUpperInvariant())
        {
            acumulado = (acumulado << 5) | Alfabeto.IndexOf(c);
            cuantos += 5;
            if (cuantos >= 8)
            {
                bits.Add((byte)(acumulado >> (cuantos - 8)));
                cuantos -= 8;
                acumulado &= (1 << cuantos) - 1;
            }
        }
        return bits.ToArray();
    }
}
