using System.Text;

namespace SysaDex.Gui.Nucleo;

/// <summary>Una matriz de módulos (<c>true</c> = oscuro) con la versión y la máscara elegidas.</summary>
public sealed record QrMatriz(int Version, int Mascara, bool[,] Modulos)
{
	public int Tamano => Modulos.GetLength(0);
}

/// <summary>
/// Codificador QR mínimo en C#, sin dependencias: Model 2, corrección de nivel M,
/// modo byte, y máscara elegida por la penalización de ISO/IEC 18004 sobre la
/// matriz ya rellenada. Usa las tablas de bloques y de alineamiento de
/// <c>QrTablas</c>.
///
/// No es un QR genérico: siempre modo byte, siempre corrección M, y como mucho
/// <see cref="MaximoBytes"/> bytes.
/// </summary>
public static class QrCodigo
{
	/// <summary>
	/// El máximo de bytes que <see cref="Codificar(byte[], int?)"/> acepta, y por
	/// tanto hasta dónde sube la versión. Con más datos devuelve null.
	/// </summary>
	public const int MaximoBytes = 1000;

	// GF(256) de Reed-Solomon: primitivo 0x11D, generador 2. log/exp como tablas.
	private static readonly byte[] Exp = new byte[512];
	/// <summary>
	/// Exp holds two periods (512 entries), so Mul can index Log[a] + Log[b], which is at most 508,
	/// without reducing modulo 255.
	/// </summary>
	private static readonly byte[] Log = new byte[256];

	/// <summary>Ambos sentidos de recorrido (true = por filas, false = por columnas).</summary>
	private static readonly bool[] Ambos = { true, false };

	/// <summary>Los dos patrones parecidos al buscador que penaliza N3.</summary>
	private static readonly bool[] P1 = { true, false, true, true, true, false, true, false, false, false, false };
	private static readonly bool[] P2 = { false, false, false, false, true, false, true, true, true, false, true };

	static QrCodigo()
	{
		// Log[0] is never written. Mul never reads it, because it returns 0 for a zero operand
		// first.
		int valor = 1;
		for (int i = 0; i < 255; i++)
		{
			Exp[i] = (byte)valor;
			Log[valor] = (byte)i;
			valor <<= 1;
			// Doubling past 8 bits is reduced by XOR with the primitive polynomial, keeping every
			// value inside GF(256).
			if (valor >= 256) valor ^= 0x11D;
		}
		// The second half repeats the first, since the powers of 2 cycle every 255.
		for (int i = 255; i < 512; i++) Exp[i] = Exp[i - 255];
	}

	/// <summary>
	/// Codifica un texto en UTF-8 en un QR. null si está vacío o no cabe.
	/// </summary>
	public static QrMatriz Codificar(string texto) =>
		string.IsNullOrEmpty(texto) ? null : Codificar(Encoding.UTF8.GetBytes(texto), null);

