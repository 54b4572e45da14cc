/*
 * Turns an event group enum value into a lowercase Russian label for display. The switch maps each
 * of the seven named groups to a fixed string and rejects every other value, so callers always get
 * a label or an exception.
 */
namespace Telmevio.Mitano852U4.Configuration.DataAccess
{
    using System;

    /// <summary>
    /// Методы-расширения для перечисления <see cref="EventTable.Group"/>.
    /// </summary>
    public static class GroupExtensions
    {
        /// <summary>
        /// Возвращает имя в формате человека.
        /// </summary>
        /// <param name="group">Групы событий.</param>
        public static string GetName(this EventTable.Group group)
        {
            switch (group)
            {
                case EventTable.Group.Alert:
                    return "тревожные";
                case EventTable.Group.Fire:
                    return "пожарные";
                case EventTable.Group.Technical:
                    return "технические";
                case EventTable.Group.Arm:
                    return "взятия на охрану";
                case EventTable.Group.Disarm:
                    return "снятия с охраны";
                case EventTable.Group.System:
                    return "системные";
                case EventTable.Group.Other:
                    return "другие";
                // Any value outside the seven named members, such as an integer cast to the enum,
                // ends here and throws ArgumentException naming the group parameter, rather than
                // returning null or an empty label.
                default:
                    throw new ArgumentException("Недопустимое значение.", nameof(group));
            }
        }
    }
}
