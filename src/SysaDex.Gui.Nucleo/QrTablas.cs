namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Tablas de ISO/IEC 18004 que usa <see cref="QrCodigo"/>: los bloques de corrección
/// de nivel M y los centros de los patrones de alineamiento, de la versión 1 a la 40.
/// </summary>
public static class QrTablas
{
	/// <summary>
	/// Bloques de corrección de nivel M por versión (índice = versión - 1): grupos de
	/// (cuántos bloques, palabras totales por bloque, palabras de datos por bloque).
	/// </summary>
	public static readonly (int Cuantos, int TotalPorBloque, int DatosPorBloque)[][] BloquesM =
	{
		new[] { (1, 26, 16) }, // 1
		new[] { (1, 44, 28) }, // 2
		new[] { (1, 70, 44) }, // 3
		new[] { (2, 50, 32) }, // 4
		new[] { (2, 67, 43) }, // 5
		new[] { (4, 43, 27) }, // 6
		new[] { (4, 49, 31) }, // 7
		new[] { (2, 60, 38), (2, 61, 39) }, // 8
		new[] { (3, 58, 36), (2, 59, 37) }, // 9
		new[] { (4, 69, 43), (1, 70, 44) }, // 10
		new[] { (1, 80, 50), (4, 81, 51) }, // 11
		new[] { (6, 58, 36), (2, 59, 37) }, // 12
		new[] { (8, 59, 37), (1, 60, 38) }, // 13
		new[] { (4, 64, 40), (5, 65, 41) }, // 14
		new[] { (5, 65, 41), (5, 66, 42) }, // 15
		new[] { (7, 73, 45), (3, 74, 46) }, // 16
		new[] { (10, 74, 46), (1, 75, 47) }, // 17
		new[] { (9, 69, 43), (4, 70, 44) }, // 18
		new[] { (3, 70, 44), (11, 71, 45) }, // 19
		new[] { (3, 67, 41), (13, 68, 42) }, // 20
		new[] { (17, 68, 42) }, // 21
		new[] { (17, 74, 46) }, // 22
		new[] { (4, 75, 47), (14, 76, 48) }, // 23
		new[] { (6, 73, 45), (14, 74, 46) }, // 24
		new[] { (8, 75, 47), (13, 76, 48) }, // 25
		new[] { (19, 74, 46), (4, 75, 47) }, // 26
		new[] { (22, 73, 45), (3, 74, 46) }, // 27
		new[] { (3, 73, 45), (23, 74, 46) }, // 28
		new[] { (21, 73, 45), (7, 74, 46) }, // 29
		new[] { (19, 75, 47), (10, 76, 48) }, // 30
		new[] { (2, 74, 46), (29, 75, 47) }, // 31
		new[] { (10, 74, 46), (23, 75, 47) }, // 32
		new[] { (14, 74, 46), (21, 75, 47) }, // 33
		new[] { (14, 74, 46), (23, 75, 47) }, // 34
		new[] { (12, 75, 47), (26, 76, 48) }, // 35
		new[] { (6, 75, 47), (34, 76, 48) }, // 36
		new[] { (29, 74, 46), (14, 75, 47) }, // 37
		new[] { (13, 74, 46), (32, 75, 47) }, // 38
		new[] { (40, 75, 47), (7, 76, 48) }, // 39
		new[] { (18, 75, 47), (31, 76, 48) }, // 40
	};

	/// <summary>
	/// Filas y columnas de los centros de alineamiento por versión (índice = versión - 1);
	/// la versión 1 no lleva ninguno.
	/// </summary>
	public static readonly int[][] Alineacion =
	{
		new int[] { }, // 1
		new int[] { 6, 18 }, // 2
		new int[] { 6, 22 }, // 3
		new int[] { 6, 26 }, // 4
		new int[] { 6, 30 }, // 5
		new int[] { 6, 34 }, // 6
		new int[] { 6, 22, 38 }, // 7
		new int[] { 6, 24, 42 }, // 8
		new int[] { 6, 26, 46 }, // 9
		new int[] { 6, 28, 50 }, // 10
		new int[] { 6, 30, 54 }, // 11
		new int[] { 6, 32, 58 }, // 12
		new int[] { 6, 34, 62 }, // 13
		new int[] { 6, 26, 46, 66 }, // 14
		new int[] { 6, 26, 48, 70 }, // 15
		new int[] { 6, 26, 50, 74 }, // 16
		new int[] { 6, 30, 54, 78 }, // 17
		new int[] { 6, 30, 56, 82 }, // 18
		new int[] { 6, 30, 58, 86 }, // 19
		new int[] { 6, 34, 62, 90 }, // 20
		new int[] { 6, 28, 50, 72, 94 }, // 21
		new int[] { 6, 26, 50, 74, 98 }, // 22
		new int[] { 6, 30, 54, 78, 102 }, // 23
		new int[] { 6, 28, 54, 80, 106 }, // 24
		new int[] { 6, 32, 58, 84, 110 }, // 25
		new int[] { 6, 30, 58, 86, 114 }, // 26
		new int[] { 6, 34, 62, 90, 118 }, // 27
		new int[] { 6, 26, 50, 74, 98, 122 }, // 28
		new int[] { 6, 30, 54, 78, 102, 126 }, // 29
		new int[] { 6, 26, 52, 78, 104, 130 }, // 30
		new int[] { 6, 30, 56, 82, 108, 134 }, // 31
		new int[] { 6, 34, 60, 86, 112, 138 }, // 32
		new int[] { 6, 30, 58, 86, 114, 142 }, // 33
		new int[] { 6, 34, 62, 90, 118, 146 }, // 34
		new int[] { 6, 30, 54, 78, 102, 126, 150 }, // 35
		new int[] { 6, 24, 50, 76, 102, 128, 154 }, // 36
		new int[] { 6, 28, 54, 80, 106, 132, 158 }, // 37
		new int[] { 6, 32, 58, 84, 110, 136, 162 }, // 38
		new int[] { 6, 26, 54, 82, 110, 138, 166 }, // 39
		new int[] { 6, 30, 58, 86, 114, 142, 170 }, // 40
	};
}