	/// <summary>
	/// Codifica unos bytes. <paramref name="mascaraForzada"/> fija una máscara
	/// concreta (0-7); sin ella se elige la de menor penalización.
	/// </summary>
	public static QrMatriz Codificar(byte[] datos, int? mascaraForzada)
	{
		// Empty input yields null, not an empty symbol. A null array throws on .Length.
		if (datos.Length == 0 || datos.Length > MaximoBytes) return null;
		// A forced mask outside 0-7 throws instead of returning null.
		if (mascaraForzada is < 0 or > 7) throw new ArgumentOutOfRangeException(nameof(mascaraForzada));
		// Versión: la menor en la que entra el paquete a nivel M. El modo byte
		// lleva 4 bits de modo; pasada la 9 el campo de cuenta crece a 16.
		int version = 0;
		for (int v = 1; v <= QrTablas.BloquesM.Length; v++)
		{
			// For example, 10 bytes at version 1 need 4 + 8 + 80 = 92 bits, which fits 8 × 16 =
			// 128, so version 1 is chosen.
			if (4 + BitsDeCuenta(v) + 8 * datos.Length <= 8 * PalabrasDeDatos(v)) { version = v; break; }
		}
		// This happens only when the packet outgrows version 40.
		if (version == 0) return null;
		byte[] cuerpo = Intercalar(version, ArmarDatos(datos, version));
		// Matriz sin máscara; desde aquí se prueban las ocho y se queda la mejor.
		int tamano = 17 + 4 * version;
		var (matriz, esFuncion) = DibujarFuncion(version, tamano);
		ColocarDatos(matriz, esFuncion, cuerpo, tamano);
		int mejor = -1, mejorPuntuacion = int.MaxValue;
		bool[,] mejorMatriz = null;
		for (int mascara = 0; mascara < 8; mascara++)
		{
			// With a forced mask, only that one is scored, so it is always the one returned.
			if (mascaraForzada is int forzada && forzada != mascara) continue;
			// Each mask starts from a clone of the unmasked matrix, so masks never stack.
			var candidata = (bool[,])matriz.Clone();
			for (int fila = 0; fila < tamano; fila++)
				for (int col = 0; col < tamano; col++)
					if (!esFuncion[fila, col] && Mascara(mascara, fila, col)) candidata[fila, col] = !candidata[fila, col];
			// Format bits depend on the mask and sit inside the symbol, so they are drawn before
			// scoring.
			DibujarFormato(candidata, tamano, mascara);
			int puntuacion = Penalizacion(candidata, tamano);
			// The strict "<" keeps the lowest-numbered mask when scores tie.
			if (puntuacion < mejorPuntuacion) { mejorPuntuacion = puntuacion; mejor = mascara; mejorMatriz = candidata; }
		}
		return new QrMatriz(version, mejor, mejorMatriz);
	}

	private static int BitsDeCuenta(int version) => version < 10 ? 8 : 16;

	/// <summary>
	/// For example, version 8 has 2·38 + 2·39 = 154 data codewords.
	/// </summary>
	private static int PalabrasDeDatos(int version) =>
		QrTablas.BloquesM[version - 1].Sum(g => g.Cuantos * g.DatosPorBloque);

	/// <summary>Bytes de datos: modo (4), cuenta, datos, terminador y ceros hasta entero.</summary>
	private static byte[] ArmarDatos(byte[] datos, int version)
	{
		var bits = new List<bool>();
		void Poner(int valor, int cuantos)
		{
			for (int i = cuantos - 1; i >= 0; i--) bits.Add(((valor >> i) & 1) == 1);
		}
		// 0100 is the byte-mode indicator.
		Poner(0b0100, 4);
		Poner(datos.Length, BitsDeCuenta(version));
		foreach (byte b in datos) Poner(b, 8);
		int capacidad = 8 * PalabrasDeDatos(version);
		// The terminator is up to four zero bits, fewer when capacity is nearly used. This is
		// never negative, because the version was chosen so the bits fit.
		Poner(0, Math.Min(4, capacidad - bits.Count));
		while (bits.Count % 8 != 0) bits.Add(false);
		var palabras = new List<byte>();
		for (int i = 0; i < bits.Count; i += 8)
		{
			int valor = 0;
			for (int j = 0; j < 8; j++) valor = (valor << 1) | (bits[i + j] ? 1 : 0);
			palabras.Add((byte)valor);
		}
		// Relleno de bytes alternado hasta llenar los bloques de datos.
		for (int i = 0; palabras.Count < PalabrasDeDatos(version); i++)
			palabras.Add(i % 2 == 0 ? (byte)0xEC : (byte)0x11);
		// Bit count was at most capacity, and capacity is a multiple of 8, so byte rounding never
		// overflows. The pad bytes alternate starting with 0xEC.
		return palabras.ToArray();
	}

