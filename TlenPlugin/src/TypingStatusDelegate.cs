/*
 * Declares a callback type that takes the typing flag first and the id string second.
 */
namespace TlenPlugin
{
    public delegate void TypingStatusDelegate(bool typing, string id);
}
