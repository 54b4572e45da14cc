/*
 * Exposes one RS-485 LoRa message parameter from the domain model to the UI and writes every edit
 * straight through to the wrapped object. Each editable setter ignores an unchanged value.
 * Otherwise it stores the value in the model, sets IsDirty and notifies the bound property, so a
 * parent view model listening for IsDirty sees the change. IsSelected is view-only state used to
 * pick rows for deletion.
 */
using System;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.SkzLoraBridge.Configuration.ViewModel.Rs485Slave
{
    internal class Rs485LoraMessageParamViewModel : ViewModelBase
    {
        /// <summary>
        /// The same domain object is held in the parent config's MessagesParams list, so edits here
        /// change that list's entry directly.
        /// </summary>
        private readonly Domain.Rs485.Rs485LoraMessageParam _param;
        private bool _isSelected;

        public Rs485LoraMessageParamViewModel(Domain.Rs485.Rs485LoraMessageParam param)
        {
            _param = param;
        }

        public Domain.Rs485.Rs485LoraMessageParam Param => _param;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Changing the selection does not mark the entry dirty; the slave config view
                // model reads this flag to decide which rows to delete.
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public UInt16 RegisterAddress
        {
            get => _param.RegisterAddress;
            set
            {
                // The early return stops a repeated assignment of the same address from flagging a
                // change or raising a notification.
                if (_param.RegisterAddress == value)
                {
                    return;
                }

                _param.RegisterAddress = value;
                IsDirty = true;
                OnPropertyChanged(nameof(RegisterAddress));
            }
        }

        public Domain.Rs485.Rs485LoraMessageParam.LoraMessageParamSize Size
        {
            get => _param.Size;
            set
            {
                if (_param.Size == value)
                {
                    return;
                }

                _param.Size = value;
                IsDirty = true;
                OnPropertyChanged(nameof(Size));
            }
        }

        public Domain.Rs485.Rs485LoraMessageParam.LoraMessageParamBytesOrder Order
        {
            get => _param.Order;
            set
            {
                if (_param.Order == value)
                {
                    return;
                }

                _param.Order = value;
                IsDirty = true;
                OnPropertyChanged(nameof(Order));
            }
        }

        public UInt16 OffsetBytesCnt
        {
            get => _param.OffsetBytesCnt;
            set
            {
                if (_param.OffsetBytesCnt == value)
                {
                    return;
                }

                _param.OffsetBytesCnt = value;
                IsDirty = true;
                OnPropertyChanged(nameof(OffsetBytesCnt));
            }
        }

        public UInt16 LoraMessageType
        {
            get => _param.LoraMessageType;
            set
            {
                if (_param.LoraMessageType == value)
                {
                    return;
                }

                _param.LoraMessageType = value;
                IsDirty = true;
                OnPropertyChanged(nameof(LoraMessageType));
            }
        }
    }
}
