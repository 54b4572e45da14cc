namespace Telmevio.Kip.Configuration.Domain
{
    /// <summary>
    /// Узел сети LoRa
    /// </summary>
    public class LoraNode
    {
        /// <summary>
        /// ID узла
        /// </summary>
        public uint Id { get; }

        /// <summary>
        /// Частота канала узла
        /// </summary>
        public uint Frequency { get; }

        /// <summary>
        /// Тип узла
        /// </summary>
        public NodeTypes Type { get; }

        /// <summary>
        /// Тип узла текстом
        /// </summary>
        public string TypeText { get; }

        /// <summary>
        /// NetworkId
        /// </summary>
        public byte NetworkId { get; }

        /// <summary>
        /// Rssi сигнала
        /// </summary>
        public int Rssi { get; }

        /// <summary>
        /// Количество хопов до мастера
        /// </summary>
        public byte HopsToMaster { get; }

        /// <summary>
        /// Является ли данный узел родительским
        /// </summary>
        public bool IsParent { get; set; }

        /// <summary>
        /// Вес узла
        /// </summary>
        public float Weight { get; }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="LoraNode"/>.
        /// </summary>
        /// <param name="id">ID узла</param>
        /// <param name="frequency">Частота канала узла</param>
        /// <param name="type">Тип узла</param>
        /// <param name="networkId">NetworkId</param>
        /// <param name="rssi">Rssi сигнала</param>
        /// <param name="hopsToMaster">Количество хопов до мастера</param>
        /// <param name="isParent">Является ли данный узел родительским</param>
        /// <param name="weight">Вес узла</param>
        public LoraNode(uint id, uint frequency, NodeTypes type, byte networkId, int rssi, byte hopsToMaster, bool isParent, float weight)
        {
            // Every value except IsParent is fixed after construction, so TypeText, computed once
            // below, always matches Type.
            Id = id;
            Frequency = frequency;
            Type = type;
            NetworkId = networkId;
            Rssi = rssi;
            HopsToMaster = hopsToMaster;
            // IsParent is the only value callers can change later.
            IsParent = isParent;
            Weight = weight;

            // NodeTypes is a byte, so a cast can give any value from 0 to 255. Values other than
            // 1, 2 and 3 get "?" as their text.
            switch (Type)
            {
                case NodeTypes.Master:
                    TypeText = "Шлюз";
                    break;
                case NodeTypes.Repeater:
                    TypeText = "Ретранслятор";
                    break;
                case NodeTypes.Slave:
                    TypeText = "Конечное устройство";
                    break;
                default:
                    TypeText = "?";
                    break;
            }
        }

        /// <summary>
        /// Типы узлов
        /// </summary>
        public enum NodeTypes : byte
        {
            /// <summary>
            /// Шлюз
            /// </summary>
            Master = 0x01,

            /// <summary>
            /// Ретранслятор
            /// </summary>
            Repeater = 0x02,

            /// <summary>
            /// Датчик
            /// </summary>
            Slave = 0x03,
        }
    }
}
