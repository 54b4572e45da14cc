using System;

namespace Telmevio.SKZ.Configuration.Domain
{
  /// <summary>
  /// Разрешение (1) или запрет (0) сигнализации по битам:
  /// бит 0 - "Аварии общие", бит 1 - "Аварии вторичные", бит 2 - "Дверь открыта", бит 3 - зарезервирован,
  /// бит 4 - "Пожар", бит 5 - "Высокий уровень жидкости", бит 6 - "Уровень жидкости выше порогового", бит 7 - зарезервирован
  /// </summary>
  public sealed class AlarmsEnableMask
  {
    public UInt16 Value { get; set; }

    public override String ToString()
    {
      return "AlarmsEnableMask=0x" + Value.ToString("X4");
    }
  }
}
