/*
 * Wraps one register range of an RS-485 request device for editing. Start register, count and
 * command are read from and written to the domain object, and each change marks the row dirty. The
 * command is limited to the values in a fixed list, and validation errors are reported through
 * IDataErrorInfo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SkzLoraBridge.Configuration.Domain.Rs485;

namespace Telmevio.SkzLoraBridge.Configuration.ViewModel.Rs485Master
{
    public class RegistersRangeViewModel : ViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// Allowed command values 1 to 4, each labelled with its own number.
        /// </summary>
        private static readonly KeyValuePair<UInt16, string>[] _commands = new[]
        {
            new KeyValuePair<UInt16, string>(1, "1"),
            new KeyValuePair<UInt16, string>(2, "2"),
            new KeyValuePair<UInt16, string>(3, "3"),
            new KeyValuePair<UInt16, string>(4, "4"),
        };

        private readonly RegistersRange _range;

        public IReadOnlyList<KeyValuePair<UInt16, string>> CommandsOptions { get; } = _commands;

        public RegistersRangeViewModel(RegistersRange range)
        {
            _range = range;
            // A command outside the list is replaced by the first entry, so for example 6 becomes
            // 1; this writes to the model without setting IsDirty.
            if (!_commands.Select(x => x.Key).Contains(_range.Command))
            {
                _range.Command = _commands.First().Key;
            }
        }

        public RegistersRange Range => _range;

        public UInt16 StartRegister
        {
            get => _range.StartRegister;
            set
            {
                if (_range.StartRegister == value)
                {
                    return;
                }

                IsDirty = true;
                _range.StartRegister = value;
                OnPropertyChanged(nameof(StartRegister));
            }
        }

        public UInt16 Count
        {
            get => _range.Count;
            set
            {
                if (_range.Count == value)
                {
                    return;
                }

                IsDirty = true;
                _range.Count = value;
                OnPropertyChanged(nameof(Count));
            }
        }

        public UInt16 Command
        {
            get => _range.Command;
            set
            {
                if (_range.Command == value)
                {
                    return;
                }

                IsDirty = true;
                _range.Command = value;
                OnPropertyChanged(nameof(Command));
            }
        }

        /// <summary>
        /// Per-property validation delegates to GetError with the property name.
        /// </summary>
        public string this[string propertyName] => GetError(propertyName);

        /// <summary>
        /// Returns the first error found, checking StartRegister, then Count, then Command; the
        /// result is null when none of them reports an error.
        /// </summary>
        public string Error => GetError(nameof(StartRegister)) ??
                               GetError(nameof(Count)) ??
                               GetError(nameof(Command));
    }
}
