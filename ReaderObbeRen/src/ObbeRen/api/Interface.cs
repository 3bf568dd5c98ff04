/*
 * Requests serialize to frame bytes; answers parse them and declare their expected length.
 */
namespace ObbeRen.api
{
    interface IFrameData
    {
        byte[] ToFrameBytes();
    }

    interface IAnswerData
    {
        bool IsFixedLen { get; }
        int NeedLen { get; }
        bool FromFrameBytes(byte[] frameBytes);
    }
}