	/// <summary>Bloques repartidos con Reed-Solomon e intercalados datos por ECC.</summary>
	private static byte[] Intercalar(int version, byte[] datos)
	{
		var bloques = new List<byte[]>();
		var ecc = new List<byte[]>();
		int desde = 0;
		// Data is cut into blocks in table order, so the shorter blocks come first.
		foreach (var (cuantos, totalPorBloque, datosPorBloque) in QrTablas.BloquesM[version - 1])
			for (int i = 0; i < cuantos; i++)
			{
				byte[] datosBloque = datos[desde..(desde + datosPorBloque)];
				desde += datosPorBloque;
				bloques.Add(datosBloque);
				ecc.Add(ReedSolomon(datosBloque, totalPorBloque - datosPorBloque));
			}
		var salida = new List<byte>();
		int maxDatos = bloques.Max(b => b.Length);
		int maxEcc = ecc.Max(b => b.Length);
		// Longer blocks give one extra byte in the last round. At version 8, with blocks of 38,
		// 38, 39 and 39, only the last two are read at i = 38.
		for (int i = 0; i < maxDatos; i++)
			foreach (byte[] bloque in bloques)
				if (i < bloque.Length) salida.Add(bloque[i]);
		// Every block of a version has the same ECC length in BloquesM, so no bound check is
		// needed.
		for (int i = 0; i < maxEcc; i++)
			foreach (byte[] bloque in ecc)
				salida.Add(bloque[i]);
		return salida.ToArray();
	}

	private static byte Mul(byte a, byte b) => a == 0 || b == 0 ? (byte)0 : Exp[Log[a] + Log[b]];

	/// <summary>Resto del polinomio del mensaje sobre el generador.</summary>
	private static byte[] ReedSolomon(byte[] datos, int largoEcc)
	{
		// This builds the generator polynomial as the product of (x − 2^i) for i < largoEcc,
		// highest coefficient first, with generador[0] = 1.
		var generador = new byte[] { 1 };
		for (int i = 0; i < largoEcc; i++)
		{
			var nuevo = new byte[generador.Length + 1];
			for (int j = 0; j < generador.Length; j++)
			{
				nuevo[j] ^= generador[j];
				nuevo[j + 1] ^= Mul(generador[j], Exp[i]);
			}
			generador = nuevo;
		}
		var resto = new byte[largoEcc];
		foreach (byte dato in datos)
		{
			// This is long division as a shift register; what stays in resto is the remainder,
			// largoEcc bytes long.
			byte cabeza = (byte)(dato ^ resto[0]);
			Array.Copy(resto, 1, resto, 0, largoEcc - 1);
			resto[largoEcc - 1] = 0;
			for (int i = 0; i < largoEcc; i++) resto[i] ^= Mul(generador[i + 1], cabeza);
		}
		return resto;
	}

