/*
 * Message codes for the firmware update exchange. Each reply code is its request code plus 64, for
 * example Handshake 1 and HandshakeOk 65, or GetLastWritedFlashPage 22 and its answer 86. Debug
 * and Error fall outside this pattern.
 */
namespace Telmevio.SKZV110.Configuration.Updates
{
    public enum FwUpdateMessages
    {
        Debug = 254,
        Error = 255,

        Handshake = 1,
        HandshakeOk = 65,

        Kissoff = 2,
        KissoffOk = 66,

        GetDescriptors = 3,
        GetDescriptorsAnsw = 67,

        FLashFwNewParams = 5,
        FLashFwNewParamsOk = 69,

        FlashFwGetParams = 7,
        FlashFwGetParamsAnsw = 71,

        GetLastWritedFlashPage = 22,
        GetLastWritedFlashPageAnsw = 86,

        FlashFwPage = 17,
        FlashFwPageOk = 81,

        CheckFlashCRC = 18,
        CheckFlashCRCAnsw = 82,

        CheckFlashCRCStatus = 21,
        CheckFlashCRCStatusAnsw = 85,

        LoadFlashToRom = 19,
        LoadFlashToRomOk = 83,

        LoadFlashToRomStatus = 20,
        LoadFlashToRomStatusAnsw = 84
    }
}
