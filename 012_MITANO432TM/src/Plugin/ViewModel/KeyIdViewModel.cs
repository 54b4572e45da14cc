using System;
using System.ComponentModel;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.Mitano432Tm.Configuration.ViewModel
{
    /// <summary>
    /// Информация об одном ключе Touch Memory. 
    /// </summary>
    public class KeyIdViewModel : ViewModelBase, IDataErrorInfo
    {
        private readonly byte[] _id;

        /// <summary>
        /// Инициализирует новый объект, используя заданный идентификатор.
        /// </summary>
        /// <param name="id">Должен содержать 8 байт.</param>
        public KeyIdViewModel(byte[] id)
        {
            #region Проверка параметров

            if (id == null)
                throw new ArgumentNullException("id");

            if (id.Length != 8)
                throw new ArgumentException("Длина должна быть 8 байт.", "id");

            #endregion Проверка параметров

            _id = id;
        }

        /// <summary>
        /// Сохраняет изменения.
        /// </summary>
        public RelayCommand SaveCommand { get; set; }

        #region Value properties

        /// <summary>
        /// Возвращает или устанавливает значение первого байта идентификатора.
        /// </summary>
        public string V0
        {
            get { return GetValue(0); }
            set { SetValue(value, 0); }
        }

        /// <summary>
        /// Возвращает или устанавливает значение второго байта идентификатора.
        /// </summary>
        public string V1
        {
            get { return GetValue(1); }
            set { SetValue(value, 1); }
        }

        /// <summary>
        /// Возвращает или устанавливает значение третьего байта идентификатора.
        /// </summary>
        public string V2
        {
            get { return GetValue(2); }
            set { SetValue(value, 2); }
        }

        /// <summary>
        /// Возвращает или устанавливает значение четвертого байта идентификатора.
        /// </summary>
        public string V3
        {
            get { return GetValue(3); }
            set { SetValue(value, 3); }
        }

        /// <summary>
        /// Возвращает или устанавливает значение пятого байта идентификатора.
        /// </summary>
        public string V4
        {
            get { return GetValue(4); }
            set { SetValue(value, 4); }
        }

        /// <summary>
        /// Возвращает или устанавливает значение шестого байта идентификатора.
        /// </summary>
        public string V5
        {
            get { return GetValue(5); }
            set { SetValue(value, 5); }
        }

        /// <summary>
        /// Возвращает или устанавливает значение седьмого байта идентификатора.
        /// </summary>
        public string V6
        {
            get { return GetValue(6); }
            set { SetValue(value, 6); }
        }

        /// <summary>
        /// Возвращает или устанавливает значение восьмого байта идентификатора.
        /// </summary>
        public string V7
        {
            get { return GetValue(7); }
            set { SetValue(value, 7); }
        }

        #endregion Value properties

        /// <summary>
        /// Возвращает Touch Memory ключ в виде массива байт длины 8.
        /// </summary>
        public byte[] Id
        {
            get { return _id; }
        }

        #region IDataErrorInfo Members

        public string this[string propertyName]
        {
            get
            {
                switch (propertyName)
                {

                    case "V0":
                    case "V1":
                    case "V2":
                    case "V3":
                    case "V4":
                    case "V5":
                    case "V6":
                    case "V7":
                        return GetError(propertyName);
                }

                throw new ArgumentException("Неизвестное значение.", "propertyName");
            }
        }

        public string Error
        {
            get
            {
                return (GetError("V0") ?? GetError("V1") ?? GetError("V2") ?? GetError("V3") ?? GetError("V4") ?? GetError("V5") ?? GetError("V6") ?? GetError("V7"));
            }
        }

        #endregion IDataErrorInfo Members


        private string GetValue(int index)
        {
            return _id[index].ToString("X2");
        }

        private void SetValue(string value, int index)
        {
            var propertyName = "V" + index;
            byte? v = ParseValue(value, propertyName);

            // Если значение неверное, описание ошибки уже задано
            if (v == null)
                return;

            // Если значение не изменилось
            if (value == GetValue(index))
                return;

            // Изменяем соответствующий байт идентификатора на новое значение
            _id[index] = v.Value;
            IsDirty = true;

            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Разбирает шестнадцатиричное значение байта.
        /// </summary>
        /// <param name="value">Шестнадцатиричная строка.</param>
        /// <param name="propertyName">Свойство, к которому относится значение. Используется при сообщении об ошибках.</param>
        private byte? ParseValue(string value, string propertyName)
        {
            try
            {
                byte v = byte.Parse(value.Trim(), System.Globalization.NumberStyles.HexNumber);
                // Сбрасываем ошибку, так как значение корректно
                SetError(propertyName, null);
                return v;
            }
            catch (FormatException ex)
            {
                // Задаем описание ошибки элементу
                SetError(propertyName, ex.Message);
            }
            catch (OverflowException ex)
            {
                SetError(propertyName, ex.Message);
            }

            return null;
        }
    }
}