	/// <summary>
	/// Dibuja todo lo que va por encima de los datos: buscadores, alineamiento,
	/// temporizadores y las zonas de formato -que se dejan reservadas, todavía sin
	/// pintar, para que <see cref="ColocarDatos"/> las salte-. Se devuelve también
	/// cuáles son de función para no enmascararlas.
	/// </summary>
	private static (bool[,] Modulos, bool[,] EsFuncion) DibujarFuncion(int version, int tamano)
	{
		var m = new bool[tamano, tamano];
		var esFuncion = new bool[tamano, tamano];
		void Poner(int fila, int col, bool oscuro) { m[fila, col] = oscuro; esFuncion[fila, col] = true; }
		// Buscador de 7x7 con su separador alrededor.
		void Buscador(int fila, int col)
		{
			// The range runs from −1 to 7 to include the one-module light separator, clipped where
			// it falls off the edge.
			for (int i = -1; i <= 7; i++)
				for (int j = -1; j <= 7; j++)
				{
					int f = fila + i, c = col + j;
					if (f < 0 || c < 0 || f >= tamano || c >= tamano) continue;
					bool oscuro = i >= 0 && i <= 6 && j >= 0 && j <= 6
						&& (i is 0 or 6 || j is 0 or 6 || (i is >= 2 and <= 4 && j is >= 2 and <= 4));
					Poner(f, c, oscuro);
				}
		}
		// Temporizadores: fila y columna 6 alternas; los buscadores se pintan encima.
		for (int i = 0; i < tamano; i++) { Poner(6, i, i % 2 == 0); Poner(i, 6, i % 2 == 0); }
		Buscador(0, 0);
		Buscador(0, tamano - 7);
		Buscador(tamano - 7, 0);
		// Alineamiento (no va en las tres esquinas de los buscadores).
		int[] posiciones = QrTablas.Alineacion[version - 1];
		for (int i = 0; i < posiciones.Length; i++)
			for (int j = 0; j < posiciones.Length; j++)
			{
				// These three skips drop the corners that collide with the finders. Version 1 has
				// no positions, so nothing is drawn.
				if (i == 0 && j == 0) continue;
				if (i == 0 && j == posiciones.Length - 1) continue;
				if (i == posiciones.Length - 1 && j == 0) continue;
				for (int dr = -2; dr <= 2; dr++)
					for (int dc = -2; dc <= 2; dc++)
						Poner(posiciones[i] + dr, posiciones[j] + dc, Math.Max(Math.Abs(dr), Math.Abs(dc)) != 1);
			}
		// Zonas de formato reservadas, todavía sin pintar.
		for (int i = 0; i < 9; i++) { esFuncion[8, i] = true; esFuncion[i, 8] = true; }
		for (int i = 0; i < 8; i++) { esFuncion[8, tamano - 1 - i] = true; esFuncion[tamano - 1 - i, 8] = true; }
		// DibujarFormato sets this module again, since it writes through this cell.
		Poner(tamano - 8, 8, true); // módulo oscuro fijo
		if (version >= 7)
		{
			// Información de versión con el código BCH 18/6 (generador 0x1F25).
			int resto = version;
			// This is the remainder of version·2^12 divided by 0x1F25, giving 12 bits that make 18
			// bits with the 6 version bits.
			for (int i = 0; i < 12; i++) resto = (resto << 1) ^ ((resto >> 11) * 0x1F25);
			int bits = (version << 12) | resto;
			for (int i = 0; i < 18; i++)
			{
				bool oscuro = ((bits >> i) & 1) == 1;
				// There are two copies: a 6×3 block at the top right and its transpose, 3×6, at
				// the bottom left.
				int a = tamano - 11 + (i % 3), b = i / 3;
				Poner(b, a, oscuro);
				Poner(a, b, oscuro);
			}
		}
		return (m, esFuncion);
	}

	/// <summary>Serpentina por columnas de dos desde la derecha, saltando la 6 y lo de función.</summary>
	private static void ColocarDatos(bool[,] m, bool[,] esFuncion, byte[] palabras, int tamano)
	{
		int bit = 0, totalBits = palabras.Length * 8;
		for (int columna = tamano - 1; columna >= 1; columna -= 2)
		{
			// Column 6 is timing, so the walk jumps to 5, and the pairs become (5,4), (3,2) and
			// (1,0).
			if (columna == 6) columna = 5;
			for (int i = 0; i < tamano; i++)
			{
				// The direction alternates by pair. The rightmost pair goes upward, and the
				// formula keeps the alternation correct after the jump at column 6.
				int fila = ((columna + 1) & 2) == 0 ? tamano - 1 - i : i;
				for (int desp = 0; desp < 2; desp++)
				{
					int col = columna - desp;
					if (esFuncion[fila, col]) continue;
					// Remainder modules beyond the codewords stay light before masking.
					bool oscuro = bit < totalBits && ((palabras[bit >> 3] >> (7 - (bit & 7))) & 1) == 1;
					m[fila, col] = oscuro;
					bit++;
				}
			}
		}
	}

