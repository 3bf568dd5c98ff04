/*
 * Frame check results; Ok comes first, so it is the default value.
 */
namespace ObbeRen.api
{
    enum ErrorCode {
        Ok,
        CrcFail,
        ErrorAnswerLength,
        ErrorFrameLength,
        ErrorHead,
        ErrorTail,
        ErrorParse,
        MissAnswerCode
    }
}
