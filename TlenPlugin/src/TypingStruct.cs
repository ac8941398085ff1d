/*
 * Pairs a typing flag with a who string; a default instance holds false and null.
 */
namespace TlenPlugin
{
    public struct TypingStruct
    {
        public bool typing;
        public string who;
    }
}