	/// <summary>Condición de máscara de la Tabla 23.</summary>
	private static bool Mascara(int mascara, int r, int c)
	{
		return mascara switch
		{
			0 => (r + c) % 2 == 0,
			1 => r % 2 == 0,
			2 => c % 3 == 0,
			3 => (r + c) % 3 == 0,
			4 => (r / 2 + c / 3) % 2 == 0,
			5 => (r * c % 2) + (r * c % 3) == 0,
			6 => ((r * c % 2) + (r * c % 3)) % 2 == 0,
			_ => ((r + c + r * c % 3) % 2) == 0,
		};
	}

	/// <summary>
	/// Información de formato: nivel M (00), máscara, BCH 15/5 (0x537) y la
	/// máscara fija 0x5412. Dos copias: alrededor del buscador superior izquierdo
	/// y partida entre la parte baja-izquierda y la superior-derecha.
	/// </summary>
	private static void DibujarFormato(bool[,] m, int tamano, int mascara)
	{
		const int M = 0;
		int dato = (M << 3) | mascara;
		int resto = dato;
		for (int i = 0; i < 10; i++) resto = (resto << 1) ^ ((resto >> 9) * 0x537);
		// For example, mask 0 gives dato 0, remainder 0 and bits = 0x5412.
		int bits = ((dato << 10) | resto) ^ 0x5412;
		bool Bit(int i) => ((bits >> i) & 1) == 1;
		for (int i = 0; i <= 5; i++) m[i, 8] = Bit(i);
		m[7, 8] = Bit(6);
		m[8, 8] = Bit(7);
		m[8, 7] = Bit(8);
		// For i from 9 to 14, the bits go to row 8, columns 5 down to 0. Column 6 is skipped
		// because it is timing.
		for (int i = 9; i < 15; i++) m[8, 14 - i] = Bit(i);
		for (int i = 0; i < 8; i++) m[8, tamano - 1 - i] = Bit(i);
		for (int i = 8; i < 15; i++) m[tamano - 15 + i, 8] = Bit(i);
		m[tamano - 8, 8] = true;
	}

	/// <summary>Puntuación de la máscara según la Tabla 24 (N1-N4).</summary>
	private static int Penalizacion(bool[,] m, int n)
	{
		int p = 0;
		// N1: tiras de cinco iguales o más, por filas y por columnas.
		for (int i = 0; i < n; i++)
			foreach (bool porFilas in Ambos)
			{
				int tira = 1;
				for (int j = 1; j < n; j++)
				{
					bool valor = porFilas ? m[i, j] : m[j, i];
					// A run of k ≥ 5 scores k − 2, so five in a row costs 3.
					if (valor == (porFilas ? m[i, j - 1] : m[j - 1, i])) { tira++; }
					else { if (tira >= 5) p += tira - 2; tira = 1; }
				}
				// A run that reaches the edge of the line is scored here.
				if (tira >= 5) p += tira - 2;
			}
		// N2: bloques de 2x2 de un solo color.
		for (int r = 0; r < n - 1; r++)
			for (int c = 0; c < n - 1; c++)
				if (m[r, c] == m[r, c + 1] && m[r, c] == m[r + 1, c] && m[r, c] == m[r + 1, c + 1]) p += 3;
		// N3: el patrón parecido al localizador, 40 puntos por aparición.
		for (int i = 0; i < n; i++)
			for (int j = 0; j <= n - 11; j++)
				foreach (bool porFilas in Ambos)
				{
					bool a = true, b = true;
					// The loop stops early once both patterns have failed.
					for (int k = 0; k < 11 && (a || b); k++)
					{
						bool valor = porFilas ? m[i, j + k] : m[j + k, i];
						if (valor != P1[k]) a = false;
						if (valor != P2[k]) b = false;
					}
					if (a) p += 40;
					if (b) p += 40;
				}
		// N4: desequilibrio entre oscuros y claros.
		int oscuros = 0;
		foreach (bool valor in m) if (valor) oscuros++;
		// Points come in steps of 10 for every whole 5% away from half dark. For example, 60% dark
		// gives |60 − 50| / 5 × 10 = 20, and 52% gives 0.
		p += Math.Abs(oscuros * 100 - n * n * 50) / (n * n * 5) * 10;
		return p;
	}
}
