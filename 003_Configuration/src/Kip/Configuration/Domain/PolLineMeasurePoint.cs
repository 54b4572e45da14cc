namespace Telmevio.Kip.Configuration.Domain
{
    /// <summary>
    /// Точка измерения линии поляризации
    /// </summary>
    public class PolLineMeasurePoint
    {
        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="PolLineMeasurePoint"/>.
        /// </summary>
        /// <param name="current">Ток</param>
        /// <param name="polPotential">Поляризационный потенциал</param>
        /// <param name="sumPotential">Суммарный потенциал</param>
        public PolLineMeasurePoint(double current, double polPotential, double sumPotential)
        {
            // The values are stored as given, with no conversion or rounding; callers pass current
            // in mA and potentials in mV, as the properties state.
            Current = current;
            PolPotential = polPotential;
            SumPotential = sumPotential;
        }

        /// <summary>
        /// Ток, мА
        /// </summary>
        public double Current { get; }

        /// <summary>
        /// Поляризационный потенциал, мВ
        /// </summary>
        public double PolPotential { get; }

        /// <summary>
        /// Суммарный потенциал, мВ
        /// </summary>
        public double SumPotential { get; }
    }
}
