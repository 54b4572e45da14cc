/*
 * Shows one section of a device as a tree leaf, exposing its states, number and name together with
 * two brushes worked out from them. Values are read from the section on each access and no changes
 * are raised. A new state therefore shows only when the owning device replaces its section view
 * models.
 */
using System.Windows.Media;
using Telmevio.Mitano.Configuration.Domain;

namespace Telmevio.Mitano.Configuration.ViewModel
{
    public class SectionInfoViewModel : TreeViewItemViewModel
    {
        private readonly SectionInfo _section;

        public SectionInfoViewModel(TreeViewItemViewModel parent, SectionInfo section) : base(parent)
        {
            _section = section;
        }

        public SectionInfo.SectionArmingState ArmingState => _section.ArmingState;

        public SectionInfo.SectionAlarmState AlarmState => _section.AlarmState;

        public int SectionNum => _section.SectionNum;

        public string SectionName => _section.SectionName;

        /// <summary>
        /// Each read of either brush property creates a new brush.
        /// </summary>
        public Brush SectionBrush1 => GetSectionBrush1();

        public Brush SectionBrush2 => GetSectionBrush2();

        /// <summary>
        /// Alarms outrank arming: КоротокоеЗамыкание gives yellow, and Пожар1 or Пожар2 gives red,
        /// before the arming state is looked at. For example, Napriklad2 with Пожар1 gives red here
        /// but LimeGreen from GetSectionBrush2.
        /// </summary>
        private Brush GetSectionBrush1()
        {
            if (_section.AlarmState == SectionInfo.SectionAlarmState.КоротокоеЗамыкание)
                return new SolidColorBrush(Colors.Yellow);
            if (_section.AlarmState == SectionInfo.SectionAlarmState.Пожар1 || _section.AlarmState == SectionInfo.SectionAlarmState.Пожар2)
                return new SolidColorBrush(Colors.Red);
            switch (_section.ArmingState)
            {
                case SectionInfo.SectionArmingState.Snyat:
                    return new SolidColorBrush(Colors.LightGray);
                case SectionInfo.SectionArmingState.Postanovka:
                    return new SolidColorBrush(Colors.DodgerBlue);
                case SectionInfo.SectionArmingState.Napriklad1:
                case SectionInfo.SectionArmingState.Napriklad2:
                    return new SolidColorBrush(Colors.LimeGreen);
                default:
                    // Arming states not listed above give white.
                    return new SolidColorBrush(Colors.White);
            }
        }

        /// <summary>
        /// Colours by arming state alone, with one exception: for Napriklad2, any alarm other than
        /// НетТревоги gives LimeGreen and no alarm gives DodgerBlue.
        /// </summary>
        private Brush GetSectionBrush2()
        {
            switch (_section.ArmingState)
            {
                case SectionInfo.SectionArmingState.Snyat:
                    return new SolidColorBrush(Colors.LightGray);
                case SectionInfo.SectionArmingState.Postanovka:
                    return new SolidColorBrush(Colors.DodgerBlue);
                case SectionInfo.SectionArmingState.Napriklad1:
                    return new SolidColorBrush(Colors.LimeGreen);
                case SectionInfo.SectionArmingState.Napriklad2:
                    return _section.AlarmState != SectionInfo.SectionAlarmState.НетТревоги ? new SolidColorBrush(Colors.LimeGreen) : new SolidColorBrush(Colors.DodgerBlue);
                default:
                    return new SolidColorBrush(Colors.White);
            }
        }
    }
}
