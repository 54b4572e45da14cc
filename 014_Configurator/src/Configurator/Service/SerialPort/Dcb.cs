using System.Collections.Specialized;

namespace Telmevio.Mitano.Configuration.Service.SerialPort
{
    public struct Dcb
    {
        public uint DCBLength;

        public uint BaudRate;

        private BitVector32 Flags;

        private readonly ushort wReserved;

        public ushort XonLim;

        public ushort XoffLim;

        public byte ByteSize;

        public byte Parity;

        public byte StopBits;

        public byte XonChar;

        public byte XoffChar;

        public byte ErrorChar;

        public byte EofChar;

        public byte EvtChar;

        private readonly ushort wReserved1;

        private static readonly int fBinaryMask;

        private static readonly int fParityMask;

        private static readonly int fOutxCtsFlowMask;

        private static readonly int fOutxDsrFlowMask;

        private static readonly BitVector32.Section fDtrControlSection;

        private static readonly int fDsrSensitivityMask;

        private static readonly int fTXContinueOnXoffMask;

        private static readonly int fOutXMask;

        private static readonly int fInXMask;

        private static readonly int fErrorCharMask;

        private static readonly int fNullMask;

        private static readonly BitVector32.Section fRtsControlSection;

        private static readonly int fAbortOnErrorMask;

        static Dcb()
        {
            fBinaryMask = BitVector32.CreateMask();

            fParityMask = BitVector32.CreateMask(fBinaryMask);
            fOutxCtsFlowMask = BitVector32.CreateMask(fParityMask);
            fOutxDsrFlowMask = BitVector32.CreateMask(fOutxCtsFlowMask);
            fDsrSensitivityMask = BitVector32.CreateMask(BitVector32.CreateMask(BitVector32.CreateMask(fOutxDsrFlowMask)));

            fTXContinueOnXoffMask = BitVector32.CreateMask(fDsrSensitivityMask);
            fOutXMask = BitVector32.CreateMask(fTXContinueOnXoffMask);
            fInXMask = BitVector32.CreateMask(fOutXMask);
            fErrorCharMask = BitVector32.CreateMask(fInXMask);
            fNullMask = BitVector32.CreateMask(fErrorCharMask);
            fAbortOnErrorMask = BitVector32.CreateMask(BitVector32.CreateMask(BitVector32.CreateMask(fNullMask)));

            // dtr control is two bits
            var t = BitVector32.CreateSection(0x1);
            t = BitVector32.CreateSection(0x1, t);
            t = BitVector32.CreateSection(0x1, t);
            t = BitVector32.CreateSection(0x1, t);
            fDtrControlSection = BitVector32.CreateSection(0x2, t);

            // rts control is two bits
            t = BitVector32.CreateSection(0x1, fDtrControlSection);
            t = BitVector32.CreateSection(0x1, t);
            t = BitVector32.CreateSection(0x1, t);
            t = BitVector32.CreateSection(0x1, t);
            t = BitVector32.CreateSection(0x1, t);
            t = BitVector32.CreateSection(0x1, t);
            fRtsControlSection = BitVector32.CreateSection(0x3, t);
        }

        public bool FlagBinary
        {
            get
            {
                return Flags[fBinaryMask];
            }
            set
            {
                Flags[fBinaryMask] = value;
            }
        }

        public bool FlagParity
        {
            get
            {
                return Flags[fParityMask];
            }
            set
            {
                Flags[fParityMask] = value;
            }
        }

        public bool FlagOutxCtsFlow
        {
            get
            {
                return Flags[fOutxCtsFlowMask];
            }
            set
            {
                Flags[fOutxCtsFlowMask] = value;
            }
        }

        public bool FlagOutxDsrFlow
        {
            get
            {
                return Flags[fOutxDsrFlowMask];
            }
            set
            {
                Flags[fOutxDsrFlowMask] = value;
            }
        }

        public DtrControl FlagDtrControl
        {
            get { return (DtrControl)(uint)Flags[fDtrControlSection]; }
            set { Flags[fDtrControlSection] = (int)(uint)value; }
        }

        public bool FlagDsrSensitivity
        {
            get
            {
                return Flags[fDsrSensitivityMask];
            }
            set
            {
                Flags[fDsrSensitivityMask] = value;
            }
        }

        public bool FlagTxContinueOnXOff
        {
            get
            {
                return Flags[fTXContinueOnXoffMask];
            }
            set
            {
                Flags[fTXContinueOnXoffMask] = value;
            }
        }

        public bool FlagOutX
        {
            get
            {
                return Flags[fOutXMask];
            }
            set
            {
                Flags[fOutXMask] = value;
            }
        }

        public bool FlagInX
        {
            get
            {
                return Flags[fInXMask];
            }
            set
            {
                Flags[fInXMask] = value;
            }
        }

        public bool FlagErrorChar
        {
            get
            {
                return Flags[fErrorCharMask];
            }
            set
            {
                Flags[fErrorCharMask] = value;
            }
        }

        public bool FlagNull
        {
            get
            {
                return Flags[fNullMask];
            }
            set
            {
                Flags[fNullMask] = value;
            }
        }

        public RtsControl FlagRtsControl
        {
            get
            {
                return (RtsControl)(uint)Flags[fRtsControlSection];
            }
            set
            {
                Flags[fRtsControlSection] = (int)(uint)value;
            }
        }

        public bool FlagAbortOnError {
            get
            {
                return Flags[fAbortOnErrorMask];
            }
            set
            {
                Flags[fAbortOnErrorMask] = value;
            }
        }
    }
}
