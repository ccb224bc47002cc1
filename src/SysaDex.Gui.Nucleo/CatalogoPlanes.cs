using System.Collections.Generic;

namespace SysaDex.Gui.Nucleo;

// Un tramo del extra escalonado: el extra número {HastaExtra} cuesta {PrecioMensualUsd}.
public sealed record TramoExtraCatalogo(int HastaExtra, decimal PrecioMensualUsd);

// PLANES: fuente única de la vista. Acá viven el nombre, el límite de equipos, los
// precios y la descripción de cada plan, para que la UI solo pinte lo que el núcleo le
// entrega. Un plan no disponible figura visible pero sin compra desde acá.
public sealed record PlanCatalogo(string Id,
                                  string Nombre,
                                  bool Disponible,
                                  bool DePago,
                                  int LimiteEquipos,
                                  decimal PrecioMensualUsd,
                                  decimal PrecioAnualUsd,
                                  string Resumen,
                                  int ExtrasMaximo = 0,
                                  IReadOnlyList<TramoExtraCatalogo>? Tramos = null);
